using Alvolio;

namespace Alvolio.Tests;

/// <summary>
/// The stock-level analysis window (SangJJAnalysisWindow): its tsan query and the SangJJCalc
/// figures it shows and charts. The window itself is WPF: its path is followed through the code.
/// </summary>
[Collection("db")]
public class HouseTests
{
    [Fact]
    public async Task StockAnalysis_QueryAndFiguresOnSeededSales()
    {
        await TestDb.EnsureAsync();
        const int scode = 917100;
        await CalrirenDB.ExecuteAsync("DELETE FROM tsan WHERE scode=@s", ("@s", scode));
        // 36 months before this one, one sale a month: 10 a month in the oldest year, 20, then 30;
        // in the last month also a sale in store 2, and a return (22) and a purchase (12) in store 1
        var today = DateTime.Today;
        for (int k = 1; k <= 37; k++)
        {
            var d = today.AddMonths(-k);
            decimal su = k == 37 ? 999 : k <= 12 ? 30 : k <= 24 ? 20 : 10;   // k=37 lies before the window
            await CalrirenDB.ExecuteAsync("INSERT INTO tsan (mgu,mday,no1,no2,scode,su,cno) VALUES (21,@d,917000,1,@s,@su,1)",
                ("@d", d.ToString("yyyy-MM-15")), ("@s", scode), ("@su", su));
        }
        string last = today.AddMonths(-1).ToString("yyyy-MM-16");
        await CalrirenDB.ExecuteAsync("INSERT INTO tsan (mgu,mday,no1,no2,scode,su,cno) VALUES (21,@d,917001,1,@s,500,2), (22,@d,917001,1,@s,12,1), (12,@d,917001,1,@s,6,1)",
            ("@d", last), ("@s", scode));

        // RunCalcAsync's query and parameters for 3 years, 3 months, store 1, the boxes as checked
        async Task<SangJJCalc.CalcResult> RunAsync(bool allStores, bool cut)
        {
            int cno = 1, yy = 3;
            var fromDate = today.AddYears(-yy);
            var toDate = today.AddMonths(-1);
            string tsanSql = $"SELECT SUBSTRING(mday,1,7) ym, " +
                             $"SUM(IF(mgu=21,su,0)) tsu, SUM(IF(mgu=22,su,0)) xt, SUM(IF(mgu=12,su,0)) xi " +
                             $"FROM tsan WHERE scode={scode}";
            if (!allStores && cno > 0) tsanSql += $" AND cno={cno}";
            tsanSql += $" AND mday BETWEEN '{fromDate:yyyy-MM}-00' AND '{toDate:yyyy-MM}-99'" + " GROUP BY ym";
            var tsan = await CalrirenDB.DtAsync(tsanSql);
            return SangJJCalc.Calc(tsan, new SangJJCalc.CalcParam(yy: yy, mm: 3, m0: today.Month, d0: today.Day, y0: today.Year,
                includeXtXi: cut, applyIqr: false));
        }

        var rr = await RunAsync(allStores: false, cut: false);
        Assert.Equal((120m, 240m, 360m), (rr.tt[1, 0], rr.tt[2, 0], rr.tt[3, 0]));
        Assert.Equal((120m, 0m, 480m), (rr.regA, rr.regB, rr.tty));   // the chart's regression line and the estimate
        Assert.Equal(40m, rr.tt[22, 5]);
        Assert.Equal(120m, rr.jj);   // three months of 40

        // with returns and purchases counted: the last month is 30 + 12 - 6
        Assert.Equal(366m, (await RunAsync(allStores: false, cut: true)).tt[3, 0]);
        // all stores: store 2's sale joins the last month
        Assert.Equal(860m, (await RunAsync(allStores: true, cut: false)).tt[3, 0]);
    }
}
