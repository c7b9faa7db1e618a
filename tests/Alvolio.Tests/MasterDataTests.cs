/*
 * Runs the master-data view models end to end. Each test first clears or seeds rows of its own
 * fixed codes directly through CalrirenDB. It then either loads a view model or calls one of its
 * non-public packet builders by name and sends the packet over the shared TCP link. Finally it
 * checks both the database and the view model's properties. xUnit builds a new instance per test,
 * so InitializeAsync and DisposeAsync give every test its own App, Tcp and Conn. The db collection
 * keeps these tests from running in parallel with the other database test classes.
 */
using System.Reflection;
using Alvolio;
using Alvolio.ERP.Data;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels.Code;

namespace Alvolio.Tests;

/// <summary>
/// Master data (customers, products, categories, staff, accounts) through the ERP's view models,
/// against MariaDB and the CalrirenServer stand-in as TestLink sets them up. Save and delete
/// commands name MessageBox, so the tests run the packet builders, the send-and-wait and the reply
/// handling those commands run.
/// </summary>
[Collection("db")]
public class MasterDataTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync before any test body runs; the null-forgiving initializer only
    /// satisfies the nullable analysis.
    /// </summary>
    private TestLink _link = null!;

    public async Task InitializeAsync() => _link = await TestLink.StartAsync();

    public async Task DisposeAsync() => await _link.DisposeAsync();

    /// <summary>
    /// Looks up a non-public instance method by name and invokes it. A renamed or static method
    /// makes GetMethod return null, so the ! turns that into a NullReferenceException instead of a
    /// silent skip. An overloaded name throws AmbiguousMatchException. An exception inside the
    /// method arrives wrapped in TargetInvocationException.
    /// </summary>
    private static object? Call(object vm, string method, params object?[] args)
        => vm.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, args);

    private async Task<string> SendAndWaitAsync(string packet, string cmd)
    {
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // thread that raised PacketReceived.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult rather than SetResult, because a second matching packet arriving before the
        // handler is detached must not throw inside the event.
        void Handler(string p) { if (p.StartsWith(cmd + "\u0011")) tcs.TrySetResult(p); }
        // The handler is attached before SendAsync so that a reply arriving immediately is not
        // missed.
        _link.Tcp.PacketReceived += Handler;
        // The finally detaches the handler even after a timeout, so handlers do not pile up on the
        // event across several calls within one test.
        try
        {
            await _link.Tcp.SendAsync(packet);
            return await tcs.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
        finally { _link.Tcp.PacketReceived -= Handler; }
    }

    [Fact]
    public async Task CustomerList_LoadsAndSearches()
    {
        // Codes 980001 to 980003 belong to this test; deleting them first lets a rerun insert them
        // again.
        await CalrirenDB.ExecuteAsync("DELETE FROM gere WHERE code BETWEEN 980001 AND 980003");
        // The first and third names both contain the search text below, but only the first begins
        // with it. The two searches that follow depend on that difference.
        await CalrirenDB.ExecuteAsync("INSERT INTO gere (code, name, tel, bdepo) VALUES " +
            "(980001, '목록가나상사', '02-111', '김대표'), (980002, '목록다라상사', '02-222', ''), (980003, '다른목록가나', '031-9', '')");
        var vm = new CustomerViewModel();

        await vm.LoadAsync();
        // RecordCount must match the number of rows actually loaded.
        Assert.Equal(vm.Rows.Count, vm.RecordCount);
        // The bdepo column surfaces as the Daepyo property.
        Assert.Equal("김대표", vm.Rows.Single(r => r.Code == 980001).Daepyo);

        // Plain search text: the expected result is only 980001, so the text matches names that
        // begin with it, not 980003 where it appears later in the name.
        vm.SearchText = "목록가나";
        // RefreshCommand re-runs the query with the current SearchText.
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal([980001L], vm.Rows.Select(r => r.Code));

        // A leading * widens the match to the text anywhere in the name, so 980003 joins 980001.
        vm.SearchText = "*목록가나";
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal([980001L, 980003L], vm.Rows.Select(r => r.Code));

        // An all-digit text is expected to find the customer by code; none of the seeded names
        // contains these digits.
        vm.SearchText = "980002";
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal("목록다라상사", Assert.Single(vm.Rows).Name);
    }

    [Fact]
    public async Task ProductList_ShowsTheStorageStock()
    {
        await CalrirenDB.ExecuteAsync("DELETE FROM sang WHERE scode=980101");
        await CalrirenDB.ExecuteAsync("DELETE FROM sangc WHERE scode=980101");
        await CalrirenDB.ExecuteAsync("INSERT INTO sang (scode, sname, bar) VALUES (980101, '목록상품', '8801')");
        // The product has storage rows for cno 1 and cno 2. The list must show cno 1's values (12
        // and 900), not cno 2's (99 and 1).
        await CalrirenDB.ExecuteAsync("INSERT INTO sangc (scode, cno, cjg, cjj) VALUES (980101, 1, 12, 900), (980101, 2, 99, 1)");
        // SearchText is set before LoadAsync, so the first load is already filtered. The Single
        // assertion expects no other product name to begin with this text.
        var vm = new ProductViewModel(_link.App) { SearchText = "목록상" };

        await vm.LoadAsync();

        var row = Assert.Single(vm.Rows);
        Assert.Equal(("목록상품", 12m, 900m), (row.Sname, row.Cjg, row.Cjj));
    }

    [Fact]
    public async Task CustomerCodeChange_MovesTheCustomerAndItsSlips_MemoEscapedOnce()
    {
        await CalrirenDB.ExecuteAsync("DELETE FROM gere WHERE code IN (980201, 980202)");
        await CalrirenDB.ExecuteAsync("DELETE FROM mtig WHERE mgu=21 AND mday='2026-01-05' AND no1=980201");
        var vm = new CustomerEditViewModel(_link.App, _link.Tcp, _link.Conn);
        // Mode 추가 with code 0 prepares an empty new customer; mode 수정 further down loads an
        // existing customer by code.
        await vm.InitializeAsync("추가", 0);
        vm.Name = "코드변경고객";
        vm.Bigo = "it's";
        string reply = await SendAndWaitAsync((string)Call(vm, "BuildSavePacket", "A", 980201L)!, "GERE");
        Assert.Contains("\u0011O\u0011", reply);
        // Bigo contains an apostrophe. Reading back exactly it's shows the quote was escaped once,
        // neither lost nor doubled.
        Assert.Equal("it's", await CalrirenDB.ScalarAsync("SELECT bigo FROM gere WHERE code=980201"));
        // A slip referencing the customer is inserted directly; the code change must carry it
        // over.
        await CalrirenDB.ExecuteAsync("INSERT INTO mtig (mgu, mday, no1, code) VALUES (21, '2026-01-05', 980201, 980201)");

        // the packet ChangeCodeAsync sends: old oscom ␎ new oscom
        const char S = '\u0012';
        reply = await SendAndWaitAsync(MsgProto.Rpk("GERE", MsgProto.M_PROC, "B",
            $"980201{S}0{S}0{S}0\u000E980202{S}0{S}0{S}0", ""), "GERE");

        Assert.Contains("\u0011O\u0011", reply);
        // The row under the old code must be gone after the change.
        Assert.Equal("0", await CalrirenDB.ScalarAsync("SELECT COUNT(*) FROM gere WHERE code=980201"));
        // The slip is still found by no1, but its code column now holds the new customer code.
        Assert.Equal("980202", await CalrirenDB.ScalarAsync("SELECT code FROM mtig WHERE mgu=21 AND mday='2026-01-05' AND no1=980201"));
        // Reloading under the new code shows that the name and memo moved with the customer.
        await vm.InitializeAsync("수정", 980202);
        Assert.Equal(("코드변경고객", "it's"), (vm.Name, vm.Bigo));
    }

    [Fact]
    public async Task ProductAdd_GetsTheNextCodeAndItsStorageRow()
    {
        // Reads the current highest product code; IFNULL makes it 0 on an empty table. The new
        // code must exceed this value.
        long top = Calriren.CalrirenInt(await CalrirenDB.ScalarAsync("SELECT IFNULL(MAX(scode),0) FROM sang"));
        // With IsStockEditEnabled true, the packet is expected to carry Cjg 4 and Cjj 700. These
        // are checked in the sangc row for cno 1.
        var vm = new ProductEditViewModel(_link.App, _link.Tcp, _link.Conn)
        {
            Sname = "추가상품", Cjj = 700, Cjg = 4, IsStockEditEnabled = true,
        };

        // code 0: the server gives the next number; the reply carries it as OnTcpPacket reads it
        string reply = await SendAndWaitAsync((string)Call(vm, "BuildSavePacket", "A", 0L)!, "SANG");

        long scode = Calriren.CalrirenInt(reply.Split('\u0011')[3].Split('\u0012')[1]);
        // The raw reply is passed as the message, so a failure prints the packet.
        Assert.True(scode > top, reply);
        Assert.Equal("추가상품", await CalrirenDB.ScalarAsync("SELECT sname FROM sang WHERE scode=@s", ("@s", scode)));
        var c = await CalrirenDB.DtAsync("SELECT cjg, cjj FROM sangc WHERE scode=@s AND cno=1", ("@s", scode));
        Assert.Equal((4m, 700m), (Calriren.CalrirenDec(c.Rows[0]["cjg"]), Calriren.CalrirenDec(c.Rows[0]["cjj"])));
        // The code is only known after the save, so this test cleans up at its end rather than at
        // its start.
        await CalrirenDB.ExecuteAsync("DELETE FROM sang WHERE scode=@s", ("@s", scode));
        await CalrirenDB.ExecuteAsync("DELETE FROM sangc WHERE scode=@s", ("@s", scode));
    }

    [Fact]
    public async Task ProductDelete_RemovesTheProductAndItsStorageRows()
    {
        await CalrirenDB.ExecuteAsync("DELETE FROM sang WHERE scode IN (980401, 980402)");
        await CalrirenDB.ExecuteAsync("DELETE FROM sangc WHERE scode IN (980401, 980402)");
        await CalrirenDB.ExecuteAsync("INSERT INTO sang (scode, sname) VALUES (980401, '삭제상품1'), (980402, '삭제상품2')");
        await CalrirenDB.ExecuteAsync("INSERT INTO sangc (scode, cno, cjg) VALUES (980401, 1, 3), (980402, 1, 5)");
        var edit = new ProductEditViewModel(_link.App, _link.Tcp, _link.Conn);
        // Both the edit screen and the hub build delete packets; each is checked with its own
        // product code.
        var hub = new ProductHubViewModel(_link.App, _link.Tcp, _link.Conn, new ImgSangRepository(), new FileService(_link.Tcp));

        // the replies OnTcpPacket takes for a delete: SANG␑rc␑O␑D␒code…
        Assert.StartsWith("SANG\u0011320\u0011O\u0011D\u0012980401", await SendAndWaitAsync((string)Call(edit, "BuildDeletePacket", 980401L)!, "SANG"));
        Assert.StartsWith("SANG\u0011320\u0011O\u0011D\u0012980402", await SendAndWaitAsync((string)Call(hub, "BuildDeletePacket", 980402L)!, "SANG"));
        // Both the product rows and their storage rows must be gone.
        Assert.Equal("0", await CalrirenDB.ScalarAsync("SELECT COUNT(*) FROM sang WHERE scode IN (980401, 980402)"));
        Assert.Equal("0", await CalrirenDB.ScalarAsync("SELECT COUNT(*) FROM sangc WHERE scode IN (980401, 980402)"));
    }

    [Fact]
    public async Task ProductEdit_KeepsItsCategoryWhenTheCategoryListLoadsLast()
    {
        await CalrirenDB.ExecuteAsync("DELETE FROM sagu WHERE gcode='986'");
        await CalrirenDB.ExecuteAsync("DELETE FROM sang WHERE scode=980403");
        await CalrirenDB.ExecuteAsync("INSERT INTO sagu (gcode, gname) VALUES ('986', '분류986')");
        await CalrirenDB.ExecuteAsync("INSERT INTO sang (scode, gcode, sname) VALUES (980403, '986', '분류상품')");
        // the category list's query waits on the table until the product has had its chance to load
        await using var lockConn = CalrirenDB.NewConn();
        await lockConn.OpenAsync();
        // A WRITE lock taken on a separate connection blocks every other connection's reads of
        // sagu until UNLOCK TABLES.
        await new MySqlConnector.MySqlCommand("LOCK TABLES sagu WRITE", lockConn).ExecuteNonQueryAsync();
        var vm = new ProductEditViewModel(_link.App, _link.Tcp, _link.Conn);
        // Not awaited, so the product can load while the category query waits on the lock.
        var init = vm.InitializeAsync("수정", 980403);
        // Gives initialization up to one second to get as far as it can while sagu is locked.
        await Task.WhenAny(init, Task.Delay(1000));
        // Releasing the lock lets the category list arrive after the product, which is the order
        // this test is about.
        await new MySqlConnector.MySqlCommand("UNLOCK TABLES", lockConn).ExecuteNonQueryAsync();
        await init;
        // The list may fill after init completes, so this polls up to 50 × 50 ms = 2.5 s for
        // category 986 to appear.
        for (int i = 0; i < 50 && !vm.GubunItems.Any(g => g.Gcode == 986); i++) await Task.Delay(50);

        // The category the product already had must be selected once the list arrives, and that
        // late selection must not mark the form dirty.
        Assert.Equal(986, vm.SelectedGubun?.Gcode);
        Assert.False(vm.IsDirty);
    }

    [Fact]
    public async Task CustomerTradeCount_CountsTheCustomersSlips()
    {
        await CalrirenDB.ExecuteAsync("DELETE FROM mtig WHERE mgu=21 AND mday='2026-01-06' AND no1=980204");
        await CalrirenDB.ExecuteAsync("INSERT INTO mtig (mgu, mday, no1, code) VALUES (21, '2026-01-06', 980204, 980204)");
        // No gere row is seeded for 980204; the expected count of 1 comes from the single slip row
        // alone.
        var vm = new CustomerEditViewModel(_link.App, _link.Tcp, _link.Conn);

        // DeleteAsync refuses a customer whose count is above 0
        Assert.Equal(1, await (Task<int>)Call(vm, "GetTradeCountAsync", 980204L)!);
    }

    [Fact]
    public async Task CategoryCode_AddedThroughTheServerAndListed_ServerErrorShown()
    {
        await CalrirenDB.ExecuteAsync("DELETE FROM sagu WHERE gcode='987'");
        var vm = new GubuViewModel(_link.Tcp, _link.Conn, _link.App);
        // The sagu tab is chosen before LoadAsync, so the list and the packets target that table.
        vm.SelectedTab = vm.Tabs.Single(t => t.Key == "sagu");
        await vm.LoadAsync();

        string sql = "INSERT INTO sagu (gcode,gname) VALUES ('987','테스트분류')";
        // Arguments are the command name, a label, the table and the SQL statements for the server
        // to run.
        string packet = (string)Call(vm, "BuildExecPacket", "GUBU_A_sagu", "상품-추가", "sagu", new[] { sql })!;
        // This is the view model's own SendAndWaitAsync, not the test helper. It receives
        // RefreshAsync as the reload to run after the reply, which is why Rows shows the insert.
        await (Task)Call(vm, "SendAndWaitAsync", packet, "GUBU_A_sagu", "상품-추가", (Func<Task>)vm.RefreshAsync)!;

        Assert.Contains(vm.Rows, r => r.Gcode == "987" && r.Gname == "테스트분류");
        // A successful status begins with the check-mark symbol.
        Assert.StartsWith("✅", vm.StatusText);

        // the same code again: the server's duplicate-key error reaches the status line
        await (Task)Call(vm, "SendAndWaitAsync", packet, "GUBU_A_sagu", "상품-추가", (Func<Task>)vm.RefreshAsync)!;
        Assert.Contains("Duplicate", vm.StatusText);
    }

    [Fact]
    public async Task Staff_AddEditDeleteThroughTheServer()
    {
        await CalrirenDB.ExecuteAsync("DELETE FROM dam WHERE dam=987");
        var vm = new DamViewModel(_link.Tcp, _link.Conn, _link.App);
        // Exec uses the same string as both command name and label, and DAM as the table. Each
        // call is one server round trip followed by RefreshAsync.
        async Task Exec(string rc, string sql) =>
            await (Task)Call(vm, "SendAndWaitAsync", (string)Call(vm, "BuildExecPacket", rc, rc, "DAM", new[] { sql })!,
                rc, rc, (Func<Task>)vm.RefreshAsync)!;

        await Exec("DAM_A", "insert into dam (dam,dname,dtel) values (987,'담당자987','02-1')");
        await Exec("DAM_U", "update dam set dtel='02-2' where dam=987");
        // The update is visible in Rows only because each Exec reloads the list.
        Assert.Equal("02-2", vm.Rows.Single(r => r.Dam == 987).Dtel);

        await Exec("DAM_D", "delete from dam where dam = 987");
        Assert.DoesNotContain(vm.Rows, r => r.Dam == 987);
    }

    [Fact]
    public async Task Account_AddWithItsFirstMemoLine()
    {
        await CalrirenDB.ExecuteAsync("DELETE FROM acco WHERE code='987'");
        await CalrirenDB.ExecuteAsync("DELETE FROM jeak WHERE code='987'");
        var vm = new AccoViewModel(_link.Tcp, _link.Conn, _link.App);
        await vm.LoadAsync();
        // NewAcco switches the screen into New mode before the add.
        vm.NewAcco();
        Assert.Equal(AccEditMode.New, vm.AccoMode);

        // One packet carries two statements: the account row and its first memo line, with id 01.
        string packet = (string)Call(vm, "BuildExecPacket", "ACCO_A", "계정-추가", "acco", new[]
        {
            "insert into acco (code,name,name1,gubu,gubu1,gubu2,gubu3) values ('987','테스트계정','','5','51','1','0')",
            "insert into jeak (code,id,jname,gem) values ('987','01','테스트계정',0)",
        })!;
        // This screen reloads with LoadAsync, where the other screens use RefreshAsync.
        await (Task)Call(vm, "SendAndWaitAsync", packet, "ACCO_A", "계정-추가", (Func<Task>)vm.LoadAsync)!;

        // Selecting the row loads its memo lines in the background, so the loop polls up to 2.5 s
        // for them.
        vm.SelectedRow = vm.Rows.Single(r => r.Code == "987");
        for (int i = 0; i < 50 && vm.JeakRows.Count == 0; i++) await Task.Delay(50);
        Assert.Equal("01", Assert.Single(vm.JeakRows).Id);
        // gubu1 51 is expected to resolve to the category named 비용.
        Assert.Equal("비용", vm.SelectedGubu1?.Name);
    }

    [Fact]
    public async Task ImageRows_ListedAndNextSequenceFollowsTheLargest()
    {
        const int scode = 980301;
        await CalrirenDB.ExecuteAsync("DELETE FROM img_sang WHERE scode=@s", ("@s", scode));
        var repo = new ImgSangRepository();
        // With no image rows stored, the next sequence is 1.
        Assert.Equal(1, await repo.GetNextSequenceAsync(scode));

        var files = new FileService(_link.Tcp);
        // The uploads go over TCP and their rows may appear only after the calls return, so the
        // loop polls up to 50 × 100 ms.
        await files.UploadSangImageAsync(scode, "m001", [1, 2, 3]);
        await files.UploadSangImageAsync(scode, "m007", [4, 5]);
        for (int i = 0; i < 50 && (await repo.GetByScodeAsync(scode)).Count < 2; i++) await Task.Delay(100);

        var rows = await repo.GetByScodeAsync(scode);
        Assert.Equal(["m001", "m007"], rows.Select(r => r.Gu));
        // The next sequence follows the largest stored number, not the row count: m007 gives 8
        // even though only two rows exist.
        Assert.Equal(8, await repo.GetNextSequenceAsync(scode));
        // Cleanup goes through the file service rather than a direct DELETE.
        await files.DeleteSangImageAsync(scode, "m001");
        await files.DeleteSangImageAsync(scode, "m007");
    }
}
