/*
 * Checks the ERP report view models against small data sets in the shared test database. Each
 * database fact empties the tables it touches, inserts rows whose totals can be worked by hand,
 * then calls a public method or a private query builder or calculation through reflection. Private
 * async calculations return tuples, which AwaitTuple exposes by position. The static MergeJgRows
 * is invoked directly on a current-period list and a prior-period list. One fact checks print
 * settings stored as JSON under a temporary XDG_CONFIG_HOME, without the database.
 */
using System.Data;
using System.Reflection;
using System.Runtime.CompilerServices;
using Alvolio;
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.ViewModels.Report;

namespace Alvolio.Tests;

/// <summary>
/// ERP reports on seeded rows, through the report view models as the pages use them.
/// Searches that run inside the busy dialog are followed through the query and the reshaping
/// they run (private methods, reached by reflection); no WPF type is on any path.
/// </summary>
[Collection("db")]
public class ReportTests
{
    /// <summary>
    /// No parameters are bound; every value is written into the SQL text.
    /// </summary>
    private static Task Exec(string sql) => CalrirenDB.ExecuteAsync(sql);

    /// <summary>
    /// Runs EnsureAsync before deleting, so the tables exist. Every listed table is emptied, so
    /// rows from earlier facts in the "db" collection cannot change the totals.
    /// </summary>
    private static async Task ResetAsync(params string[] tables)
    {
        await TestDb.EnsureAsync();
        foreach (var t in tables) await Exec($"DELETE FROM {t}");
    }

