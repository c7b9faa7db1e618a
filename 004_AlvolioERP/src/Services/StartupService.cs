/*
 * Runs the startup checks in a fixed order and reports percent and message to the progress sink at
 * each step. The database probe gates everything after it: on failure it returns DbBlocked at
 * once. An unreachable server only changes the 95% message, and the result is still Ok with an
 * empty message.
 */
namespace Alvolio.ERP.Services;

/// <summary>앱 시작 시 DB 연결 + 서버 연결 검증.</summary>
public class StartupService
{
    private readonly ConnectionService _connection;

    public StartupService(ConnectionService connection)
        => _connection = connection;

    /// <summary>
    /// 검증 실행. progress: 0~100 진행률.
    /// </summary>
    public async Task<StartupReport> RunAsync(IProgress<(int, string)> progress)
    {
        progress.Report((30, "DB 연결 준비 중..."));

        progress.Report((40, "DB 연결 확인 중..."));
        bool dbOk = await _connection.ProbeDbAsync();
        if (!dbOk)
            return new StartupReport(StartupResult.DbBlocked, "DB 연결에 실패했습니다. 환경설정(calriren.ini) 을 확인해주세요.");
        progress.Report((65, "DB 연결 완료"));

        progress.Report((68, "환경설정 로딩 중..."));
        // Each load has its own try, so one that fails does not skip the loads after it.
        try { await CalrirenPgSet.LoadAsync(); } catch { /* 로드 실패는 무시 */ }
        try { await SupplierCache.LoadAsync(); } catch { /* 로드 실패는 무시 */ }
        try { await SupplierCache.LoadPrtSetSupplierAsync(); } catch { /* 로드 실패는 무시 */ }
        progress.Report((72, "환경설정 로딩 완료"));

        progress.Report((75, "서버 연결 확인 중..."));
        bool srvOk = await _connection.ProbeServerAsync();
        progress.Report((95, srvOk ? "서버 연결 완료" : "서버 응답 없음 (재시도 예정)"));

        await Task.Delay(300);
        progress.Report((100, "준비 완료"));
        return new StartupReport(StartupResult.Ok, "");
    }
}
