using System.Reflection;
using Alvolio;
using Alvolio.ERP;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels.House;
using Alvolio.House.Cad.Quantity;

namespace Alvolio.Tests;

/// <summary>
/// The ERP house estimate screen (HouseViewModel over HouseDbService, the house master tables
/// hname/hsan/gs, here in the ERP database that [HOUSE-DB] falls back to) and the stock-level
/// analysis window's query and figures. The product and customer pickers, the file dialog and the
/// window's chart are WPF: their paths are followed through the code.
/// </summary>
[Collection("db")]
public class HouseTests
{
    private const int Type = 917001, Type2 = 917002, Mall = 917;

    private static async Task SeedAsync()
    {
        await TestDb.EnsureAsync();
        await CalrirenDB.ExecuteAsync("DELETE FROM hname WHERE code IN (@a,@b)", ("@a", Type), ("@b", Type2));
        await CalrirenDB.ExecuteAsync("DELETE FROM hsan WHERE code=@a", ("@a", Type));
        await CalrirenDB.ExecuteAsync("DELETE FROM gs WHERE gcode=@g", ("@g", Mall));
        await CalrirenDB.ExecuteAsync("""
            INSERT INTO hname (code,name,width,length,height,hg1,hg2,bigo) VALUES
              (917001,'단동-6m',6,50,3.5,1.5,2.5,'테스트'), (917002,'연동-8m',8,40,4.2,2,2.2,NULL)
            """);
        // two sections: ceiling per length, an @A0 length spec, an @N1 reference, a [T..] block
        await CalrirenDB.ExecuteAsync("""
            INSERT INTO hsan (code,n1,sn,ku,un,ds,gs,dt,gk) VALUES
              (917001,1000,'골조','','식',0,'0','',''),
              (917001,1010,'서까래','파이프*25*6m','본',0,'[C{0}/0.5]+1','길이',''),
              (917001,1020,'가로대','파이프*25*6m','본',0,'5','','@A0'),
              (917001,1030,'클립','','개',0,'{0}*2','@1010',''),
              (917001,2000,'피복','','식',0,'0','',''),
              (917001,2010,'비닐','0.1mm','롤',0,'[T{0}*1.5/10]','길이','')
            """);
        await CalrirenDB.ExecuteAsync("""
            INSERT INTO gs (gcode,sn,ku,un,scode,sname,kug,unit,tg,ig) VALUES
              (917,'서까래','파이프*25*6m','본',91701,'파이프25','6m','본',1000,800),
              (917,'가로대','파이프*25*6m','본',91702,'파이프25','6m','본',999,1),
              (917,'가로대','파이프*25*12m','본',91703,'파이프25','12m','본',2000,1500),
              (917,'클립','','개',91704,'클립','','개',50.5,30)
            """);
    }

    private static HouseViewModel NewVm(TcpClientService? tcp = null)
        => new(new HouseDbService(), new AppState { MallCode = Mall }, tcp);

    private static async Task<HouseViewModel> ViewAndComputeAsync(TcpClientService? tcp = null)
    {
        var vm = NewVm(tcp);
        await vm.LoadHouseTypesAsync();
        vm.SelectedHouseType = vm.HouseTypes.Single(t => t.Code == Type);
        await WaitAsync(() => vm.Width == 6m);
        await vm.ViewCommand.ExecuteAsync(null);
        await vm.ComputeCommand.ExecuteAsync(null);
        return vm;
    }

