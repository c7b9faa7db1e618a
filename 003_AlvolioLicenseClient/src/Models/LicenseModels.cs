/*
 * Holds the request and response shapes for the license API. Requests are written by
 * JsonSerializer.Serialize with default PascalCase names, and responses are read by
 * ReadFromJsonAsync using web defaults.
 */
namespace Alvolio.License.Client.Models;

public record ValidateRequest(
    string LicenseKey,
    string PcSerial,
    string ProductCode,
    string ProgramVersion
);

public record ActivateRequest(
    string LicenseKey,
    string PcSerial,
    string ProductCode
);

public record LicenseResponse(
    bool    Ok,
    int     Status,
    string? Message,
    string? HmacToken,
    DateTime? ExpiresAt,
    DateTime? BlockAt   // 차단일
);

/// <summary>
/// The optional customer fields default to empty strings, so they are sent as "" rather than null.
/// </summary>
public record AutoRegisterRequest(
    string  DbKey,
    string  PcSerial,
    string  ProductCode,
    string  ProgramVersion,
    string  CustomerName = "",
    string  BusinessNo   = "",
    string  RepName      = "",
    string  Tel          = ""
);
