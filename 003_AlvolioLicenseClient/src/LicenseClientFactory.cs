namespace Alvolio.License.Client;

/// <summary>
/// ILicenseClient 팩토리 — DI 없이 간단 생성
/// </summary>
public static class LicenseClientFactory
{
    /// <summary>
    /// API 서버 주소와 HMAC 비밀키로 클라이언트 생성
    /// </summary>
    public static ILicenseClient Create(string baseUrl, TimeSpan? timeout = null, string? apiSecret = null)
    {
        var handler = new HttpClientHandler();
        var http = new HttpClient(handler)
        {
            BaseAddress = new Uri(baseUrl),
            Timeout     = timeout ?? TimeSpan.FromSeconds(10)
        };
        return new HttpLicenseClient(http, apiSecret ?? DefaultApiSecret);
    }

    private const string DefaultApiSecret = "YOUR_API_SECRET";
}
