/*
 * Request and response records for the update check. UpdateType travels as a plain string, not as
 * an enum.
 */
namespace Alvolio.License.Client.Models;

public record UpdateCheckRequest(
    string ProductCode,
    string CurrentVersion,
    string Channel
);

public record UpdateCheckResponse(
    bool    HasUpdate,
    string  LatestVersion,
    long    PackageId,
    string  Sha256,
    string? ReleaseNotes,
    string  UpdateType,     // normal / db_required / critical
    bool    ForceUpdate,
    int     DbVersion
);
