/*
 * Declares async byte transfers for sang images keyed by scode and gu, plus a map image download
 * keyed by mcode; every call takes an optional cancellation token.
 */
using Alvolio.ERP.Models;

namespace Alvolio.ERP.Services;

public interface IFileService {
    Task<byte[]> DownloadSangImageAsync(int scode, string gu, CancellationToken ct = default);
    Task UploadSangImageAsync(int scode, string gu, byte[] imageBytes, CancellationToken ct = default);
    Task DeleteSangImageAsync(int scode, string gu, CancellationToken ct = default);
    Task<byte[]> DownloadMapImageAsync(int mcode, CancellationToken ct = default);
}
