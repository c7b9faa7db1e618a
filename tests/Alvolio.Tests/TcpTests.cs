/*
 * Tests the server link against a running TestLink: login results, pings, reconnecting after a
 * server restart, the end message a stopping server sends, and editors' save and delete packets
 * checked in the database. The private properties forward to the TestLink, so tests read like the
 * program's own fields. The _server setter lets a test swap a rebuilt server into the link.
 * Replies are caught either through an editor's own command or by SendAndWaitAsync, which waits
 * for the first packet of a given command.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Alvolio;
using Alvolio.ERP;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels.Code;

namespace Alvolio.Tests;

/// <summary>
/// The ERP's server link (TcpClientService, ConnectionService) against the CalrirenServer stand-in
/// on this machine and MariaDB, set up as the program does: the INI names the port, the user is
/// logged in (AppState), ConnectionService.Start opens the link.
/// </summary>
[Collection("db")]
public class TcpTests : IAsyncLifetime
{
    private TestLink _link = null!;
    private AppState _app => _link.App;
    private TcpClientService _tcp => _link.Tcp;
    private ConnectionService _conn => _link.Conn;
    private string _files => _link.Files;
    private int _port => _link.Port;
    /// <summary>
    /// The setter writes back into the link, so after a restart the link holds the new server.
    /// </summary>
    private CalrirenServer.Server _server { get => _link.Server; set => _link.Server = value; }

    public async Task InitializeAsync() => _link = await TestLink.StartAsync();

    public async Task DisposeAsync() => await _link.DisposeAsync();

    private static Task Signal(Action<Action> subscribe) => TestLink.Signal(subscribe);

    private static async Task<int> CountAsync(string sql, params (string, object?)[] prms)
        => Calriren.CalrirenInt(await CalrirenDB.ScalarAsync(sql, prms));

    [Fact]
    public void Login_GivesSlotAndMallCode()
    {
        Assert.True(_tcp.ServerSlotIdx > 0);
        // The mall code 7 matches the value the rebuilt servers below are given.
        Assert.Equal(7, _app.MallCode);
    }

    // The editors' save and delete commands reference MessageBox, so their methods cannot even be
    // compiled without WPF; these tests send the packet the editor builds and read the reply the
    // way its OnTcpPacket does (field 3, split on ␒: [gu, code]).
    private static string Build<T>(T vm, string method, params object[] args)
        => (string)typeof(T).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, args)!;

    [Fact]
    public async Task ExecSave_ContractPriceEditorWritesItsRow()
    {
        const int scode = 990003;
        await CalrirenDB.ExecuteAsync("DELETE FROM ggss WHERE code=1 AND scode=@s", ("@s", scode));
        _app.IsMaster = true;
        var vm = new GgssEditViewModel(_tcp, _app);
        bool closed = false;
        // The test treats CloseRequested as the success signal of the save.
        vm.CloseRequested += () => closed = true;
        // The price 1234.5 and the date 2026-12-01 are what the ggss row must hold afterwards.
        vm.Load(1, scode, "거래처", "상품", "규격", 1234.5m, "2026-12-01", isNew: true);

        await vm.SaveCommand.ExecuteAsync(null);

        Assert.True(closed, vm.Status);
        Assert.Equal(1234.5m, Calriren.CalrirenDec(await CalrirenDB.ScalarAsync(
            "SELECT gem FROM ggss WHERE code=1 AND scode=@s AND mday='2026-12-01'", ("@s", scode))));

        // the same insert again breaks the primary key: the server's error reaches the editor
        closed = false;
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.False(closed);
        // The server's duplicate-key error text reaches Status, and the editor stays open.
        Assert.Contains("Duplicate", vm.Status);
    }

    [Fact]
    public async Task ProductImage_UploadDownloadDelete()
    {
        const int scode = 990002;
        await CalrirenDB.ExecuteAsync("DELETE FROM img_sang WHERE scode=@s", ("@s", scode));
        var files = new FileService(_tcp);
        // 25000 bytes of (i × 7) mod 256, so any dropped or misplaced byte fails the comparison.
        byte[] image = Enumerable.Range(0, 25000).Select(i => (byte)(i * 7)).ToArray();

        await files.UploadSangImageAsync(scode, "m001", image);
        // The row can appear after UploadSangImageAsync returns, so the test polls up to 50 × 100
        // ms before downloading.
        for (int i = 0; i < 50 && await CountAsync("SELECT COUNT(*) FROM img_sang WHERE scode=@s", ("@s", scode)) == 0; i++)
            await Task.Delay(100);
        Assert.Equal(image, await files.DownloadSangImageAsync(scode, "m001"));

        await files.DeleteSangImageAsync(scode, "m001");
        Assert.Equal(0, await CountAsync("SELECT COUNT(*) FROM img_sang WHERE scode=@s", ("@s", scode)));
        // Downloading after the delete gives null.
        Assert.Null(await files.DownloadSangImageAsync(scode, "m001"));
    }

    [Fact]
    public async Task Ping_AnswersWithAndWithoutLink()
    {
        Assert.True(await _tcp.PingAsync(1500));
        // start-up probe: no link yet
        var fresh = new TcpClientService(() => "", () => "");
        Assert.True(await fresh.PingAsync(1500));
        await _server.StopAsync();
        // With the server stopped, the ping fails within its 1500 ms.
        Assert.False(await fresh.PingAsync(1500));
    }

    [Fact]
    public async Task Link_ReconnectsAfterServerRestart()
    {
        // Both waits are set up before stopping, so the events are caught whenever they fire.
        var down = Signal(h => _tcp.Disconnected += h);
        var again = Signal(h => _tcp.Authenticated += h);
        await _server.StopAsync();
        await down.WaitAsync(TimeSpan.FromSeconds(5));

        // The new server reuses the same port, file folder and mall code, and the client must log
        // in again by itself within 10 s.
        _server = new CalrirenServer.Server(_port, _files, 7);
        _server.Start();
        await again.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.True(await _tcp.PingAsync(1500));
    }

    [Fact]
    public async Task ConnectionStart_AgainLogsInAnewWithoutReportingADrop()
    {
        int drops = 0;
        _tcp.Disconnected += () => drops++;
        var again = Signal(h => _tcp.Authenticated += h);

        _conn.Start();   // Stop (not awaited) then Start, as at a second login
        await again.WaitAsync(TimeSpan.FromSeconds(10));
        // The 300 ms pause gives a late Disconnected time to arrive before drops is checked.
        await Task.Delay(300);

        Assert.Equal(0, drops);
        Assert.True(await _tcp.PingAsync(1500));
    }

    [Fact]
    public async Task ServerEnd_IsReportedAndEndsTheLink()
    {
        string? ended = null;
        var down = Signal(h => _tcp.Disconnected += h);
        _tcp.ServerEnded += m => ended = m;

        // Stopping with a message sends it to the client, which raises ServerEnded with that text.
        await _server.StopAsync("점검으로 종료");
        await down.WaitAsync(TimeSpan.FromSeconds(5));
        _server = new CalrirenServer.Server(_port, _files, 7);
        _server.Start();
        // After 2.5 s with the server back up, slot 0 shows that the client did not log in again.
        await Task.Delay(2500);

        Assert.Equal("점검으로 종료", ended);
        Assert.Equal(0, _tcp.ServerSlotIdx);
    }

    [Fact]
    public async Task CustomerSave_AddsWithNextCodeAndUpdatesInPlace()
    {
        var vm = new CustomerEditViewModel(_app, _tcp, _conn);
        await vm.InitializeAsync("추가", 0);
        long code = Calriren.CalrirenInt(vm.Code);
        // The name holds a quote and a random 8-character suffix, and the row is read back by code
        // to compare it exactly.
        string name = "TCP'고객" + Guid.NewGuid().ToString("N")[..8];
        vm.Name = name;
        vm.Tel = "02-123-4567";
        // The CRLF in Bigo must come back unchanged.
        vm.Bigo = "첫줄\r\n둘째";

        var reply = (await SendAndWaitAsync(Build(vm, "BuildSavePacket", "A", code), "GERE")).Split('\u0011');
        Assert.Equal("O", reply[2]);
        Assert.Equal(["A", code.ToString()], reply[3].Split('\u0012')[..2]);
        var dt = await CalrirenDB.DtAsync("SELECT name, tel, bigo FROM gere WHERE code=@c", ("@c", code));
        Assert.Equal(name, dt.Rows[0]["name"]);
        Assert.Equal("첫줄\r\n둘째", dt.Rows[0]["bigo"]);

        // U replaces the row of the same code
        vm.Tel = "02-999-0000";
        reply = (await SendAndWaitAsync(Build(vm, "BuildSavePacket", "U", code), "GERE")).Split('\u0011');
        Assert.Equal(["U", code.ToString()], reply[3].Split('\u0012')[..2]);
        Assert.Equal(1, await CountAsync("SELECT COUNT(*) FROM gere WHERE code=@c AND tel='02-999-0000'", ("@c", code)));

        // a second add with the code already taken gets the next one
        vm.Name = name + "2";
        // Adding again with a code that is already taken stores the row under code + 1 and returns
        // that code.
        reply = (await SendAndWaitAsync(Build(vm, "BuildSavePacket", "A", code), "GERE")).Split('\u0011');
        Assert.Equal((code + 1).ToString(), reply[3].Split('\u0012')[1]);
        Assert.Equal(name + "2", await CalrirenDB.ScalarAsync("SELECT name FROM gere WHERE code=@c", ("@c", code + 1)));
    }

    [Fact]
    public async Task ProductSaveKeepsStockAndMendedDeleteRemovesRows()
    {
        const int scode = 990001;
        await CalrirenDB.ExecuteAsync("DELETE FROM sang WHERE scode=@s", ("@s", scode));
        await CalrirenDB.ExecuteAsync("DELETE FROM sangc WHERE scode=@s", ("@s", scode));
        await CalrirenDB.ExecuteAsync("INSERT INTO sang (scode, sname) VALUES (@s, '삭제상품')", ("@s", scode));
        await CalrirenDB.ExecuteAsync("INSERT INTO sangc (scode, cno, cjg) VALUES (@s, 1, 5), (@s, 2, 3)", ("@s", scode));

        // Cjj 1500 is set on the editor and lands on the sangc row of storage 1.
        var vm = new ProductEditViewModel(_app, _tcp, _conn) { Sname = "수정상품", Cjj = 1500 };
        // U names no stock (cjg): the storage's stock stays
        string reply = await SendAndWaitAsync(Build(vm, "BuildSavePacket", "U", (long)scode), "SANG");
        // The reply starts with the command, the result O, then gu U and the code.
        Assert.StartsWith("SANG\u0011320\u0011O\u0011U\u0012" + scode, reply);
        Assert.Equal("수정상품", await CalrirenDB.ScalarAsync("SELECT sname FROM sang WHERE scode=@s", ("@s", scode)));
        var sc = await CalrirenDB.DtAsync("SELECT cjg, cjj FROM sangc WHERE scode=@s AND cno=1", ("@s", scode));
        // Storage 1 still holds its 5 units after the U save.
        Assert.Equal(5m, Calriren.CalrirenDec(sc.Rows[0]["cjg"]));
        Assert.Equal(1500m, Calriren.CalrirenDec(sc.Rows[0]["cjj"]));

        reply = await SendAndWaitAsync(Build(vm, "BuildDeletePacket", (long)scode), "SANG");

        Assert.StartsWith("SANG\u0011320\u0011O\u0011D\u0012" + scode, reply);
        Assert.Equal(0, await CountAsync("SELECT COUNT(*) FROM sang WHERE scode=@s", ("@s", scode)));
        // The delete removes the sang row and the sangc rows of both storages.
        Assert.Equal(0, await CountAsync("SELECT COUNT(*) FROM sangc WHERE scode=@s", ("@s", scode)));
    }

    /// <summary>
    /// Waits for the first packet whose first field is cmd. The handler is attached before sending,
    /// so a quick reply is not missed, and it is detached in finally even on timeout.
    /// </summary>
    private async Task<string> SendAndWaitAsync(string packet, string cmd)
    {
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Handler(string p) { if (p.StartsWith(cmd + "\u0011")) tcs.TrySetResult(p); }
        _tcp.PacketReceived += Handler;
        try
        {
            await _tcp.SendAsync(packet);
            return await tcs.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
        finally { _tcp.PacketReceived -= Handler; }
    }
}
