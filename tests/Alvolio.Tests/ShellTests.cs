/*
 * Drives start-up and shell services with no WPF type on the path. It covers login against a
 * seeded rbac_users row and the start-up check, first with the database up and then pointed at a
 * closed port. It also covers the command and caller-id listeners' line parsing, and style presets
 * stored in styles.json. Tests that change shared settings (the INI database entry, the styles
 * file) restore them in finally blocks, so the other db tests keep working.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Alvolio;
using Alvolio.ERP;
using Alvolio.ERP.Models;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels;

namespace Alvolio.Tests;

/// <summary>ERP start-up and shell jobs, through the program's own services, no WPF type on the path.</summary>
[Collection("db")]
public class ShellTests
{
    /// <summary>
    /// One fixed user code and login id are shared by the login tests, and SeedUserAsync recreates
    /// that row each time.
    /// </summary>
    private const int UserCode = 99001;
    private const string LoginId = "shell_t";

    private static async Task SeedUserAsync(string password)
    {
        await TestDb.EnsureAsync();
        // Deleting by either code or login id clears any earlier row that would clash with the
        // insert on one of them.
        await CalrirenDB.ExecuteAsync("DELETE FROM rbac_users WHERE user_code = @c OR login_id = @id",
            ("@c", (object)UserCode), ("@id", (object)LoginId));
        await CalrirenDB.ExecuteAsync(
            "INSERT INTO rbac_users (user_code, name, login_id, pwd_hash, is_master, enabled) VALUES (@c, '쉘테스트', @id, @h, 0, 1)",
            ("@c", (object)UserCode), ("@id", (object)LoginId), ("@h", (object)CryptoService.Hash(password)));
    }

    [Fact]
    public async Task Login_RightPassword_FillsSessionAndIni()
    {
        await SeedUserAsync("right-pw");
        var state = new AppState();
        // RememberId makes a successful login write the login id to the INI as USER/LAST_ID.
        var vm = new LoginViewModel { UserId = LoginId, Password = "right-pw", RememberId = true };

        // ErrorMessage is passed as the assertion's message, so a failed login shows why it
        // failed.
        Assert.True(await vm.LoginAsync(state, new UserService(), new PermissionService(state)), vm.ErrorMessage);

        Assert.Equal(UserCode.ToString(), state.UserCode);
        Assert.Equal("쉘테스트", state.UserName);
        Assert.Equal(LoginId, state.UserId);
        var userId = await CalrirenDB.ScalarAsync("SELECT user_id FROM rbac_users WHERE user_code = @c", ("@c", (object)UserCode));
        // The session's RbacUserId must equal the row's user_id, compared in text form.
        Assert.Equal(userId, state.RbacUserId.ToString());
        Assert.Equal(LoginId, CalrirenIni.Get("USER", "LAST_ID", ""));
    }

    [Fact]
    public async Task Login_WrongPasswordOrUnknownUser_IsRefused()
    {
        await SeedUserAsync("right-pw");
        var state = new AppState();
        var vm = new LoginViewModel { UserId = LoginId, Password = "wrong-pw" };

        // A wrong password is refused, sets an error message and leaves state.UserCode empty. An
        // unknown login id is then refused the same way.
        Assert.False(await vm.LoginAsync(state, new UserService(), new PermissionService(state)));
        Assert.NotEqual("", vm.ErrorMessage);
        Assert.Equal("", state.UserCode);

        vm.UserId = "no_such_user_x";
        vm.Password = "right-pw";
        Assert.False(await vm.LoginAsync(state, new UserService(), new PermissionService(state)));
        Assert.Equal("", state.UserCode);
    }

    [Fact]
    public async Task Startup_DbUp_IsOk_DbDown_IsBlocked()
    {
        await TestDb.EnsureAsync();
        var conn = new ConnectionService(new TcpClientService(() => "1", () => "t"));
        var steps = new List<int>();
        // RunAsync reports its steps through SyncProgress, and the first item of each report is
        // collected. The last one must be 100, and the database state is left in conn.DbState.
        var report = await new StartupService(conn).RunAsync(new SyncProgress(t => steps.Add(t.Item1)));
        Assert.Equal(StartupResult.Ok, report.Result);
        Assert.Equal(LinkState.Connected, conn.DbState);
        Assert.Equal(100, steps[^1]);

        // Binding to port 0 takes a free port from the system, and stopping at once leaves a port
        // that refuses connections.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The INI database entry is rewritten with the same host, database and credentials but the
        // closed port, and CalrirenDB.Init re-reads it. TestDb.Point in the finally restores the
        // working settings even when an assertion fails.
        try
        {
            CalrirenIni.Set("DATABASE", "DB", $"51,{TestDb.Host},{TestDb.Database},{TestDb.User},{TestDb.Password},{closedPort}");
            CalrirenDB.Init();
            var down = await new StartupService(conn).RunAsync(new SyncProgress(_ => { }));
            Assert.Equal(StartupResult.DbBlocked, down.Result);
            Assert.Equal(LinkState.Disconnected, conn.DbState);
        }
        finally { TestDb.Point(); }
    }

    [Fact]
    public async Task CmdListener_ReceivesOpenKenfAndAddItem()
    {
        var cmd = new CmdListenerService();
        // RunContinuationsAsynchronously keeps the test's awaits from running inline on the
        // listener's thread when the handlers set the results.
        var kenf = new TaskCompletionSource<(string, string, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var item = new TaskCompletionSource<(string, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        cmd.OpenKenfRequested += (g, t, n) => kenf.TrySetResult((g, t, n));
        cmd.AddKenfItemRequested += (s, su) => item.TrySetResult((s, su));
        // The listener is switched on through the INI before Start.
        CalrirenIni.Set("CMD", "LISTEN", "1");
        cmd.Start();
        try
        {
            using var client = new TcpClient();
            // The listener opens port 55560 in the background, so connecting is retried every 100
            // ms. Once i reaches 50, the filter stops catching and the SocketException fails the
            // test.
            for (int i = 0; ; i++)
            {
                try { await client.ConnectAsync(IPAddress.Loopback, 55560); break; }
                catch (SocketException) when (i < 50) { await Task.Delay(100); }
            }
            // One write carries leading junk, an OPEN_KENF ended by CRLF and an ADD_KENF_ITEM
            // ended by LF. The name keeps its space and slash as the last field.
            var bytes = Encoding.UTF8.GetBytes("xx//CMD/OPEN_KENF/G01/0212345678/주문 A/B\r\n//CMD/ADD_KENF_ITEM/S10\n");
            await client.GetStream().WriteAsync(bytes);

            Assert.Equal(("G01", "0212345678", "주문 A/B"), await kenf.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            // ADD_KENF_ITEM gives only the code, and the handler receives 1 as the quantity.
            Assert.Equal(("S10", "1"), await item.Task.WaitAsync(TimeSpan.FromSeconds(5)));

            // A Korean name split across two reads arrives whole.
            var split = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            cmd.OpenKenfRequested += (_, _, n) => split.TrySetResult(n);
            bytes = Encoding.UTF8.GetBytes("//CMD/OPEN_KENF/G01/02/주문\n");
            // 주문 is six UTF-8 bytes plus the newline, so holding back the last three bytes splits
            // the second character. The pause makes the two halves arrive as separate reads.
            await client.GetStream().WriteAsync(bytes.AsMemory(0, bytes.Length - 3));
            await Task.Delay(300);
            await client.GetStream().WriteAsync(bytes.AsMemory(bytes.Length - 3));
            Assert.Equal("주문", await split.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }
        finally { cmd.Stop(); }
    }

    /// <summary>
    /// The listener's socket loop posts its status through System.Windows.Application (WPF), so the
    /// test feeds the received line to the parser the loop calls, ProcessLine.
    /// </summary>
    [Fact]
    public void CidListener_ParsesBackToBackCallerIdBlocks()
    {
        var cid = new CidListenerService();
        var calls = new List<CidCallInfo>();
        cid.CallReceived += calls.Add;
        // ProcessLine is private, so it is fetched by reflection and invoked with the line as its
        // one argument.
        var processLine = typeof(CidListenerService).GetMethod("ProcessLine", BindingFlags.NonPublic | BindingFlags.Instance)!;

        // One line holds three //TEL/ blocks: two complete ones and a third malformed one, which
        // yields no call.
        processLine.Invoke(cid, ["//TEL/2|,0212345678|,7|,1|,홍길동|//TEL/3|,01099998888|,0|,2|,|//TEL/bad|,x"]);

        Assert.Equal(2, calls.Count);
        Assert.Equal(("2", "0212345678", "홍길동", 1), (calls[0].Line, calls[0].Phone, calls[0].Name, calls[0].C1));
        // The second block's empty name field gives an empty Name, and C1 is read from the fourth
        // field of each block.
        Assert.Equal(("3", "01099998888", "", 2), (calls[1].Line, calls[1].Phone, calls[1].Name, calls[1].C1));
    }

    [Fact]
    public void StylePresets_SaveAndLoad_RoundTripAndFallBack()
    {
        // The real styles.json is held in memory and written back in the finally block, or deleted
        // if it did not exist.
        var path = Path.Combine(CalrirenPath.Base, "styles.json");
        var saved = File.Exists(path) ? File.ReadAllText(path) : null;
        try
        {
            var svc = new StylePresetService();
            svc.Load();
            // AddUserPreset returns the stored preset, and its Id is what SaveCurrentId records.
            var mine = svc.AddUserPreset(new StylePreset { Name = "테스트", Primary = "#123456", GridFontSize = 15 });
            svc.SaveCurrentId(mine.Id);

            var again = new StylePresetService();
            again.Load();
            Assert.Equal(mine.Id, again.Current.Id);
            Assert.Equal("#123456", again.Current.Primary);
            Assert.Equal(15, again.Current.GridFontSize);
            Assert.False(again.Current.IsBuiltIn);

            again.DeleteUserPreset(mine.Id);
            var afterDelete = new StylePresetService();
            afterDelete.Load();
            // With the current preset deleted, loading falls back to the first built-in.
            Assert.Equal(StylePresetService.BuiltIns[0].Id, afterDelete.Current.Id);
            Assert.DoesNotContain(afterDelete.UserPresets, p => p.Id == mine.Id);

            // A file that is not valid JSON also leaves the first built-in current, and Load does
            // not throw.
            File.WriteAllText(path, "{ not json");
            var broken = new StylePresetService();
            broken.Load();
            Assert.Equal(StylePresetService.BuiltIns[0].Id, broken.Current.Id);
        }
        finally
        {
            if (saved != null) File.WriteAllText(path, saved); else File.Delete(path);
        }
    }

    /// <summary>Reports synchronously, so the test sees every step before RunAsync returns.</summary>
    private sealed class SyncProgress(Action<(int, string)> report) : IProgress<(int, string)>
    {
        public void Report((int, string) value) => report(value);
    }
}
