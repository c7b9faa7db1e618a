/*
 * LicenseServerFixture starts one LicenseServer process for the test class, with a package
 * directory holding one zip. It listens on the port of LicenseServerUrl in appsettings.json, or on
 * the default address when that file is absent. LicenseTests check that LicenseCheckService
 * refuses with status 9 on a first run and with an unusable key file, and that the refusal holds
 * while the server is stopped. They also check that UpdateService offers the package and verifies
 * its SHA-256 on download. One test stops and restarts the shared server, which is why StartAsync
 * is public and waits until the server answers again.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Alvolio.ERP.Services;
using Alvolio.ERP.Services.License;

namespace Alvolio.Tests;

/// <summary>
/// Starts the licence-server stand-in (stubs/LicenseServer, copied beside the tests by its project
/// reference) at the address of the appsettings.json beside the program, with one update package.
/// </summary>
public sealed class LicenseServerFixture : IAsyncLifetime
{
    public string PackageZip { get; private set; } = "";
    private Process? _server;
    private string _dir = "";
    /// <summary>
    /// Default address, kept when appsettings.json is missing beside the tests.
    /// </summary>
    private string _url = "http://localhost:5071/";

    public async Task InitializeAsync()
    {
        var settings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (File.Exists(settings))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(settings));
            _url = doc.RootElement.GetProperty("LicenseServerUrl").GetString()!;
        }
        _dir = Directory.CreateTempSubdirectory("licsrv").FullName;
        // The server is given this directory, and the test below expects LatestVersion to equal
        // the version in this file name.
        PackageZip = Path.Combine(_dir, "Alvolio.ERP_2099.01.01.zip");
        using (var zip = ZipFile.Open(PackageZip, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("Alvolio.ERP.dll").Open()))
            w.Write("next build");
        await StartAsync();
    }

    /// <summary>Starts the stand-in and waits until it answers.</summary>
    public async Task StartAsync()
    {
        // The working directory is the package directory, which is deleted again in DisposeAsync.
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, WorkingDirectory = _dir };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LicenseServer.dll"));
        psi.ArgumentList.Add("--port");
        // Only the port is taken from the URL; the host is not passed to the server.
        psi.ArgumentList.Add(new Uri(_url).Port.ToString());
        psi.ArgumentList.Add("--packages");
        psi.ArgumentList.Add(_dir);
        // Sets the server's default log level to Warning through an environment variable.
        psi.Environment["Logging__LogLevel__Default"] = "Warning";
        _server = Process.Start(psi)!;

        using var http = new HttpClient { BaseAddress = new Uri(_url) };
        // Any HTTP answer ends the wait, since GetAsync throws HttpRequestException only when no
        // response arrives. The retries stop after 150 tries at 200 ms, about 30 seconds, or once
        // the process has exited; after that the exception propagates.
        for (var i = 0; ; i++)
        {
            try { await http.GetAsync("api/update/latest?productCode=-&channel=-"); return; }
            catch (HttpRequestException) when (i < 150 && !_server.HasExited) { await Task.Delay(200); }
        }
    }

    public void Stop()
    {
        // Only a running process is killed. WaitForExit makes sure the port is released before
        // StartAsync runs again.
        if (_server is { HasExited: false }) { _server.Kill(); _server.WaitForExit(); }
    }

    public Task DisposeAsync()
    {
        Stop();
        // Removes the package directory and the zip inside it.
        Directory.Delete(_dir, true);
        return Task.CompletedTask;
    }
}

/// <summary>ERP licence check and update through LicenseCheckService and UpdateService against the stand-in.</summary>
[Collection("db")]
public class LicenseTests(LicenseServerFixture server) : IClassFixture<LicenseServerFixture>
{
    private static string Beside(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);

    private static void ClearLicenceFiles()
    {
        // File.Delete does not throw when the file is absent, so this works both before and after
        // a test.
        File.Delete(Beside("license.key"));
        File.Delete(Beside("license.cache"));
    }

    [Fact]
    public async Task Check_FirstRun_AutoRegisterRefused_Status9_NoKeySaved()
    {
        await TestDb.EnsureAsync();
        ClearLicenceFiles();

        var (ok, status, _) = await new LicenseCheckService().CheckAsync("2026.06.15");

        Assert.False(ok);
        Assert.Equal(9, status);
        // A refused registration must not leave a key file behind.
        Assert.False(File.Exists(Beside("license.key")));
    }

    [Fact]
    public async Task Check_WithKeyFile_ValidateRefused_Status9_AlsoOfflineAfterwards()
    {
        await TestDb.EnsureAsync();
        ClearLicenceFiles();
        // A key file with content that is not a licence, so CheckAsync validates it against the
        // server.
        File.WriteAllText(Beside("license.key"), "not-a-licence");
        try
        {
            var svc = new LicenseCheckService();
            var (ok, status, _) = await svc.CheckAsync("2026.06.15");

            Assert.False(ok);
            Assert.Equal(9, status);

            // Server unreachable: the signed cache written by the refusal keeps the refusal.
            server.Stop();
            try
            {
                // The same service instance checks again while the server is down; the answer
                // comes from the license.cache written by the first refusal.
                var (okOffline, statusOffline, _) = await svc.CheckAsync("2026.06.15");
                Assert.False(okOffline);
                Assert.Equal(9, statusOffline);
            }
            finally { await server.StartAsync(); }
        }
        finally { ClearLicenceFiles(); }
    }

    [Fact]
    public async Task Update_CheckSeesPackage_DownloadVerifiesSha256()
    {
        var svc = new UpdateService();
        // The expected hash is lowercase hex, the form offer.Sha256 is compared in.
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(server.PackageZip))).ToLower();

        var offer = await svc.CheckAsync();

        Assert.NotNull(offer);
        Assert.True(offer.HasUpdate);
        Assert.Equal("2099.01.01", offer.LatestVersion);
        Assert.Equal(sha, offer.Sha256);

        // An empty Progress<double> is passed, because this test does not watch progress.
        var path = await svc.DownloadAsync(offer.PackageId, offer.Sha256, new Progress<double>());
        Assert.Equal(File.ReadAllBytes(server.PackageZip), File.ReadAllBytes(path));

        // A hash that does not match the package must make the download throw
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            svc.DownloadAsync(offer.PackageId, new string('0', 64), new Progress<double>()));
        // Removes the downloaded copy; the fixture removes the package directory.
        File.Delete(path);
    }
}
