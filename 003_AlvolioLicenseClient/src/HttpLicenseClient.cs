/*
 * Sends license validation, activation, auto-registration and update queries to a REST server
 * through an injected HttpClient, and signs every request with HMAC-SHA256. The POST calls go
 * through BuildRequest, which serializes the body once and passes that same JSON string to
 * AddHmacHeaders. The GET calls build their query string directly and sign an empty body. Every
 * call throws on a non-success status or a null deserialized body.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Alvolio.License.Client.Models;

namespace Alvolio.License.Client;

/// <summary>
/// 라이선스 REST API 클라이언트
/// HTTPS + HMAC-SHA256 서명으로 요청 위변조 방지
/// </summary>
public class HttpLicenseClient : ILicenseClient
{
    /// <summary>
    /// Relative paths such as "api/license/validate" resolve against this client's BaseAddress.
    /// This class never disposes the client, so whoever creates it owns it.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _apiSecret;

    public HttpLicenseClient(HttpClient http, string apiSecret)
    {
        _http = http;
        _apiSecret = apiSecret;
    }

    public async Task<LicenseResponse> ValidateAsync(ValidateRequest req, CancellationToken ct = default)
    {
        using var httpReq = BuildRequest(HttpMethod.Post, "api/license/validate", req);
        var res = await _http.SendAsync(httpReq, ct);
        // Throws HttpRequestException for any non-2xx status before the body is read, so callers
        // never see an error payload as a LicenseResponse.
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadFromJsonAsync<LicenseResponse>(ct)
               ?? throw new InvalidOperationException("응답 역직렬화 실패");
    }

    public async Task<LicenseResponse> ActivateAsync(ActivateRequest req, CancellationToken ct = default)
    {
        using var httpReq = BuildRequest(HttpMethod.Post, "api/license/activate", req);
        var res = await _http.SendAsync(httpReq, ct);
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadFromJsonAsync<LicenseResponse>(ct)
               ?? throw new InvalidOperationException("응답 역직렬화 실패");
    }

    public async Task<LicenseResponse> AutoRegisterAsync(AutoRegisterRequest req, CancellationToken ct = default)
    {
        using var httpReq = BuildRequest(HttpMethod.Post, "api/license/auto-register", req);
        var res = await _http.SendAsync(httpReq, ct);
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadFromJsonAsync<LicenseResponse>(ct)
               ?? throw new InvalidOperationException("응답 역직렬화 실패");
    }

    public async Task<UpdateCheckResponse> CheckUpdateAsync(UpdateCheckRequest req, CancellationToken ct = default)
    {
        // Each value is escaped on its own, so characters such as '&' or '+' in a version or
        // channel cannot split the query; a null value throws instead.
        var path = $"api/update/check?productCode={Uri.EscapeDataString(req.ProductCode)}" +
                   $"&currentVersion={Uri.EscapeDataString(req.CurrentVersion)}" +
                   $"&channel={Uri.EscapeDataString(req.Channel)}";
        using var httpReq = new HttpRequestMessage(HttpMethod.Get, path);
        // A GET has no content, so the signature uses the SHA-256 of the empty string.
        AddHmacHeaders(httpReq, "");
        var res = await _http.SendAsync(httpReq, ct);
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadFromJsonAsync<UpdateCheckResponse>(ct)
               ?? throw new InvalidOperationException("응답 역직렬화 실패");
    }

    public async Task<UpdateCheckResponse> GetLatestAsync(string productCode, string channel, CancellationToken ct = default)
    {
        var path = $"api/update/latest?productCode={Uri.EscapeDataString(productCode)}" +
                   $"&channel={Uri.EscapeDataString(channel)}";
        using var httpReq = new HttpRequestMessage(HttpMethod.Get, path);
        AddHmacHeaders(httpReq, "");
        var res = await _http.SendAsync(httpReq, ct);
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadFromJsonAsync<UpdateCheckResponse>(ct)
               ?? throw new InvalidOperationException("응답 역직렬화 실패");
    }

    // ─── 내부 유틸 ───────────────────────────────────────────────

    private HttpRequestMessage BuildRequest<T>(HttpMethod method, string url, T body)
    {
        var json = JsonSerializer.Serialize(body);
        var req  = new HttpRequestMessage(method, url)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        // The headers are computed from the same string that becomes the UTF-8 content, so the
        // hash matches the bytes actually sent.
        AddHmacHeaders(req, json);
        return req;
    }

    private void AddHmacHeaders(HttpRequestMessage req, string body)
    {
        var ts      = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // This gives the lowercase hex of SHA-256, always 64 characters.
        var bodyHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body))).ToLower();
        // The signed text is the timestamp, a pipe, then the body hash, e.g. "<seconds>|<64 hex
        // chars>".
        var toSign  = $"{ts}|{bodyHash}";
        var sig     = Convert.ToHexString(
                          HMACSHA256.HashData(
                              Encoding.UTF8.GetBytes(_apiSecret),
                              Encoding.UTF8.GetBytes(toSign)
                          )).ToLower();

        // Headers.Add throws if the header is already present, so each message must be signed
        // exactly once.
        req.Headers.Add("X-Calriren-Ts",  ts.ToString());
        req.Headers.Add("X-Calriren-Sig", sig);
    }
}
