using System.Net;
using System.Net.Sockets;
using Alvolio.ERP;
using Alvolio.ERP.Services;

namespace Alvolio.Tests;

/// <summary>
/// The ERP's server link set up as the program does, against the CalrirenServer stand-in on this
/// machine and the test MariaDB: the INI names the port, the user is logged in (AppState),
/// ConnectionService.Start opens the link. Use inside [Collection("db")].
/// </summary>
public sealed class TestLink : IAsyncDisposable
{
    public string Files { get; } = Path.Combine(Path.GetTempPath(), "calriren-files-" + Guid.NewGuid().ToString("N"));
    public AppState App { get; } = new() { UserCode = "1", UserName = "tester", StorageNo = "1" };
    public CalrirenServer.Server Server { get; set; } = null!;
    public TcpClientService Tcp { get; private set; } = null!;
    public ConnectionService Conn { get; private set; } = null!;
    public int Port { get; private set; }

    public static async Task<TestLink> StartAsync()
    {
        await TestDb.EnsureAsync();
        var link = new TestLink();
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        link.Port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        CalrirenIni.Set("TCP-SERVER", "PORT", link.Port.ToString());
        link.Server = new CalrirenServer.Server(link.Port, link.Files, 7);
        link.Server.Start();
        link.Tcp = new TcpClientService(() => link.App.UserCode, () => link.App.UserName);
        link.Tcp.MallCodeReceived += mc => link.App.MallCode = mc;
        link.Conn = new ConnectionService(link.Tcp);
        var auth = Signal(h => link.Tcp.Authenticated += h);
        link.Conn.Start();
        await auth.WaitAsync(TimeSpan.FromSeconds(10));
        // ConnectionService posts its state change to the WPF dispatcher, which cannot load here;
        // the link applies that same change.
        link.Conn.ServerState = LinkState.Connected;
        return link;
    }

    public static Task Signal(Action<Action> subscribe)
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(() => tcs.TrySetResult());
        return tcs.Task;
    }

    public async ValueTask DisposeAsync()
    {
        Conn.Dispose();
        await Tcp.StopAsync();
        await Server.StopAsync();
        try { Directory.Delete(Files, true); } catch { }
    }
}
