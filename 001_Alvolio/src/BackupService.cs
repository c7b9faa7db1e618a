/*
 * Copies the MySQL data folder of the current database to a timestamped folder under the
 * application's BAK directory, and returns a BackupResult instead of throwing. RunAsync asks the
 * server for its datadir and falls back to a configured path when that gives nothing. It then
 * checks that the source exists, runs robocopy on a worker thread and checks the copy by counting
 * its files. Progress goes out through Report, which also writes each non-empty message to the
 * log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Alvolio;

// ===============================
// € BackupResult
// ===============================
public record BackupResult(bool Success, string BackupPath, string ErrorMsg);

// ===============================
// € BackupService
//   MySQL datadir 탐지 (실패 시 CALRIREN.INI [TCP-SERVER] BKZIP 폴백) → robocopy /E /R:1 /W:1 복사
// ===============================
public class BackupService
{
    /// <summary>백업 실행 — progress로 진행률 단계 보고</summary>
    public async Task<BackupResult> RunAsync(IProgress<(int Pct, string Msg)>? progress = null)
    {
        Report(progress, 0, "자동 백업 시작 (datadir 탐지)...");

        // 1) MySQL datadir 탐지
        string dataDir = "";
        try
        {
            // Any failure here, such as a lost connection, is only logged; dataDir stays empty, so
            // the configured fallback path is tried next.
            var dt = await CalrirenDB.DtAsync("SHOW VARIABLES LIKE 'datadir'");
            // Trailing slashes are trimmed so the database name joins cleanly, e.g. "C:\data\"
            // becomes "C:\data" and then "C:\data\" plus DB_DB.
            dataDir = dt.Rows.Count > 0
                ? (dt.Rows[0]["Value"]?.ToString() ?? "").TrimEnd('\\', '/')
                : "";
        }
        catch (Exception ex)
        {
            CalrirenLog.WriteError($"[BACKUP] SHOW VARIABLES 조회 실패: {ex.Message} — BKZIP 폴백 시도");
        }

        string srcDir;
        if (!string.IsNullOrEmpty(dataDir))
        {
            srcDir = Path.Combine(dataDir, CalrirenDB.DB_DB);
            Report(progress, 5, $"데이타 폴더 (SHOW VARIABLES): {srcDir}");
        }
        else
        {
            // 폴백: CALRIREN.INI [TCP-SERVER] BKZIP
            var fallback = CalrirenIni.Get("TCP-SERVER", "BKZIP", "").Trim();
            // An empty value and "*" both count as not set. The fallback path is used as the
            // source folder itself, with no database name appended.
            if (string.IsNullOrEmpty(fallback) || fallback == "*")
            {
                const string msg = "datadir 탐지 실패 + BKZIP 미설정 — 백업 불가";
                CalrirenLog.WriteError($"[BACKUP] {msg}");
                return new BackupResult(false, "", msg);
            }
            srcDir = fallback;
            Report(progress, 5, $"데이타 폴더 (BKZIP 폴백): {srcDir}");
        }

        if (!Directory.Exists(srcDir))
        {
            string msg = $"DB 폴더가 없습니다: {srcDir}";
            CalrirenLog.WriteError($"[BACKUP] {msg}");
            return new BackupResult(false, "", msg);
        }

        // 2) 백업 폴더 자동 생성 (BAK\yyyyMM\dbname_yyyyMMdd_HHmmss)
        string yymmBackupDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BAK", DateTime.Now.ToString("yyyyMM"));
        string destDir = Path.Combine(yymmBackupDir, $"{CalrirenDB.DB_DB}_{DateTime.Now:yyyyMMdd_HHmmss}");
        // Only the month folder is created here; robocopy creates destDir itself when it copies.
        Directory.CreateDirectory(yymmBackupDir);

        try
        {
            // RunRobocopy blocks until the process exits, so it runs on a pool thread to keep the
            // caller free.
            Report(progress, 10, $"복사 시작 → {destDir}");

            // robocopy /E /R:1 /W:1 — 별도 스레드에서 실행
            int exitCode = await Task.Run(() => RunRobocopy(srcDir, destDir));

            // robocopy: 0=변경 없음, 1~7=성공, 8+=오류
            if (exitCode > 7)
            {
                string msg = $"robocopy 실패 (종료코드={exitCode})";
                CalrirenLog.WriteError($"[BACKUP] {msg}");
                return new BackupResult(false, destDir, msg);
            }

            // An exit code from 0 to 7 is not trusted alone. A copy that produced no files, e.g.
            // exit code 0 from an empty source folder, is still reported as a failure.
            int fileCount = Directory.Exists(destDir)
                ? Directory.GetFiles(destDir, "*", SearchOption.AllDirectories).Length
                : 0;
            if (fileCount == 0)
            {
                const string msg = "백업 결과가 비어 있음 (파일 0개)";
                CalrirenLog.WriteError($"[BACKUP] {msg}");
                return new BackupResult(false, destDir, msg);
            }
            long dirSizeKb = GetDirSizeKb(destDir);
            Report(progress, 95, $"복사 완료 ({dirSizeKb:N0} KB, {fileCount:N0}개 파일)  exitCode={exitCode}");
            return new BackupResult(true, destDir, "");
        }
        catch (Exception ex)
        {
            string msg = $"백업 중 예외: {ex.Message}";
            CalrirenLog.WriteError($"[BACKUP] {msg}");
            return new BackupResult(false, destDir, msg);
        }
    }

    /// <summary>robocopy /E /R:1 /W:1 — CLI 백업 (창 숨김)</summary>
    private static int RunRobocopy(string src, string dst)
    {
        // The process runs without the shell and with no window. ArgumentList passes each path as
        // its own argument, so paths with spaces need no manual quoting.
        var psi = new ProcessStartInfo
        {
            FileName = "robocopy",
            UseShellExecute = false,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add(src);
        psi.ArgumentList.Add(dst);
        // /E copies all subfolders, including empty ones. /R:1 and /W:1 limit a locked file to one
        // retry after one second. /NP, /NJH and /NJS turn off progress, job header and job summary
        // output.
        foreach (var opt in new[] { "/E", "/R:1", "/W:1", "/NP", "/NJH", "/NJS" })
            psi.ArgumentList.Add(opt);
        using var p = System.Diagnostics.Process.Start(psi)
            ?? throw new InvalidOperationException("robocopy 프로세스 시작 실패");
        // Waits with no timeout, so a hung robocopy keeps the worker thread blocked.
        p.WaitForExit();
        return p.ExitCode;
    }

    /// <summary>디렉터리 전체 크기(KB) 재귀 — 폴더가 없으면 0 반환</summary>
    private static long GetDirSizeKb(string dir)
    {
        if (!Directory.Exists(dir)) return 0;
        long total = 0;
        foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            // Files that vanish or can't be read are skipped instead of failing the whole total.
            try { total += new FileInfo(f).Length; } catch { }
        }
        // Integer division truncates, e.g. 1,500 bytes is reported as 1 KB.
        return total / 1024;
    }

    private static void Report(IProgress<(int, string)>? progress, int pct, string msg)
    {
        progress?.Report((pct, msg));
        // The progress callback gets every message, but only non-empty ones are written to the
        // log.
        if (!string.IsNullOrEmpty(msg))
            CalrirenLog.Write($"[BACKUP] {msg}");
    }
}
