/*
 * Runs the updater as a separate dotnet process with a zip, an install folder, a program path and
 * a pid, then checks its exit code, its output and the files it leaves. Package builds a temporary
 * install folder holding "old a" and a zip whose a.txt reads "new a". The tests cover a finished
 * update with restart, a program that is still running, and a missing zip.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace Alvolio.Tests;

/// <summary>002 CalrirenUpdater: run as its callers start it, &lt;zip&gt; &lt;installDir&gt; &lt;exePath&gt; &lt;pid&gt;.</summary>
public class UpdaterTests
{
    private static (int Code, string Output) RunUpdater(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CalrirenUpdater.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Reading stdout to the end before WaitForExit keeps the child from blocking on a full
        // output pipe.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    /// <summary>An install folder holding an old a.txt and a package zip with a new a.txt, plus what <paramref name="more"/> adds to the package.</summary>
    private static (string Root, string Install, string Zip) Package(Action<string>? more = null)
    {
        var root = Directory.CreateTempSubdirectory("upd").FullName;
        var install = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
        var src = Directory.CreateDirectory(Path.Combine(root, "src")).FullName;
        File.WriteAllText(Path.Combine(src, "a.txt"), "new a");
        more?.Invoke(src);
        File.WriteAllText(Path.Combine(install, "a.txt"), "old a");
        var zip = Path.Combine(root, "pkg.zip");
        // Entries are stored relative to src, so a.txt sits at the zip root, matching its place in
        // the install folder.
        ZipFile.CreateFromDirectory(src, zip);
        return (root, install, zip);
    }

    [Fact]
    public void Update_CopiesFiles_RemovesZip_RestartsProgram()
    {
        var (root, install, zip) = Package(src =>
        {
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "new b");
        });

        var marker = Path.Combine(root, "restarted.txt");
        var exe = Path.Combine(install, "run.sh");
        File.WriteAllText(exe, $"#!/bin/sh\necho started > '{marker}'\n");
        // A freshly written file is not executable, so the restart script needs these mode bits;
        // the test therefore relies on a Unix system.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var (code, _) = RunUpdater(zip, install, exe, "999999");

        Assert.Equal(0, code);
        Assert.Equal("new a", File.ReadAllText(Path.Combine(install, "a.txt")));
        Assert.Equal("new b", File.ReadAllText(Path.Combine(install, "sub", "b.txt")));
        Assert.False(File.Exists(zip));
        // The restarted script may run after the updater exits, so this polls for the marker up to
        // 50 times at 100 ms, about five seconds.
        for (int i = 0; i < 50 && !File.Exists(marker); i++) Thread.Sleep(100);
        Assert.True(File.Exists(marker));
    }

    [Fact]
    public void ProgramStillRunningAfterTheWait_LeavesTheInstallAlone()
    {
        var (_, install, zip) = Package();
        // A live sleep process supplies a pid that is still running after the updater's wait; exit
        // code 1 and "old a" show that nothing was copied.
        using var running = Process.Start("sleep", "60");
        try
        {
            var (code, _) = RunUpdater(zip, install, Path.Combine(install, "run.sh"), running.Id.ToString());

            Assert.Equal(1, code);
            Assert.Equal("old a", File.ReadAllText(Path.Combine(install, "a.txt")));
        }
        finally { running.Kill(); }
    }

    [Fact]
    public void MissingZip_ExitsWithOne()
    {
        var root = Directory.CreateTempSubdirectory("upd").FullName;
        var (code, output) = RunUpdater(Path.Combine(root, "none.zip"), root, Path.Combine(root, "x"), "0");
        Assert.Equal(1, code);
        Assert.Contains("ZIP", output);
    }
}
