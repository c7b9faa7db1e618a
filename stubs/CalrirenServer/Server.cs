// Stand-in for the ERP's TCP server: the listener, one ClientSession (001) per client slot, the
// link messages (LOGIN, PING, END) and FILE transfers; saves and EXEC go to SaveHandler.
using System.Net;
using System.Net.Sockets;
using Alvolio;

namespace CalrirenServer;

public sealed class Server
{
    private const char FS = Calriren.cx, CS = Calriren.cx3;

    private readonly int _port;
    private readonly string _files;
    private readonly int _mall;
    private readonly List<ClientSession> _sessions = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    public Server(int port, string filesDir, int mallCode)
    {
        _port = port;
        _files = filesDir;
        _mall = mallCode;
    }

    public void Start()
    {
        Directory.CreateDirectory(_files);
        _cts = new CancellationTokenSource();
        _listener = new TcpListener(IPAddress.Loopback, _port);
        _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _listener.Start();
        _ = AcceptLoopAsync(_listener, _cts.Token);
    }

    /// <summary>Closes all links; with a message, first tells every client the server ends (END).</summary>
    public async Task StopAsync(string? message = null)
    {
        _listener?.Stop();
        ClientSession[] all;
        lock (_sessions) all = _sessions.ToArray();
        if (message != null)
            foreach (var s in all)
                try { await SendAsync(s, $"END{FS}0{FS}O{FS}0{FS}{message}"); } catch { }
        _cts?.Cancel();
        foreach (var s in all) s.ResetAll();
        lock (_sessions) _sessions.Clear();
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct); }
            catch { break; }
            ClientSession s;
            lock (_sessions)
            {
                // 빈 슬롯 중 가장 작은 번호
                int slot = 1;
                while (_sessions.Any(x => x.SlotIndex == slot)) slot++;
                s = new ClientSession { SlotIndex = slot, TcpClient = client, State = ClientState.Connected };
                _sessions.Add(s);
            }
            var ep = client.Client.RemoteEndPoint as IPEndPoint;
            s.RemoteIp = ep?.Address.ToString() ?? "";
            s.RemotePort = ep?.Port ?? 0;
            _ = Task.Run(() => SessionLoopAsync(s, client, ct));
        }
    }

    private async Task SessionLoopAsync(ClientSession s, TcpClient client, CancellationToken ct)
    {
        var buf = new byte[65536];
        try
        {
            var stream = client.GetStream();
            while (!ct.IsCancellationRequested)
            {
                int n = await stream.ReadAsync(buf, ct);
                if (n == 0) break;
                s.LastRecv = DateTime.Now;
                int off = 0;
                // 업로드 중이면 원시 바이트를 먼저 파일로
                var x = s.FileXfer;
                if (x.Mode == 2 && x.Stream != null)
                {
                    int take = (int)Math.Min(n, x.Remaining);
                    await x.Stream.WriteAsync(buf.AsMemory(0, take), ct);
                    x.Remaining -= take;
                    off = take;
                    if (x.Remaining <= 0) await FinishUploadAsync(s);
                }
                s.AppendRecv(buf, off, n - off);
                string? plain;
                while ((plain = s.TryGetPacket()) != null)
                    await HandleAsync(s, plain);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Console.WriteLine($"[{s.SlotIndex}] {s.Log_USER} 오류: {ex.Message}");
        }
        catch { }
        finally
        {
            lock (_sessions) _sessions.Remove(s);
            s.ResetAll();
        }
    }

    private static async Task SendAsync(ClientSession s, string plain)
    {
        byte[] pkt = Calriren.BuildPacket(plain);
        await SendRawAsync(s, pkt, pkt.Length);
    }

    private static async Task SendRawAsync(ClientSession s, byte[] buf, int count)
    {
        var stream = s.TcpClient?.GetStream() ?? throw new IOException("closed");
        await s.SendLock.WaitAsync();
        try { await stream.WriteAsync(buf.AsMemory(0, count)); s.LastSend = DateTime.Now; s.TxCount++; }
        finally { s.SendLock.Release(); }
    }

    private async Task HandleAsync(ClientSession s, string plain)
    {
        var p = plain.Split(FS);
        string cmd = p[0], rc = p.Length > 1 ? p[1] : "", gu = p.Length > 2 ? p[2] : "";
        s.LastCmd = cmd;
        switch (cmd)
        {
            case "LOGIN":
                var user = (p.Length > 3 ? p[3] : "").Split(CS);
                s.UserCode = user[0];
                s.UserName = user.Length > 1 ? user[1] : "";
                s.PcName = user.Length > 2 ? user[2] : "";
                s.AuthFlag = "A";
                Console.WriteLine($"[{s.SlotIndex}] 로그인 {s.Log_USER}");
                await SendAsync(s, $"LOGIN{FS}{rc}{FS}O{FS}A{CS}{s.SlotIndex}{CS}{_mall}");
                return;
            case "PING":
                await SendAsync(s, $"PING{FS}{rc}{FS}O{FS}A");
                return;
        }
        if (!s.IsAuthenticated)
        {
            await SendAsync(s, Calriren.Err(cmd, rc, gu, "로그인 필요"));
            return;
        }
        string reply = cmd switch
        {
            "FILE" => await FileAsync(s, p),
            "EXEC" => await SaveHandler.ExecAsync(p),
            _ => await SaveHandler.SaveAsync(p),
        };
        if (reply != "") await SendAsync(s, reply);
    }

    // ── FILE ──────────────────────────────────────────
    //  R SANG scode gu → F SANG fname size scode gu, then FR fname size → raw bytes
    //  R MAP mcode     → F MAP fname size mcode
    //  F SANG fname size scode gu → FR, then size raw bytes → FW fname (img_sang row)
    //  D SANG scode gu → D (file and img_sang row removed)
    private async Task<string> FileAsync(ClientSession s, string[] p)
    {
        string rc = p[1], op = p.Length > 2 ? p[2] : "";
        string Arg(int i) => p.Length > i ? p[i] : "";
        string err(string m) => $"FILE{FS}{rc}{FS}E{FS}{m}";
        try
        {
            switch (op)
            {
                case "R":
                {
                    bool map = Arg(3) == "MAP";
                    var dt = map
                        ? await CalrirenDB.DtAsync("SELECT fname FROM img_map WHERE mcode=@k", ("@k", Calriren.CalrirenInt(Arg(4))))
                        : await CalrirenDB.DtAsync("SELECT fname FROM img_sang WHERE scode=@k AND gu=@g", ("@k", Calriren.CalrirenInt(Arg(4))), ("@g", Arg(5)));
                    string fname = dt.Rows.Count > 0 ? Calriren.CalrirenNull(dt.Rows[0]["fname"]) : "";
                    string path = Path.Combine(_files, Path.GetFileName(fname));
                    if (fname == "" || !File.Exists(path)) return err("파일 없음");
                    long size = new FileInfo(path).Length;
                    return $"FILE{FS}{rc}{FS}F{FS}{Arg(3)}{FS}{fname}{FS}{size}{FS}{Arg(4)}{FS}{Arg(5)}";
                }
                case "FR":
                {
                    byte[] data = await File.ReadAllBytesAsync(Path.Combine(_files, Path.GetFileName(Arg(3))));
                    await SendRawAsync(s, data, data.Length);
                    return "";
                }
                case "F":
                {
                    var x = s.FileXfer;
                    x.Reset();
                    x.Rc = rc; x.Gu = Arg(7); x.Fc = Arg(6);
                    x.FileName = Path.GetFileName(Arg(4));
                    x.SavePath = Path.Combine(_files, x.FileName);
                    x.TotalSize = x.Remaining = Calriren.CalrirenInt(Arg(5));
                    x.Stream = new FileStream(x.SavePath, FileMode.Create, FileAccess.Write);
                    x.Mode = 2;
                    await SendAsync(s, $"FILE{FS}{rc}{FS}FR{FS}{x.FileName}{FS}{x.TotalSize}");
                    if (x.Remaining <= 0) await FinishUploadAsync(s);
                    return "";
                }
                case "D":
                {
                    int scode = Calriren.CalrirenInt(Arg(4));
                    var dt = await CalrirenDB.DtAsync("SELECT fname FROM img_sang WHERE scode=@k AND gu=@g", ("@k", scode), ("@g", Arg(5)));
                    if (dt.Rows.Count == 0) return err("파일 없음");
                    File.Delete(Path.Combine(_files, Path.GetFileName(Calriren.CalrirenNull(dt.Rows[0]["fname"]))));
                    await CalrirenDB.ExecuteAsync("DELETE FROM img_sang WHERE scode=@k AND gu=@g", ("@k", scode), ("@g", Arg(5)));
                    return $"FILE{FS}{rc}{FS}D{FS}{Arg(3)}{FS}{scode}{FS}{Arg(5)}";
                }
            }
            return err("알 수 없는 요청");
        }
        catch (Exception ex) { return err(ex.Message); }
    }

    private static async Task FinishUploadAsync(ClientSession s)
    {
        var x = s.FileXfer;
        string rc = x.Rc, fname = x.FileName;
        int scode = Calriren.CalrirenInt(x.Fc);
        long size = x.TotalSize;
        string gu = x.Gu;
        x.Reset();
        await CalrirenDB.ExecuteAsync(
            "REPLACE INTO img_sang (scode,gu,fname,fsz) VALUES (@s,@g,@f,@z)",
            ("@s", scode), ("@g", gu), ("@f", fname), ("@z", size));
        await SendAsync(s, $"FILE{FS}{rc}{FS}FW{FS}{fname}{FS}{size}");
    }
}
