/*
 * Declares the async calls made to the licence and update server: validation, activation,
 * automatic registration, and update lookup by request or by product and channel. Each call
 * accepts an optional cancellation token.
 */
using Alvolio.License.Client.Models;

namespace Alvolio.License.Client;

/// <summary>
/// 라이선스/업데이트 서버 API — HttpLicenseClient 가 구현
/// </summary>
public interface ILicenseClient
{
    Task<LicenseResponse> ValidateAsync(ValidateRequest req, CancellationToken ct = default);
    Task<LicenseResponse> ActivateAsync(ActivateRequest req, CancellationToken ct = default);
    Task<LicenseResponse> AutoRegisterAsync(AutoRegisterRequest req, CancellationToken ct = default);
    Task<UpdateCheckResponse> CheckUpdateAsync(UpdateCheckRequest req, CancellationToken ct = default);
    Task<UpdateCheckResponse> GetLatestAsync(string productCode, string channel, CancellationToken ct = default);
}