    /// <summary>
    /// Looks up a non-public instance method on the runtime type and invokes it. Throws if the name
    /// is missing or overloaded.
    /// </summary>
    private static object? Call(object target, string name, params object?[] args) =>
        target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args);

    private static async Task<ITuple> AwaitTuple(object? task)
    {
        // Awaiting first surfaces any exception from the task. Result is then read by reflection
        // because the tuple type is not named here, and ITuple allows positional indexing.
        await (Task)task!;
        return (ITuple)task.GetType().GetProperty("Result")!.GetValue(task)!;
    }

    /// <summary>
    /// MergeJgRows is static and changes the first list in place; the single-row asserts after each
    /// call read the merged list.
    /// </summary>
    private static void Merge<T>(Type vm, List<T> dg, List<T> jg) =>
        vm.GetMethod("MergeJgRows", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [dg, jg]);

    // CalcCommand names MessageBox on its failure path, so the test process can't JIT it: the
    // statement is followed through the period computation and the merge that it chains.
    [Fact]
    public async Task ProfitAndLoss_Periods_ComputeSalesCostAndAccountGroups()
    {
        // In the period: sales 1000 (credit on 001), purchases 600 (debit on 006), admin cost 150
        // on 521, interest income 30 on 421 and interest cost 20 on 531. The rows dated the year
        // before feed only the prior period.
        await ResetAsync("acco", "jepo", "sang", "tsan", "mtig");
        await Exec("INSERT INTO acco (code,name,name1,gubu1) VALUES ('521','급여','급여','52'),('421','이자수익','이자수익','42'),('531','이자비용','이자비용','53')");
        await Exec("INSERT INTO jepo (jdate,gu,no1,no2,code,tg,ig) VALUES " +
                   "('2026-03-05','1',1,1,'001',0,1000),('2026-03-05','1',1,2,'006',600,0),('2026-03-06','1',2,1,'521',150,0)," +
                   "('2026-03-07','1',3,1,'421',0,30),('2026-03-08','1',4,1,'531',20,0)," +
                   "('2025-03-05','1',1,1,'001',0,500),('2025-03-06','1',2,1,'521',70,0)");
        // Stock of 10 at 2 each now; a sale of 3 on 2026-03-10 means 13 were held before it.
        await Exec("INSERT INTO sang (scode,sname,jeg,ig) VALUES (1,'재고품',10,2)");
        // A sale inside the period: rolling it back gives 13 units at opening, 13 × 2 = 26, and 10
        // × 2 = 20 at closing.
        await Exec("INSERT INTO tsan (mgu,mday,no1,no2,scode,su) VALUES (21,'2026-03-10',1,1,1,3)");

        var vm = new PnlReportViewModel();
        // Positions read below: 0 sales, 1 cost of sales, 2 admin cost, 3 admin detail rows, 4
        // interest income, 6 interest cost.
        var cur = await AwaitTuple(Call(vm, "CalcPeriodAsync", "2026-03-01", "2026-03-31"));
        // Cost of sales = opening stock 26 + purchases 600 - closing stock 20.
        Assert.Equal(new object?[] { 1000m, 606m, 150m, 30m, 20m }, new[] { cur[0], cur[1], cur[2], cur[4], cur[6] });
        // The prior period has no purchases and no stock movements, so opening and closing stock
        // are both 20 and cost of sales is 20 + 0 − 20 = 0.
        var prev = await AwaitTuple(Call(vm, "CalcPeriodAsync", "2025-03-01", "2025-12-31"));
        Assert.Equal(new object?[] { 500m, 0m, 70m }, new[] { prev[0], prev[1], prev[2] });

        var admin = (List<PnlDetailRow>)cur[3]!;
        Merge(typeof(PnlReportViewModel), admin, (List<PnlDetailRow>)prev[3]!);
        // After the merge, the one admin row carries 150 current and 70 prior, compared by value
        // equality.
        Assert.Equal(new PnlDetailRow("521", "급여", 150m, 70m), Assert.Single(admin));

        // Without stock, sales and purchases come from the slips (mtig gs) instead.
        await Exec("INSERT INTO mtig (mgu,mday,no1,gs) VALUES (21,'2026-03-11',1,700),(11,'2026-03-12',1,400)");
        // ZeroStock is set on the same view model and read when CalcPeriodAsync runs, so the stock
        // rows seeded above no longer count.
        vm.ZeroStock = true;
        var slips = await AwaitTuple(Call(vm, "CalcPeriodAsync", "2026-03-01", "2026-03-31"));
        Assert.Equal(new object?[] { 700m, 400m }, new[] { slips[0], slips[1] });
    }

    [Fact]
    public async Task BalanceSheet_Blocks_BalanceEachGroupUpToTheDate()
    {
        // Asset 112: 100 + 1000 − 200 = 900 at the later date. Liability 211: 300 credit, with the
        // 999 slip falling after that date.
        await ResetAsync("acco", "jepo", "sang", "tsan");
        await Exec("INSERT INTO acco (code,name,name1,gubu1) VALUES ('112','보통예금','보통예금','11'),('211','외상매입금','외상매입금','21')");
        await Exec("INSERT INTO jepo (jdate,gu,no1,no2,code,tg,ig) VALUES " +
                   "('2026-03-01','1',1,1,'112',1000,200),('2026-03-02','1',2,1,'211',0,300),('2026-04-03','1',3,1,'211',0,999)," +
                   "('2025-12-01','1',1,1,'112',100,0)");

        var vm = new BsReportViewModel();
        // Balances run from the first slip up to the date: assets debit minus credit, liabilities the
        // other way round; later slips do not count.
        var asset = await AwaitTuple(Call(vm, "GetBlockAsync", "2026-03-31", "11", true));
        // Passing false reverses the sign, giving 300 credit − 0 debit = 300.
        var debt = await AwaitTuple(Call(vm, "GetBlockAsync", "2026-03-31", "21", false));
        // Only the 100 slip lies on or before the earlier date, so the prior block is 100.
        var prior = await AwaitTuple(Call(vm, "GetBlockAsync", "2025-12-31", "11", true));
        Assert.Equal(new object?[] { 900m, 300m, 100m }, new[] { asset[0], debt[0], prior[0] });

        // Index 1 is the per-account detail list. After merging, account 112 carries 900 current
        // and 100 prior.
        var rows = (List<BsDetailRow>)asset[1]!;
        Merge(typeof(BsReportViewModel), rows, (List<BsDetailRow>)prior[1]!);
        Assert.Equal(new BsDetailRow("112", "보통예금", 900m, 100m), Assert.Single(rows));
    }

    [Fact]
    public async Task DailyBusinessReport_Refresh_SumsTheDayAndTheMonth()
    {
        await ResetAsync("mtig", "gere", "jepo", "jepoh");
        await Exec("INSERT INTO gere (code,name) VALUES (501,'매입처'),(502,'매출처')");
        // Worked: day purchases are one slip of 800. Day sales are one slip with gs 500, total 500
        // + 50 = 550 and ig 200. Month sales are 500 + 1000 = 1500 over 2 slips.
        await Exec("INSERT INTO mtig (mgu,mday,no1,code,gs,vat,ig,dcg) VALUES " +
                   "(11,'2026-03-20',1,501,800,80,0,0),(21,'2026-03-20',1,502,500,50,200,10)," +
                   "(21,'2026-03-02',2,502,1000,100,0,0)");

        var vm = new IboReportViewModel { TargetDate = new DateTime(2026, 3, 20) };
        await vm.RefreshAsync();

        // Only the leading year of StatusText is checked.
        Assert.StartsWith("2026", vm.StatusText);
        Assert.Equal((1, 800m), (vm.BuyDay.Cnt, vm.BuyDay.Gs));
        Assert.Equal((1, 500m, 550m, 200m), (vm.SelDay.Cnt, vm.SelDay.Gs, vm.SelDay.Total, vm.SelDay.Ig));
        Assert.Equal((2, 1500m), (vm.SelMonth.Cnt, vm.SelMonth.Gs));
        // Day sales minus day purchases: 500 − 800 = −300.
        Assert.Equal(-300m, vm.DayProfit);
        // SelRows lists the day's sales slips, with the customer name taken from gere.
        Assert.Equal("매출처", Assert.Single(vm.SelRows).Name);
    }

    [Fact]
    public async Task StockLedger_Query_RollsStockBackToTheBaseDate()
    {
        await ResetAsync("sang", "sangc", "tsan", "sagu");
        await Exec("INSERT INTO sang (scode,gcode,sname,ig) VALUES (1,'001','볼트',5),(2,'001','너트',3)");
        await Exec("INSERT INTO sangc (scode,cno,cjg,cbo) VALUES (1,1,10,'A-1'),(2,1,0,'')");
        // After the base date: 4 sold (back in stock then) and 6 bought (not yet held then).
        await Exec("INSERT INTO tsan (mgu,mday,no1,no2,scode,su,cno) VALUES (21,'2026-03-10',1,1,1,4,1),(11,'2026-03-11',1,1,1,6,1),(21,'2026-03-01',2,1,1,9,1)");

        // Worked: current stock 10 + 4 sold after the base date − 6 bought after it = 8. The sale
        // of 9 predates the base date and stays counted.
        var vm = new JegoReportViewModel { BaseDate = new DateTime(2026, 3, 5), SelectedStorage = 1 };
        // BuildQuery only returns SQL text, which is run here with DtAsync.
        var dt = await CalrirenDB.DtAsync((string)Call(vm, "BuildQuery")!);

        // Product 2 has no stock at the base date and is left out unless all products are asked for.
        var row = Assert.Single(dt.Rows.Cast<DataRow>());
        // Convert handles whatever numeric types the provider returns for scode and hjg.
        Assert.Equal((1L, 8m, "A-1"), (Convert.ToInt64(row["scode"]), Convert.ToDecimal(row["hjg"]), (string)row["cbo"]));
        vm.AllProducts = true;
        // AllProducts is read when the query is built, so BuildQuery is called again.
        Assert.Equal(2, (await CalrirenDB.DtAsync((string)Call(vm, "BuildQuery")!)).Rows.Count);
    }

    [Fact]
    public async Task SalesByCustomerAndProductReports_Detail_ListTheMonthsLines()
    {
        await ResetAsync("mtig", "tsan", "gere", "sang");
        await Exec("INSERT INTO gere (code,gcode,name) VALUES (501,'001','가나상사')");
        await Exec("INSERT INTO sang (scode,sname,kug,unit) VALUES (7,'볼트','M8','EA')");
        await Exec("INSERT INTO mtig (mgu,mday,no1,code) VALUES (21,'2026-03-10',1,501),(21,'2026-04-02',2,501),(11,'2026-03-11',3,501)");
        await Exec("INSERT INTO tsan (mgu,mday,no1,no2,scode,sname,kug,unit,su,tg,tgem,ig,igem) VALUES " +
                   "(21,'2026-03-10',1,1,7,'볼트','M8','EA',3,100,300,60,180),(21,'2026-04-02',2,1,7,'볼트','M8','EA',1,100,100,60,60)," +
                   "(11,'2026-03-11',3,1,7,'볼트','M8','EA',5,60,300,60,300)");

        var byCustomer = new TsangReportViewModel { BaseDate = new DateTime(2026, 4, 30) };
        // With a month given, only that month's sales lines are listed: one. The mgu 11 purchase
        // slip is never listed.
        await byCustomer.LoadDetailAsync(501, "가나상사", "2026-03");
        Assert.Single(byCustomer.DetailRows);
        // Without a month, both sales up to BaseDate are listed.
        await byCustomer.LoadDetailAsync(501, "가나상사");
        Assert.Equal(2, byCustomer.DetailRows.Count);
        // a cell picked while the last one's lines still load lists only its own lines
        var earlier = byCustomer.LoadDetailAsync(501, "가나상사", "2026-03");
        await byCustomer.LoadDetailAsync(501, "가나상사");
        // The earlier task finishes last, yet DetailRows still holds the two lines of the later,
        // full-range load.
        await earlier;
        Assert.Equal(2, byCustomer.DetailRows.Count);

        var byProduct = new SgemReportViewModel { BaseDate = new DateTime(2026, 4, 30) };
        // The request for one month is overtaken by the request for the other month. Only the
        // later month's line is kept: 3 × 100 = 300 to the customer.
        earlier = byProduct.LoadDetailAsync(7, "볼트", "2026-04");
        await byProduct.LoadDetailAsync(7, "볼트", "2026-03");
        await earlier;
        var line = Assert.Single(byProduct.DetailRows);
        Assert.Equal(("가나상사", "M8", 3m, 300m), (line.GereName, line.Kug, line.Su, line.Gem));
    }

    [Fact]
    public async Task AccountLedger_QueryAndRows_SubtotalEachAccount()
    {
        await ResetAsync("acco", "jepo", "jeak");
        await Exec("INSERT INTO acco (code,name,name1,gubu1) VALUES ('100','현금','현금','11'),('521','급여','급여','52')");
        await Exec("INSERT INTO jeak (code,id,jname) VALUES ('521','01','3월 급여')");
        await Exec("INSERT INTO jepo (jdate,gu,no1,no2,code,id,tg,ig,jname) VALUES " +
                   "('2026-03-02','1',1,1,'100','',0,500,'입금'),('2026-03-03','1',2,1,'100','',200,0,'출금')," +
                   "('2026-03-25','1',3,1,'521','01',150,0,''),('2026-04-01','1',4,1,'521','01',99,0,'')");

        var vm = new GejungReportViewModel { StartDate = new DateTime(2026, 3, 1), EndDate = new DateTime(2026, 3, 31) };
        var src = await CalrirenDB.DtAsync((string)Call(vm, "BuildQuery", true, true, null, null)!);
        // Reshapes the query rows and adds a subtotal row after each account. Jeok takes the jeak
        // memo when code and id match one, and the slip's jname otherwise.
        var rows = ((DataTable)Call(vm, "BuildDisplayRows", src, true, true)!).Rows.Cast<DataRow>().ToList();

        Assert.Equal(new[] { "입금", "출금", "소계", "3월 급여", "소계" }, rows.Select(r => (string)r["Jeok"]));
        // The cash subtotal sums credit 500 and debit 200. The slip dated after the end date is
        // not included.
        Assert.Equal((500m, 200m), ((decimal)rows[2]["Ig"], (decimal)rows[2]["Tg"]));
        Assert.Equal(150m, (decimal)rows[4]["Tg"]);
        Assert.True((bool)rows[4]["IsSubtotal"]);

        // One account only.
        var one = await CalrirenDB.DtAsync((string)Call(vm, "BuildQuery", false, true, new AccoItem(521, "급여"), null)!);
        // Narrowing to one account leaves only the 521 slip within the dates; code comes back as
        // text.
        Assert.Equal("521", Assert.Single(one.Rows.Cast<DataRow>())["code"]);
    }

    [Fact]
    public async Task SlipList_QueryAndRows_NameTheKindAndTheText()
    {
        await ResetAsync("acco", "jepo", "jeak", "gere");
        await Exec("INSERT INTO acco (code,name,name1,gubu1) VALUES ('100','현금','현금','11'),('108','외상매출금','외상매출금','11'),('521','급여','급여','52')");
        await Exec("INSERT INTO jeak (code,id,jname) VALUES ('521','01','3월 급여')");
        await Exec("INSERT INTO gere (code,name) VALUES (501,'가나상사')");
        await Exec("INSERT INTO jepo (jdate,gu,gu1,no1,no2,code,id,tg,ig,gucode,jname) VALUES " +
                   "('2026-03-02','1','0',1,1,'100','',0,500,0,'현금입금'),('2026-03-03','1','1',2,1,'108','',300,0,501,'외상')," +
                   "('2026-03-04','0','1',3,1,'521','01',0,200,0,''),('2026-04-01','1','1',4,1,'521','01',9,0,0,'')");

        var vm = new JlistReportViewModel { StartDate = new DateTime(2026, 3, 1), EndDate = new DateTime(2026, 3, 31) };
        var src = await CalrirenDB.DtAsync((string)Call(vm, "BuildQuery")!);
        var rows = ((DataTable)Call(vm, "BuildDisplayRows", src)!).Rows.Cast<DataRow>().ToList();

        // Each kind follows the gu and gu1 pair of its slip; the three slips give three different
        // kinds, and the slip after the end date is left out.
        Assert.Equal(new[] { "입금", "차변", "대변" }, rows.Select(r => (string)r["Jtype"]));
        // A standard memo (jeak) wins; otherwise the slip's own text, with the customer for gu 1/2.
        Assert.Equal(new[] { "현금입금", "외상 가나상사", "3월 급여" }, rows.Select(r => (string)r["Jeok"]));
        Assert.Equal(new[] { "현금", "외상매출금", "급여" }, rows.Select(r => (string)r["Aname"]));
        // Gname shows the customer for the slip with gucode 501, the memo id for the jeak-linked
        // slip, and empty otherwise.
        Assert.Equal(new[] { "", "가나상사", "01" }, rows.Select(r => (string)r["Gname"]));
        // A zero debit comes back as DBNull, not 0.
        Assert.Equal(DBNull.Value, rows[0]["Tg"]);
    }

    [Fact]
    public void PrintSettings_SavedAndLoaded_UnreadableFileGivesDefaults()
    {
        // CreateTempSubdirectory adds a random suffix to the prefix, so each run gets its own
        // folder.
        var home = Directory.CreateTempSubdirectory("wt16-prt").FullName;
        var old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        try
        {
            new SgemPrintSettings { Period = 2, SumPos = 1, Sort = 2 }.Save();
            var back = SgemPrintSettings.Load();
            Assert.Equal((2, 1, 2), (back.Period, back.SumPos, back.Sort));

            // Every JSON file Save wrote under the folder is overwritten with text that does not
            // parse. Load then gives all zero settings instead of throwing.
            foreach (var f in Directory.GetFiles(home, "*.json", SearchOption.AllDirectories))
                File.WriteAllText(f, "{ not json");
            var fresh = SgemPrintSettings.Load();
            Assert.Equal((0, 0, 0), (fresh.Period, fresh.SumPos, fresh.Sort));
        }
        finally
        {
            // Restored even when an assert fails; when the variable was unset before, old is null
            // and setting null removes it.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public async Task DailySums_Detail_FollowsTheTypeOfTheRowsShown()
    {
        await ResetAsync("mtig", "gere");
        await Exec("INSERT INTO mtig (mgu,mday,no1,code,gs) VALUES (11,'2026-03-20',1,0,800),(21,'2026-03-20',2,0,500)");
        // A day row of the default (daily, all types) result; the type is then switched to sales
        // without searching again, so the grid still shows the rows of both types.
        var rows = new DataTable();
        // Only the mday column is needed for the row view passed to LoadDetailAsync.
        rows.Columns.Add("mday");
        rows.Rows.Add("2026-03-20");
        var vm = new SitReportViewModel { ReportType = SitReportType.Sales };

        await (Task)Call(vm, "LoadDetailAsync", rows.DefaultView[0])!;

        Assert.Equal(new[] { "매입", "매출" }, vm.DetailRows.Select(r => r.MguText));
    }

    [Fact]
    public async Task StockLevels_Storages_NameAnUnnamedStorageByItsNumber()
    {
        await ResetAsync("sangc");
        await Exec("INSERT INTO sangc (scode,cno,cbo2) VALUES (1,1,NULL),(1,2,'본점')");

        // The constructor loads the storages; a second load beside it would fill the list from two threads.
        var vm = new JjgReportViewModel();
        // The constructor starts the load without returning a task. This polls up to 100 × 50 ms
        // until both storages appear, so a slow load fails the asserts instead of hanging.
        for (int i = 0; i < 100 && vm.StorageList.Count < 2; i++) await Task.Delay(50);

        // A storage with NULL cbo2 is named from its number padded to two digits; storage 2 keeps
        // its stored name.
        Assert.Contains(vm.StorageList, s => s.Cno == 1 && s.Name == "01창고");
        Assert.Contains(vm.StorageList, s => s.Cno == 2 && s.Name == "본점");
    }
}
