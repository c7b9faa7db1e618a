using System.Collections;
using System.Reflection;
using Alvolio;
using Alvolio.ERP.Models;
using Alvolio.ERP.Services.Parsers;
using Alvolio.ERP.ViewModels.Doc;
using ClosedXML.Excel;

namespace Alvolio.Tests;

/// <summary>
/// The order and delivery screens against MariaDB and the CalrirenServer stand-in, wired as the
/// program wires them (AppState, TcpClientService, ConnectionService). Their commands open file
/// dialogs and message boxes, so each test drives the steps those commands run: the parser, the
/// view model's query, its packet builder and its reply handling.
/// </summary>
[Collection("db")]
public class OrderTests : IAsyncLifetime
{
    private TestLink _link = null!;
    /// <summary>
    /// Computed once, when the class is first used, as hours down to milliseconds. Every test in a
    /// run shares it, so only the letter prefix (C, D, I, T, S, U) tells their keys apart.
    /// </summary>
    private static readonly string Run = DateTime.Now.ToString("HHmmssfff");
    /// <summary>
    /// A yyyy-MM-dd string, compared with text columns and with properties such as Bdate.
    /// </summary>
    private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

    public async Task InitializeAsync() => _link = await TestLink.StartAsync();

    public async Task DisposeAsync() => await _link.DisposeAsync();

    /// <summary>
    /// Unlike the master-data helper, this one includes Static, so static non-public helpers are
    /// reachable too; Invoke ignores the target for a static method.
    /// </summary>
    private static object? Call(object target, string method, params object?[] args)
        => target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!
            .Invoke(target, args);

    /// <summary>
    /// Awaits the returned Task, then reads Result by reflection, because the method's result type
    /// is only known at run time. T must match that type or the cast throws InvalidCastException.
    /// </summary>
    private static async Task<T> CallAsync<T>(object target, string method, params object?[] args)
    {
        var task = (Task)Call(target, method, args)!;
        await task;
        return (T)task.GetType().GetProperty("Result")!.GetValue(task)!;
    }

    /// <summary>Sends a packet a view model built; its own OnTcpPacket sees the same reply.</summary>
    private async Task<string[]> SendAsync(string packet)
    {
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Every order screen replies under ORD, so the first ORD packet after the send is taken as
        // the reply.
        void Handler(string p) { if (p.StartsWith("ORD\u0011")) tcs.TrySetResult(p); }
        _link.Tcp.PacketReceived += Handler;
        try
        {
            await _link.Tcp.SendAsync(packet);
            // The split gives command, result code and status in that order; callers check element
            // 2 for O.
            return (await tcs.Task.WaitAsync(TimeSpan.FromSeconds(5))).Split('\u0011');
        }
        finally { _link.Tcp.PacketReceived -= Handler; }
    }

    private static Task<string> ScalarAsync(string sql, params (string, object?)[] prms) => CalrirenDB.ScalarAsync(sql, prms);

    /// <summary>An order of the given shop with one line and one delivery box of carrier gcode.</summary>
    private static async Task SeedOrderAsync(string xkey, int code, string gcode, string obno = "", int bex = 0, decimal fee = 3500)
    {
        // The header row holds buyer, recipient, address, the shop code, and an order time of
        // 10:00 today.
        await CalrirenDB.ExecuteAsync("INSERT INTO ord (xkey,gu,jdate,jname,jtel,bname,btel,bjuso,code) " +
            "VALUES (@x,0,@d,'구매자','010-1111-2222','받는분','010-3333-4444','서울시 중구 1',@c)",
            ("@x", xkey), ("@d", Today + " 10:00"), ("@c", code));
        // One line with key xkey_001, carrier group sg1 set to gcode, the optional waybill obno,
        // and ock 1.
        await CalrirenDB.ExecuteAsync("INSERT INTO osan (okey,xkey,osna,osu,otg,otgem,sg1,obno,ock) " +
            "VALUES (@o,@x,'주문상품',1,10000,10000,@g,@b,1)", ("@o", xkey + "_001"), ("@x", xkey), ("@g", gcode), ("@b", obno));
        // One box, no1 1, dated today. The fee goes into bgem1, bgem and bsgem, bex is as given,
        // and bgu1 is 선불.
        await CalrirenDB.ExecuteAsync("INSERT INTO ordbg (xkey,no1,gcode,bdate,bgem1,bgem2,bgem,bsgem,bex,bsu,bgu1,obno) " +
            "VALUES (@x,1,@g,@d,@f,0,@f,@f,@e,1,'선불',@b)",
            ("@x", xkey), ("@g", gcode), ("@d", Today), ("@f", fee), ("@e", bex), ("@b", obno));
    }