    private static async Task WaitAsync(Func<bool> done)
    {
        for (int i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [Fact]
    public async Task HouseTypesAndHeader_LoadFromHname()
    {
        await SeedAsync();
        var vm = NewVm();

        await vm.LoadHouseTypesAsync();

        Assert.Equal("", vm.Message);
        Assert.Equal([Type, Type2], vm.HouseTypes.Select(t => t.Code).Where(c => c / 1000 == 917));
        Assert.Same(vm.HouseTypes[0], vm.SelectedHouseType);   // the first type's dimensions follow
        vm.SelectedHouseType = vm.HouseTypes.Single(t => t.Code == Type);
        await WaitAsync(() => vm.Bigo == "테스트");
        Assert.Equal((6m, 50m, 3.5m, 1.5m, 2.5m), (vm.Width, vm.Length, vm.Height, vm.Hg1, vm.Hg2));

        // another type: its dimensions, a NULL note read as ""
        vm.SelectedHouseType = vm.HouseTypes.Single(t => t.Code == Type2);
        await WaitAsync(() => vm.Width == 8m);
        Assert.Equal((40m, 4.2m, 2m, 2.2m, ""), (vm.Length, vm.Height, vm.Hg1, vm.Hg2, vm.Bigo));
    }

    [Fact]
    public async Task Compute_GivesTheCadCalculatorsQuantitiesAndPricesTheRows()
    {
        await SeedAsync();
        // a row that refers to a row below it
        await CalrirenDB.ExecuteAsync("INSERT INTO hsan (code,n1,sn,ku,un,ds,gs,dt,gk) VALUES (917001,1040,'고정구','','개',0,'{0}+1','@2010','')");
        var vm = await ViewAndComputeAsync();

        // the same rows through 006's calculator
        var rows = vm.Materials.Select(m => new HouseFormulaRow(m.N1, m.N1 == 1020 ? "파이프*25*6m" : m.Ku, m.Ds, m.Gs, m.Dt, m.Gk)).ToList();
        var cad = HouseQuantityCalculator.Calculate(6m, 50m, 1.5m, 2.5m, rows);
        Assert.Equal(cad.Select(r => (r.N1, r.Ku, r.Su)), vm.Materials.Select(m => (m.N1, m.Ku, m.Su)));
        Assert.Equal([0m, 101m, 5m, 202m, 1m, 0m, 7m], vm.Materials.Select(m => m.Su));

        // @A0: the rafter length 12 went into the spec, and that spec's price was read again
        var bar = vm.Materials.Single(m => m.N1 == 1020);
        Assert.Equal(("파이프*25*12m", 91703, 2000m, 10000m, 7500m), (bar.Ku, bar.Scode, bar.Tg, bar.Gem, bar.IGem));
        // amounts rounded up per row; a section's header row holds its subtotal
        Assert.Equal(10201m, vm.Materials.Single(m => m.N1 == 1030).Gem);   // 202 × 50.5
        Assert.Equal(101000m + 10000m + 10201m, vm.Materials.Single(m => m.N1 == 1000).Gem);
        Assert.Equal(121201m, vm.Total);
        Assert.StartsWith("계산 완료", vm.Message);

        // a second press with nothing changed gives 006's quantities again
        await vm.ComputeCommand.ExecuteAsync(null);
        Assert.Equal(cad.Select(r => (r.N1, r.Ku, r.Su)), vm.Materials.Select(m => (m.N1, m.Ku, m.Su)));
    }

    [Fact]
    public async Task SaveGs_StoresTheMallsPricesForRowsWithAProduct()
    {
        await SeedAsync();
        var vm = await ViewAndComputeAsync();
        // as a product pick leaves the row
        var vinyl = vm.Materials.Single(m => m.N1 == 2010);
        (vinyl.Scode, vinyl.Sname, vinyl.Kug, vinyl.Unit, vinyl.Tg, vinyl.Ig) = (91705, "비닐'0.1", "0.1mm", "롤", 30000m, 25000m);

        await vm.SaveGsCommand.ExecuteAsync(null);

        Assert.Equal("단가 저장 완료 — 4행", vm.Message);   // rows without a product are skipped
        Assert.Equal(5, Calriren.CalrirenInt(await CalrirenDB.ScalarAsync("SELECT COUNT(*) FROM gs WHERE gcode=@g", ("@g", Mall))));
        var again = NewVm();
        await again.LoadHouseTypesAsync();
        again.SelectedHouseType = again.HouseTypes.Single(t => t.Code == Type);
        await WaitAsync(() => again.Width == 6m);
        await again.ViewCommand.ExecuteAsync(null);
        var row = again.Materials.Single(m => m.N1 == 2010);
        Assert.Equal((91705, "비닐'0.1", 30000m, 25000m), (row.Scode, row.Sname, row.Tg, row.Ig));
        Assert.Equal(91702, again.Materials.Single(m => m.N1 == 1020).Scode);   // the 6m spec's own price stays
    }

    [Fact]
    public async Task Estimate_KenfPacketWritesTheQuoteThroughTheServer()
    {
        await using var link = await TestLink.StartAsync();
        await SeedAsync();
        var vm = await ViewAndComputeAsync(link.Tcp);
        // EstimateAsync after the customer picker: the next kcode, the packet, the send
        var dt = await CalrirenDB.DtAsync("SELECT MAX(kcode) FROM kenf");
        long kcode = dt.Rows[0][0] == DBNull.Value ? 1 : Convert.ToInt64(dt.Rows[0][0]) + 1;
        string packet = (string)typeof(HouseViewModel).GetMethod("BuildKenfPacket", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(vm, [kcode, 4711L])!;

        var reply = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        link.Tcp.PacketReceived += p => { if (p.StartsWith("KENF\u0011")) reply.TrySetResult(p); };
        await link.Tcp.SendAsync(packet);
        Assert.Equal("O", (await reply.Task.WaitAsync(TimeSpan.FromSeconds(5))).Split('\u0011')[2]);

        var head = (await CalrirenDB.DtAsync("SELECT code, bigo1, bg2 FROM kenf WHERE kcode=@k", ("@k", kcode))).Rows[0];
        Assert.Equal(("4711", "30일"), (head["code"].ToString(), head["bigo1"]));
        Assert.Equal([3.5m, 6m, 50m], head["bg2"].ToString()!.Split('_').Select(decimal.Parse));   // height_width_length
        var lines = (await CalrirenDB.DtAsync("SELECT no1, scode, sname, su, tgem FROM ksan WHERE kcode=@k ORDER BY no1", ("@k", kcode))).Rows
            .Cast<System.Data.DataRow>().Select(r => (Calriren.CalrirenInt(r["no1"]), Calriren.CalrirenNull(r["sname"]), Calriren.CalrirenDec(r["su"]))).ToList();
        // a settlement row (@#) before each later section and at the end; headers carry @@
        Assert.Equal([(1, "@@골조", 0m), (2, "파이프25", 101m), (3, "파이프25", 5m), (4, "클립", 202m), (5, "@#", 0m),
                      (6, "@@피복", 0m), (7, "비닐", 7m), (8, "@#", 0m)], lines);
        Assert.Equal(121201m, Calriren.CalrirenDec(await CalrirenDB.ScalarAsync(
            "SELECT SUM(tgem) FROM ksan WHERE kcode=@k AND no1 IN (2,3,4,7)", ("@k", kcode))));
    }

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
