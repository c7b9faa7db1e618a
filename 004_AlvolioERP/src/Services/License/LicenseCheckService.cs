/*
 * Decides, at startup and then every hour, whether the application may run, and whether in full or
 * read-only mode, using a license key stored next to the executable. CheckAsync registers the
 * machine when no key file exists, then validates the key with the license server. On any
 * exception it falls back to an HMAC-signed cache file whose signature is tied to this PC's
 * serial. Online and cached answers both pass through ResolveFromDates, so server status and the
 * expiry and block dates are judged the same way. StartPeriodicCheck reruns CheckAsync and reports
 * each result through StatusChanged.
 */
using Alvolio.License.Client;
using Alvolio.License.Client.Helpers;
using Alvolio.License.Client.Models;
using Alvolio.License.Client.Models.Enums;

namespace Alvolio.ERP.Services.License;

/// <summary>
/// 라이선스 검증 서비스.
///
/// 검증 흐름:
///   1. license.key 없으면 → AutoRegisterAsync()로 자동 등록 + 파일 저장
///   2. license.key 있으면 → ValidateAsync()로 검증
///   3. HMAC 캐시 파일(license.cache)로 네트워크 불가 30일 허용
/// </summary>
public class LicenseCheckService
{
    // ERP 제품 코드
    private const string ProductCode = "Alvolio.ERP";

    /// <summary>license.key 파일 경로</summary>
    private static string KeyFilePath
        => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license.key");

    /// <summary>license.cache 파일 경로 (HMAC 서명 오프라인 캐시, 30일 허용)</summary>
    private static string CacheFilePath
        => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license.cache");

