/*
 * Builds a purchase and sales summary over a date range and, on demand, lists the transactions
 * behind one result row. SearchAsync picks one of two aggregate queries on mtig from ReportType
 * and PeriodType, runs it inside a busy dialog and exposes the table through RowsView. Selecting a
 * row while ShowDetail is on, or turning ShowDetail on with a row already selected, calls
 * LoadDetailAsync, which reads that row's mday key and refills DetailRows. Rights from the
 * optional permission service set the starting report type and whether searching is enabled.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Report;

/// <summary>
/// 일일매입매출합계.
/// 기간/구분(일별·월별) + 유형(합계·매입합계·매출합계) →
/// mtig 집계 DataView. 합계=매입·매출 금액 컬럼, 매입/매출=ig0~ig5 재고구분별.
/// </summary>
public partial class SitReportViewModel : ObservableObject
{
    /// <summary>
    /// The defaults cover the current month: the 1st here, and below the 1st of next month stepped
    /// back one day, so a 30-day month gives the 1st through the 30th.
    /// </summary>
    [ObservableProperty] private DateTime _startDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _endDate   = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1).AddDays(-1);
    [ObservableProperty] private SitReportType _reportType = SitReportType.Sum;
    [ObservableProperty] private SitPeriodType _periodType = SitPeriodType.Daily;

    /// <summary>
    /// Replaced as a whole on each successful search; for Sum its columns are mday and igs through
    /// tdcg, otherwise mday and sgs through ig5.
    /// </summary>
    [ObservableProperty] private DataView? _rowsView;
    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private string _statusText = "대기중";

    // 합계 행 클릭 시 거래내역 표시.
    [ObservableProperty] private bool _showDetail;
    [ObservableProperty] private DataRowView? _selectedRow;
    public ObservableCollection<SitDetailRow> DetailRows { get; } = new();
    [ObservableProperty] private string _detailTitle = "거래내역";
    [ObservableProperty] private bool _isLoadingDetail;
    private SitPeriodType _rowsPeriodType = SitPeriodType.Daily;
    private SitReportType _rowsReportType = SitReportType.Sum;
    private int _detailSeq;

    /// <summary>
    /// For a daily report the row's key must equal mday exactly; for a monthly report the yyyy-MM
    /// key is used as a prefix, so it matches every yyyy-MM-dd day in that month.
    /// </summary>
    private async Task LoadDetailAsync(DataRowView row)
    {
        var seq = ++_detailSeq;
        try
        {
            var dayKey = Calriren.CalrirenNull(row["mday"]);     // yyyy-MM-dd(일별) 또는 yyyy-MM(월별)
            IsLoadingDetail = true;
            DetailTitle = $"거래내역 — {dayKey}";
            var dayCond = _rowsPeriodType == SitPeriodType.Monthly
                ? "M.mday LIKE CONCAT(@day,'%')"
                : "M.mday = @day";
            // 합계 탭은 매입·매출 전체, 매입/매출 탭은 해당 구분만 조회한다.
            var typeFilter = _rowsReportType switch
            {
                SitReportType.Purchase => "AND M.mgu=11",
                SitReportType.Sales => "AND M.mgu=21",
                _ => ""
            };
            // No date range is applied here, so only the day or month key limits the rows; a row
            // with no matching gere entry still appears, with an empty name.
            var dt = await CalrirenDB.DtAsync($@"SELECT IFNULL(G.name,'') AS GereName,
                    IF(M.mgu=21,'매출','매입') AS MguText, M.gs AS Gs, M.vat AS Vat, M.tgs AS Tgs, M.ig AS Ig
                    FROM mtig M LEFT JOIN gere G ON M.code=G.code
                    WHERE {dayCond} {typeFilter}
                    ORDER BY M.mday, M.no1", ("@day", (object)dayKey));
            if (seq != _detailSeq) return;
            // The list is cleared only after the query succeeds, so the previous rows stay visible
            // while loading; on failure the catch clears it instead.
            DetailRows.Clear();
            foreach (DataRow q in dt.Rows)
                DetailRows.Add(new SitDetailRow
                {
                    GereName = Calriren.CalrirenNull(q["GereName"]),
                    MguText = Calriren.CalrirenNull(q["MguText"]),
                    Gs = Calriren.CalrirenVal(Calriren.CalrirenNull(q["Gs"])),
                    Vat = Calriren.CalrirenVal(Calriren.CalrirenNull(q["Vat"])),
                    Tgs = Calriren.CalrirenVal(Calriren.CalrirenNull(q["Tgs"])),
                    Ig = Calriren.CalrirenVal(Calriren.CalrirenNull(q["Ig"]))
                });
        }
        catch (Exception ex)
        {
            if (seq != _detailSeq) return;
            DetailTitle = $"거래내역 — 조회 실패: {ex.Message}";
            DetailRows.Clear();
        }
        finally
        {
            // Runs after both success and failure; the most recent load resets the loading flag.
            if (seq == _detailSeq) IsLoadingDetail = false;
        }
    }

    private readonly Alvolio.ERP.Services.PermissionService? _perm;
    /// <summary>
    /// With no permission service both flags are true, so every report type is allowed.
    /// </summary>
    public bool CanSales => _perm?.Has("매출.조회") ?? true;
    public bool CanPurchase => _perm?.Has("매입.조회") ?? true;
    public string ReportTitle => (ReportType, PeriodType) switch
    {
        (SitReportType.Sum, SitPeriodType.Daily) => "일일매입매출합계",
        (SitReportType.Sum, SitPeriodType.Monthly) => "월별매입매출합계",
        (SitReportType.Purchase, SitPeriodType.Daily) => "일일매입합계",
        (SitReportType.Purchase, SitPeriodType.Monthly) => "월별매입합계",
        (SitReportType.Sales, SitPeriodType.Daily) => "일일매출합계",
        _ => "월별매출합계",
    };

    /// <summary>
    /// CanSearch depends on ReportType, so the command must be re-evaluated; ReportTitle is a
    /// computed property, so its change has to be raised by hand.
    /// </summary>
    partial void OnReportTypeChanged(SitReportType value)
    {
        SearchCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(ReportTitle));
    }

    partial void OnPeriodTypeChanged(SitPeriodType value) => OnPropertyChanged(nameof(ReportTitle));

    partial void OnShowDetailChanged(bool value)
    {
        // The task is not awaited; LoadDetailAsync catches its own errors.
        if (value && SelectedRow != null) _ = LoadDetailAsync(SelectedRow);
    }

    partial void OnSelectedRowChanged(DataRowView? value)
    {
        if (value != null && ShowDetail) _ = LoadDetailAsync(value);
    }

    /// <summary>
    /// Moves the starting type away from one the user may not view when the other type is allowed;
    /// with the default Sum, neither line changes anything.
    /// </summary>
    public SitReportViewModel(PermissionService? perm = null)
    {
        _perm = perm;
        if (ReportType == SitReportType.Sales && !CanSales && CanPurchase) ReportType = SitReportType.Purchase;
        if (ReportType == SitReportType.Purchase && !CanPurchase && CanSales) ReportType = SitReportType.Sales;
    }

    /// <summary>
    /// Sum needs at least one of the two rights; each single type needs its own right.
    /// </summary>
    private bool CanSearch() => ReportType switch { SitReportType.Purchase => CanPurchase, SitReportType.Sales => CanSales, _ => (CanSales || CanPurchase) };

    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync()
    {
        try
        {
            StatusText = "조회중...";
            string d1 = StartDate.ToString("yyyy-MM-dd"), d2 = EndDate.ToString("yyyy-MM-dd");
            // Monthly mode keeps the first seven characters (yyyy-MM) under the alias mday, so
            // both modes return the key column that LoadDetailAsync reads.
            string timeExpr = PeriodType == SitPeriodType.Daily ? "mday" : "substr(mday,1,7) as mday";
            string groupByKey = PeriodType == SitPeriodType.Daily ? "mday" : "substr(mday,1,7)";

            string sql;
            if (ReportType == SitReportType.Sum)
            {
                // 매입(11)·매출(21) 금액 합계를 나란히 집계.
                sql = $@"
                    SELECT {timeExpr},
                      sum(if(mgu=11,gs,0))  as igs,  sum(if(mgu=11,vat,0)) as ivat,
                      sum(if(mgu=11,ig,0))  as iig,  sum(if(mgu=11,dcg,0)) as idcg,
                      sum(if(mgu=21,gs,0))  as tgs,  sum(if(mgu=21,vat,0)) as tvat,
                      sum(if(mgu=21,ig,0))  as tig,  sum(if(mgu=21,dcg,0)) as tdcg
                    FROM mtig
                    WHERE mday BETWEEN '{d1}' AND '{d2}'
                    GROUP BY {groupByKey}";
            }
            else
            {
                // 11 selects purchases and 21 selects sales, the same codes the detail query
                // filters on.
                int mgu = ReportType == SitReportType.Purchase ? 11 : 21;
                // ig is also split by igub values '0' to '5' into ig0 to ig5; rows with any other
                // igub value count only toward sig.
                sql = $@"
                    SELECT {timeExpr},
                      sum(gs)  as sgs,  sum(vat) as svat, sum(tgs) as stgs,
                      sum(ig)  as sig,  sum(dcg) as sdcg,
                      sum(if(igub='0',ig,0)) as ig0, sum(if(igub='1',ig,0)) as ig1,
                      sum(if(igub='2',ig,0)) as ig2, sum(if(igub='3',ig,0)) as ig3,
                      sum(if(igub='4',ig,0)) as ig4, sum(if(igub='5',ig,0)) as ig5
                    FROM mtig
                    WHERE mgu = {mgu} AND mday BETWEEN '{d1}' AND '{d2}'
                    GROUP BY {groupByKey}";
            }

            // RunAsync returns null when the dialog is cancelled, which is handled below; the
            // lambda reports progress only before and after its single query.
            var dt = await Alvolio.ERP.Views.Dialogs.CalrirenBusyDialog.RunAsync<DataTable>(
                System.Windows.Application.Current.MainWindow,
                "일일판매 조회중...",
                async (progress, subProgress, ct) =>
                {
                    subProgress.Report("집계 조회...");
                    progress.Report(10);
                    var r = await CalrirenDB.DtAsync(sql, ct);
                    progress.Report(100);
                    subProgress.Report("완료");
                    return r;
                });
            // A cancelled search leaves the earlier RowsView and RecordCount in place.
            if (dt == null) { StatusText = "취소됨"; return; }
            _rowsPeriodType = PeriodType;
            _rowsReportType = ReportType;
            RowsView = dt.DefaultView;
            RecordCount = dt.Rows.Count;
            StatusText = RecordCount == 0 ? $"조회완료 — 결과 없음 · {d1} ~ {d2} · {ReportTitle}" : $"조회완료 — {RecordCount}건 · {d1} ~ {d2} · {ReportTitle}";
        }
        catch (Exception ex)
        {
            // A failure both updates the status line and shows a message box.
            StatusText = "조회 실패: " + ex.Message;
            System.Windows.MessageBox.Show("일일판매 조회 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

/// <summary>거래내역 한 행(표시용 강타입).</summary>
public class SitDetailRow
{
    /// <summary>
    /// Filled by LoadDetailAsync; MguText holds the sales text for mgu 21 and the purchase text for
    /// every other value.
    /// </summary>
    public string GereName { get; set; } = "";
    public string MguText { get; set; } = "";
    public decimal Gs { get; set; }
    public decimal Vat { get; set; }
    public decimal Tgs { get; set; }
    public decimal Ig { get; set; }
}
