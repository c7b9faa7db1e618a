/*
 * Builds a per-account voucher summary for a date range and exposes it as a bindable DataView.
 * SearchAsync turns FromDate, ToDate and IncludeAccVoucher into SQL with BuildQuery and runs it
 * inside a busy dialog. BuildDisplayRows then reshapes the result into a fixed column set, and
 * SearchAsync updates RowsView, RecordCount and StatusText. Searching is gated by the same
 * permission check that drives CanPrint.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Data;
using System.Windows;

namespace Alvolio.ERP.ViewModels.Report;

public partial class HanReportViewModel : ObservableObject
{
    private readonly Services.PermissionService? _perm;

    /// <summary>
    /// The range defaults to the whole current month, from day 1 to the last day given by
    /// DaysInMonth; in a 30-day month ToDate is day 30.
    /// </summary>
    [ObservableProperty] private DateTime _fromDate =
        new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _toDate =
        new(DateTime.Today.Year, DateTime.Today.Month,
            DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month));
    [ObservableProperty] private bool _includeAccVoucher;
    [ObservableProperty] private DataView? _rowsView;
    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private string _statusText = "대기중";

    public string ReportTitle => "전표집계";
    /// <summary>
    /// With no permission service injected, both printing and searching are allowed.
    /// </summary>
    public bool CanPrint => _perm?.Has("회계인쇄.조회") ?? true;

    public HanReportViewModel(Services.PermissionService? perm = null) => _perm = perm;

    private string BuildQuery()
    {
        // Both bounds are inclusive and only the date part is used, so any time of day on FromDate
        // or ToDate is ignored.
        var start = FromDate.ToString("yyyy-MM-dd");
        var end = ToDate.ToString("yyyy-MM-dd");
        // The inner query groups by account code. cnt, sig and stg sum only rows inside the range.
        // sjg sums ig minus tg over every selected row, including earlier ones, for accounts whose
        // acco.gubu is between '1' and '3', so it is a balance up to ToDate; other accounts get 0.
        // Without IncludeAccVoucher, the period sums also require gu1='0', and earlier rows of
        // codes '102', '200' and '301' are left out of sjg.
        return !IncludeAccVoucher
            ? $"SELECT S.code, S.cnt, S.sig, S.stg, S.sjg, A.name, A.name1, A.gubu1, A.gubu2 FROM ("
              + $"   SELECT J.code,"
              + $"   SUM(IF(J.gu1='0' AND J.jdate>='{start}' AND J.jdate<='{end}',1,0))    AS cnt,"
              + $"   SUM(IF(J.gu1='0' AND J.jdate>='{start}' AND J.jdate<='{end}',J.ig,0)) AS sig,"
              + $"   SUM(IF(J.gu1='0' AND J.jdate>='{start}' AND J.jdate<='{end}',J.tg,0)) AS stg,"
              + $"   SUM(IF(A2.gubu>='1' AND A2.gubu<='3', J.ig-J.tg, 0))                AS sjg"
              + $"   FROM jepo J LEFT JOIN acco A2 ON J.code=A2.code"
              + $"   WHERE (J.jdate BETWEEN '{start}' AND '{end}')"
              + $"      OR (J.jdate < '{start}' AND A2.gubu BETWEEN '1' AND '3'"
              + $"          AND A2.code NOT IN ('102','200','301'))"
              + $"   GROUP BY J.code ) S LEFT JOIN acco A ON S.code=A.code ORDER BY A.gubu1"
            : $"SELECT S.code, S.cnt, S.sig, S.stg, S.sjg, A.name, A.name1, A.gubu1, A.gubu2 FROM ("
              + $"   SELECT J.code,"
              + $"   SUM(IF(J.jdate>='{start}' AND J.jdate<='{end}',1,0))    AS cnt,"
              + $"   SUM(IF(J.jdate>='{start}' AND J.jdate<='{end}',J.ig,0)) AS sig,"
              + $"   SUM(IF(J.jdate>='{start}' AND J.jdate<='{end}',J.tg,0)) AS stg,"
              + $"   SUM(IF(A2.gubu>='1' AND A2.gubu<='3', J.ig-J.tg, 0))  AS sjg"
              + $"   FROM jepo J LEFT JOIN acco A2 ON J.code=A2.code"
              + $"   WHERE (J.jdate BETWEEN '{start}' AND '{end}')"
              + $"      OR (J.jdate < '{start}' AND A2.gubu BETWEEN '1' AND '3')"
              + $"   GROUP BY J.code ) S LEFT JOIN acco A ON S.code=A.code ORDER BY A.gubu1";
    }

    private bool CanSearch() => CanPrint;

    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync()
    {
        try
        {
            StatusText = "조회중...";
            var sql = BuildQuery();

            var dt = await Alvolio.ERP.Views.Dialogs.CalrirenBusyDialog.RunAsync(
                Application.Current.MainWindow, "전표집계 조회중...",
                async (progress, subProgress, ct) =>
                {
                    subProgress.Report("전표 집계...");
                    progress.Report(10);
                    var r = await CalrirenDB.DtAsync(sql, ct);
                    progress.Report(100);
                    subProgress.Report("완료");
                    return r;
                });

            // A null result is reported as cancelled and leaves the previous RowsView and
            // RecordCount in place.
            if (dt == null) { StatusText = "취소됨"; return; }

            var display = BuildDisplayRows(dt);
            RowsView = display.DefaultView;
            // Counts the query's rows, which map one to one onto the display rows.
            RecordCount = dt.Rows.Count;
            var range = $"{FromDate:yyyy-MM-dd} ~ {ToDate:yyyy-MM-dd}";
            StatusText = dt.Rows.Count == 0
                ? $"조회완료 — 결과 없음 · {range}"
                : $"조회완료 — {dt.Rows.Count}건 · {range}";
        }
        catch (Exception ex)
        {
            // Any failure from the query or the reshaping lands here and keeps the earlier results
            // on screen.
            StatusText = "조회 실패: " + ex.Message;
            MessageBox.Show("전표집계 조회 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Copies each query row into the view's schema in query order, passing each value through
    /// Calriren.CalrirenNull and then Calriren.CalrirenVal. IsSubtotal is always false here. Sjg is negated when gubu2
    /// is "1", so an sjg of -500 displays as 500.
    /// </summary>
    private DataTable BuildDisplayRows(DataTable src)
    {
        var dt = new DataTable();
        dt.Columns.Add("Code", typeof(string));
        dt.Columns.Add("Name1", typeof(string));
        dt.Columns.Add("Cnt", typeof(object));
        dt.Columns.Add("Sig", typeof(object));
        dt.Columns.Add("Stg", typeof(object));
        dt.Columns.Add("Sjg", typeof(decimal));
        dt.Columns.Add("IsSubtotal", typeof(bool));

        foreach (DataRow row in src.Rows)
        {
            var sjg = Calriren.CalrirenVal(Calriren.CalrirenNull(row["sjg"]));
            var displaySjg = Calriren.CalrirenNull(row["gubu2"]) == "1" ? -sjg : sjg;
            var dr = dt.NewRow();
            dr["Code"] = Calriren.CalrirenNull(row["code"]);
            dr["Name1"] = Calriren.CalrirenNull(row["name1"]);
            dr["Cnt"] = Calriren.CalrirenVal(Calriren.CalrirenNull(row["cnt"]));
            dr["Sig"] = Calriren.CalrirenVal(Calriren.CalrirenNull(row["sig"]));
            dr["Stg"] = Calriren.CalrirenVal(Calriren.CalrirenNull(row["stg"]));
            dr["Sjg"] = displaySjg;
            dr["IsSubtotal"] = false;
            dt.Rows.Add(dr);
        }
        return dt;
    }
}
