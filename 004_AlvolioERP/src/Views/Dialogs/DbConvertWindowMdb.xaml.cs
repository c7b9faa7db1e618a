/*
 * Upgrades an Access database file step by step. It reads the stored version, runs each version's
 * schema statements in a fixed order through ExecMdbSqlsAsync, then stamps version 9.9 and saves
 * the on-screen log to a file. Each step is chosen by comparing the stored version with that
 * step's threshold, so the run resumes at the first step the database has not passed. A failed
 * statement is counted either as an already-existing object or as an error, and the run always
 * continues; the three shared counters are reset at the start of each run and reported at the end.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Alvolio.ERP.Views.Dialogs;

/// <summary>
/// Access MDB 구조변경 — DB1.0 ~ DB9.9 전 이력을 MDB 구문으로 순차 실행
///
/// 호출 방식:
///   new DbConvertWindowMdb { Owner = this }.ShowDialog();
///
/// 실패한 문장은 건별 catch 후 계속 진행한다.
/// 이미 존재하는 테이블/컬럼 오류는 skip 처리.
/// </summary>
public partial class DbConvertWindowMdb : Window
{
    /// <summary>
    /// Used only in the title, the log and the program log; RunDB99Async writes its own literal
    /// '9.9', so changing this constant does not change the stored version.
    /// </summary>
    private const string NEWVER = "9.9";

    /// <summary>
    /// The counters are filled by ExecMdbSqlsAsync for one run: _totalExec counts every attempt,
    /// including those that fail.
    /// </summary>
    private int _errorCount;
    private int _skipExists;
    private int _totalExec;

    public bool AutoRun { get; set; } = true;

    public DbConvertWindowMdb()
    {
        InitializeComponent();
        KeyDown += (_, e) =>
        {
            // F8 acts only while the start button is shown and enabled, which is manual mode
            // before a run. F12 acts only while closing is enabled, which is false during a run.
            if (e.Key == Key.F8 && BtnStart.IsEnabled && BtnStart.Visibility == Visibility.Visible)
                BtnStart_Click(this, new RoutedEventArgs());
            if (e.Key == Key.F12 && BtnClose.IsEnabled)
                Close();
        };
        Loaded += async (_, _) =>
        {
            if (AutoRun)
            {
                BtnStart.Visibility = Visibility.Hidden;
                BtnClose.IsEnabled = false;
                await RunMigrationAsync(autoClose: true);
            }
            else
            {
                BtnStart.Visibility = Visibility.Visible;
                BtnStart.IsEnabled = true;
                BtnClose.IsEnabled = true;
                AddLog("처리 시작(F8) 버튼을 클릭하면 MDB 구조변경을 시작합니다.");
            }
        };
    }

    // ══════════════════════════════════════════════════════════════
    // 진입점
    // ══════════════════════════════════════════════════════════════
    private async void BtnStart_Click(object sender, RoutedEventArgs e)
    {
        BtnStart.IsEnabled = false;
        BtnClose.IsEnabled = false;
        await RunMigrationAsync(autoClose: false);
    }

    // ══════════════════════════════════════════════════════════════
    // 마이그레이션 메인: DBxx 순차 실행
    // ══════════════════════════════════════════════════════════════
    private async Task RunMigrationAsync(bool autoClose = true)
    {
        // If the query throws, the default 1.0 stands and every step runs. An unparseable value
        // makes TryParse set 0, which also runs every step.
        double dbVer = 1.0;
        try
        {
            DataTable vDt = await CalrirenDB.MdbDtAsync("SELECT ver FROM ver WHERE code=1");
            if (vDt.Rows.Count > 0)
                double.TryParse(vDt.Rows[0]["ver"]?.ToString() ?? "1.0",
                    NumberStyles.Any, CultureInfo.InvariantCulture, out dbVer);
        }
        catch { dbVer = 1.0; }

        TxVersion.Text = $"DB{dbVer}  →  DB{NEWVER}  으로 변환";
        AddLog($"Access MDB 현재 버전: {dbVer}  →  목표 버전: {NEWVER}");
        AddLog($"MDB 경로: {CalrirenDB.DB_Host}");

        _errorCount = _skipExists = _totalExec = 0;

        CalrirenLog.Write($"[DBCONV] ===== 시작 DB{dbVer} → DB{NEWVER} " +
                     $"(MDB, AutoRun={AutoRun}) =====");

        // A stored version of 9.8 or above returns here before any statement runs and before the
        // log file is written. The window is not closed automatically.
        if (dbVer >= 9.8)
        {
            SetProgress(100);
            AddLog("이미 최신 버전입니다.");
            TxStatus.Text = "최신 버전";
            BtnClose.IsEnabled = true;
            return;
        }

        // Each step runs when the stored version is at or below its threshold. For example, a
        // database at 8.5 skips DB80 through DB84 and runs DB85 through DB98, then DB99. The step
        // equal to the stored version runs again, and its already-existing objects count as skips.
        // Steps are awaited one after another, and the bar is set before each one starts.
        if (dbVer <= 1.0) { SetProgress(1); await RunDB10Async(); }
        if (dbVer <= 1.0) { SetProgress(5); await RunDB11Async(); }
        if (dbVer <= 8.0) { SetProgress(61); await RunDB80Async(); }
        if (dbVer <= 8.1) { SetProgress(62); await RunDB81Async(); }
        if (dbVer <= 8.2) { SetProgress(63); await RunDB82Async(); }
        if (dbVer <= 8.4) { SetProgress(64); await RunDB84Async(); }
        if (dbVer <= 8.5) { SetProgress(65); await RunDB85Async(); }
        if (dbVer <= 8.6) { SetProgress(71); await RunDB86Async(); }
        if (dbVer <= 8.7) { SetProgress(80); await RunDB87Async(); }
        if (dbVer <= 8.8) { SetProgress(82); await RunDB88Async(); }
        if (dbVer <= 8.9) { SetProgress(76); await RunDB89Async(); }
        if (dbVer <= 9.0) { SetProgress(81); await RunDB90Async(); }
        if (dbVer <= 9.1) { SetProgress(82); await RunDB91Async(); }
        if (dbVer <= 9.2) { SetProgress(82); await RunDB92Async(); }
        if (dbVer <= 9.3) { SetProgress(83); await RunDB93Async(); }
        if (dbVer <= 9.4) { SetProgress(84); await RunDB94Async(); }
        if (dbVer <= 9.5) { SetProgress(84); await RunDB95Async(); }
        if (dbVer <= 9.6) { SetProgress(85); await RunDB96Async(); }
        if (dbVer <= 9.7) { SetProgress(85); await RunDB97Async(); }
        if (dbVer <= 9.8) { SetProgress(85); await RunDB98Async(); }

        // Runs unconditionally, so the ver row is stamped 9.9 whenever control reaches here,
        // however many statements failed.
        await RunDB99Async();

        SetProgress(100);
        AddLog("작업 완료 — MDB 버전 9.9 으로 업데이트됨");
        AddLog($"SQL 실행: {_totalExec}건 / 이미존재: {_skipExists}건 / 오류: {_errorCount}건");
        TxStatus.Text = "작업 완료";

        CalrirenLog.Write($"[DBCONV] ===== 완료 MDB{NEWVER} " +
                     $"(exec={_totalExec}, exists={_skipExists}, error={_errorCount}) =====");

        // Saves the on-screen log text under LOG\DBCONV beside the executable, with a timestamped
        // file name. Skipped statements appear only in the program log, not in this file. A save
        // failure goes to the program log and does not stop the close or the message below.
        try
        {
            string logDir  = Path.Combine(AppContext.BaseDirectory, "LOG", "DBCONV");
            Directory.CreateDirectory(logDir);
            string logFile = Path.Combine(logDir,
                $"DBCONVMDB_{DateTime.Now:yyyyMMdd_HHmmss}.log");
            File.WriteAllText(logFile, TbLog.Text, Encoding.UTF8);
            AddLog("로그 저장: " + logFile);
        }
        catch (Exception le) { CalrirenLog.Err("DBCONVMDB.SaveLog", le); }

        if (autoClose)
        {
            await Task.Delay(300);
            Close();
        }
        else
        {
            MessageBox.Show("작업이 완료되었습니다.", "MDB 구조변경",
                MessageBoxButton.OK, MessageBoxImage.Information);
            BtnClose.IsEnabled = true;
        }
    }

    // ══════════════════════════════════════════════════════════════
    // 버전별 SQL 실행 메서드
    // ══════════════════════════════════════════════════════════════

    private async Task RunDB10Async()
    {
        AddLog("--- DB10: ver 테이블 생성 ---");
        await ExecMdbSqlsAsync(DbV10Schema.Mdb);
    }

    private async Task RunDB11Async()
    {
        AddLog("--- DB11: 기본 테이블 생성 ---");
        await ExecMdbSqlsAsync(DbV11Schema.Mdb);
    }

    private async Task RunDB80Async()
    {
        AddLog("--- DB80 ---");
        await ExecMdbSqlsAsync(DbV80Schema.Mdb);
    }

    private async Task RunDB81Async()
    {
        AddLog("--- DB81 ---");
        await ExecMdbSqlsAsync(DbV81Schema.BuildMdb());
    }

    private async Task RunDB82Async()
    {
        AddLog("--- DB82 ---");
        await ExecMdbSqlsAsync(DbV82Schema.Mdb);
    }

    private async Task RunDB84Async()
    {
        AddLog("--- DB84 ---");
        await ExecMdbSqlsAsync(DbV84Schema.Mdb);
    }

    private async Task RunDB85Async()
    {
        AddLog("--- DB85 ---");
        await ExecMdbSqlsAsync(DbV85Schema.Mdb);
    }

    private async Task RunDB86Async()
    {
        AddLog("--- DB86 ---");
        await ExecMdbSqlsAsync(DbV86Schema.Mdb);
    }

    private async Task RunDB87Async()
    {
        AddLog("--- DB87 ---");
        await ExecMdbSqlsAsync(DbV87Schema.Mdb);
    }

    private async Task RunDB88Async()
    {
        AddLog("--- DB88 ---");
        await ExecMdbSqlsAsync(DbV88Schema.Mdb);
    }

    private async Task RunDB89Async()
    {
        AddLog("--- DB89 ---");
        await ExecMdbSqlsAsync(DbV89Schema.Mdb);
    }

    private async Task RunDB90Async()
    {
        AddLog("--- DB90 ---");
        await ExecMdbSqlsAsync(DbV90Schema.Mdb);
    }

    private async Task RunDB91Async()
    {
        AddLog("--- DB91 ---");
        await ExecMdbSqlsAsync(DbV91Schema.Mdb);
    }

    private async Task RunDB92Async()
    {
        AddLog("--- DB92 ---");
        await ExecMdbSqlsAsync(DbV92Schema.Mdb);
    }

    private async Task RunDB93Async()
    {
        AddLog("--- DB93 ---");
        await ExecMdbSqlsAsync(DbV93Schema.Mdb);
    }

    private async Task RunDB94Async()
    {
        AddLog("--- DB94 ---");
        await ExecMdbSqlsAsync(DbV94Schema.Mdb);
    }

    private async Task RunDB95Async()
    {
        AddLog("--- DB95 ---");
        await ExecMdbSqlsAsync(DbV95Schema.Mdb);
    }

    private async Task RunDB96Async()
    {
        AddLog("--- DB96 ---");
        await ExecMdbSqlsAsync(DbV96Schema.Mdb);
    }

    private async Task RunDB97Async()
    {
        AddLog("--- DB97 ---");
        await ExecMdbSqlsAsync(DbV97Schema.Mdb);
    }

    private async Task RunDB98Async()
    {
        AddLog("--- DB98: printform 테이블 신설 ---");
        await ExecMdbSqlsAsync(PrintFormSchema.Mdb);
    }

    private async Task RunDB99Async()
    {
        AddLog("--- DB99: ver 업데이트 ---");
        await ExecMdbSqlsAsync(new[] { "UPDATE ver SET ver='9.9' WHERE code=1" });
    }

    // ══════════════════════════════════════════════════════════════
    // 공통: SQL 목록 순차 실행 (MDB) — 건별 catch 로 중단 방지
    // ══════════════════════════════════════════════════════════════
    private async Task ExecMdbSqlsAsync(string[] sqls)
    {
        // Statements run in array order, and each failure is caught on its own, so later
        // statements still run after an earlier one fails.
        foreach (string sql in sqls)
        {
            _totalExec++;
            try
            {
                await CalrirenDB.ExecuteMdbAsync(sql);
            }
            catch (Exception ex)
            {
                string msg0 = ex.Message.Split('\n')[0];
                // Only the first line of the message is matched. It counts as an already-existing
                // object if it contains "already exists" (any case), either of two numeric codes,
                // "Cannot find", or the Korean phrases for "already exists" or "cannot find";
                // anything else is an error. Matching is on text, so a message in another language
                // falls through to the error branch.
                bool exists = msg0.Contains("already exists", StringComparison.OrdinalIgnoreCase)
                              || msg0.Contains("-2147217887")
                              || msg0.Contains("-2147217865")
                              || msg0.Contains("이미 있")
                              || msg0.Contains("Cannot find")
                              || msg0.Contains("찾을 수 없");
                // SQL written to the program log is cut to 200 characters plus "...".
                string shortSql = sql.Length > 200 ? sql[..200] + "..." : sql;
                if (exists)
                {
                    _skipExists++;
                    CalrirenLog.Write("[DBCONVMDB] skip(exists): " + msg0 + " | SQL: " + shortSql);
                }
                else
                {
                    _errorCount++;
                    AddLog("  [error] " + msg0);
                    CalrirenLog.Write("[DBCONVMDB] @Error: " + msg0 + " | SQL: " + shortSql);
                }
            }
            // The one-millisecond await yields to the dispatcher between statements, so progress
            // and log updates render during a long run.
            await Task.Delay(1);
        }
    }

    // ══════════════════════════════════════════════════════════════
    // UI 유틸
    // ══════════════════════════════════════════════════════════════
    private void SetProgress(double val)
    {
        PbMain.Value = val;
    }

    private void AddLog(string text)
    {
        TbLog.Text += text + "\n";
        SvLog.ScrollToBottom();
        // The status line is truncated to 60 characters plus "...", while the full text stays in
        // the log box.
        TxStatus.Text = text.Length > 60 ? text[..60] + "..." : text;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
