/*
 * Computes a two-period income statement. CalcAsync runs CalcPeriodAsync once for the current
 * range and once for the prior range, and each run reads sales, purchases, stock value and three
 * groups of account totals from the database. The current run fills the Dg properties and the
 * detail row lists. The prior run fills the Jg properties and is then merged into those same lists
 * by account code. ZeroStock is read by every query helper: it switches sales and purchases to the
 * mtig table and forces stock to zero.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Report;

public partial class PnlReportViewModel : ObservableObject
{
    private readonly PermissionService? _perm;

    [ObservableProperty] private DateTime _curStart;
    [ObservableProperty] private DateTime _curEnd;
    [ObservableProperty] private DateTime _prevStart;
    [ObservableProperty] private DateTime _prevEnd;
    [ObservableProperty] private int    _curTerm  = 2;
    [ObservableProperty] private int    _prevTerm = 1;
    [ObservableProperty] private bool   _zeroStock;

    [ObservableProperty] private decimal _dg1, _dg2, _dg3, _dg4, _dg5, _dg6, _dg7, _dg8;
    [ObservableProperty] private decimal _dg9, _dg10, _dg11, _dg12, _dg13;

    [ObservableProperty] private decimal _jg1, _jg2, _jg3, _jg4, _jg5, _jg6, _jg7, _jg8;
    [ObservableProperty] private decimal _jg9, _jg10, _jg11, _jg12, _jg13;

    [ObservableProperty] private List<PnlDetailRow> _adminRows    = [];
    [ObservableProperty] private List<PnlDetailRow> _nonOpIncRows = [];
    [ObservableProperty] private List<PnlDetailRow> _nonOpExpRows = [];

    [ObservableProperty] private string _statusText = "대기중";
    private bool _calcDone = false;
    /// <summary>
    /// CalcDone is a plain getter over the field, so setting _calcDone raises no change
    /// notification.
    /// </summary>
    public bool CalcDone => _calcDone;
    /// <summary>
    /// Without a PermissionService, printing is allowed.
    /// </summary>
    public bool CanPrint => _perm?.Has("회계인쇄.조회") ?? true;

    private const string SalesCode = "001", PurchCode = "006";

public PnlReportViewModel(PermissionService? perm = null)
    {
        _perm = perm;
        InitDates();
    }

    /// <summary>
    /// If today is in month M of year Y, the current range is all of month M, and the prior range
    /// runs from the first of M in year Y-1 to 31 December of Y-1.
    /// </summary>
    private void InitDates()
    {
        var today = DateTime.Today;
        CurStart   = new DateTime(today.Year, today.Month, 1);
        CurEnd     = new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));
        PrevStart  = new DateTime(today.Year - 1, today.Month, 1);
        PrevEnd    = new DateTime(today.Year - 1, 12, 31);
    }

    [RelayCommand]
    private async Task CalcAsync()
    {
        try
        {
            StatusText = "집계중...";
            // Reset first so that a failure anywhere below leaves CalcDone false.
            _calcDone = false;

            string dFrom = CurStart.ToString("yyyy-MM-dd");
            string dTo   = CurEnd.ToString("yyyy-MM-dd");
            string jFrom = PrevStart.ToString("yyyy-MM-dd");
            string jTo   = PrevEnd.ToString("yyyy-MM-dd");

            // 당기
            var (dgSales, dgCoGs, dgAdmin, dgAdminRows,
                 dgNonInc, dgNonIncRows,
                 dgNonExp, dgNonExpRows) = await CalcPeriodAsync(dFrom, dTo);

            Dg1  = dgSales;
            Dg2  = dgCoGs;
            // Each line builds on the one before: with Dg1 1000 and Dg2 600, Dg3 is 400; less Dg4
            // 150 gives Dg5 250; adding Dg6 30 and subtracting Dg7 20 gives Dg8 260.
            Dg3  = Dg1 - Dg2;
            Dg4  = dgAdmin;
            Dg5  = Dg3 - Dg4;
            Dg6  = dgNonInc;
            Dg7  = dgNonExp;
            Dg8  = Dg5 + Dg6 - Dg7;
            // Dg9, Dg10 and Dg12 are fixed at zero, so Dg11 and Dg13 always equal Dg8.
            Dg9  = 0m;
            Dg10 = 0m;
            Dg11 = Dg8 + Dg9 - Dg10;
            Dg12 = 0m;
            Dg13 = Dg11 - Dg12;

            // These lists carry only current amounts here; their JgAmt values are filled by the
            // merge after the prior period is read.
            AdminRows    = dgAdminRows;
            NonOpIncRows = dgNonIncRows;
            NonOpExpRows = dgNonExpRows;

            // 전기
            var (jgSales, jgCoGs, jgAdmin, jgAdminRows,
                 jgNonInc, jgNonIncRows,
                 jgNonExp, jgNonExpRows) = await CalcPeriodAsync(jFrom, jTo);

            // Same chain as the current period. If the prior query throws, the Dg values above
            // have already been replaced while CalcDone stays false.
            Jg1  = jgSales;
            Jg2  = jgCoGs;
            Jg3  = Jg1 - Jg2;
            Jg4  = jgAdmin;
            Jg5  = Jg3 - Jg4;
            Jg6  = jgNonInc;
            Jg7  = jgNonExp;
            Jg8  = Jg5 + Jg6 - Jg7;
            Jg9  = 0m;
            Jg10 = 0m;
            Jg11 = Jg8 + Jg9 - Jg10;
            Jg12 = 0m;
            Jg13 = Jg11 - Jg12;

            // Every account of a group appears in both lists because the account query starts from
            // acco, so matching by code reaches every current row.
            MergeJgRows(AdminRows,    jgAdminRows);
            MergeJgRows(NonOpIncRows, jgNonIncRows);
            MergeJgRows(NonOpExpRows, jgNonExpRows);
            // The merge rewrites the lists in place; new lists make the bound grids show JgAmt.
            AdminRows    = [.. AdminRows];
            NonOpIncRows = [.. NonOpIncRows];
            NonOpExpRows = [.. NonOpExpRows];
            _calcDone = true;
            StatusText = $"집계완료 — 당기: {dFrom} ~ {dTo}  전기: {jFrom} ~ {jTo}";
        }
        catch (Exception ex)
        {
            StatusText = "집계 실패: " + ex.Message;
            System.Windows.MessageBox.Show(
                "손익계산서 집계 실패: " + ex.Message,
                "오류", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    private async Task<(decimal sales, decimal cogs,
                        decimal admin, List<PnlDetailRow> adminRows,
                        decimal nonInc, List<PnlDetailRow> nonIncRows,
                        decimal nonExp, List<PnlDetailRow> nonExpRows)>
        CalcPeriodAsync(string from, string to)
    {
        decimal sales = await GetSalesAsync(from, to);
        decimal purchase = await GetPurchaseAsync(from, to);

        // The day before the range start, so the stock value at the end of that day is the opening
        // stock.
        string lday = DateTime.Parse(from).AddDays(-1).ToString("yyyy-MM-dd");
        decimal stockBegin = ZeroStock ? 0m : await GetStockAsync(lday);
        decimal stockEnd   = ZeroStock ? 0m : await GetStockAsync(to);
        // Opening stock plus purchases minus closing stock: 100 + 500 - 150 gives 450.
        decimal cogs       = stockBegin + purchase - stockEnd;

        // Groups 52 and 53 take tg minus ig, while group 42 takes ig minus tg.
        var (admin,  adminRows)  = await GetAccoItemsAsync(from, to, "52", isDiffIgTg: false);
        var (nonInc, nonIncRows) = await GetAccoItemsAsync(from, to, "42", isDiffIgTg: true);
        var (nonExp, nonExpRows) = await GetAccoItemsAsync(from, to, "53", isDiffIgTg: false);

        return (sales, cogs, admin, adminRows, nonInc, nonIncRows, nonExp, nonExpRows);
    }

    private async Task<decimal> GetSalesAsync(string from, string to)
    {
        // With ZeroStock, the amount is the sum of gs over mtig rows with mgu 21. Otherwise it is
        // ig minus tg on ledger code SalesCode within the range.
        string sql = ZeroStock
            ? $"SELECT IFNULL(SUM(gs), 0) AS mt FROM mtig" +
              $" WHERE mgu = 21 AND mday BETWEEN @from AND @to"
            : $"SELECT IFNULL(SUM(ig - tg), 0) AS mt FROM jepo" +
              $" WHERE code = '{SalesCode}' AND jdate BETWEEN @from AND @to";

        var dt = await CalrirenDB.DtAsync(sql, ("@from", from), ("@to", to));
        // A result with no rows yields zero.
        return (dt?.Rows.Count ?? 0) > 0 ? Calriren.CalrirenVal(Calriren.CalrirenNull(dt!.Rows[0]["mt"])) : 0m;
    }

    private async Task<decimal> GetPurchaseAsync(string from, string to)
    {
        // Mirrors the sales query, using mgu 11 and the opposite sign, tg minus ig, on PurchCode.
        string sql = ZeroStock
            ? $"SELECT IFNULL(SUM(gs), 0) AS mt FROM mtig" +
              $" WHERE mgu = 11 AND mday BETWEEN @from AND @to"
            : $"SELECT IFNULL(SUM(tg - ig), 0) AS mt FROM jepo" +
              $" WHERE code = '{PurchCode}' AND jdate BETWEEN @from AND @to";

        var dt = await CalrirenDB.DtAsync(sql, ("@from", from), ("@to", to));
        return (dt?.Rows.Count ?? 0) > 0 ? Calriren.CalrirenVal(Calriren.CalrirenNull(dt!.Rows[0]["mt"])) : 0m;
    }

    private async Task<decimal> GetStockAsync(string lday)
    {
        // Rebuilds each item's quantity as of lday from S.jeg by reversing later movements: rows
        // with mgu above 20 add su back and the others subtract it, then the quantity is valued at
        // S.ig. With jeg 10, a later mgu 21 row of 3 and a later mgu 11 row of 5, the quantity is
        // 8, and at ig 2 the value is 16.
        const string sql =
            "SELECT IFNULL(SUM((S.jeg + IFNULL(T.xsu, 0)) * S.ig), 0) AS tsum " +
            " FROM sang S " +
            " LEFT JOIN (" +
            "   SELECT scode, SUM(IF(mgu > 20, su, -su)) AS xsu " +
            "     FROM tsan WHERE mday > @lday " +
            "       AND mgu IN (11, 12, 15, 21, 22, 25) " +
            "     GROUP BY scode " +
            " ) T ON S.scode = T.scode";

        var dt = await CalrirenDB.DtAsync(sql, ("@lday", lday));
        return (dt?.Rows.Count ?? 0) > 0 ? Calriren.CalrirenVal(Calriren.CalrirenNull(dt!.Rows[0]["tsum"])) : 0m;
    }

    private async Task<(decimal total, List<PnlDetailRow> rows)>
        GetAccoItemsAsync(string from, string to, string gubu1, bool isDiffIgTg)
    {
        string diffExpr = isDiffIgTg ? "(J.ig - J.tg)" : "(J.tg - J.ig)";
        // The date filter sits in the join condition, so accounts with no entries in range still
        // return a row with zero.
        string sql =
            $"SELECT A.code, A.name1, IFNULL(SUM({diffExpr}), 0) AS Ds" +
            $"  FROM acco A" +
            $"  LEFT JOIN jepo J ON A.code = J.code AND J.jdate BETWEEN @from AND @to" +
            $" WHERE A.gubu1 = @gubu1" +
            $" GROUP BY A.code, A.name1" +
            $" ORDER BY A.code";

        var dt = await CalrirenDB.DtAsync(sql, ("@from", from), ("@to", to), ("@gubu1", gubu1));
        decimal total = 0m;
        var rows = new List<PnlDetailRow>();
        if (dt != null)
            foreach (DataRow r in dt.Rows)
            {
                string v1 = Calriren.CalrirenNull(r["code"]);
                string v2 = Calriren.CalrirenNull(r["name1"]);
                decimal ds = Calriren.CalrirenVal(Calriren.CalrirenNull(r["Ds"]));
                total += ds;
                // JgAmt starts at zero and is set later by MergeJgRows.
                rows.Add(new PnlDetailRow(v1, v2, ds, 0m));
            }
        return (total, rows);
    }

    private static void MergeJgRows(List<PnlDetailRow> dgRows, List<PnlDetailRow> jgRows)
    {
        // Keyed by code with ordinal comparison; a repeated code keeps the last amount seen.
        var jgDict = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var r in jgRows) jgDict[r.Code] = r.DgAmt;

        for (int i = 0; i < dgRows.Count; i++)
        {
            // Prior amounts are read from the DgAmt of the prior rows. Codes missing there get
            // zero, and codes found only in the prior list are not added.
            decimal jgAmt = jgDict.TryGetValue(dgRows[i].Code, out var v) ? v : 0m;
            // Each record is replaced in place with a with-expression, so the caller's list itself
            // is changed.
            dgRows[i] = dgRows[i] with { JgAmt = jgAmt };
        }
    }
}