    /// <summary>appsettings.json 또는 기본 URL에서 서버 주소를 가져온다.</summary>
    private static string GetServerUrl()
    {
        // Any failure reading or parsing appsettings.json is logged and swallowed, so a malformed
        // file yields the built-in default URL instead of throwing during field initialization.
        try
        {
            var appSettings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
            if (File.Exists(appSettings))
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(appSettings));
                // A JSON null value makes GetString return null, which falls back to the default.
                // A non-string value makes GetString throw, and the catch handles that.
                if (doc.RootElement.TryGetProperty("LicenseServerUrl", out var url))
                    return url.GetString() ?? "http://localhost:5071/";
            }
        }
        catch (Exception ex) { CalrirenLog.Write($"라이선스: GetServerUrl 예외 {ex.Message}"); }
        return "http://localhost:5071/";
    }

    /// <summary>
    /// Created once per service instance when the field initializer runs, so the server URL is read
    /// only at construction; an eight-second timeout is passed to the factory.
    /// </summary>
    private readonly ILicenseClient _client = LicenseClientFactory.Create(
        GetServerUrl(),
        TimeSpan.FromSeconds(8),
        null
    );

    // ──────────────────────────────────────────────────────
    //  메인 검증
    // ──────────────────────────────────────────────────────

    /// <summary>
    /// 라이선스를 검증한다.
    /// 성공 시  (true, LicenseStatus.Normal, message)  로 반환
    /// 경고 시  (true, LicenseStatus.Grace,  message)  로 반환 (읽기전용 계속 실행)
    /// 차단 시  (false, 차단코드,             message)  로 반환 (앱 종료)
    /// </summary>
    public async Task<(bool Continue, int Status, string Message)> CheckAsync(string programVersion)
    {
        // ── 1. license.key 없으면 최초 자동 등록 ────────────────────────
        var savedKey = ReadLicenseKey();
        // An empty or whitespace-only key file counts as missing and triggers registration again.
        if (string.IsNullOrWhiteSpace(savedKey))
        {
            var (regOk, regStatus, regMsg) = await AutoRegisterAsync(programVersion);
            // Both a registration failure and the offline Grace result return here, so a key is
            // saved only after a Normal registration.
            if (!regOk || regStatus != (int)LicenseStatus.Normal)
                return (regOk, regStatus, regMsg);

            // AutoRegisterAsync 성공 시 hmac_token 반환 → 저장
            savedKey = regMsg; // AutoRegister 응답의 HmacToken 필드를 regMsg에 담아 보냄
            // The token is written before validation so later runs skip registration.
            // SaveLicenseKey swallows write errors, and in that case the next start registers
            // again.
            SaveLicenseKey(savedKey);
        }

        // ── 2. License Engine 검증 ───────────────────────────────────────
        var pcSerial = PcSerialHelper.GetPcSerial();
        try
        {
            var req    = new ValidateRequest(savedKey!, pcSerial, ProductCode, programVersion);
            // Any exception thrown while sending this request lands in the catch below, which
            // switches to the offline cache.
            var result = await _client.ValidateAsync(req);

            // 성공 또는 차단/사용중지 응답 시 캐시 갱신
            if (result.Ok || result.Status == (int)LicenseStatus.Blocked || result.Status == (int)LicenseStatus.Stopped)
                SaveCache(pcSerial, (int)result.Status, result.ExpiresAt, result.BlockAt);

            // The cache is refreshed only on success, Blocked or Stopped, so other failure
            // statuses leave the previous cache in place. The outcome is then re-derived from the
            // dates instead of taken from result.Ok.
            return ResolveFromDates((int)result.Status, result.ExpiresAt, result.BlockAt);
        }
        catch
        {
            // 네트워크 오류 — HMAC 캐시로 폴백 (30일)
            return LoadFromCache(pcSerial);
        }
    }

    /// <summary>
    /// 만료일(expires_at)과 차단일(block_at) 컬럼으로 status를 재계산한다.
    /// 읽기전용 모드(4) 요청 컬럼: block_at = 완전 만료일, expires_at = 유예 종료일.
    /// 날짜 비교는 당일 00:00 기준(date only)으로 처리한다.
    /// </summary>
    private static (bool Continue, int Status, string Message) ResolveFromDates(
        int serverStatus, DateTime? expiresAt, DateTime? blockAt)
    {
        // 서버가 차단/사용중지를 명시적으로 말한 경우 우선
        if (serverStatus == (int)LicenseStatus.Stopped)
            return (false, (int)LicenseStatus.Stopped, "사용 중지된 라이선스입니다. 관리자에게 문의하세요.");
        // Stopped is checked before Blocked, and both take priority over any dates the server
        // sent.
        if (serverStatus == (int)LicenseStatus.Blocked)
            return (false, (int)LicenseStatus.Blocked, "차단된 라이선스입니다. 관리자에게 문의하세요.");

        // Today has no time part, so a block date of day D still allows running on D and blocks
        // from D+1. The block check runs before the grace check, so a passed block date wins even
        // when the expiry date has also passed.
        var today = DateTime.Today; // date only

        // 완전 만료(블록) 체크: block_at 초과 시 차단
        if (blockAt.HasValue && today > blockAt.Value)
            return (false, (int)LicenseStatus.Blocked,
                $"라이선스 기간이 완전 만료되었습니다.\n만료일: {blockAt.Value:yyyy-MM-dd}\n관리자에게 연락하세요.");

        // 유예 기간(만료 ~ 완전 만료) 체크: 읽기전용 모드
        if (expiresAt.HasValue && today > expiresAt.Value)
            return (true, (int)LicenseStatus.Grace,
                $"라이선스 만료 유예 기간입니다.\n정상 만료일: {expiresAt.Value:yyyy-MM-dd}\n" +
                $"차단 예정일: {blockAt?.ToString("yyyy-MM-dd") ?? "미설정"}\n관리자에게 연락하세요.");

        // Reached when neither date has passed or both are null, so a license without dates counts
        // as Normal.
        return (true, (int)LicenseStatus.Normal, "정상");
    }

    /// <summary>HMAC 서명 오프라인 캐시 저장.</summary>
    private static void SaveCache(string pcSerial, int status, DateTime? expiresAt, DateTime? blockAt)
    {
        try
        {
            // A null date is stored as a fixed eight-zero string, which LoadFromCache maps back to
            // null.
            var expiresStr = expiresAt?.ToString("yyyyMMdd") ?? "00000000";
            var blockStr   = blockAt?.ToString("yyyyMMdd")   ?? "00000000";
            // The cache time is written in UTC with seconds; LoadFromCache parses it back as UTC
            // to count offline days.
            var cachedAt   = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            // The payload reads status|expiry|block|cachedAt. The signature is appended after one
            // more pipe, and the whole string is Base64-encoded.
            var payload    = $"{status}|{expiresStr}|{blockStr}|{cachedAt}";
            var sig        = ComputeHmac(payload, pcSerial);
            var cacheData  = System.Convert.ToBase64String(
                                 System.Text.Encoding.UTF8.GetBytes(payload + "|" + sig));
            // Failures are only logged, so an older or missing cache then decides the next offline
            // start.
            File.WriteAllText(CacheFilePath, cacheData);
        }
        catch (Exception ex) { CalrirenLog.Write($"라이선스: SaveCache 예외 {ex.Message}"); }
    }

    /// <summary>네트워크 불가 시 license.cache 읽어 오프라인 유효성 판정 (30일 허용).</summary>
    private static (bool Continue, int Status, string Message) LoadFromCache(string pcSerial)
    {
        // Whether a key file exists decides every unreadable-cache branch below: Grace (read-only)
        // when a key exists, Normal when none does.
        var hasSavedKey = !string.IsNullOrWhiteSpace(ReadLicenseKey());

        try
        {
            if (!File.Exists(CacheFilePath))
                return hasSavedKey
                    ? (true, (int)LicenseStatus.Grace, "라이선스 캐시 확인 불가 — 읽기전용. 인터넷 연결 후 재실행하세요.")
                    : (true, (int)LicenseStatus.Normal, "정상 (최초 실행)");

            var raw     = File.ReadAllText(CacheFilePath).Trim();
            // Invalid Base64 makes FromBase64String throw, and the outer catch turns that into the
            // same key-dependent result.
            var decoded = System.Convert.FromBase64String(raw);
            var content = System.Text.Encoding.UTF8.GetString(decoded);
            // The content is split at the last pipe because the payload itself contains pipes,
            // while the lower-case hex signature contains none.
            var lastPipe = content.LastIndexOf('|');
            if (lastPipe < 0)
                return hasSavedKey
                    ? (true, (int)LicenseStatus.Grace, "라이선스 캐시 형식 오류 — 읽기전용. 인터넷 연결 후 재실행하세요.")
                    : (true, (int)LicenseStatus.Normal, "캐시 형식 오류 — 정상 처리");

            var payload    = content[..lastPipe];
            var storedSig  = content[(lastPipe + 1)..];
            // The HMAC key is derived from the PC serial, so a cache copied from another machine
            // fails this comparison.
            var expectedSig = ComputeHmac(payload, pcSerial);

            if (storedSig != expectedSig)
                return hasSavedKey
                    ? (true, (int)LicenseStatus.Grace, "라이선스 캐시 서명 불일치 — 읽기전용. 인터넷 연결 후 재실행하세요.")
                    : (true, (int)LicenseStatus.Normal, "캐시 서명 불일치 — 정상 처리");

            var parts = payload.Split('|');
            // At least four fields are required; any extra fields are ignored.
            if (parts.Length < 4)
                return hasSavedKey
                    ? (true, (int)LicenseStatus.Grace, "라이선스 캐시 항목 오류 — 읽기전용. 인터넷 연결 후 재실행하세요.")
                    : (true, (int)LicenseStatus.Normal, "캐시 항목 오류 — 정상 처리");

            // A non-numeric status makes int.Parse throw into the outer catch. A date that fails
            // ParseDate becomes null and is then treated as having no limit.
            var cachedStatus    = int.Parse(parts[0]);
            var cachedExpiresAt = parts[1] == "00000000" ? (DateTime?)null : ParseDate(parts[1]);
            var cachedBlockAt   = parts[2] == "00000000" ? (DateTime?)null : ParseDate(parts[2]);

            var (ok, status, msg) = ResolveFromDates(cachedStatus, cachedExpiresAt, cachedBlockAt);

            // 오프라인 30일 허용 검사: cachedAt로부터 30일 초과 시 차단, 7일 초과 시 읽기전용
            if (status != (int)LicenseStatus.Blocked && status != (int)LicenseStatus.Stopped)
            {
                // The offline window applies only to results that are not blocked or stopped. An
                // unparsable timestamp skips the window and leaves the date-based result.
                var cachedAt = DateTime.TryParseExact(
                    parts[3], "yyyyMMddHHmmss",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal |
                    System.Globalization.DateTimeStyles.AdjustToUniversal, out var ca
                ) ? ca : (DateTime?)null;

                if (cachedAt.HasValue)
                {
                    // Days are truncated: 30.9 days counts as 30 and passes, while 31 blocks.
                    // Likewise 7.9 days keeps the date-based result, while 8 days gives read-only.
                    var offlineDays = (int)(DateTime.UtcNow - cachedAt.Value).TotalDays;
                    if (offlineDays > 30)
                        return (false, (int)LicenseStatus.Blocked,
                            $"오프라인 기간 {offlineDays}일 초과 (30일 한도).\n인터넷 연결 후 재실행하세요.");
                    if (offlineDays > 7)
                        return (true, (int)LicenseStatus.Grace,
                            $"오프라인 {offlineDays}일 경과 — 읽기전용 모드.\n인터넷 연결 후 재실행하세요.");
                }
            }

            return (ok, status, msg);
        }
        catch (Exception ex)
        {
            // Any parse or I/O exception ends here with the same key-dependent fallback as the
            // explicit format checks.
            CalrirenLog.Write($"라이선스: LoadFromCache 예외 {ex.Message}");
            return hasSavedKey
                ? (true, (int)LicenseStatus.Grace, "라이선스 캐시 확인 불가 — 읽기전용. 인터넷 연결 후 재실행하세요.")
                : (true, (int)LicenseStatus.Normal, "캐시 읽기 실패 — 정상 처리");
        }
    }

    /// <summary>
    /// The HMAC key is the SHA-256 of the PC serial followed by a fixed string, and the output is
    /// lower-case hex. SaveCache and LoadFromCache both call this so their signatures match.
    /// </summary>
    private static string ComputeHmac(string payload, string pcSerial)
    {
        var secret    = System.Text.Encoding.UTF8.GetBytes(pcSerial + "LICENSE_CACHE_SALT_PLACEHOLDER");
        var key       = System.Security.Cryptography.SHA256.HashData(secret);
        var msgBytes  = System.Text.Encoding.UTF8.GetBytes(payload);
        var mac       = System.Security.Cryptography.HMACSHA256.HashData(key, msgBytes);
        return System.Convert.ToHexString(mac).ToLower();
    }

    /// <summary>
    /// Returns null instead of throwing when the text is not a valid yyyyMMdd date under the
    /// invariant culture.
    /// </summary>
    private static DateTime? ParseDate(string s) =>
        DateTime.TryParseExact(s, "yyyyMMdd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : (DateTime?)null;

    /// <summary>최초 설치 시 prtset에서 사업자 정보를 읽어 원클릭 자동 등록 + 캐시 저장.</summary>
    private async Task<(bool Ok, int Status, string Msg)> AutoRegisterAsync(string programVersion)
    {
        try
        {
            var pcSerial = PcSerialHelper.GetPcSerial();

            // DB 고유 키: Host|DbName 조합
            var dbKey = $"{CalrirenDB.DB_Host}|{CalrirenDB.DB_DB}";

            // prtset에서 사업자 정보 읽기 (파이프 구분 text 파싱)
            string custName = "", bizNo = "", repName = "", tel = "";
            // A failed or empty prtset lookup is logged, and registration still goes ahead with
            // blank business fields.
            try
            {
                var dt = await CalrirenDB.DtAsync(
                    "SELECT setx FROM prtset WHERE pgn='공급자' AND com=0 AND nn=0");
                if (dt.Rows.Count > 0)
                {
                    var setx = dt.Rows[0]["setx"]?.ToString() ?? "";
                    // Fields are separated by double pipes. Indexes 0, 1, 2 and 6 fill bizNo,
                    // custName, repName and tel, so a three-part row leaves tel empty.
                    var parts = setx.Split(new[] { "||" }, StringSplitOptions.None);
                    if (parts.Length > 0) bizNo   = parts[0];
                    if (parts.Length > 1) custName = parts[1];
                    if (parts.Length > 2) repName  = parts[2];
                    if (parts.Length > 6) tel      = parts[6];
                }
            }
            catch (Exception ex) { CalrirenLog.Write($"라이선스: prtset 조회 예외 {ex.Message}"); }

            var req = new AutoRegisterRequest(dbKey, pcSerial, ProductCode, programVersion,
                                              custName, bizNo, repName, tel);
            var result = await _client.AutoRegisterAsync(req);
            // A server refusal comes back as Stopped with Continue false, and CheckAsync passes it
            // straight through.
            if (!result.Ok)
                return (false, (int)LicenseStatus.Stopped, $"라이선스 자동 등록 실패: {result.Message}");

            // 성공 시 hmac_token을 regMsg에 담아 반환 (CheckAsync에서 저장)
            SaveCache(pcSerial, (int)LicenseStatus.Normal, result.ExpiresAt, result.BlockAt);
            // The cache is written first so an offline restart right after registration can still
            // pass. The token travels in the message slot for CheckAsync to save.
            return (true, (int)LicenseStatus.Normal, result.HmacToken);
        }
        catch (Exception ex)
        {
            // Any exception gives Grace with Continue true. CheckAsync returns it without saving a
            // key, so registration is tried again on the next check.
            return (true, (int)LicenseStatus.Grace,
                $"라이선스 서버 연결 불가. 오프라인 모드로 실행합니다.\n({ex.Message})");
        }
    }

    // ──────────────────────────────────────────────────────
    //  주기적 재검증
    // ──────────────────────────────────────────────────────

    /// <summary>
    /// 상태 이벤트. 앱 실행 중 주기적 재검증마다 발생.
    /// </summary>
    public event Action<int, string>? StatusChanged;

    /// <summary>
    /// 앱 실행 중 1시간마다 라이선스를 재검증한다.
    /// </summary>
    public void StartPeriodicCheck(string programVersion)
    {
        // Cancelling the previous source makes an earlier loop end at its next wait instead of
        // running alongside the new one.
        _periodicCts?.Cancel();
        _periodicCts = new CancellationTokenSource();
        // The loop task is not awaited; it runs until cancelled.
        _ = RunPeriodicAsync(programVersion, _periodicCts.Token);
    }

    public void StopPeriodicCheck()
    {
        // Clearing the field lets a later StartPeriodicCheck create a fresh source.
        _periodicCts?.Cancel();
        _periodicCts = null;
    }

    private async Task RunPeriodicAsync(string programVersion, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromHours(1));
        try
        {
            // The first recheck happens one hour after start, not immediately. Cancellation makes
            // WaitForNextTickAsync throw OperationCanceledException, which ends the loop quietly.
            while (await timer.WaitForNextTickAsync(ct))
            {
                var (_, status, msg) = await CheckAsync(programVersion);
                // The Continue flag is dropped, so subscribers act on the status code and message
                // alone.
                StatusChanged?.Invoke(status, msg);
            }
        }
        catch (OperationCanceledException) { /* 정상 종료 */ }
    }

    /// <summary>
    /// Shared by Start and Stop; null means no loop has been started or it was stopped.
    /// </summary>
    private CancellationTokenSource? _periodicCts;

    // ──────────────────────────────────────────────────────
    //  license.key 파일 I/O
    // ──────────────────────────────────────────────────────

    private static string ReadLicenseKey()
    {
        // Trimming lets a key file with a trailing newline still match. Read failures count as no
        // key.
        try { return File.Exists(KeyFilePath) ? File.ReadAllText(KeyFilePath).Trim() : string.Empty; }
        catch (Exception ex) { CalrirenLog.Write($"라이선스: ReadLicenseKey 예외 {ex.Message}"); return string.Empty; }
    }

    private static void SaveLicenseKey(string key)
    {
        // Overwrites any existing key file. Failures are only logged.
        try { File.WriteAllText(KeyFilePath, key); }
        catch (Exception ex) { CalrirenLog.Write($"라이선스: SaveLicenseKey 예외 {ex.Message}"); }
    }
}
