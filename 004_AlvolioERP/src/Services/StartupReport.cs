namespace Alvolio.ERP.Services;

/// <summary>스타트업 검증 결과.</summary>
public record StartupReport(StartupResult Result, string Message);