    [Fact]
    public async Task Order_SavedWithItems_ReloadsWithBoxFittedDeliveryRow()
    {
        await CalrirenDB.ExecuteAsync("DELETE FROM sang WHERE scode IN (99141,99142)");
        await CalrirenDB.ExecuteAsync("INSERT INTO sang (scode,sname,bkx,bky,bkz,bulk,bper,weight) VALUES " +
            "(99141,'상품A',20,20,20,40,1,1),(99142,'상품B',20,20,20,30,1,1)");
        await CalrirenDB.ExecuteAsync("DELETE FROM obox WHERE obn IN (9141,9142)");
        await CalrirenDB.ExecuteAsync("INSERT INTO obox (obn,obname,obx,oby,obz,obulk) VALUES " +
            "(9141,'소',30,30,30,100),(9142,'대',50,50,50,1000)");
        await CalrirenDB.ExecuteAsync("DELETE FROM ofee WHERE sg1='211'");
        // Products are 20×20×20 with bulk 40 and 30. Box 9141 is 30³ with bulk 100 and box 9142 is
        // 50³ with bulk 1000. Carrier 211 charges 4000 and 6000 for them.
        await CalrirenDB.ExecuteAsync("INSERT INTO ofee (sg1,obn,ofname,ofgem,ofw) VALUES " +
            "('211',9141,'소박스',4000,0),('211',9142,'대박스',6000,0)");

        var vm = new OrderManageViewModel(_link.App, _link.Tcp);
        // LoadAsync with null opens a blank new order.
        await vm.LoadAsync(null);
        Assert.True(vm.IsNew);
        vm.Jname = "주문자"; vm.Bname = "수령인"; vm.Bjuso = "부산시 1";
        vm.Osans.Add(new OsanItem { Scode = 99141, Osna = "상품A", Osu = 2, Otg = 1000, Otgem = 2000, Sg1 = "211" });
        vm.Osans.Add(new OsanItem { Scode = 99142, Osna = "상품B", Osu = 1, Otg = 500, Otgem = 500, Sg1 = "211" });
        // UpdateOsg sums the line totals, 2000 + 500 = 2500, which is checked again after the
        // reload.
        vm.UpdateOsg();
        // Two boxes are added by hand, so the first save writes two ordbg rows.
        vm.AddOrdbg(); vm.AddOrdbg();

        // SaveAsync: a new key of the day and user, then the A packet
        vm.Xkey = await CallAsync<string>(vm, "GenerateXkeyAsync");
        // The expected key is today's yyyyMMdd, the day's sequence 001, then a dash and the rest.
        Assert.StartsWith(DateTime.Now.ToString("yyyyMMdd") + "001-", vm.Xkey);
        var reply = await SendAsync((string)Call(vm, "BuildSavePacket", "A")!);
        Assert.Equal("O", reply[2]);
        // After the A save the screen switches to edit mode, so later saves send U.
        vm.IsNew = false;
        await vm.LoadAsync(vm.Xkey);
        // Line keys are the order key followed by _001 and _002, in entry order.
        Assert.Equal(new[] { vm.Xkey + "_001", vm.Xkey + "_002" }, vm.Osans.Select(o => o.Okey));
        Assert.Equal(2500m, vm.Osg);
        Assert.Equal("수령인", vm.Bname);
        Assert.Equal(2, vm.Ordbgs.Count);

        // automatic generation starts from no rows; box fitting: 2×40 + 30 = 110 overflows the
        // small box (100), so one large box at its fee, and the saved order keeps only that row
        vm.Ordbgs.Clear();
        // The product-size data comes back as an object only, and CallAsync<object> passes it on
        // unchanged.
        var info = await CallAsync<object>(vm, "LoadSangInfoAsync", new List<long> { 99141, 99142 });
        // Fits the lines of group 211 starting at box number 1. The returned 2 is the next free
        // number after the single box added.
        int next = await CallAsync<int>(vm, "ProcessAutoSg1GroupAsync", "211", vm.Osans.ToList(), info, 1, Today);
        Assert.Equal(2, next);
        var box = Assert.Single(vm.Ordbgs);
        // Bgu2 receives the fee's name, and Bgu6 the box code in brackets followed by the box
        // name.
        Assert.Equal((6000m, "대박스", "[9142] 대"), (box.Bgem, box.Bgu2, box.Bgu6));

        // The U save replaces the two hand-added boxes with the one fitted box.
        reply = await SendAsync((string)Call(vm, "BuildSavePacket", "U")!);
        Assert.Equal("O", reply[2]);
        await vm.LoadAsync(vm.Xkey);
        box = Assert.Single(vm.Ordbgs);
        Assert.Equal(("211", 6000m, Today), (box.Gcode, box.Bgem, box.Bdate));
        // Every line has ock 1 after the save.
        Assert.All(vm.Osans, o => Assert.Equal(1, o.Ock));
        // Obg1, the delivery-cost total, equals the single box's fee.
        Assert.Equal(6000m, vm.Obg1);

        // removing the last box clears the running-cost totals
        vm.SelectedOrdbg = box;
        vm.DeleteOrdbg();
        Assert.Equal((0m, 0m), (vm.Obg1, vm.Obg2));
    }

