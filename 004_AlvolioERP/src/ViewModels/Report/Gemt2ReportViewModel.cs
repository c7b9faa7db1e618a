/*
 * Builds a per-partner report of taxable and tax-exempt totals for either the sales side (mgu 21,
 * price column tg) or the purchase side (mgu 11, price column ig) over a date range, with an
 * optional category range filter. SearchAsync fills RowsView with one row per partner from an
 * aggregate query. When ShowDetail is on, selecting a row loads that partner's lines into
 * DetailRows. Permission flags decide which side may be searched, and the constructor may switch
 * sides at start-up. The category list loads once in the background and sets the default filter
 * range.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;
using Alvolio.ERP.Views.Dialogs;

namespace Alvolio.ERP.ViewModels.Report;

/// <summary>
/// 과세면세구분 — 매출/매입 조회.
///
/// 조회 기간 = tsan T INNER JOIN mtig M ON (mgu, mday, no1) WHERE mgu=:mgu AND mday BETWEEN :dt0 AND :dt1
///   mgu = 21(매출) / 11(매입)
///   단가 = T.tg (매출) / T.ig (매입)
///
/// SQL 구조 (3개 서브쿼리):
///   ① MS: mtig → sum_gs(공급가), tvat(부가세), tdcg, tig(총액)
///   ② TS: tsan T + mtig M + sang S → tg1(과세 합계), tg2(면세 합계)
///   ③ gere G LEFT JOIN
/// </summary>
public partial class Gemt2ReportViewModel : ObservableObject
{
    /// <summary>
    /// When null, CanSales and CanPurchase both return true, so every side is allowed.
    /// </summary>
    private readonly PermissionService? _perm;

    [ObservableProperty] private DateTime _startDate;
    [ObservableProperty] private DateTime _endDate;

    /// <summary>
    /// Drives both queries: it picks mgu 11 or 21 and the price column ig or tg, and it re-checks
    /// whether Search can run.
    /// </summary>
    [ObservableProperty] private bool _isPurchase;  // false=매출, true=매입

    /// <summary>
    /// When true, partners whose four mtig sums are all zero are kept; otherwise they are filtered
    /// out.
    /// </summary>
    [ObservableProperty] private bool _includeAllGere;           // 과세구분 공란 포함
    [ObservableProperty] private bool _useGubunFilter;
    [ObservableProperty] private GubunGItem? _gubunFrom;
    [ObservableProperty] private GubunGItem? _gubunTo;

    [ObservableProperty] private DataView? _rowsView;
    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private string _statusText = "대기중";

    // 하단 거래내역
    [ObservableProperty] private bool _showDetail;
    [ObservableProperty] private DataRowView? _selectedRow;
    [ObservableProperty] private string _detailTitle = "거래내역";
    [ObservableProperty] private bool _isLoadingDetail;

    public ObservableCollection<GubunGItem> GubunItems { get; } = [];

    // mgu별 권한
    public bool CanSales => _perm?.Has("매출.조회") ?? true;
    public bool CanPurchase => _perm?.Has("매입.조회") ?? true;

    partial void OnIsPurchaseChanged(bool value) => SearchCommand.NotifyCanExecuteChanged();
    /// <summary>
    /// The detail list loads only when ShowDetail is on and a row is selected, so changing either
    /// of the two triggers a reload.
    /// </summary>
    partial void OnShowDetailChanged(bool value)
    {
        if (value && SelectedRow is not null)
            _ = LoadDetailAsync(SelectedRow);
    }
    partial void OnSelectedRowChanged(DataRowView? value)
    {
        if (value is not null && ShowDetail)
            _ = LoadDetailAsync(value);
    }

    public ObservableCollection<Gemt2DetailRow> DetailRows { get; } = [];
    private int _detailVersion;

    /// <summary>
    /// Reads code and name from the selected summary row and queries that partner's lines in the
    /// same range and side. Each line is labelled by S.gcode against '499'. A line with no sang
    /// match has a NULL gcode, so the IF falls to the second label.
    /// </summary>
    private async Task LoadDetailAsync(DataRowView row)
    {
        var version = ++_detailVersion;
        try
        {
            var code = Calriren.CalrirenInt(row["code"]);
            var gereName = Calriren.CalrirenNull(row["name"]);

            IsLoadingDetail = true;
            DetailTitle = $"거래내역 — {gereName}";

            var s = StartDate.ToString("yyyy-MM-dd");
            var e = EndDate.ToString("yyyy-MM-dd");
            var mgu = IsPurchase ? 11 : 21;
            var tgColumn = IsPurchase ? "ig" : "tg";

            var sql = $"SELECT IF(S.gcode <= '499', '과세', '면세') AS TaxType, T.mday AS Mday, IFNULL(G.name,'') AS GereName, IFNULL(S.sname,'') AS SName, IFNULL(S.kug,'') AS Kug, IFNULL(S.unit,'') AS Unit,"
                + $" T.su AS Su, T.{tgColumn} AS Tg, T.su * T.{tgColumn} AS Gem, IFNULL(T.pbg,'') AS Pbg"
                + " FROM tsan T INNER JOIN mtig M ON T.mgu=M.mgu AND T.mday=M.mday AND T.no1=M.no1 LEFT JOIN sang S ON T.scode=S.scode LEFT JOIN gere G ON M.code=G.code"
                + $" WHERE M.code={code} AND M.mgu={mgu} AND M.mday BETWEEN '{s}' AND '{e}'"
                + " ORDER BY T.mday, T.no1, T.no2";

            var dt = await CalrirenDB.DtAsync(sql);
            if (version != _detailVersion) return;

            // Cleared only after the query returns, so the old lines stay visible while loading.
            DetailRows.Clear();
            foreach (DataRow r in dt.Rows)
            {
                DetailRows.Add(new Gemt2DetailRow
                {
                    TaxText = Calriren.CalrirenNull(r["TaxType"]),
                    Mday = Calriren.CalrirenNull(r["Mday"]),
                    GereName = Calriren.CalrirenNull(r["GereName"]),
                    SName = Calriren.CalrirenNull(r["SName"]),
                    Kug = Calriren.CalrirenNull(r["Kug"]),
                    Unit = Calriren.CalrirenNull(r["Unit"]),
                    Su = Calriren.CalrirenVal(Calriren.CalrirenNull(r["Su"])),
                    Tg = Calriren.CalrirenVal(Calriren.CalrirenNull(r["Tg"])),
                    Gem = Calriren.CalrirenVal(Calriren.CalrirenNull(r["Gem"])),
                    Pbg = Calriren.CalrirenNull(r["Pbg"]),
                });
            }
        }
        catch (Exception ex)
        {
            if (version != _detailVersion) return;
            // A failure is shown only in the title, with no dialog, and it leaves the list empty.
            DetailTitle = $"거래내역 — 조회 실패: {ex.Message}";
            DetailRows.Clear();
        }
        finally
        {
            if (version == _detailVersion) IsLoadingDetail = false;
        }
    }

    public Gemt2ReportViewModel(PermissionService? perm = null)
    {
        // Defaults to the current month: first day of next month minus one day gives the last day,
        // such as the 28th in a short February.
        StartDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        EndDate = StartDate.AddMonths(1).AddDays(-1);
        _perm = perm;
        // Not awaited, so the constructor finishes before GubunItems is filled.
        _ = LoadGubunAsync();

        // 시작 시 권한 없는 탭이면 권한 있는 탭으로 전환
        if (!IsPurchase && !CanSales && CanPurchase)
            IsPurchase = true;
        else if (IsPurchase && !CanPurchase && CanSales)
            IsPurchase = false;
    }

    /// <summary>
    /// After loading, the From and To range spans the first and last code, so turning on the filter
    /// without picking values covers every loaded code. Any error is swallowed, leaving the list as
    /// far as it got.
    /// </summary>
    private async Task LoadGubunAsync()
    {
        try
        {
            GubunItems.Clear();
            var dt = await CalrirenDB.DtAsync("select gcode, gname from gegu order by gcode");
            foreach (DataRow r in dt.Rows)
                GubunItems.Add(new GubunGItem { GCode = Calriren.CalrirenNull(r["gcode"]), GName = Calriren.CalrirenNull(r["gname"]) });
            if (GubunItems.Count > 0)
            {
                GubunFrom = GubunItems[0];
                GubunTo = GubunItems[^1];
            }
        }
        catch (Exception ex) { StatusText = "거래처구분 조회 실패: " + ex.Message; }
    }

    private bool CanSearch() => IsPurchase ? CanPurchase : CanSales;

    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync()
    {
        try
        {
            StatusText = "조회중...";
            var d1 = StartDate.ToString("yyyy-MM-dd");
            var d2 = EndDate.ToString("yyyy-MM-dd");
            var mgu = IsPurchase ? 11 : 21;
            var tgColumn = IsPurchase ? "ig" : "tg";   // tg 또는 ig

            // 과세구분 필터
            var dataCondition = "(MS.sum_gs<>0 or MS.tvat<>0 or MS.tdcg<>0 or MS.tig<>0)";
            var gubunCondition = "";
            if (UseGubunFilter && GubunFrom is not null && GubunTo is not null)
                gubunCondition = $"G.gcode between '{GubunFrom.GCode.PadLeft(3, '0')}' and '{GubunTo.GCode.PadLeft(3, '0')}'";

            string whereClause;
            // Four cases: hide-zero plus category, hide-zero only, category only, or no WHERE.
            // Filtering on G.gcode also drops partners with no gere row, whose gcode is NULL.
            if (!IncludeAllGere && UseGubunFilter && !string.IsNullOrEmpty(gubunCondition))
                whereClause = $"WHERE {dataCondition} and {gubunCondition}";
            else if (!IncludeAllGere)
                whereClause = $"WHERE {dataCondition}";
            else if (UseGubunFilter && !string.IsNullOrEmpty(gubunCondition))
                whereClause = $"WHERE {gubunCondition}";
            else
                whereClause = "";

            var orderBy = "G.name";

            var sb = new StringBuilder();
            // G comes from a LEFT JOIN, so a code with no gere row still appears, with a NULL name
            // and gcode.
            sb.AppendLine("SELECT G.code, G.name, G.gcode,");
            sb.AppendLine("       COALESCE(TS.tg1, 0)    AS tg1,");
            sb.AppendLine("       COALESCE(TS.tg2, 0)    AS tg2,");
            sb.AppendLine("       COALESCE(MS.sum_gs, 0) AS tgs,");
            sb.AppendLine("       COALESCE(MS.tvat, 0)   AS tvat,");
            sb.AppendLine("       COALESCE(MS.tdcg, 0)   AS tdcg,");
            sb.AppendLine("       COALESCE(MS.tig, 0)    AS tig");
            sb.AppendLine("FROM (");
            sb.AppendLine("    SELECT code,");
            sb.AppendLine("           SUM(gs)  AS sum_gs,");
            sb.AppendLine("           SUM(vat) AS tvat,");
            sb.AppendLine("           SUM(dcg) AS tdcg,");
            sb.AppendLine("           SUM(ig)  AS tig");
            sb.AppendLine("    FROM mtig");
            sb.AppendLine($"    WHERE mgu = {mgu} AND mday BETWEEN '{d1}' AND '{d2}'");
            sb.AppendLine("    GROUP BY code");
            sb.AppendLine(") MS");
            sb.AppendLine("LEFT JOIN (");
            sb.AppendLine("    SELECT M.code,");
            // Codes are compared as text, so a gcode like '1000' counts as taxable. A NULL gcode,
            // or one such as '50', meets neither test and is left out of both sums.
            sb.AppendLine($"           SUM(IF(S.gcode <= '499', T.su * T.{tgColumn}, 0)) AS tg1,");
            sb.AppendLine($"           SUM(IF(S.gcode >= '500', T.su * T.{tgColumn}, 0)) AS tg2");
            sb.AppendLine("    FROM tsan T");
            sb.AppendLine("      INNER JOIN mtig M ON T.mgu = M.mgu AND T.mday = M.mday AND T.no1 = M.no1");
            sb.AppendLine("      LEFT JOIN sang S ON T.scode = S.scode");
            sb.AppendLine($"    WHERE T.mgu = {mgu} AND T.mday BETWEEN '{d1}' AND '{d2}'");
            sb.AppendLine("    GROUP BY M.code");
            // Left-joined so that a partner with header rows but no lines still shows, with tg1
            // and tg2 set to 0 by COALESCE.
            sb.AppendLine(") TS ON MS.code = TS.code");
            sb.AppendLine("LEFT JOIN gere G ON MS.code = G.code");
            sb.AppendLine(whereClause);
            sb.AppendLine($"ORDER BY {orderBy}");

            var sql = sb.ToString();

            // The progress steps are fixed markers around a single query. A null result is treated
            // as cancellation.
            var dt = await CalrirenBusyDialog.RunAsync(
                Application.Current.MainWindow,
                $"과세면세 조회중... ({(IsPurchase ? "매입" : "매출")})",
                async (progress, subProgress, ct) =>
                {
                    subProgress.Report("집계 조회...");
                    progress.Report(10);
                    var result = await CalrirenDB.DtAsync(sql, ct);
                    progress.Report(90);

                    progress.Report(100);
                    subProgress.Report("완료");
                    return result;
                });

            if (dt is null)
            {
                StatusText = "취소됨";
                return;
            }

            // Replaces the grid source. SelectedRow is not reset here.
            RowsView = dt.DefaultView;
            RecordCount = dt.Rows.Count;

            if (RecordCount == 0)
            {
                StatusText = $"조회완료 — 결과 없음 · {d1} ~ {d2} · {(IsPurchase ? "매입" : "매출")}";
                return;
            }

            StatusText = $"조회완료 — {RecordCount}건 · {d1} ~ {d2} · {(IsPurchase ? "매입" : "매출")}";
        }
        catch (Exception ex)
        {
            // Search failures go to both the status bar and a modal dialog.
            StatusText = $"조회 실패: {ex.Message}";
            MessageBox.Show($"과세면세 조회 실패: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

/// <summary>
/// One line of the detail grid, filled from the query's columns. Gem is computed by the query as Su
/// times the side's price, so the three numbers stay consistent for each line.
/// </summary>
public class Gemt2DetailRow
{
    public string TaxText { get; set; } = "";
    public string Mday { get; set; } = "";
    public string GereName { get; set; } = "";
    public string SName { get; set; } = "";
    public string Kug { get; set; } = "";
    public string Unit { get; set; } = "";
    public decimal Su { get; set; }
    public decimal Tg { get; set; }
    public decimal Gem { get; set; }
    public string Pbg { get; set; } = "";
}
