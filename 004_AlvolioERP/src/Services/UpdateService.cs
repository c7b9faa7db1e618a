/*
 * Talks to the licence server about updates. CheckAsync goes through the licence client, while
 * GetLatestPackageAsync and DownloadAsync send GETs signed by AddHmacHeaders on one shared
 * HttpClient. Both check methods log and return null on any failure. DownloadAsync instead throws
 * on HTTP errors, cancellation or a bad hash, and on success returns the path of a verified zip in
 * the temp folder.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Alvolio.License.Client;
using Alvolio.License.Client.Models;

namespace Alvolio.ERP.Services;

/// <summary>
/// 자동 업데이트 서비스.
/// 라이선스 서버에서 최신 버전을 확인하고 업데이트 패키지를 다운로드.
/// </summary>
public class UpdateService
{
    private readonly ILicenseClient _client = LicenseClientFactory.Create(GetServerUrl(), TimeSpan.FromSeconds(8), null);
    /// <summary>
    /// Static, so its base address is fixed once per process even though GetServerUrl is read again
    /// on every call. Its 10-minute timeout differs from the licence client's 8 seconds.
    /// </summary>
    private static readonly HttpClient _http = new() { BaseAddress = new Uri(GetServerUrl()), Timeout = TimeSpan.FromMinutes(10) };

    private const string ProductCode   = "Alvolio.ERP";
    private const string CurrentVersion = "2026.06.15";
    /// <summary>
    /// Key for the HMAC signature; the server must hold the same value for the signatures to match.
    /// </summary>
    private const string ApiSecret     = "YOUR_API_SECRET";  // 서버 appsettings.json ApiSecret과 동일

    /// <summary>
    /// Reads LicenseServerUrl from appsettings.json next to the executable on each call. A missing
    /// file, bad JSON, or a missing or non-string property all fall back to the local default.
    /// </summary>
    private static string GetServerUrl()
    {
        try
        {
            var path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
            if (File.Exists(path))
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
                if (doc.RootElement.TryGetProperty("LicenseServerUrl", out var el))
                    return el.GetString() ?? "http://localhost:5071/";
            }
        }
        catch { }
        return "http://localhost:5071/";
    }

    /// <summary>현재 앱 버전.</summary>
    public string GetCurrentVersion() => CurrentVersion;

    /// <summary>서버 베이스 URL 반환.</summary>
    public string GetServerBaseUrl() => GetServerUrl();

    /// <summary>서버 패키지 정보 조회 (버전만 비교용, 다운로드 없음). 실패 시 null.</summary>
    public async Task<UpdateCheckResponse?> GetLatestPackageAsync(string? channel = null)
    {
        try
        {
            // A null channel falls back to UPDATE.CHANNEL in the ini, then to stable.
            var ch = channel ?? CalrirenIni.Get("UPDATE", "CHANNEL", "stable");
            var path = $"api/update/latest?productCode={Uri.EscapeDataString(ProductCode)}&channel={Uri.EscapeDataString(ch)}";
            CalrirenLog.Write($"[UPDATE] latest 요청 url={GetServerUrl()}{path} ch={ch} cur={CurrentVersion}");
            var req = new HttpRequestMessage(HttpMethod.Get, path);
            AddHmacHeaders(req, "");
            using var resp = await _http.SendAsync(req);
            // Non-success statuses and any exception, including unreadable JSON, both end as null.
            if (!resp.IsSuccessStatusCode) { CalrirenLog.Write("[UPDATE] latest 응답 null (연결 실패)"); return null; }
            var r = await resp.Content.ReadFromJsonAsync<UpdateCheckResponse>();
            if (r == null) CalrirenLog.Write("[UPDATE] latest 응답 null (연결 실패)");
            else CalrirenLog.Write($"[UPDATE] latest 응답 hasUpdate={r.HasUpdate} latest={r.LatestVersion} pkgId={r.PackageId} sha256={r.Sha256}");
            return r;
        }
        catch { return null; }
    }

    /// <summary>서버에서 새 버전 확인. 실패 시 null.</summary>
    public async Task<UpdateCheckResponse?> CheckAsync(string? channel = null)
    {
        try
        {
            var ch = channel ?? CalrirenIni.Get("UPDATE", "CHANNEL", "stable");
            CalrirenLog.Write($"[UPDATE] check 요청 url={GetServerUrl()} ch={ch} cur={CurrentVersion}");
            var response = new UpdateCheckRequest(ProductCode, CurrentVersion, ch);
            var result = await _client.CheckUpdateAsync(response);
            if (result == null) CalrirenLog.Write("[UPDATE] check 응답 null (연결 실패)");
            else CalrirenLog.Write($"[UPDATE] check 응답 hasUpdate={result.HasUpdate} latest={result.LatestVersion} pkgId={result.PackageId} sha256={result.Sha256}");
            return result;
        }
        catch { return null; }
    }

    /// <summary>업데이트 패키지를 임시 폴더에 다운로드하고 SHA256을 검증한 뒤 파일 경로를 반환한다.</summary>
    public async Task<string> DownloadAsync(
        long packageId, string sha256,
        IProgress<double> progress,
        CancellationToken ct = default)
    {
        var path = $"api/update/download/{packageId}";
        // The name is fixed per package id, so downloading the same package again truncates and
        // overwrites the file.
        var tempPath = Path.Combine(Path.GetTempPath(), $"CalrirenERP_Update_{packageId}.zip");
        CalrirenLog.Write($"[UPDATE] download 시작 pkgId={packageId} url={path} 기대sha256={sha256}");

        var req = new HttpRequestMessage(HttpMethod.Get, path);
        AddHmacHeaders(req, "");
        // ResponseHeadersRead returns once the headers arrive, so the body streams to disk instead
        // of being buffered in memory.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        // Without a Content-Length, total stays -1 and no progress is reported. For example, with
        // 163840 bytes the first full 81920-byte read reports 0.5.
        var total = resp.Content.Headers.ContentLength ?? -1L;
        long downloaded = 0;

        await using var fs = new FileStream(tempPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[81920];
        int read;
        while ((read = await src.ReadAsync(buffer, ct)) > 0)
        {
            await fs.WriteAsync(buffer.AsMemory(0, read), ct);
            downloaded += read;
            if (total > 0) progress.Report((double)downloaded / total);
        }
        // Writing left the position at the end. Rewinding lets the same stream be hashed without
        // reopening the file; otherwise the hash would cover no bytes.
        fs.Seek(0, SeekOrigin.Begin);

        // Lowercase hex, compared case-insensitively with the trimmed expected value. When the
        // expected value is missing or wrong, the method throws and the downloaded file stays on
        // disk.
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLower();
        CalrirenLog.Write($"[UPDATE] download 완료 bytes={downloaded} actualSha256={hash}");
        if (string.IsNullOrWhiteSpace(sha256))
        {
            CalrirenLog.Write($"@Error [UPDATE] sha256 없음 실제={hash} bytes={downloaded}");
            throw new InvalidDataException("SHA256 값이 없어 패키지를 검증할 수 없습니다.");
        }
        if (!string.Equals(hash, sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            CalrirenLog.Write($"@Error [UPDATE] sha256 불일치 기대={sha256.ToLower()} 실제={hash} bytes={downloaded}");
            throw new InvalidDataException("SHA256 불일치. 다운로드가 손상되었습니다.");
        }
        CalrirenLog.Write($"[UPDATE] sha256 일치 OK ({hash})");
        return tempPath;
    }

    /// <summary>타임스탬프와 본문 해시로 만든 HMAC 서명 헤더를 요청에 추가한다.</summary>
    private static void AddHmacHeaders(HttpRequestMessage req, string body)
    {
        // Signs "<unix seconds>|<lowercase hex SHA-256 of body>" with HMAC-SHA256. Both callers
        // pass an empty body because their requests are GETs.
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var bodyHashHex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body))).ToLower();
        var message = $"{ts}|{bodyHashHex}";
        var sig = Convert.ToHexString(
            HMACSHA256.HashData(Encoding.UTF8.GetBytes(ApiSecret), Encoding.UTF8.GetBytes(message)))
            .ToLower();
        req.Headers.Add("X-Calriren-Ts",  ts.ToString());
        req.Headers.Add("X-Calriren-Sig", sig);
    }
}