    [Fact]
    public async Task MallExcel_ImportedIntoOrders_AndRecognisedOnTheNextImport()
    {
        // Two order keys unique to this run.
        string x1 = "C" + Run, x2 = "D" + Run;
        var path = Path.Combine(Path.GetTempPath(), $"mall-{Guid.NewGuid():N}.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("주문");
            // A header row over exactly the columns that Line fills, so the data starts at row 2.
            foreach (var col in new[] { "B", "C", "E", "J", "K", "U", "V", "W", "X", "Y", "Z", "AA" }) ws.Cell(col + "1").Value = "헤더";
            // Writes one sheet row. B holds the status, C the order key, E WB plus the row number,
            // J the order time, K the product, U the fee, V 0, W the quantity, X the unit price, Y
            // and Z the buyer and phone, and AA the recipient.
            void Line(int row, string xkey, string product, double qty, double price, double fee)
            {
                ws.Cell($"B{row}").Value = "결제완료"; ws.Cell($"C{row}").Value = xkey; ws.Cell($"E{row}").Value = "WB" + row;
                ws.Cell($"J{row}").Value = new DateTime(2026, 3, 4, 9, 30, 0); ws.Cell($"K{row}").Value = product;
                ws.Cell($"U{row}").Value = fee; ws.Cell($"V{row}").Value = 0; ws.Cell($"W{row}").Value = qty;
                ws.Cell($"X{row}").Value = price; ws.Cell($"Y{row}").Value = "구매자"; ws.Cell($"Z{row}").Value = "010-1234-5678";
                ws.Cell($"AA{row}").Value = "받는사람";
            }
            // x1 gets two lines, 2 × 15000 with fee 3000 and 1 × 20000 with no fee. x2 gets one
            // line of 5 × 1000 with fee 2500.
            Line(2, x1, "사과", 2, 15000, 3000);
            Line(3, x1, "배", 1, 20000, 0);
            Line(4, x2, "감", 5, 1000, 2500);
            wb.SaveAs(path);
        }
        try
        {
            var vm = new OrderExcelImportViewModel(_link.App, _link.Tcp, _link.Conn);
            vm.SelectedMall = vm.Malls.First(m => m.Mall == ShoppingMall.Coupang);
            // Kept as a lambda, so the same file is parsed afresh for the second import.
            var parse = () => ShoppingMallParserFactory.Create(vm.SelectedMall.Mall).Parse(path);

            // First import: no order exists yet, so every line is marked A.
            await (Task)Call(vm, "BatchMatchAndBuildAsync", parse())!;
            Assert.Equal(new[] { x1, x2 }, vm.Boxes.Select(b => b.Xkey));
            Assert.All(vm.Boxes.SelectMany(b => b.Items), r => Assert.Equal("A", r.Ck));

            foreach (var b in vm.Boxes)
            {
                // Sends one ORD packet per box, under the screen's current customer code.
                var r = await SendAsync((string)Call(vm, "BuildOrdPacket", b, vm.CurrentGereCode)!);
                Assert.True(r[2] == "O", string.Join("|", r));
            }

            // Orders imported with the Coupang mall selected are saved under customer code 32.
            Assert.Equal("32", await ScalarAsync("SELECT code FROM ord WHERE xkey=@x", ("@x", x1)));
            Assert.Equal("받는사람", await ScalarAsync("SELECT bname FROM ord WHERE xkey=@x", ("@x", x2)));
            Assert.Equal("2", await ScalarAsync("SELECT COUNT(*) FROM osan WHERE xkey=@x", ("@x", x1)));
            // Imported line keys use a dash and two digits (xkey-01), unlike the _001 keys of the
            // order screen. The line total is 2 × 15000 = 30000.
            Assert.Equal(30000m, Calriren.CalrirenDec(await ScalarAsync("SELECT otgem FROM osan WHERE okey=@o", ("@o", x1 + "-01"))));
            // the sheet gives no order total: 구매금액 is the sum of the order's lines
            Assert.Equal(50000m, Calriren.CalrirenDec(await ScalarAsync("SELECT osg FROM ord WHERE xkey=@x", ("@x", x1))));

            // the same file again: its lines are known orders now (U)
            await (Task)Call(vm, "BatchMatchAndBuildAsync", parse())!;
            Assert.All(vm.Boxes.SelectMany(b => b.Items), r => Assert.Equal("U", r.Ck));

            // the order screen keeps the imported fee of an order without boxes
            var order = new OrderManageViewModel(_link.App, _link.Tcp);
            await order.LoadAsync(x1);
            // 3000 comes from the U column of the first line; the second line's 0 adds nothing.
            Assert.Equal(3000m, order.Obg1);
            // saved again: the screen's own reply handling takes the reply for the box it waits on
            var pending = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Setting _pendingXkey and _pendingTcs by reflection makes the screen's own packet
            // handler complete pending when the reply for x2 arrives.
            vm.GetType().GetField("_pendingXkey", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(vm, x2);
            vm.GetType().GetField("_pendingTcs", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(vm, pending);
            await _link.Tcp.SendAsync((string)Call(vm, "BuildOrdPacket", vm.Boxes[1], vm.CurrentGereCode)!);
            // O: is the text the handler completes the wait with for a successful reply.
            Assert.Equal("O:", await pending.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task InvoiceExport_WritesTheCourierSheet_AndMarksTheBoxesSent()
    {
        string xkey = "I" + Run;
        // INSERT IGNORE leaves an existing customer 30 as it is.
        await CalrirenDB.ExecuteAsync("INSERT IGNORE INTO gere (code,name) VALUES (30,'전화주문')");
        await SeedOrderAsync(xkey, 30, "201");
        // Searches by order number, for ship kind 201 only.
        var vm = new OrderInvoiceExportViewModel(_link.App, _link.Tcp, _link.Conn)
        {
            SelectedField = "주문번호", SearchText = xkey,
        };
        vm.SelectedShipKind = vm.ShipKinds.First(k => k.Code == "201");

        await vm.SearchAsync();
        var row = Assert.Single(vm.Rows);
        // A box not yet exported, with bex 0, comes up preselected.
        Assert.True(row.IsSelected);
        Assert.Equal(("받는분", "전화주문", 1), (row.Bname, row.Gname, row.Cn));

        var path = Path.Combine(Path.GetTempPath(), $"invoice-{Guid.NewGuid():N}.xlsx");
        try
        {
            using (var wb = new XLWorkbook())
            {
                // Fills the worksheet in carrier 201's layout. The saved file is then reopened and
                // its cells are read back.
                Call(vm, "WriteSheetByCode", wb.Worksheets.Add("송장"), "201", vm.Rows.ToList());
                wb.SaveAs(path);
            }
            using (var wb = new XLWorkbook(path))
            {
                var cells = wb.Worksheet(1).CellsUsed().Select(c => c.GetString()).ToList();
                Assert.Contains("받는분", cells);
                Assert.Contains(cells, c => c.Contains("서울시 중구 1"));
            }
            // the Kyongdong CSV: one value under each of its 24 headers
            var csv = ((IEnumerable<string>)Call(vm, "BuildCsvByCode", "211", vm.Rows.ToList())!).ToList();
            // Every line, the header included, must split into exactly 24 comma-separated parts.
            Assert.All(csv, l => Assert.Equal(24, l.Split(',').Length));
        }
        finally { File.Delete(path); }

        // Sets bex to 1 on the exported boxes, so the next search no longer preselects them.
        await (Task)Call(vm, "MarkBexAsync", vm.Rows.ToList())!;
        Assert.Equal("1", await ScalarAsync("SELECT bex FROM ordbg WHERE xkey=@x AND no1=1", ("@x", xkey)));
        await vm.SearchAsync();
        Assert.False(Assert.Single(vm.Rows).IsSelected);

        // a box added by hand in the order screen today is on today's export
        var order = new OrderManageViewModel(_link.App, _link.Tcp);
        await order.LoadAsync(xkey);
        // A box for ship kind 201 is added by hand and saved with U, which gives it no1 2.
        order.NewOrdbgShipKind = order.ShipKindCodes.First(k => k.Code == "201");
        order.AddOrdbg();
        Assert.Equal("O", (await SendAsync((string)Call(order, "BuildSavePacket", "U")!))[2]);
        await vm.SearchAsync();
        // Only the new box 2 is preselected, because box 1 already carries bex 1.
        Assert.Equal(new[] { 2 }, vm.Rows.Where(r => r.IsSelected).Select(r => r.No1));
    }

    [Fact]
    public async Task TrackingFile_FillsTheWaybillOfTheMatchingBox()
    {
        // unknown is a key that no order has.
        string xkey = "T" + Run, unknown = "U" + Run;
        await SeedOrderAsync(xkey, 30, "201");
        var path = Path.Combine(Path.GetTempPath(), $"cj-{Guid.NewGuid():N}.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("CJ");
            // Row 2 has a waybill with dashes in H, the order key in S and the recipient in U. Row
            // 3 has only a waybill and the unknown key.
            ws.Cell("H2").Value = "6123-4567-8901"; ws.Cell("S2").Value = xkey; ws.Cell("U2").Value = "받는분";
            ws.Cell("H3").Value = "6999-0000-0001"; ws.Cell("S3").Value = unknown;
            wb.SaveAs(path);
        }
        try
        {
            var vm = new OrderTrackingImportViewModel(_link.App, _link.Tcp, _link.Conn);
            vm.SelectedCarrier = vm.Carriers.First(c => c.Code == "201");
            // ParseExcel reads the sheet by the carrier's column index. Its rows go into Rows,
            // where VerifyWithDbAsync reads them.
            foreach (var r in (IEnumerable)Call(vm, "ParseExcel", path, vm.SelectedCarrier.Index)!) vm.Rows.Add((OrdbgTrackRow)r);
            await (Task)Call(vm, "VerifyWithDbAsync")!;

            // A marks the row that matches an order's box; N marks the key with no order.
            Assert.Equal(new[] { "A", "N" }, vm.Rows.Select(r => r.Ck));
            var hit = vm.Rows[0];
            // The dashes are stripped from the waybill, and box 1 is identified as the matching
            // box.
            Assert.Equal(("612345678901", 1), (hit.Obno, hit.No1));

            // SaveAsync's server path: ORD UOBNO with key xkey␒␒no1␒obno␒gcode
            string pkt = $"ORD\u0011410\u0011UOBNO\u0011{hit.Xkey}\u0012\u0012{hit.No1}\u0012{hit.Obno}\u0012201\u0012\u000E운송장번호업데이트";
            Assert.Equal("O", (await SendAsync(pkt))[2]);
            Assert.Equal(hit.Obno, await ScalarAsync("SELECT obno FROM ordbg WHERE xkey=@x AND no1=1", ("@x", xkey)));
            // the order's lines of that carrier show it too
            var order = new OrderManageViewModel(_link.App, _link.Tcp);
            await order.LoadAsync(xkey);
            // The order's single line, of carrier 201, shows the box's waybill as well.
            Assert.Equal(hit.Obno, Assert.Single(order.Osans).Obno);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task SiteExport_ListsShippedLines_MarksThemDone_AndTheFeeQuerySumsTheBoxes()
    {
        string xkey = "S" + Run;
        await CalrirenDB.ExecuteAsync("INSERT IGNORE INTO gere (code,name) VALUES (32,'쿠팡')");
        // An order that already carries a waybill and a 4200 fee.
        await SeedOrderAsync(xkey, 32, "201", obno: "612345678901", fee: 4200);

        var vm = new OrderSiteExportViewModel(_link.App, _link.Tcp, _link.Conn) { SelectedField = "주문번호", SearchText = xkey };
        // Mall code 32 matches the seeded order's customer.
        vm.SelectedMall = vm.Malls.First(m => m.Code == 32);
        await vm.SearchAsync();
        var row = Assert.Single(vm.Rows);
        Assert.True(row.IsSelected);
        // Rows are per order line and show the line key, the box's waybill and the box number.
        Assert.Equal((xkey + "_001", "612345678901", (int?)1), (row.Okey, row.Obno, row.No1));

        // With true, the lines' boxes get bex 3, so they are no longer preselected.
        await (Task)Call(vm, "MarkBex3Async", vm.Rows.ToList(), true)!;
        Assert.Equal("3", await ScalarAsync("SELECT bex FROM ordbg WHERE xkey=@x AND no1=1", ("@x", xkey)));
        await vm.SearchAsync();
        Assert.False(Assert.Single(vm.Rows).IsSelected);

        // Built with AppState only; this screen's search needs no TCP link.
        var fee = new OrderShippingFeeViewModel(_link.App) { SelectedField = "주문번호", SearchText = xkey };
        await fee.SearchAsync();
        var f = Assert.Single(fee.Rows);
        Assert.Equal(("받는분", "쿠팡", "612345678901"), (f.Bname, f.GName, f.Obno));
        // SumBgem totals the bgem of the found boxes; the one seeded box gives 4200.
        Assert.Equal(4200m, fee.SumBgem);
    }
}
