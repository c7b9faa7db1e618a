// Stand-in for the licence/update server that the licence client (003, HttpLicenseClient) and the
// ERP's UpdateService call; the real server is not part of this code. It listens on 127.0.0.1 only.
// Every licence call (validate, activate, auto-register) is refused with status 9 (Stopped): it
// never issues a key, a token or a valid status. The update calls answer from a folder of packages
// named <ProductCode>_<Version>.zip (e.g. Alvolio.ERP_2026.07.01.zip), for every channel; no
// folder → no update.
// usage: dotnet LicenseServer.dll [--port N] [--packages DIR]
//   --port      listening port (default 5071, the port of the ERP's default LicenseServerUrl)
//   --packages  folder of update packages
using System.Security.Cryptography;

string port = "5071", packages = "";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = args[i + 1];
    else if (args[i] == "--packages") packages = Path.GetFullPath(args[i + 1]);
}

var app = WebApplication.CreateSlimBuilder().Build();
app.Urls.Add($"http://127.0.0.1:{port}");

// Licence calls: always refused.
var refusal = new { ok = false, status = 9, message = "License refused: this server issues no licences.",
                    hmacToken = (string?)null, expiresAt = (DateTime?)null, blockAt = (DateTime?)null };
app.MapPost("/api/license/validate", () => Results.Json(refusal));
app.MapPost("/api/license/activate", () => Results.Json(refusal));
app.MapPost("/api/license/auto-register", () => Results.Json(refusal));

// Update calls.
app.MapGet("/api/update/check", (string productCode, string currentVersion, string? channel) =>
{
    var latest = Packages(productCode).LastOrDefault();
    return latest is { } p && CompareVersions(p.Version, currentVersion) > 0
        ? Results.Json(Answer(p))
        : Results.Json(new { hasUpdate = false, latestVersion = latest?.Version ?? currentVersion, packageId = 0L,
                             sha256 = "", releaseNotes = (string?)null, updateType = "normal", forceUpdate = false, dbVersion = 0 });
});
app.MapGet("/api/update/latest", (string productCode, string? channel) =>
    Packages(productCode).LastOrDefault() is { } p ? Results.Json(Answer(p)) : Results.NotFound());
app.MapGet("/api/update/download/{packageId:long}", (long packageId) =>
    AllPackages().FirstOrDefault(p => p.Id == packageId) is { } p
        ? Results.File(p.Path, "application/zip", Path.GetFileName(p.Path))
        : Results.NotFound());

app.Run();

// All packages of the folder, ordered by name; a package's id is its 1-based place in that order.
List<Package> AllPackages()
{
    if (packages == "" || !Directory.Exists(packages)) return [];
    return Directory.GetFiles(packages, "*.zip").Order(StringComparer.Ordinal)
        .Select((f, i) => (Id: (long)i + 1, Name: Path.GetFileNameWithoutExtension(f), Path: f))
        .Where(x => x.Name.LastIndexOf('_') > 0)
        .Select(x => new Package(x.Id, x.Name[..x.Name.LastIndexOf('_')], x.Name[(x.Name.LastIndexOf('_') + 1)..], x.Path))
        .ToList();
}

// The packages of one product, oldest version first.
List<Package> Packages(string productCode) =>
    AllPackages().Where(p => p.Product == productCode)
        .OrderBy(p => p.Version, Comparer<string>.Create(CompareVersions)).ToList();

object Answer(Package p)
{
    using var fs = File.OpenRead(p.Path);
    var sha = Convert.ToHexString(SHA256.HashData(fs)).ToLower();
    return new { hasUpdate = true, latestVersion = p.Version, packageId = p.Id, sha256 = sha,
                 releaseNotes = (string?)null, updateType = "normal", forceUpdate = false, dbVersion = 0 };
}

// Compares dot-separated versions part by part, numerically where both parts are numbers.
static int CompareVersions(string a, string b)
{
    var x = a.Split('.'); var y = b.Split('.');
    for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
    {
        var s = i < x.Length ? x[i] : "0"; var t = i < y.Length ? y[i] : "0";
        int c = long.TryParse(s, out var m) && long.TryParse(t, out var n) ? m.CompareTo(n) : string.CompareOrdinal(s, t);
        if (c != 0) return c;
    }
    return 0;
}

record Package(long Id, string Product, string Version, string Path);
