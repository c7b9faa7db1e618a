/*
 * Brings the database schema up to version 10.0. RunAsync reads the current version from the ver
 * table and runs, in ascending order, each schema batch whose threshold is at or above that
 * version. It always runs the integration batches, then stores the new version. ExecSqlsAsync runs
 * statements one at a time, counting "already exists" errors as skips and other errors as
 * failures. The counts and the log text live in instance fields, so one instance must not run two
 * migrations at once.
 */
using System;
using System.Text;
using System.Threading.Tasks;

namespace Alvolio;

// ===============================
// € MigrationResult
// ===============================
public record MigrationResult(
    double OldVer,
    string NewVer,
    bool Success,
    string ErrorMsg,
    int ExecCount,
    int SkipCount,
    int ErrorCount);

// ===============================
// € DbMigrationService
//   ver 체크 → SQL 실행 → progress 보고 → 결과 반환.
// ===============================
public class DbMigrationService
{
    public const string NEWVER   = "10.0";
    public const double NEWVER_D = 10.0;

    private readonly StringBuilder _log = new();
    private int _errorCount, _skipExists, _totalExec;

    public async Task<MigrationResult> RunAsync(IProgress<(int Pct, string Msg)>? progress = null)
    {
        // Counters and log text are cleared so a reused instance reports only this run.
        _errorCount = 0; _skipExists = 0; _totalExec = 0;
        _log.Clear();

        // 현재 DB 버전 조회
        double dbVer = 1.0;
        try
        {
            // If the query throws or returns no row, dbVer stays 1.0 and every batch runs.
            var dtVer = await CalrirenDB.DtAsync("SELECT ver FROM ver WHERE code=1");
            // An unparsable value makes TryParse set dbVer to 0, which also runs every batch.
            if (dtVer.Rows.Count > 0)
                double.TryParse(dtVer.Rows[0]["ver"]?.ToString() ?? "1.0",
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out dbVer);
        }
        catch { dbVer = 1.0; }

        Report(progress, 0, $"현재 버전: {dbVer}  →  목표 버전: {NEWVER}");
        CalrirenLog.Write($"[DBCONV] ===== 시작 DB{dbVer} → DB{NEWVER} (MySQL) =====");

        try
        {
            // Each test uses <=, so the batch for the current version runs again. For example, a
            // database at 9.5 runs DB95 through DB100; repeated DDL works because ExecSqlsAsync
            // counts duplicate-object errors as skips.
            if (dbVer <= 1.0)
            {
                Report(progress, 1, "--- DB10: 초기 테이블 생성 ---");
                await ExecSqlsAsync(DbV10Schema.MySQL, progress);
            }
            if (dbVer <= 8.0)
            {
                Report(progress, 61, "--- DB80 ---");
                await ExecSqlsAsync(DbV80Schema.MySQL, progress);
            }
            if (dbVer <= 8.1)
            {
                Report(progress, 62, "--- DB81 ---");
                await ExecSqlsAsync(DbV81Schema.BuildMySQL(), progress);
            }
            if (dbVer <= 8.2)
            {
                Report(progress, 63, "--- DB82 ---");
                await ExecSqlsAsync(DbV82Schema.MySQL, progress);
            }
            if (dbVer <= 8.4)
            {
                Report(progress, 64, "--- DB84 ---");
                await ExecSqlsAsync(DbV84Schema.MySQL, progress);
            }
            if (dbVer <= 8.5)
            {
                Report(progress, 65, "--- DB85 ---");
                await ExecSqlsAsync(DbV85Schema.MySQL, progress);
            }
            if (dbVer <= 8.6)
            {
                Report(progress, 71, "--- DB86 ---");
                await ExecSqlsAsync(DbV86Schema.MySQL, progress);
            }
            if (dbVer <= 8.7)
            {
                Report(progress, 80, "--- DB87 ---");
                await ExecSqlsAsync(DbV87Schema.MySQL, progress);
            }
            if (dbVer <= 8.8)
            {
                Report(progress, 82, "--- DB88 ---");
                await ExecSqlsAsync(DbV88Schema.MySQL, progress);
            }
            if (dbVer <= 8.9)
            {
                Report(progress, 76, "--- DB89 ---");
                await ExecSqlsAsync(DbV89Schema.MySQL, progress);
            }
            if (dbVer <= 9.0)
            {
                Report(progress, 81, "--- DB90 ---");
                await ExecSqlsAsync(DbV90Schema.MySQL, progress);
            }
            if (dbVer <= 9.1)
            {
                Report(progress, 82, "--- DB91 ---");
                await ExecSqlsAsync(DbV91Schema.MySQL, progress);
            }
            if (dbVer <= 9.2)
            {
                Report(progress, 82, "--- DB92 ---");
                await ExecSqlsAsync(DbV92Schema.MySQL, progress);
            }
            if (dbVer <= 9.3)
            {
                Report(progress, 83, "--- DB93 ---");
                await ExecSqlsAsync(DbV93Schema.MySQL, progress);
            }
            if (dbVer <= 9.4)
            {
                Report(progress, 84, "--- DB94 ---");
                await ExecSqlsAsync(DbV94Schema.MySQL, progress);
            }
            if (dbVer <= 9.5)
            {
                Report(progress, 84, "--- DB95 ---");
                await ExecSqlsAsync(DbV95Schema.MySQL, progress);
            }
            if (dbVer <= 9.6)
            {
                Report(progress, 85, "--- DB96 ---");
                await ExecSqlsAsync(DbV96Schema.MySQL, progress);
            }
            if (dbVer <= 9.7)
            {
                Report(progress, 85, "--- DB97 ---");
                await ExecSqlsAsync(DbV97Schema.MySQL, progress);
            }
            if (dbVer <= 9.8)
            {
                Report(progress, 86, "--- DB98 ---");
                await ExecSqlsAsync(DbV98Schema.BuildMySQL(), progress);
            }
            if (dbVer <= 9.9)
            {
                Report(progress, 87, "--- DB99 ---");
                await ExecSqlsAsync(DbV99Schema.MySQL, progress);
            }
            // DB100: 배정자 스키마
            if (dbVer <= NEWVER_D)
            {
                // Since the test is <= 10.0, a database already at 10.0 runs this batch again on
                // every call.
                Report(progress, 88, "--- DB100: 배정자 스키마 ---");
                await ExecSqlsAsync(DbV100Schema.MySQL, progress);
            }

            // ── Integration: 통합 보강 (항상 시도, 이미 있으면 자동 스킵) ──────
            Report(progress, 98, "--- Integration: 통합 보강 (항상 시도, 이미 있으면 스킵) ---");
            // These run at any version and rely on the same skip handling for objects that already
            // exist.
            await ExecSqlsAsync(KenfSchemaV99.MySQL, progress);
            await ExecSqlsAsync(ErpReadSchema.MySQL, progress);

            // The version update goes through ExecSqlsAsync, so a failure here is counted as an
            // error and does not abort the run.
            await ExecSqlsAsync(new[] { $"UPDATE ver SET ver='{NEWVER}' WHERE code=1" }, progress);
        }
        catch (Exception ex)
        {
            // Statement errors are caught inside ExecSqlsAsync, so this path handles exceptions
            // raised outside it, such as while a batch is being built. It returns before the log
            // file is written.
            var fatal = $"[DBCONV] @Fatal: {ex.Message}";
            CalrirenLog.Write(fatal);
            _log.AppendLine(fatal);
            return new MigrationResult(dbVer, NEWVER, false, ex.Message, _totalExec, _skipExists, _errorCount);
        }

        var summary = $"exec={_totalExec}, exists={_skipExists}, error={_errorCount}";
        Report(progress, 100, $"완료 — {summary}");
        CalrirenLog.Write($"[DBCONV] ===== 완료 DB{NEWVER} ({summary}) =====");

        // 로그 파일 저장 (LOG/DBCONV/DBCONV_{yyyyMMdd_HHmmss}.log)
        try
        {
            var logDir = System.IO.Path.Combine(AppContext.BaseDirectory, "LOG", "DBCONV");
            System.IO.Directory.CreateDirectory(logDir);
            var logPath = System.IO.Path.Combine(logDir, $"DBCONV_{DateTime.Now:yyyyMMdd_HHmmss}.log");
            System.IO.File.WriteAllText(logPath, _log.ToString(), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            CalrirenLog.Err("DBCONV.SaveLog", ex);
        }

        // Skipped statements don't affect Success; only counted errors do.
        return new MigrationResult(dbVer, NEWVER, _errorCount == 0, "", _totalExec, _skipExists, _errorCount);
    }

    private void Report(IProgress<(int Pct, string Msg)>? progress, int pct, string msg)
    {
        // Every progress message is also kept in the log text that is saved at the end.
        _log.AppendLine(msg);
        progress?.Report((pct, msg));
    }

    private async Task ExecSqlsAsync(string[] sqls, IProgress<(int Pct, string Msg)>? progress)
    {
        foreach (var sql in sqls)
        {
            // Counts every statement tried, including those that then fail or are skipped.
            _totalExec++;
            try
            {
                await CalrirenDB.ExecuteAsync(sql);
            }
            catch (Exception ex)
            {
                // Only the first line of the error message is kept for matching and logging.
                var msg = ex.Message.Split('\n')[0];
                // MySQL errors 1060, 1061 and 1050 are duplicate column, duplicate key name and
                // table already exists. They are matched both in the message text and by the
                // MySqlException error number.
                bool isExists = msg.Contains("Duplicate column") || msg.Contains("already exists") || msg.Contains("1060") || msg.Contains("1061") || msg.Contains("1050");
                isExists |= ex is MySqlConnector.MySqlException { Number: 1060 or 1061 or 1050 };
                // SQL written to the log is cut to 200 characters plus "...".
                var sqlPreview = sql.Length > 200 ? sql[..200] + "..." : sql;
                if (isExists)
                {
                    // Skips go only to the application log, not to the saved migration log text.
                    _skipExists++;
                    CalrirenLog.Write($"[DBCONV] skip(exists): {msg} | SQL: {sqlPreview}");
                }
                else
                {
                    _errorCount++;
                    var line = $"  [error] {msg}";
                    _log.AppendLine(line);
                    // A percentage of -1 marks an error line rather than a progress step.
                    progress?.Report((-1, line));
                    CalrirenLog.Write($"[DBCONV] @Error: {msg} | SQL: {sqlPreview}");
                }
            }
            // Yields briefly between statements.
            await Task.Delay(1);
        }
    }
}
