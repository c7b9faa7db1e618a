/*
 * Checks an update server for a newer release of this product and downloads the package it names.
 * CheckAsync sends the product code, the fixed current version and a channel through the license
 * client, and turns every failure into null. DownloadAsync streams a ZIP for a given package id
 * through a shared HttpClient whose request carries an HMAC timestamp signature. It returns the
 * temp file path only after the file's SHA256 matches the expected hash. Both clients take their
 * server address from the INI UPDATE/SERVER key.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Alvolio;
using Alvolio.License.Client;
using Alvolio.License.Client.Models;

namespace JalteTor.Services;

/// <summary>
/// 업데이트 서비스.
/// - CheckAsync  : 서버에서 최신 버전 확인
/// - DownloadAsync: 패키지 다운로드 (SHA256 검증)
/// </summary>
public class UpdateService
{
    private const string ProductCode    = "JalteTor";
    private const string CurrentVersion = "2026.10.10";   // 하드코딩 (csproj AssemblyVersion 대신)
    private const string ApiSecret      = "YOUR_API_SECRET";

    /// <summary>
    /// This is read on every call, but _http captures it only once when the type is initialized.
    /// Later INI changes therefore reach new license clients and GetServerBaseUrl, but not
    /// downloads.
    /// </summary>
    private static string GetServerUrl() => CalrirenIni.Get("UPDATE", "SERVER", "https://updates.example/");

    private readonly ILicenseClient _client =
        LicenseClientFactory.Create(GetServerUrl(), TimeSpan.FromSeconds(8));

    /// <summary>
    /// This client is shared by all instances, and the relative download URL resolves against
    /// BaseAddress. The ten-minute timeout, unlike the license client's eight seconds, leaves room
    /// for large packages.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(GetServerUrl()),
        Timeout     = TimeSpan.FromMinutes(10),
    };

    public string GetCurrentVersion()  => CurrentVersion;
    public string GetServerBaseUrl()   => GetServerUrl();

    /// <summary>서버에서 최신 버전 확인. 실패 시 null.</summary>
    public async Task<UpdateCheckResponse?> CheckAsync(string? channel = null)
    {
        try
        {
            // An explicit channel wins; otherwise the INI UPDATE/CHANNEL value is used, falling
            // back to stable.
            var ch = channel ?? CalrirenIni.Get("UPDATE", "CHANNEL", "stable");
            CalrirenLog.Write($"[UPDATE] check 요청 url={GetServerUrl()} ch={ch} cur={CurrentVersion}");
            var req  = new UpdateCheckRequest(ProductCode, CurrentVersion, ch);
            var resp = await _client.CheckUpdateAsync(req);
            if (resp == null)
                CalrirenLog.Write("[UPDATE] check 응답 null (연결 실패)");
            else
                CalrirenLog.Write($"[UPDATE] check 응답 hasUpdate={resp.HasUpdate} latest={resp.LatestVersion} pkgId={resp.PackageId} sha256={resp.Sha256}");
            return resp;
        }
        catch (Exception ex)
        {
            // Any exception, including a network error, is logged and reported as null, the same
            // as a null response.
            CalrirenLog.Write($"@Error [UPDATE] check 예외 {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 업데이트 패키지(ZIP) 다운로드 + SHA256 검증.
    /// 성공 시 임시 파일 경로 반환.
    /// </summary>
    public async Task<string> DownloadAsync(long packageId, string sha256,
        IProgress<double>? progress, CancellationToken ct = default)
    {
        var url      = $"api/update/download/{packageId}";
        // The name depends only on the package id, so FileMode.Create below overwrites a leftover
        // file from an earlier download of the same package.
        var tempPath = Path.Combine(Path.GetTempPath(), $"JalteTor_Update_{packageId}.zip");

        CalrirenLog.Write($"[UPDATE] download 시작 pkgId={packageId} url={url} 기대sha256={sha256}");

        var req = new HttpRequestMessage(HttpMethod.Get, url);
        // A GET has no body, so the signature covers the hash of an empty string.
        AddHmacHeaders(req, "");
        // ResponseHeadersRead returns once the headers arrive, so the body streams in chunks and
        // progress can be reported instead of waiting for a fully buffered body.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        // -1 marks an unknown length; in that case progress is never reported.
        var total      = resp.Content.Headers.ContentLength ?? -1L;
        var downloaded = 0L;

        await using var fs  = new FileStream(tempPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        await using var src = await resp.Content.ReadAsStreamAsync(ct);

        var buffer = new byte[81920];
        int read;
        while ((read = await src.ReadAsync(buffer, ct)) > 0)
        {
            await fs.WriteAsync(buffer.AsMemory(0, read), ct);
            downloaded += read;
            // Reports a fraction from 0 to 1; for example, 81920 bytes read of 163840 gives 0.5.
            if (total > 0) progress?.Report((double)downloaded / total);
        }

        // SHA256 검증
        fs.Seek(0, SeekOrigin.Begin);
        // The write loop left the position at the end; the rewind above makes the hash cover the
        // whole file, which is why the stream was opened ReadWrite.
        var hashBytes = await SHA256.HashDataAsync(fs, ct);
        // ToHexString yields uppercase, so both sides are lowercased before comparing.
        var actual    = Convert.ToHexString(hashBytes).ToLower();

        CalrirenLog.Write($"[UPDATE] download 완료 bytes={downloaded} actualSha256={actual}");

        // An empty expected hash never matches, so such a download is rejected rather than
        // accepted unchecked.
        if (string.IsNullOrEmpty(sha256) || actual != sha256.ToLower())
        {
            CalrirenLog.Write($"@Error [UPDATE] sha256 불일치 기대={sha256.ToLower()} 실제={actual} bytes={downloaded}");
            throw new InvalidDataException("SHA256 불일치. 다운로드가 손상되었습니다.");
        }

        CalrirenLog.Write($"[UPDATE] sha256 일치 OK ({actual})");
        return tempPath;
    }

    /// <summary>HMAC-SHA256 인증 헤더 추가 (GET/POST 공용)</summary>
    private static void AddHmacHeaders(HttpRequestMessage req, string body)
    {
        // The timestamp in Unix seconds is both part of the signed message and sent as its own
        // header.
        var ts      = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var bodyHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body))).ToLower();
        var message  = $"{ts}|{bodyHash}";
        var key      = Encoding.UTF8.GetBytes(ApiSecret);
        var msgBytes = Encoding.UTF8.GetBytes(message);
        // The signature is the lowercase hex HMAC-SHA256 of "ts|bodyHash", keyed with the UTF-8
        // bytes of ApiSecret.
        var sig      = Convert.ToHexString(HMACSHA256.HashData(key, msgBytes)).ToLower();
        req.Headers.Add("X-Calriren-Ts",  ts.ToString());
        req.Headers.Add("X-Calriren-Sig", sig);
    }
}
