/*
 * Keeps a TCP connection to the caller-ID box set under TEL/ERP and turns each received call
 * record into a CallReceived event. Start reads the setting and runs RunLoopAsync on a pool
 * thread. That loop connects, passes the stream to ReceiveLoopAsync, which cuts incoming text into
 * lines for ProcessLine, and reconnects after a growing delay whenever the link drops. Status
 * properties are written through Post so bindings update on the UI thread. _activeStream is shared
 * with Stop so that Stop can send the end notice.
 */
using System.Net.Sockets;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using Alvolio.ERP.Models;

namespace Alvolio.ERP.Services;

/// <summary>
/// CID 수신 클라이언트 — 설정된 호스트의 1001 포트에 TCP 접속 (EUC-KR)
///
/// 설정: TEL/ERP = "사용여부(0/1),호스트"
///
/// 수신 포맷:
///   "//TEL/회선|,번호|,No1|,C1|,이름"
/// 중지 시 "//END" 전송
/// </summary>
public sealed partial class CidListenerService : ObservableObject, IDisposable
{
    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    private LinkState _cidState = LinkState.Disconnected;

    [ObservableProperty]
    private string _cidMessage = "";

    public string CidHost { get; private set; } = "localhost";

    private const int CidPort = 1001;
    private CancellationTokenSource? _cts;
    private Task? _loopTask;
    /// <summary>
    /// Set only while a connection is open and cleared in RunLoopAsync's finally block. SendEnd
    /// writes to it from whichever thread calls Stop.
    /// </summary>
    private NetworkStream? _activeStream;

    /// <summary>수신 전화 정보 파싱 완료 시 발생</summary>
    public event Action<CidCallInfo>? CallReceived;

    /// <summary>
    /// Parses "on,host". "1,cidbox" gives (true, "cidbox") and "1" gives (true, "localhost"). Any
    /// first field other than exactly "1" leaves the service off, and a blank host falls back to
    /// localhost.
    /// </summary>
    private static (bool on, string host) ReadConfig()
    {
        var parts = CalrirenIni.Get("TEL", "ERP", "0,localhost").Split(',');
        bool on   = parts.Length > 0 && parts[0].Trim() == "1";
        string host = parts.Length > 1 ? parts[1].Trim() : "localhost";
        if (string.IsNullOrWhiteSpace(host)) host = "localhost";
        return (on, host);
    }

    public void Start()
    {
        // The setting is reapplied on every call, even while the loop runs. RunLoopAsync reads
        // CidHost on each attempt, so a changed host takes effect at the next reconnect.
        var (on, host) = ReadConfig();
        CalrirenLog.Write($"[CID] 설정 ERP={(on?1:0)},{host}");
        IsEnabled = on;
        CidHost   = host;
        if (!IsEnabled) return;

        if (_loopTask != null && !_loopTask.IsCompleted) return; // 이미 실행 중

        CidState   = LinkState.Connecting;
        CidMessage = "연결 시도 중…";
        _cts       = new CancellationTokenSource();
        _loopTask  = Task.Run(() => RunLoopAsync(_cts.Token));
    }

    public void Stop()
    {
        // The end notice goes out before cancellation, while the loop still holds the stream open.
        SendEnd();
        _cts?.Cancel();
        // Waits at most three seconds for the loop to exit. A loop that takes longer finishes on
        // its own.
        try { _loopTask?.Wait(3000); } catch { }
        _cts?.Dispose();
        _cts       = null;
        _loopTask  = null;
        IsEnabled  = false;
        CidState   = LinkState.Disconnected;
        CidMessage = "";
    }

    public void Restart()
    {
        Stop();
        Start();
    }

    private void SendEnd()
    {
        try
        {
            if (_activeStream == null) return;
            // 종료 통지 전송
            byte[] bytes = Calriren.EucKr.GetBytes("//END\r\n");
            _activeStream.Write(bytes, 0, bytes.Length);
        }
        catch { }
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        // Delay steps in milliseconds. Failures wait 5, then 10, then 30 seconds, and every later
        // failure also waits 30. A successful connect resets attempt, so a drop after a good
        // session waits 5 seconds.
        int[] backoff = { 5000, 10000, 30000 };
        int attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            TcpClient? client = null;
            try
            {
                client = new TcpClient();
                CalrirenLog.Write($"[CID] 연결 시도 {CidHost}:{CidPort}");
                await client.ConnectAsync(CidHost, CidPort, ct);
                attempt = 0;
                _activeStream = client.GetStream();
                CalrirenLog.Write("[CID] 연결 성공");
                Post(() => { CidState = LinkState.Connected; CidMessage = "연결됨"; });
                // Returns when the remote side closes or a read fails. Control then falls through
                // to the same reconnect wait as a failed connect.
                await ReceiveLoopAsync(_activeStream, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                int wait = backoff[Math.Min(attempt, backoff.Length - 1)];
                CalrirenLog.Write($"[CID] 연결 실패: {ex.Message} — {wait/1000}초 후 재시도");
            }
            finally
            {
                _activeStream = null;
                try { client?.Close(); } catch { }
            }

            if (ct.IsCancellationRequested) break;
            Post(() => { CidState = LinkState.Connecting; CidMessage = "연결 안 됨 — 재시도 중"; });
            int delay = backoff[Math.Min(attempt, backoff.Length - 1)];
            attempt++;
            try { await Task.Delay(delay, ct); } catch { break; }
        }
    }

