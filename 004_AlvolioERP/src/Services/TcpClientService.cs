/*
 * The ERP's link to its TCP server. Start runs a loop on a pool thread that connects to the DATABASE
 * host at [TCP-SERVER] PORT, sends LOGIN with the current user, and reconnects after a growing
 * delay whenever the link drops, until StopAsync. Frames are built and cut with Calriren.BuildPacket
 * and Calriren.TryParsePacket; every decrypted frame is raised as PacketReceived on the socket
 * thread. After BeginFileReceive the next bytes that arrive are raw file data, not frames.
 *
 * Link messages (fields ␑, columns ␒):
 *   LOGIN␑0␑A␑usercode␒username␒pc  → LOGIN␑0␑O␑A␒slot␒mallcode  (or LOGIN␑0␑E␑A␑message)
 *   PING␑rc␑A                        → PING␑rc␑O␑A
 *   END␑0␑O␑0␑message                 server is closing this client; no reconnect follows
 */
using System.IO;
using System.Net.Sockets;

// Namespace Alvolio.ERP: DamViewModel and SangJJAnalysisWindow name it without the Services using.
namespace Alvolio.ERP;

public sealed class TcpClientService : IDisposable
{
    private const char FS = '\u0011', CS = '\u0012';

    private readonly Func<string> _userCode;
    private readonly Func<string> _userName;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private CancellationTokenSource? _cts;
    private Task? _loopTask;
    private NetworkStream? _stream;
    private int _pingSeq;

    // 파일 수신 상태 (BeginFileReceive 후 다음 size 바이트)
    private FileStream? _file;
    private string _filePath = "";
    private long _fileRemaining;

    public event Action? Connected, Authenticated, Disconnected;
    public event Action<string>? PacketReceived;
    public event Action<string, string>? FileReceiveCompleted;
    public event Action<int>? MallCodeReceived;
    public event Action<string>? ServerEnded;

    public int ServerSlotIdx { get; private set; }

    public TcpClientService(Func<string> userCode, Func<string> userName)
    {
        _userCode = userCode;
        _userName = userName;
    }

    /// <summary>서버 주소: DATABASE 의 host, [TCP-SERVER] PORT.</summary>
    private static (string host, int port) Endpoint()
    {
        var db = CalrirenIni.Get("DATABASE", "DB", "51,localhost,erp").Split(',');
        string host = db.Length > 1 && db[1].Trim() != "" ? db[1].Trim() : "localhost";
        int port = Calriren.CalrirenInt(CalrirenIni.Get("TCP-SERVER", "PORT", "55501"));
        return (host, port);
    }

    public void Start()
    {
        if (_loopTask != null && !_loopTask.IsCompleted && _cts is { IsCancellationRequested: false }) return;
        var cts = new CancellationTokenSource();
        _cts = cts;
        _loopTask = Task.Run(() => RunLoopAsync(cts.Token));
    }

