using System.Diagnostics;
using System.IO.Compression;

internal class Program
{
    private static int Main(string[] args)
    {
        // ── 로그 파일 — 운영 디버깅용 ─────────────────────────────────
        var logPath = Path.Combine(Path.GetTempPath(), "ValdaRix.log");
        // Log writes each line with a timestamp to a file in the temp folder and also prints it to
        // the console. A failed file write is swallowed, so logging can never stop the update.
        void Log(string msg)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {msg}";
            try { File.AppendAllText(logPath, line + "\n"); } catch { }
            Console.WriteLine(line);
        }

        Log("==== ValdaRix 시작 ====");

        // ── 인자 파싱 ─────────────────────────────────────────────────
        if (args.Length < 3)
        {
            Log("오류: 인자 부족. 사용법: ValdaRix.exe <zipPath> <installDir> <exePath> [waitPid]");
            return 1;
        }

        var zipPath = args[0];
        var installDir = args[1];
        var exePath = args[2];
        // When the fourth argument is missing or is not an integer (for example "abc"), waitPid
        // becomes 0, which skips the wait below.
        var waitPid = args.Length >= 4 && int.TryParse(args[3], out var p) ? p : 0;

        Log($"zipPath    = {zipPath}");
        Log($"installDir = {installDir}");
        Log($"exePath    = {exePath}");
        Log($"waitPid    = {waitPid}");

        // ── ZIP 파일 존재 확인 ────────────────────────────────────────
        if (!File.Exists(zipPath))
        {
            Log($"오류: ZIP 파일 없음: {zipPath}");
            return 1;
        }

        // ── 부모 프로세스 종료 대기 ──────────────────────────────────
        if (waitPid > 0)
        {
            // GetProcessById throws when no process has that id, so the catch treats the parent as
            // already exited. If the parent is still running after 30 seconds, the update stops
            // with exit code 1 before anything is extracted.
            try
            {
                var proc = Process.GetProcessById(waitPid);
                Log($"프로세스 {waitPid} 종료 대기 중...");
                if (!proc.WaitForExit(30_000))
                {
                    Log($"오류: 프로세스 {waitPid} 종료 대기 시간 초과 — 업데이트 중단");
                    Log($"로그: {logPath}");
                    return 1;
                }
                Log($"프로세스 {waitPid} 종료 확인");
            }
            catch
            {
                Log($"프로세스 {waitPid} 이미 종료됨 (정상)");
            }
        }

        // ── 파일 잠금 해제 대기 ──────────────────────────────────────
        Log("파일 잠금 해제 대기 (3초)...");
        // This is a fixed pause between the parent's exit and the first file overwrite.
        Thread.Sleep(3000);

        // ── ZIP 압축 해제 ─────────────────────────────────────────────
        var extractDir = Path.Combine(Path.GetTempPath(), "CalrirenUpdate_" + Guid.NewGuid().ToString("N")[..8]);
        Log($"압축 해제 시작: {extractDir}");

        try
        {
            ZipFile.ExtractToDirectory(zipPath, extractDir);
            Log("압축 해제 완료");
        }
        catch (Exception ex)
        {
            Log($"오류: 압축 해제 실패 — {ex.Message}");
            Log($"로그: {logPath}");
            return 1;
        }

        // ── 파일 복사 ────────────────────────────────────────────────
        var mainExeName = Path.GetFileName(exePath);
        var coreCopied = true;
        var copied = 0;
        var copyFailed = 0;

        Log("파일 복사 시작...");
        // Each file keeps its path relative to the extraction root, so sub/a.dll in the archive
        // lands at installDir/sub/a.dll. A failed copy is counted and logged, and the loop carries
        // on.
        foreach (var src in Directory.EnumerateFiles(extractDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(extractDir, src);
            var dst = Path.Combine(installDir, relative);

            // 업데이트 프로그램 자신은 건드리지 않음 (현재 실행 중)
            if (string.Equals(relative, Path.GetFileName(Environment.ProcessPath), StringComparison.OrdinalIgnoreCase))
            {
                Log($"[건너뜀] {relative} (실행 중인 파일)");
                continue;
            }

            try
            {
                // Missing subfolders under installDir are created before the copy, and existing
                // files are overwritten.
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                File.Copy(src, dst, overwrite: true);
                copied++;
            }
            catch (Exception ex)
            {
                copyFailed++;
                Log($"[경고] 복사 실패 ({relative}): {ex.Message}");
                // A copy failure blocks the restart only when the file matches the file name of
                // exePath at the archive root. Any other failure only raises copyFailed.
                if (string.Equals(relative, mainExeName, StringComparison.OrdinalIgnoreCase))
                {
                    coreCopied = false;
                    Log($"오류: 핵심 실행파일 복사 실패 — 업데이트 중단");
                }
            }
        }

        Log($"복사 완료: 성공 {copied}개, 실패 {copyFailed}개");

        // ── 임시 디렉토리 정리 ───────────────────────────────────────
        try { Directory.Delete(extractDir, recursive: true); } catch { }
        try { File.Delete(zipPath); } catch { }

        if (!coreCopied)
        {
            Log($"오류: {mainExeName} 복사 실패로 재시작 중단. 수동으로 실행하거나 재업데이트 필요.");
            Log($"로그: {logPath}");
            return 1;
        }

        // ── ERP 재시작 ────────────────────────────────────────────────
        var erpDir = Path.GetDirectoryName(exePath) ?? installDir;
        Log($"ERP 재시작: {exePath}");

        try
        {
            var started = Process.Start(new ProcessStartInfo(exePath)
            {
                UseShellExecute = true,
                WorkingDirectory = erpDir,
            });
            // A null result is only logged as a warning, and the run still ends with exit code 0.
            if (started is null)
            {
                Log("경고: Process.Start가 null 반환 — ERP가 시작되지 않았을 수 있습니다.");
            }
            else
            {
                Log($"ERP 재시작 성공 (PID {started.Id})");
            }
        }
        catch (Exception ex)
        {
            Log($"오류: ERP 재시작 실패 — {ex.Message}");
            Log("ERP를 수동으로 실행해 주세요.");
            Log($"로그: {logPath}");
            return 1;
        }

        Log("==== 업데이트 완료 ====");
        Log($"로그: {logPath}");
        // This is the only exit code 0. Every abort path above returns 1 and logs where the log
        // file is.
        return 0;
    }
}