    /// <summary>
    /// Collects decoded text in pending and passes on each complete line with its trailing carriage
    /// return removed. Text after the last newline waits for the next read. Exits on cancellation,
    /// on a read error or on a zero-byte read.
    /// </summary>
    private async Task ReceiveLoopAsync(NetworkStream stream, CancellationToken ct)
    {
        byte[] buf = new byte[4096];
        string pending = "";
        var decoder = Calriren.EucKr.GetDecoder();
        char[] cbuf = new char[Calriren.EucKr.GetMaxCharCount(buf.Length)];

        while (!ct.IsCancellationRequested)
        {
            int n;
            try
            {
                n = await stream.ReadAsync(buf.AsMemory(0, buf.Length), ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { CalrirenLog.Write($"[CID] 연결 끊김: {ex.Message}"); break; }
            if (n == 0) { CalrirenLog.Write($"[CID] 연결 끊김: 원격 종료"); break; }

            int cn = decoder.GetChars(buf, 0, n, cbuf, 0);
            pending += new string(cbuf, 0, cn);
            int eol;
            while ((eol = pending.IndexOf('\n')) >= 0)
            {
                string line = pending[..eol].TrimEnd('\r');
                pending = pending[(eol + 1)..];
                CalrirenLog.Write($"[CID] 수신: {line}");
                ProcessLine(line);
            }
        }
    }

    /// <summary>
    /// CID 수신 라인 파싱 — 서버는 구분자 없이 이어 보내기도 하므로 라인 내 모든 "//TEL/" 블록을 분리해 처리
    /// 포맷: "//TEL/회선|,번호|,No1|,C1|,이름"
    /// </summary>
    private void ProcessLine(string line)
    {
        int first = line.IndexOf("//TEL/", StringComparison.Ordinal);
        if (first < 0) { CalrirenLog.Write($"[CID] 무시: {line}"); return; }
        if (first > 0) CalrirenLog.Write($"[CID] 무시: {line[..first]}");

        int next;
        for (int start = first; start >= 0; start = next)
        {
            // Each block runs to the next "//TEL/" marker or to the end of the line. This
            // separates records sent back to back without a newline. Blocks with fewer than five
            // fields are logged and skipped.
            next = line.IndexOf("//TEL/", start + "//TEL/".Length, StringComparison.Ordinal);
            string block = next < 0 ? line[start..] : line[start..next];

            // 포맷: "//TEL/회선|,번호|,No1|,C1|,이름"
            string[] parts = block.Split(new[] { "|," }, StringSplitOptions.None);
            if (parts.Length < 5)
            {
                CalrirenLog.Write($"[CID] 파싱 실패: {block}");
                continue;
            }

            // Example: "//TEL/2|,0212345678|,7|,1|,ABC" gives line "2", phone "0212345678", No1 7,
            // C1 1 and name "ABC". A number that fails to parse becomes 0.
            string tag   = parts[0];
            string phone = parts[1].Trim();
            int.TryParse(parts[2].Trim(), out int no1);
            int.TryParse(parts[3].Trim(), out int c1);
            string name  = parts[4].Trim().TrimEnd('|').TrimEnd(',');
            string line_ = tag.Length > "//TEL/".Length ? tag["//TEL/".Length..].Trim() : "";

            CalrirenLog.Write($"[CID] 파싱: 회선={line_} 번호={phone} No1={no1} C1={c1} 이름={name}");
            // Raised on the loop's pool thread rather than through Post, so handlers that touch
            // the UI must marshal the call themselves.
            CallReceived?.Invoke(new CidCallInfo { Phone = phone, Line = line_, Name = name, C1 = c1, ReceivedAt = DateTime.Now });
        }
    }

    /// <summary>
    /// Runs the action through the WPF dispatcher when called off the UI thread. It runs inline
    /// when already on that thread or when no application exists.
    /// </summary>
    private static void Post(Action a)
    {
        var disp = System.Windows.Application.Current?.Dispatcher;
        if (disp != null && !disp.CheckAccess()) disp.BeginInvoke(a);
        else a();
    }

    public void Dispose() => Stop();
}