    public async Task StopAsync()
    {
        var cts = _cts;
        var loop = _loopTask;
        _cts = null;
        _loopTask = null;
        if (cts == null) return;
        cts.Cancel();
        try { _stream?.Close(); } catch { }
        if (loop != null) { try { await loop; } catch { } }
        cts.Dispose();
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        int[] backoff = { 1000, 2000, 5000 };
        int attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            bool ended = false;
            NetworkStream? mine = null;
            using (var client = new TcpClient())
            {
                try
                {
                    var (host, port) = Endpoint();
                    await client.ConnectAsync(host, port, ct);
                    attempt = 0;
                    _stream = mine = client.GetStream();
                    CalrirenLog.Write($"[TCP] 연결 {host}:{port}");
                    Raise(Connected);
                    await SendAsync($"LOGIN{FS}0{FS}A{FS}{_userCode()}{CS}{_userName()}{CS}{Environment.MachineName}");
                    ended = await ReceiveLoopAsync(mine, ct);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    CalrirenLog.Write($"[TCP] 연결 실패: {ex.Message}");
                }
                catch { }
                finally
                {
                    // A stopped loop may end after Start has begun a new one: it leaves the new
                    // link alone and reports no drop, since the stop was asked for.
                    if (mine != null && Interlocked.CompareExchange(ref _stream, null, mine) == mine)
                    {
                        ServerSlotIdx = 0;
                        CloseFile();
                    }
                    if (mine != null && !ct.IsCancellationRequested) Raise(Disconnected);
                }
            }
            if (ended || ct.IsCancellationRequested) break;
            try { await Task.Delay(backoff[Math.Min(attempt++, backoff.Length - 1)], ct); } catch { break; }
        }
    }

    /// <summary>수신 루프. 서버가 END 를 보냈으면 true.</summary>
    private async Task<bool> ReceiveLoopAsync(NetworkStream stream, CancellationToken ct)
    {
        var buf = new byte[65536];
        int len = 0;
        while (true)
        {
            if (len == buf.Length) Array.Resize(ref buf, buf.Length * 2);
            int n = await stream.ReadAsync(buf.AsMemory(len), ct);
            if (n == 0) return false;
            len += n;

            while (len > 0)
            {
                int used;
                if (_file != null)
                {
                    used = (int)Math.Min(len, _fileRemaining);
                    _file.Write(buf, 0, used);
                    _fileRemaining -= used;
                    if (_fileRemaining <= 0)
                    {
                        string path = _filePath;
                        CloseFile();
                        Raise(FileReceiveCompleted, h => ((Action<string, string>)h)(Path.GetFileName(path), path));
                    }
                }
                else
                {
                    if (!Calriren.TryParsePacket(buf, len, out var plain, out used)) break;
                    if (OnPacket(plain)) return true;
                }
                Array.Copy(buf, used, buf, 0, len - used);
                len -= used;
            }
        }
    }

    /// <summary>링크 메시지 처리 후 PacketReceived. END 이면 true.</summary>
    private bool OnPacket(string plain)
    {
        var parts = plain.Split(FS);
        if (parts[0] == "LOGIN" && parts.Length > 3)
        {
            var cols = parts[3].Split(CS);
            if (parts[2] == "O")
            {
                ServerSlotIdx = cols.Length > 1 ? Calriren.CalrirenInt(cols[1]) : 0;
                int mall = cols.Length > 2 ? Calriren.CalrirenInt(cols[2]) : 0;
                Raise(MallCodeReceived, h => ((Action<int>)h)(mall));
                Raise(Authenticated);
            }
            else CalrirenLog.Write($"[TCP] 인증 거부: {(parts.Length > 4 ? parts[4] : "")}");
        }
        else if (parts[0] == "END")
        {
            string msg = parts.Length > 4 ? parts[4] : "서버가 연결을 종료했습니다.";
            Raise(ServerEnded, h => ((Action<string>)h)(msg));
            return true;
        }
        Raise(PacketReceived, h => ((Action<string>)h)(plain));
        return false;
    }

    /// <summary>구독자마다 따로 호출: 한 구독자의 예외가 다른 구독자나 수신 루프를 막지 않는다.</summary>
    private static void Raise(Delegate? d, Action<Delegate> call)
    {
        foreach (var h in d?.GetInvocationList() ?? [])
        {
            try { call(h); }
            catch (Exception ex) { CalrirenLog.WriteError($"[TCP] 이벤트 처리 오류: {ex.Message}"); }
        }
    }

    private static void Raise(Action? e) => Raise(e, h => ((Action)h)());

    /// <summary>
    /// true if the server answered PING within timeoutMs. Without a live link (e.g. at start-up,
    /// before login) the ping goes over a connection of its own.
    /// </summary>
    public async Task<bool> PingAsync(int timeoutMs)
    {
        string rc = Interlocked.Increment(ref _pingSeq).ToString();
        using var cts = new CancellationTokenSource(timeoutMs);
        if (_stream != null)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            void Handler(string p) { if (p.StartsWith($"PING{FS}{rc}{FS}O")) tcs.TrySetResult(true); }
            PacketReceived += Handler;
            try
            {
                await SendAsync($"PING{FS}{rc}{FS}A");
                return await tcs.Task.WaitAsync(cts.Token);
            }
            catch { return false; }
            finally { PacketReceived -= Handler; }
        }
        try
        {
            var (host, port) = Endpoint();
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, cts.Token);
            var s = client.GetStream();
            byte[] pkt = Calriren.BuildPacket($"PING{FS}{rc}{FS}A");
            await s.WriteAsync(pkt, cts.Token);
            var buf = new byte[4096];
            int len = 0;
            while (len < buf.Length)
            {
                int n = await s.ReadAsync(buf.AsMemory(len), cts.Token);
                if (n == 0) return false;
                len += n;
                if (Calriren.TryParsePacket(buf, len, out var plain, out _))
                    return plain.StartsWith($"PING{FS}{rc}{FS}O");
            }
            return false;
        }
        catch { return false; }
    }

    public async Task SendAsync(string plain)
    {
        byte[] pkt = Calriren.BuildPacket(plain);
        await SendBytesAsync(pkt, 0, pkt.Length);
    }

    public async Task SendBytesAsync(byte[] buf, int offset, int count)
    {
        var s = _stream ?? throw new InvalidOperationException("서버 미연결");
        await _sendLock.WaitAsync();
        try { await s.WriteAsync(buf.AsMemory(offset, count)); }
        finally { _sendLock.Release(); }
    }

    public void BeginFileReceive(string savePath, long size)
    {
        CloseFile();
        _filePath = savePath;
        _fileRemaining = size;
        _file = new FileStream(savePath, FileMode.Create, FileAccess.Write);
        if (size <= 0)
        {
            CloseFile();
            FileReceiveCompleted?.Invoke(Path.GetFileName(savePath), savePath);
        }
    }

    private void CloseFile()
    {
        try { _file?.Dispose(); } catch { }
        _file = null;
    }

    public void Dispose()
    {
        _ = StopAsync();
    }
}
