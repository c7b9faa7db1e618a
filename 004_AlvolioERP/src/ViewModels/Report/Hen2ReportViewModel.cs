/*
 * Produces a cash book for a date range. SearchAsync first gets the carried-forward balance from
 * CalcPreviousBalanceAsync. It then runs the period query in a busy dialog and hands both results
 * to BuildDisplayRows. That method emits an opening row, one row per entry with a running balance,
 * and, through AddMonthlyRows, a monthly and a cumulative total after each month. StartDate and
 * EndDate default to the current month and feed both queries.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Data;
using System.Windows;

namespace Alvolio.ERP.ViewModels.Report;

public partial class Hen2ReportViewModel : ObservableObject
{
    private readonly Services.PermissionService? _perm;

    [ObservableProperty] private DateTime _startDate;
    [ObservableProperty] private DateTime _endDate;
    [ObservableProperty] private DataView? _rowsView;
    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private string _statusText = "대기중";
    /// <summary>
    /// Holds the opening balance from the latest search; it is only read right after being set.
    /// </summary>
    private decimal _prevBalance;

    public string ReportTitle => "현금출납장";
    public bool CanPrint => _perm?.Has("회계인쇄.조회") ?? true;

    public Hen2ReportViewModel(Services.PermissionService? perm = null)
    {
        _perm = perm;
        var today = DateTime.Today;
        _startDate = new DateTime(today.Year, today.Month, 1);
        _endDate = new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));
    }

    /// <summary>
    /// Opening balance: the sum of igh+mtig-tgh-mitg over every jepoh row up to the end of the
    /// previous year, plus ig minus tg of gu1='0' rows from January 1 of StartDate's year to the
    /// day before StartDate. When StartDate is January 1, prevDay falls before currYearStart, the
    /// BETWEEN range is empty, and only the prior-year sum counts.
    /// </summary>
    private async Task<decimal> CalcPreviousBalanceAsync()
    {
        var prevYearEnd = $"{StartDate.Year - 1:D4}-12-31";
        var currYearStart = $"{StartDate.Year:D4}-01-01";
        var prevDay = StartDate.AddDays(-1).ToString("yyyy-MM-dd");

        // IFNULL keeps the aggregate at 0 when no rows match, and an aggregate without GROUP BY
        // always returns one row, so Rows[0] exists.
        var dtBal = await CalrirenDB.DtAsync(
            "SELECT IFNULL(SUM(igh+mtig-tgh-mitg),0) AS bal FROM jepoh WHERE jdate <= '" + prevYearEnd + "'");
        var prevYearBal = Calriren.CalrirenVal(Calriren.CalrirenNull(dtBal.Rows[0]["bal"]));

        var dtMove = await CalrirenDB.DtAsync(
            "SELECT IFNULL(SUM(ig),0) AS yig, IFNULL(SUM(tg),0) AS ytg"
            + $" FROM jepoh WHERE gu1='0' AND jdate BETWEEN '{currYearStart}' AND '{prevDay}'");
        var chongGem = Calriren.CalrirenVal(Calriren.CalrirenNull(dtMove.Rows[0]["yig"]));
        var chongTg = Calriren.CalrirenVal(Calriren.CalrirenNull(dtMove.Rows[0]["ytg"]));

        return prevYearBal + chongGem - chongTg;
    }

    private string BuildQuery()
    {
        var start = StartDate.ToString("yyyy-MM-dd");
        var end = EndDate.ToString("yyyy-MM-dd");
        // Only gu1='0' entries inside the range are read. The date-first ordering is required,
        // because BuildDisplayRows detects a month change by comparing each row's month with the
        // previous row's.
        return "SELECT J.jdate, J.code, J.id, J.gu, J.no1, J.no2, J.ig, J.tg, J.gucode,"
            + " IFNULL(B.jname,'') AS jname, IFNULL(J.jname,'') AS kname, IFNULL(G.name,'') AS gname"
            + " FROM jepo J LEFT JOIN jeak B ON J.code=B.code AND J.id=B.id"
            + " LEFT JOIN acco A ON J.code=A.code LEFT JOIN gere G ON J.gucode=G.code"
            + $" WHERE J.gu1='0' AND (J.jdate BETWEEN '{start}' AND '{end}')"
            + " ORDER BY J.jdate, J.gu, J.no1, J.no2";
    }

    private DataTable BuildDisplayRows(DataTable src, decimal prevBalance)
    {
        var dt = new DataTable();
        dt.Columns.Add("Jdate", typeof(string));
        dt.Columns.Add("Jeok", typeof(string));
        dt.Columns.Add("Ig", typeof(object));
        dt.Columns.Add("Tg", typeof(object));
        dt.Columns.Add("Jgem", typeof(decimal));
        dt.Columns.Add("IsSubtotal", typeof(bool));
        dt.Columns.Add("RowKind", typeof(string));

        // balance starts at the carried-forward amount. The cumulative totals start at zero, so
        // they cover only entries from StartDate on, not from the start of the year.
        var balance = prevBalance;
        var mIG = 0m;
        var mTg = 0m;
        var yIG = 0m;
        var yTg = 0m;
        string? curMonth = null;

        // 전기이월 row
        var prevRow = dt.NewRow();
        prevRow["Jdate"] = "";
        prevRow["Jeok"] = "전기이월";
        prevRow["Ig"] = 0m;
        prevRow["Tg"] = 0m;
        prevRow["Jgem"] = prevBalance;
        prevRow["IsSubtotal"] = true;
        prevRow["RowKind"] = "prev";
        dt.Rows.Add(prevRow);

        for (var i = 0; i < src.Rows.Count; i++)
        {
            var row = src.Rows[i];
            var jdate = Calriren.CalrirenNull(row["jdate"]);
            var gu = Calriren.CalrirenNull(row["gu"]);
            var no2 = Calriren.CalrirenNull(row["no2"]);
            var jname = Calriren.CalrirenNull(row["jname"]);
            var kname = Calriren.CalrirenNull(row["kname"]);
            var gname = Calriren.CalrirenNull(row["gname"]);
            var ig = Calriren.CalrirenVal(Calriren.CalrirenNull(row["ig"]));
            var tg = Calriren.CalrirenVal(Calriren.CalrirenNull(row["tg"]));

            // A non-numeric no2 leaves no2i at 0, so it still passes the below-10 tests.
            int.TryParse(no2, out var no2i);
            string jeok;
            // gu "1" or "2" with no2 below 10 gives a prefixed gname. Any other entry uses jname,
            // falling back to kname when jname is empty.
            if (gu == "1" && no2i < 10)
                jeok = "입금-" + gname;
            else if (gu == "2" && no2i < 10)
                jeok = "지급-" + gname;
            else if (jname == "")
                jeok = kname;
            else
                jeok = jname;

            // The first seven characters serve as the month key, which for a yyyy-MM-dd string is
            // the year and month; shorter strings are used whole.
            var yyyymm = jdate.Length >= 7 ? jdate.Substring(0, 7) : jdate;

            // When the key changes, the finished month's pair is written before the new entry, and
            // only the monthly sums are reset.
            if (curMonth != null && yyyymm != curMonth)
            {
                AddMonthlyRows(dt, curMonth, mIG, mTg, yIG, yTg);
                mIG = 0; mTg = 0;
            }
            curMonth = yyyymm;

            // With an opening balance of 1000, an entry with ig 300 gives 1300; a following entry
            // with tg 500 gives 800.
            balance += ig - tg;
            mIG += ig; mTg += tg;
            yIG += ig; yTg += tg;

            var dr = dt.NewRow();
            dr["Jdate"] = jdate;
            dr["Jeok"] = jeok;
            // Zero amounts are blank on entry rows, while subtotal rows keep their zeros.
            dr["Ig"] = ig == 0 ? DBNull.Value : (object)ig;
            dr["Tg"] = tg == 0 ? DBNull.Value : (object)tg;
            dr["Jgem"] = balance;
            dr["IsSubtotal"] = false;
            dr["RowKind"] = "data";
            dt.Rows.Add(dr);
        }

        // Flushes the last month. An empty result yields only the opening row; otherwise the loop
        // has set curMonth.
        if (src.Rows.Count > 0)
            AddMonthlyRows(dt, curMonth!, mIG, mTg, yIG, yTg);

        return dt;
    }

    /// <summary>
    /// Both rows carry the month key in Jdate and leave Jgem empty, so only entry rows and the
    /// opening row show a balance.
    /// </summary>
    private static void AddMonthlyRows(DataTable dt, string month, decimal miG, decimal mTg, decimal yiG, decimal yTg)
    {
        var r1 = dt.NewRow();
        r1["Jdate"] = month;
        r1["Jeok"] = "월계";
        r1["Ig"] = miG;
        r1["Tg"] = mTg;
        r1["Jgem"] = DBNull.Value;
        r1["IsSubtotal"] = true;
        r1["RowKind"] = "monthly";
        dt.Rows.Add(r1);

        var r2 = dt.NewRow();
        r2["Jdate"] = month;
        r2["Jeok"] = "누계";
        r2["Ig"] = yiG;
        r2["Tg"] = yTg;
        r2["Jgem"] = DBNull.Value;
        r2["IsSubtotal"] = true;
        r2["RowKind"] = "cumul";
        dt.Rows.Add(r2);
    }

    private bool CanSearch() => CanPrint;

    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync()
    {
        try
        {
            StatusText = "조회중...";
            // Runs before the busy dialog and without its cancellation token; a failure here goes
            // straight to the catch block.
            _prevBalance = await CalcPreviousBalanceAsync();
            var sql = BuildQuery();

            var dt = await Alvolio.ERP.Views.Dialogs.CalrirenBusyDialog.RunAsync(
                Application.Current.MainWindow, "현금출납장 조회중...",
                async (progress, subProgress, ct) =>
                {
                    subProgress.Report("전표 조회...");
                    progress.Report(10);
                    var r = await CalrirenDB.DtAsync(sql, ct);
                    progress.Report(100);
                    subProgress.Report("완료");
                    return r;
                });

            // A null result is reported as cancelled and keeps the earlier rows, even though
            // _prevBalance was already updated.
            if (dt == null) { StatusText = "취소됨"; return; }

            var display = BuildDisplayRows(dt, _prevBalance);
            RowsView = display.DefaultView;
            // Counts source entries only, not the opening row or the subtotal rows.
            RecordCount = dt.Rows.Count;
            StatusText = dt.Rows.Count == 0
                ? $"조회완료 — 결과 없음 · {StartDate:yyyy-MM-dd} ~ {EndDate:yyyy-MM-dd}"
                : $"조회완료 — {dt.Rows.Count}건 · {StartDate:yyyy-MM-dd} ~ {EndDate:yyyy-MM-dd}";
        }
        catch (Exception ex)
        {
            StatusText = "조회 실패: " + ex.Message;
            MessageBox.Show("현금출납장 조회 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
