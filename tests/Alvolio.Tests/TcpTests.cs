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
        vm.CloseRequested += () => closed = true;
        vm.Load(1, scode, "거래처", "상품", "규격", 1234.5m, "2026-12-01", isNew: true);

        await vm.SaveCommand.ExecuteAsync(null);

        Assert.True(closed, vm.Status);
        Assert.Equal(1234.5m, Calriren.CalrirenDec(await CalrirenDB.ScalarAsync(
            "SELECT gem FROM ggss WHERE code=1 AND scode=@s AND mday='2026-12-01'", ("@s", scode))));

        // the same insert again breaks the primary key: the server's error reaches the editor
        closed = false;
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.False(closed);
        Assert.Contains("Duplicate", vm.Status);
    }

    [Fact]
    public async Task ProductImage_UploadDownloadDelete()
    {
        const int scode = 990002;
        await CalrirenDB.ExecuteAsync("DELETE FROM img_sang WHERE scode=@s", ("@s", scode));
        var files = new FileService(_tcp);
        byte[] image = Enumerable.Range(0, 25000).Select(i => (byte)(i * 7)).ToArray();

        await files.UploadSangImageAsync(scode, "m001", image);
        for (int i = 0; i < 50 && await CountAsync("SELECT COUNT(*) FROM img_sang WHERE scode=@s", ("@s", scode)) == 0; i++)
            await Task.Delay(100);
        Assert.Equal(image, await files.DownloadSangImageAsync(scode, "m001"));

        await files.DeleteSangImageAsync(scode, "m001");
        Assert.Equal(0, await CountAsync("SELECT COUNT(*) FROM img_sang WHERE scode=@s", ("@s", scode)));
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
        Assert.False(await fresh.PingAsync(1500));
    }

    [Fact]
    public async Task Link_ReconnectsAfterServerRestart()
    {
        var down = Signal(h => _tcp.Disconnected += h);
        var again = Signal(h => _tcp.Authenticated += h);
        await _server.StopAsync();
        await down.WaitAsync(TimeSpan.FromSeconds(5));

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

        await _server.StopAsync("점검으로 종료");
        await down.WaitAsync(TimeSpan.FromSeconds(5));
        _server = new CalrirenServer.Server(_port, _files, 7);
        _server.Start();
        await Task.Delay(2500);

        Assert.Equal("점검으로 종료", ended);
        Assert.Equal(0, _tcp.ServerSlotIdx);
    }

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
