/*
 * Tracks the database and server links and publishes their states and messages for binding. Start
 * launches DbMonitorLoopAsync, which probes the database every second until a probe succeeds. It
 * also starts the TCP client, whose Connected, Authenticated and Disconnected events drive
 * ServerState through Post. ServerState reaches Connected only on Authenticated; a socket
 * connection or a successful ping leaves it at Connecting.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.Services;

/// <summary>
/// DB 및 서버 연결 상태를 관리하는 서비스.
/// 백그라운드 모니터링 + XAML 바인딩용 공개 리포팅 속성.
/// </summary>
public partial class ConnectionService : ObservableObject, IDisposable
{
    [ObservableProperty] private LinkState _dbState = LinkState.Disconnected;
    [ObservableProperty] private LinkState _serverState = LinkState.Disconnected;
    [ObservableProperty] private string _dbMessage = "";
    [ObservableProperty] private string _serverMessage = "";
    /// <summary>
    /// Set after each failed database probe to the current time plus the current backoff step.
    /// </summary>
    [ObservableProperty] private DateTime _nextDbRetryUtc = DateTime.MinValue;

    private CancellationTokenSource? _cts;
    /// <summary>
    /// Index into BackoffSec, capped at its last entry when read.
    /// </summary>
    private int _dbAttempt;
    private readonly TcpClientService _tcp;
    private static readonly int[] BackoffSec = { 1, 3, 10, 30, 60 };

    public ConnectionService(TcpClientService tcp)
    {
        _tcp = tcp;
        _tcp.Connected += OnTcpConnected;
        _tcp.Authenticated += OnTcpAuthenticated;
        _tcp.Disconnected += OnTcpDisconnected;
    }

    /// <summary>초기화 게이팅 판정용.</summary>
    public bool IsDbReady => DbState == LinkState.Connected;
    public bool IsServerReady => ServerState == LinkState.Connected;

    /// <summary>
    /// 백그라운드 DB 모니터링 + TCP 클라이언트 시작.
    /// DbState가 Connected가 아닌 동안 1초 간격으로 DB 연결을 확인하고,
    /// 실패 시 백오프(1→3→10→30→60초)로 NextDbRetryUtc를 갱신한다.
    /// </summary>
    public void Start()
    {
        // Calling Stop first lets Start run repeatedly without leaving an earlier monitor loop or
        // TCP session running.
        Stop();
        _cts = new CancellationTokenSource();
        // Started without Task.Run. When Start is called on the UI thread, the loop's awaits
        // resume there, so its property writes happen on that thread.
        _ = DbMonitorLoopAsync(_cts.Token);

        ServerState = LinkState.Connecting;
        ServerMessage = "연결 시도 중…";
        _tcp.Start();
    }

    /// <summary>백그라운드 모니터링 중지.</summary>
    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        // The stop is not awaited, so the TCP client may still be closing when Stop returns.
        _ = _tcp.StopAsync();
    }

    /// <summary>
    /// DB 연결 확인 1회. 성공 시 DbState=Connected, 실패 시 사유를
    /// DbMessage에 기록하고 DbState=Disconnected.
    /// </summary>
    public async Task<bool> ProbeDbAsync()
    {
        // Exceptions from the test become a Disconnected state with an error message instead of
        // propagating to the caller.
        DbState = LinkState.Connecting;
        try
        {
            bool ok = await CalrirenDB.TestAsync();
            DbState = ok ? LinkState.Connected : LinkState.Disconnected;
            DbMessage = ok ? "연결됨" : "DB 응답 없음";
            return ok;
        }
        catch (Exception ex)
        {
            DbState = LinkState.Disconnected;
            DbMessage = $"DB 오류: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// 서버에 Ping 1회(1.5초 제한). ServerState/ServerMessage를 갱신하고 응답 여부를 반환한다.
    /// 응답이 있어도 인증 완료 전까지는 Connecting 상태로 둔다.
    /// </summary>
    public async Task<bool> ProbeServerAsync()
    {
        ServerState = LinkState.Connecting;
        ServerMessage = "서버 확인 중…";
        try
        {
            bool ok = await _tcp.PingAsync(1500);
            if (ok)
            {
                // 인증 완료 전까지 Connecting 유지
                ServerState = LinkState.Connecting;
                ServerMessage = "서버 응답 — 연결 준비";
            }
            else
            {
                ServerState = LinkState.Disconnected;
                ServerMessage = "서버 응답 없음";
            }
            return ok;
        }
        catch (Exception ex)
        {
            ServerState = LinkState.Disconnected;
            ServerMessage = $"서버 오류: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// These handlers may be called off the UI thread, so each state change goes through Post.
    /// </summary>
    private void OnTcpConnected()
        => Post(() => { ServerState = LinkState.Connecting; ServerMessage = "소켓 연결됨 — 인증 대기"; });

    private void OnTcpAuthenticated()
        => Post(() => { ServerState = LinkState.Connected; ServerMessage = $"연결됨 (슬롯 {_tcp.ServerSlotIdx})"; });

    private void OnTcpDisconnected()
        => Post(() => { ServerState = LinkState.Disconnected; ServerMessage = "연결 끊김 — 재시도 중"; });

    private static void Post(Action a)
    {
        var disp = System.Windows.Application.Current?.Dispatcher;
        if (disp != null && !disp.CheckAccess()) disp.BeginInvoke(a);
        else a();
    }

    private async Task DbMonitorLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Once Connected, each pass only sleeps. DbState leaves Connected again only through
            // another ProbeDbAsync call.
            if (DbState != LinkState.Connected)
            {
                bool ok = await ProbeDbAsync();
                if (ok)
                {
                    _dbAttempt = 0;
                }
                else
                {
                    // Failure steps run 1, 3, 10 and 30 seconds, then 60 seconds for every later
                    // failure. A success resets the step to 1 second. The probe itself still
                    // repeats every second.
                    int wait = BackoffSec[Math.Min(_dbAttempt, BackoffSec.Length - 1)];
                    NextDbRetryUtc = DateTime.UtcNow.AddSeconds(wait);
                    _dbAttempt++;
                }
            }

            try
            {
                await Task.Delay(1000, ct);
            }
            catch
            {
                // Cancellation from Stop ends the loop here.
                break;
            }
        }
    }

    public void Dispose()
    {
        // Unsubscribing first keeps later TCP events from updating this object after disposal.
        _tcp.Connected -= OnTcpConnected;
        _tcp.Authenticated -= OnTcpAuthenticated;
        _tcp.Disconnected -= OnTcpDisconnected;
        Stop();
    }
}
