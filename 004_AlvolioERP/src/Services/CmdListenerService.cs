/*
 * Runs a loopback-only TCP server that turns newline-separated UTF-8 commands into events for
 * opening orders, order forms and service records, or for adding an item. Start checks the
 * CMD/LISTEN setting and runs ListenLoopAsync on a pool thread. Each accepted client gets its own
 * HandleClientAsync task, which splits its input into lines for ProcessCmd. The one token created
 * by Start ends the accept loop and every client loop together. Events fire on those pool threads,
 * possibly from several clients at once, with no dispatcher marshalling.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Alvolio.ERP.Services;

/// <summary>
/// localhost:55560 명령 수신 서버 — UTF-8 텍스트, 줄바꿈 구분
///
/// 수신: "//CMD/{명령}/{인자…}"\n
///   OPEN_ORDER    : "//CMD/OPEN_ORDER/{xkey}"
///   OPEN_KENF     : "//CMD/OPEN_KENF/{gcode}/{tel}/{name}"
///   OPEN_SER      : "//CMD/OPEN_SER/{code}/{tel}/{name}"
///   ADD_KENF_ITEM : "//CMD/ADD_KENF_ITEM/{scode}/{su}"
/// 수신된 전체 문자열을 CalrirenLog에 기록한다
/// </summary>
public sealed class CmdListenerService : IDisposable
{
    private const int CmdPort = 55560;
    private CancellationTokenSource? _cts;
    private Task? _listenTask;

    /// <summary>"//CMD/OPEN_ORDER/{xkey}" 수신 시 xkey 전달</summary>
    public event Action<string>?             OpenOrderRequested;
    /// <summary>"//CMD/OPEN_KENF/{code}/{tel}/{name}" 수신 시 발생</summary>
    public event Action<string, string, string>? OpenKenfRequested;
    /// <summary>"//CMD/OPEN_SER/{code}/{tel}/{name}" 수신 시 발생</summary>
    public event Action<string, string, string>? OpenSerRequested;
    /// <summary>"//CMD/ADD_KENF_ITEM/{scode}/{su}" 수신 시 발생</summary>
    public event Action<string, string>?      AddKenfItemRequested;

    private static bool ReadConfig()
    {
        // The default of "1" keeps listening on unless the setting is present with another value.
        string val = CalrirenIni.Get("CMD", "LISTEN", "1");
        return val.Trim() == "1";
    }

    public void Start()
    {
        if (!ReadConfig()) { CalrirenLog.Write("[CMD] LISTEN=0 — 수신 비활성"); return; }
        // A second Start does nothing while the loop still runs. Once the loop has ended, for
        // example because the port could not be bound, Start launches a new one.
        if (_listenTask != null && !_listenTask.IsCompleted) return;
        _cts = new CancellationTokenSource();
        _listenTask = Task.Run(() => ListenLoopAsync(_cts.Token));
        CalrirenLog.Write($"[CMD] 리스너 시작 localhost:{CmdPort}");
    }

    public void Stop()
    {
        // Cancelling also stops the per-client handlers, because they share this token.
        _cts?.Cancel();
        try { _listenTask?.Wait(3000); } catch { }
        _cts?.Dispose();
        _cts       = null;
        _listenTask = null;
        CalrirenLog.Write("[CMD] 리스너 중지");
    }

    // ── 리스너 루프 (연결 요청당 병렬 처리) ─────────────────────────────────
    private async Task ListenLoopAsync(CancellationToken ct)
    {
        // Bound to the loopback address, so only processes on this machine can connect.
        TcpListener listener = new TcpListener(IPAddress.Loopback, CmdPort);
        try
        {
            listener.Start();
            CalrirenLog.Write($"[CMD] 포트 {CmdPort} 대기 중");
            while (!ct.IsCancellationRequested)
            {
                System.Net.Sockets.TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(ct); }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { CalrirenLog.Write($"[CMD] Accept 오류: {ex.Message}"); break; }
                // Not awaited, so a slow or idle client never blocks further accepts.
                _ = Task.Run(() => HandleClientAsync(client, ct), ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { CalrirenLog.Write($"[CMD] 리스너 오류: {ex.Message}"); }
        finally { try { listener.Stop(); } catch { } }
    }

    private async Task HandleClientAsync(System.Net.Sockets.TcpClient client, CancellationToken ct)
    {
        // Disposing on exit closes the connection in every case: the client hung up, a read failed
        // or the service stopped.
        using (client)
        {
            CalrirenLog.Write($"[CMD] 클라이언트 연결: {client.Client.RemoteEndPoint}");
            try
            {
                NetworkStream stream = client.GetStream();
                byte[]        buf    = new byte[4096];
                string        pending = "";
                Decoder       decoder = Encoding.UTF8.GetDecoder();
                char[]        chars   = new char[Encoding.UTF8.GetMaxCharCount(buf.Length)];

                while (!ct.IsCancellationRequested)
                {
                    int n;
                    try { n = await stream.ReadAsync(buf.AsMemory(), ct); }
                    catch (OperationCanceledException) { break; }
                    catch (Exception ex) { CalrirenLog.Write($"[CMD] 읽기 오류: {ex.Message}"); break; }
                    if (n == 0) break;

                    int nc = decoder.GetChars(buf, 0, n, chars, 0);
                    pending += new string(chars, 0, nc);
                    int eol;
                    while ((eol = pending.IndexOf('\n')) >= 0)
                    {
                        string line = pending[..eol].TrimEnd('\r');
                        pending = pending[(eol + 1)..];
                        // Blank lines, such as a bare "\r\n", are skipped without logging.
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        CalrirenLog.Write($"[CMD] 수신: {line}");
                        ProcessCmd(line);
                    }
                }
            }
            catch (Exception ex) { CalrirenLog.Write($"[CMD] 클라이언트 처리 오류: {ex.Message}"); }
        }
    }

    // ── 명령 처리 ──────────────────────────────────────────────────────────
    // "//CMD/{command}/{arg…}"
    private void ProcessCmd(string line)
    {
        // The marker may appear anywhere in the line, and text before it is dropped. A command
        // with no slash after it, such as "//CMD/OPEN_ORDER", is ignored.
        int start = line.IndexOf("//CMD/", StringComparison.Ordinal);
        if (start < 0) { CalrirenLog.Write($"[CMD] 무시: {line}"); return; }
        string payload = line[(start + "//CMD/".Length)..].Trim();

        int sep = payload.IndexOf('/');
        if (sep < 0) { CalrirenLog.Write($"[CMD] 무시 (인자 없음): {payload}"); return; }

        // Matching ignores case, so "open_order" is handled like "OPEN_ORDER".
        string command = payload[..sep].ToUpperInvariant();
        string rest    = payload[(sep + 1)..].Trim();

        switch (command)
        {
            case "OPEN_ORDER":
                if (string.IsNullOrWhiteSpace(rest)) { CalrirenLog.Write("[CMD] OPEN_ORDER: xkey 없음 — 무시"); break; }
                CalrirenLog.Write($"[CMD] OPEN_ORDER xkey={rest}");
                // The xkey is the whole remainder, so any further slashes stay part of it.
                OpenOrderRequested?.Invoke(rest);
                break;

            case "OPEN_KENF":
                // rest = "{gcode}/{전화번호}/{주문명}"
                {
                    // Only the first two slashes split the text. "G01/0212345678/Order A/B" gives
                    // gcode "G01", tel "0212345678" and name "Order A/B". With no slash at all,
                    // the whole rest becomes tel and gcode is empty. Unlike OPEN_ORDER, this event
                    // fires even when every field is empty.
                    int s1   = rest.IndexOf('/');
                    string g = s1 >= 0 ? rest[..s1].Trim() : "";
                    string r = s1 >= 0 ? rest[(s1 + 1)..] : rest;
                    int s2   = r.IndexOf('/');
                    string tel  = s2 >= 0 ? r[..s2].Trim() : r.Trim();
                    string name = s2 >= 0 ? r[(s2 + 1)..].Trim() : "";
                    CalrirenLog.Write($"[CMD] OPEN_KENF gcode={g} tel={tel} name={name}");
                    OpenKenfRequested?.Invoke(g, tel, name);
                }
                break;

            case "OPEN_SER":
                // rest = "{ser_code}/{전화번호}/{주문명}"
                {
                    // Parsed the same way as OPEN_KENF, with the first field as the service code.
                    int s1   = rest.IndexOf('/');
                    string code = s1 >= 0 ? rest[..s1].Trim() : "";
                    string r    = s1 >= 0 ? rest[(s1 + 1)..] : rest;
                    int s2   = r.IndexOf('/');
                    string tel  = s2 >= 0 ? r[..s2].Trim() : r.Trim();
                    string name = s2 >= 0 ? r[(s2 + 1)..].Trim() : "";
                    CalrirenLog.Write($"[CMD] OPEN_SER code={code} tel={tel} name={name}");
                    OpenSerRequested?.Invoke(code, tel, name);
                }
                break;

            case "ADD_KENF_ITEM":
                // rest = "{scode}/{su}" 또는 su 생략 시 1
                {
                    int s1   = rest.IndexOf('/');
                    string scode = s1 >= 0 ? rest[..s1].Trim() : rest.Trim();
                    string su    = s1 >= 0 ? rest[(s1 + 1)..].Trim() : "";
                    // Example: "S10/3" gives ("S10", "3"), and "S10" alone gives ("S10", "1"). su
                    // is passed on as text without any numeric check.
                    if (string.IsNullOrWhiteSpace(su)) su = "1";
                    if (string.IsNullOrWhiteSpace(scode)) { CalrirenLog.Write("[CMD] ADD_KENF_ITEM: scode 없음 — 무시"); break; }
                    CalrirenLog.Write($"[CMD] ADD_KENF_ITEM scode={scode} su={su}");
                    AddKenfItemRequested?.Invoke(scode, su);
                }
                break;

            default:
                CalrirenLog.Write($"[CMD] 무시: 알 수 없는 명령 '{command}'");
                break;
        }
    }

    public void Dispose() => Stop();
}
