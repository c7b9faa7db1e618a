/*
 * Builds a daily or monthly account summary for a date range and exposes it as a bindable grid.
 * SearchAsync formats the range and builds four SQL strings: per-account totals, totals per gubu1
 * group, a balance up to the day before the start, and a balance up to the end. It runs them in
 * order inside a busy dialog that reports progress and can cancel. The results come back in a
 * DsumQueryResult, and BuildDisplayRows turns them into account rows followed by subtotal, balance
 * and total rows. The search command runs only while CanPrint is true.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP;
using Alvolio.ERP.Services;
using Alvolio.ERP.Views.Dialogs;

namespace Alvolio.ERP.ViewModels.Report;

public partial class DsumReportViewModel : ObservableObject
{
    private readonly PermissionService _perm;

    /// <summary>
    /// Both dates start as today, so the first search covers one day and ReportTitle picks the
    /// single-day title.
    /// </summary>
    [ObservableProperty] private DateTime _startDate = DateTime.Today;
    [ObservableProperty] private DateTime _endDate = DateTime.Today;
    [ObservableProperty] private DataView? _rowsView;
    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private string _statusText = "대기중";

    /// <summary>
    /// Compares only the date parts, so any range longer than one day gets the second title.
    /// </summary>
    public string ReportTitle => StartDate.Date == EndDate.Date ? "일   계   표" : "월   계   표";
    /// <summary>
    /// If no PermissionService was given, the permission check is skipped and printing and
    /// searching are allowed.
    /// </summary>
    public bool CanPrint => _perm?.Has("회계인쇄.조회") ?? true;

    /// <summary>
    /// A null service is accepted here; CanPrint's null-conditional check is what handles it.
    /// </summary>
    public DsumReportViewModel(PermissionService? perm = null) => _perm = perm!;

    /// <summary>
    /// ReportTitle is computed from both dates, so each date change must raise its change
    /// notification or the bound title goes stale.
    /// </summary>
    partial void OnStartDateChanged(DateTime value) => OnPropertyChanged(nameof(ReportTitle));
    partial void OnEndDateChanged(DateTime value) => OnPropertyChanged(nameof(ReportTitle));

    /// <summary>
    /// The inner query groups jepo rows by code into six conditional sums picked by the gu and gu1
    /// flags. The middle query folds them into cbs=s2, cbt=s1+s3, dbs=s4+s6 and dbt=s5, and
    /// left-joins acco for name and grouping. Example: one row with gu='1', gu1='0', tg=100 and
    /// ig=30 gives s1=100 and s6=30, so cbt=100 and dbs=30. Rows are ordered by gubu1, then code.
    /// </summary>
    private string BuildHsumQuery(string from, string to) =>
        "SELECT H.code, H.name1, H.gubu1, H.gubu2,"
      + "       H.cbs, H.cbt, H.dbs, H.dbt"
      + " FROM ("
      + "   SELECT I.code, A.name1, A.gubu1, A.gubu2,"
      + "          SUM(I.s2) AS cbs, SUM(I.s1+I.s3) AS cbt,"
      + "          SUM(I.s4+I.s6) AS dbs, SUM(I.s5) AS dbt"
      + "   FROM ("
      + "     SELECT J.code,"
      + "       SUM(IF(J.gu='1' AND J.gu1='0', J.tg, 0)) AS s1,"
      + "       SUM(IF(J.gu='1' AND J.gu1<>'0',J.tg, 0)) AS s2,"
      + "       SUM(IF(J.gu='0' AND J.gu1='0', J.tg, 0)) AS s3,"
      + "       SUM(IF(J.gu='0' AND J.gu1='0', J.ig, 0)) AS s4,"
      + "       SUM(IF(J.gu='0' AND J.gu1<>'0',J.ig, 0)) AS s5,"
      + "       SUM(IF(J.gu='1' AND J.gu1='0', J.ig, 0)) AS s6"
      + "     FROM jepo J"
      + $"     WHERE J.jdate BETWEEN '{from}' AND '{to}'"
      + "     GROUP BY J.code"
      + "   ) I LEFT JOIN acco A ON I.code=A.code"
      + "   GROUP BY I.code"
      + " ) H ORDER BY H.gubu1, H.code";

    /// <summary>
    /// Uses the same per-code aggregation but groups it by gubu1. The output columns S1 to S4 hold
    /// cbs, cbt, dbs and dbt in that order, and BuildDisplayRows reads them in that order.
    /// </summary>
    private string BuildHtsumQuery(string from, string to) =>
        "SELECT H.gubu1,"
      + "       SUM(H.cbs) AS S1, SUM(H.cbt) AS S2,"
      + "       SUM(H.dbs) AS S3, SUM(H.dbt) AS S4"
      + " FROM ("
      + "   SELECT I.code, A.gubu1,"
      + "          SUM(I.s2) AS cbs, SUM(I.s1+I.s3) AS cbt,"
      + "          SUM(I.s4+I.s6) AS dbs, SUM(I.s5) AS dbt"
      + "   FROM ("
      + "     SELECT J.code,"
      + "       SUM(IF(J.gu='1' AND J.gu1='0', J.tg, 0)) AS s1,"
      + "       SUM(IF(J.gu='1' AND J.gu1<>'0',J.tg, 0)) AS s2,"
      + "       SUM(IF(J.gu='0' AND J.gu1='0', J.tg, 0)) AS s3,"
      + "       SUM(IF(J.gu='0' AND J.gu1='0', J.ig, 0)) AS s4,"
      + "       SUM(IF(J.gu='0' AND J.gu1<>'0',J.ig, 0)) AS s5,"
      + "       SUM(IF(J.gu='1' AND J.gu1='0', J.ig, 0)) AS s6"
      + "     FROM jepo J"
      + $"     WHERE J.jdate BETWEEN '{from}' AND '{to}'"
      + "     GROUP BY J.code"
      + "   ) I LEFT JOIN acco A ON I.code=A.code"
      + "   GROUP BY I.code"
      + " ) H GROUP BY H.gubu1";

    private bool CanSearch() => CanPrint;

    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync()
    {
        try
        {
            StatusText = "조회중...";
            // The yyyy-MM-dd form is the text that the BETWEEN and <= comparisons in the SQL are
            // built on.
            string from     = StartDate.ToString("yyyy-MM-dd");
            string to       = EndDate.ToString("yyyy-MM-dd");
            // Subtracting one day gives the last day before the range, so a start on the first of
            // a month reads the balance through the end of the previous month.
            string fromPrev = StartDate.AddDays(-1).ToString("yyyy-MM-dd");
            string sqlHsum  = BuildHsumQuery(from, to);
            string sqlHtsum = BuildHtsumQuery(from, to);
            // IFNULL turns an empty sum into 0, so the query still returns one row when no jepoh
            // rows match.
            string sqlJjg   = $"SELECT IFNULL(SUM(igh+mtig-tgh-mitg),0) AS jjg FROM jepoh WHERE jdate<='{fromPrev}'";
            string sqlJgg   = $"SELECT IFNULL(SUM(igh+mtig-tgh-mitg),0) AS jgg FROM jepoh WHERE jdate<='{to}'";

            var result = await CalrirenBusyDialog.RunAsync(Application.Current.MainWindow, "일(월)계표 조회중...",
                async (progress, subProgress, ct) =>
                {
                    // The four queries run one after another with the same cancellation token. The
                    // progress values 10, 40, 65 and 85 mark each step.
                    subProgress.Report("계정별 집계..."); progress.Report(10);
                    var dtHsum   = await CalrirenDB.DtAsync(sqlHsum, ct);
                    subProgress.Report("대분류 합계..."); progress.Report(40);
                    var dtHtsum  = await CalrirenDB.DtAsync(sqlHtsum, ct);
                    subProgress.Report("전기잔액..."); progress.Report(65);
                    var dtJjgRes = await CalrirenDB.DtAsync(sqlJjg, ct);
                    // The row-count guard keeps a missing result row from throwing and falls back
                    // to zero.
                    decimal vJjg = dtJjgRes.Rows.Count > 0
                        ? Calriren.CalrirenVal(Calriren.CalrirenNull(dtJjgRes.Rows[0]["jjg"])) : 0m;
                    subProgress.Report("당기잔액..."); progress.Report(85);
                    var dtJggRes = await CalrirenDB.DtAsync(sqlJgg, ct);
                    decimal vJgg = dtJggRes.Rows.Count > 0
                        ? Calriren.CalrirenVal(Calriren.CalrirenNull(dtJggRes.Rows[0]["jgg"])) : 0m;
                    progress.Report(100); subProgress.Report("완료");
                    return new DsumQueryResult { Hsum = dtHsum, Htsum = dtHtsum, Jjg = vJjg, Jgg = vJgg };
                });
            // A null result from the dialog is treated as a cancel. The previous grid contents are
            // left in place.
            if (result == null) { StatusText = "취소됨"; return; }

            var display = BuildDisplayRows(result.Hsum, result.Htsum, result.Jjg, result.Jgg);
            RowsView = display.DefaultView;
            // Counts only the per-account rows, not the three summary rows added after them.
            RecordCount = result.Hsum.Rows.Count;
            StatusText = result.Hsum.Rows.Count == 0
                ? $"조회완료 — 결과 없음 · {from} ~ {to}"
                : $"조회완료 — {result.Hsum.Rows.Count}건 · {from} ~ {to}";
        }
        catch (Exception ex)
        {
            // Any failure in building, querying or laying out rows ends up here. It updates the
            // status line and also shows a modal error.
            StatusText = "조회 실패: " + ex.Message;
            MessageBox.Show("일(월)계표 조회 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private DataTable BuildDisplayRows(DataTable src, DataTable dtHtsum, decimal jjg, decimal jgg)
    {
        var dt = new DataTable();
        // Columns are typed object so that zero amounts can be stored as DBNull and show as blank
        // cells.
        dt.Columns.Add("Cbt",        typeof(object));  // 차변
        dt.Columns.Add("Cbs",        typeof(object));  // 차변
        dt.Columns.Add("Cs3",        typeof(object));  // 차변 차이
        dt.Columns.Add("Name1",      typeof(string));  // 계정명
        dt.Columns.Add("Ds4",        typeof(object));  // 대변 차이
        dt.Columns.Add("Dbs",        typeof(object));  // 대변
        dt.Columns.Add("Dbt",        typeof(object));  // 대변
        dt.Columns.Add("IsSubtotal", typeof(bool));

        foreach (DataRow row in src.Rows)
        {
            decimal cbs = Calriren.CalrirenVal(Calriren.CalrirenNull(row["cbs"]));
            decimal cbt = Calriren.CalrirenVal(Calriren.CalrirenNull(row["cbt"]));
            decimal dbs = Calriren.CalrirenVal(Calriren.CalrirenNull(row["dbs"]));
            decimal dbt = Calriren.CalrirenVal(Calriren.CalrirenNull(row["dbt"]));
            // Each difference is computed per row. For example, cbt=100 and cbs=40 give cs3=60,
            // and equal values give 0, which is then blanked.
            decimal cs3 = cbt - cbs;
            decimal ds4 = dbt - dbs;
            var di = dt.NewRow();
            di["Cbt"]        = cbt != 0 ? (object)cbt : DBNull.Value;
            di["Cbs"]        = cbs != 0 ? (object)cbs : DBNull.Value;
            di["Cs3"]        = cs3 != 0 ? (object)cs3 : DBNull.Value;
            di["Name1"]      = Calriren.CalrirenNull(row["name1"]);
            di["Ds4"]        = ds4 != 0 ? (object)ds4 : DBNull.Value;
            di["Dbs"]        = dbs != 0 ? (object)dbs : DBNull.Value;
            di["Dbt"]        = dbt != 0 ? (object)dbt : DBNull.Value;
            // Only the per-account rows are false; the three trailing rows are flagged true.
            di["IsSubtotal"] = false;
            dt.Rows.Add(di);
        }

        // 소계 (htsum 집계 대분류 합계)
        decimal sCbt = 0, sCbs = 0, sCs3 = 0, sDs4 = 0, sDbs = 0, sDbt = 0;
        // Adds up every gubu1 group into one subtotal rather than adding one row per group.
        foreach (DataRow row in dtHtsum.Rows)
        {
            decimal cbs = Calriren.CalrirenVal(Calriren.CalrirenNull(row["S1"]));
            decimal cbt = Calriren.CalrirenVal(Calriren.CalrirenNull(row["S2"]));
            decimal dbs = Calriren.CalrirenVal(Calriren.CalrirenNull(row["S3"]));
            decimal dbt = Calriren.CalrirenVal(Calriren.CalrirenNull(row["S4"]));
            sCbt += cbt; sCbs += cbs; sDbs += dbs; sDbt += dbt;
        }
        // The differences are taken from the final totals. For example, sCbt=500 and sCbs=300 give
        // sCs3=200.
        sCs3 = sCbt - sCbs; sDs4 = sDbt - sDbs;
        var dh = dt.NewRow();
        dh["Cbt"] = sCbt != 0 ? (object)sCbt : DBNull.Value;
        dh["Cbs"] = sCbs != 0 ? (object)sCbs : DBNull.Value;
        dh["Cs3"] = sCs3 != 0 ? (object)sCs3 : DBNull.Value;
        dh["Name1"] = "소계";
        dh["Ds4"] = sDs4 != 0 ? (object)sDs4 : DBNull.Value;
        dh["Dbs"] = sDbs != 0 ? (object)sDbs : DBNull.Value;
        dh["Dbt"] = sDbt != 0 ? (object)sDbt : DBNull.Value;
        dh["IsSubtotal"] = true;
        dt.Rows.Add(dh);

        // 잔액 행 (Cbt=JJG 전기잔액, Cbs=null; Cs3=JJG; Dbt=JGG 당기잔액, Dbs=null; Ds4=JGG)
        var dj = dt.NewRow();
        // The balance row puts the earlier balance in both Cbt and Cs3 and the later one in Dbt
        // and Ds4. Cbs and Dbs are always blank.
        dj["Cbt"] = jjg != 0 ? (object)jjg : DBNull.Value;
        dj["Cbs"] = DBNull.Value;
        dj["Cs3"] = jjg != 0 ? (object)jjg : DBNull.Value;
        dj["Name1"] = "잔액";
        dj["Ds4"] = jgg != 0 ? (object)jgg : DBNull.Value;
        dj["Dbs"] = DBNull.Value;
        dj["Dbt"] = jgg != 0 ? (object)jgg : DBNull.Value;
        dj["IsSubtotal"] = true;
        dt.Rows.Add(dj);

        // 합계 = 소계 + 잔액
        decimal tCbt = sCbt + jjg, tCbs = sCbs, tCs3 = sCs3 + jjg;
        decimal tDs4 = sDs4 + jgg, tDbs = sDbs, tDbt = sDbt + jgg;
        var dk = dt.NewRow();
        dk["Cbt"] = tCbt != 0 ? (object)tCbt : DBNull.Value;
        dk["Cbs"] = tCbs != 0 ? (object)tCbs : DBNull.Value;
        dk["Cs3"] = tCs3 != 0 ? (object)tCs3 : DBNull.Value;
        dk["Name1"] = "합계";
        dk["Ds4"] = tDs4 != 0 ? (object)tDs4 : DBNull.Value;
        dk["Dbs"] = tDbs != 0 ? (object)tDbs : DBNull.Value;
        dk["Dbt"] = tDbt != 0 ? (object)tDbt : DBNull.Value;
        dk["IsSubtotal"] = true;
        dt.Rows.Add(dk);
        // Rows come out in a fixed order: accounts, subtotal, balance, total.
        return dt;
    }

    /// <summary>
    /// Carries the four query results out of the dialog's background work to the code that builds
    /// the grid. The table properties default to empty tables.
    /// </summary>
    private sealed class DsumQueryResult
    {
        public DataTable Hsum { get; init; } = new();
        public DataTable Htsum { get; init; } = new();
        public decimal Jjg { get; init; }
        public decimal Jgg { get; init; }
    }
}
