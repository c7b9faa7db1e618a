/*
 * Shows the server database schema upgrade. On load it either runs at once (AutoRun) or waits for
 * the start button or F8. It reads the stored version from the ver table for display only, hands
 * the work to DbMigrationService, and relays that service's progress, log lines and final counts.
 * Both buttons stay disabled while a run is in progress, so neither F8 nor F12 acts until it ends.
 */
using System;
using System.Windows;

namespace Alvolio.ERP.Views.Dialogs;

/// <summary>
/// DB 구조변경 — 마이그레이션 진행도 표시
/// </summary>
public partial class DbConvertWindow : Window
{
    /// <summary>
    /// Read only in the Loaded handler, so it must be set before the window is shown; true hides
    /// the start button, runs on load and closes the window when done.
    /// </summary>
    public bool AutoRun { get; set; } = true;

    public DbConvertWindow()
    {
        InitializeComponent();
        KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.F8 && BtnStart.IsEnabled && BtnStart.Visibility == Visibility.Visible)
                BtnStart_Click(this, new RoutedEventArgs());
            if (e.Key == System.Windows.Input.Key.F12 && BtnClose.IsEnabled)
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
                AddLog("처리 시작(F8) 버튼을 클릭하면 DB 구조변경을 시작합니다.");
            }
        };
    }

    private async void BtnStart_Click(object sender, RoutedEventArgs e)
    {
        BtnStart.IsEnabled = false;
        BtnClose.IsEnabled = false;
        await RunMigrationAsync(autoClose: false);
    }

    private async System.Threading.Tasks.Task RunMigrationAsync(bool autoClose = true)
    {
        // 현재 버전 및 목표 버전 표시
        double dbVer = 1.0;
        // The version here only feeds the title and log. A query exception leaves 1.0, and an
        // unparseable value makes TryParse set 0.
        try
        {
            var vDt  = await CalrirenDB.DtAsync("SELECT ver FROM ver WHERE code=1");
            if (vDt.Rows.Count > 0)
                double.TryParse(vDt.Rows[0]["ver"]?.ToString() ?? "1.0",
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out dbVer);
        }
        catch { dbVer = 1.0; }

        TxVersion.Text = $"DB{dbVer}  →  DB{DbMigrationService.NEWVER}  으로 변환";
        AddLog($"현재 버전: {dbVer}  →  목표 버전: {DbMigrationService.NEWVER}");

        DbMigrationService service = new();
        // Progress<T> created on the UI thread posts each report back to that thread, so the
        // callback may update controls; a negative percent adds a log line without moving the bar.
        MigrationResult result     = await service.RunAsync(new Progress<(int pct, string log)>(t =>
        {
            if (t.pct >= 0) SetProgress(t.pct);
            AddLog(t.log);
        }));

        SetProgress(100);
        AddLog($"작업 완료 — DB 버전 {DbMigrationService.NEWVER} 으로 업데이트됨");
        AddLog($"SQL 실행: {result.ExecCount}건 / 이미존재: {result.SkipCount}건 / 오류: {result.ErrorCount}건");
        TxStatus.Text = "작업 완료";

        if (autoClose)
        {
            // 잠깐 완료 표시 후 닫기
            await System.Threading.Tasks.Task.Delay(300);
            Close();
        }
        else
        {
            MessageBox.Show("작업이 완료되었습니다.", "DB 구조변경", MessageBoxButton.OK, MessageBoxImage.Information);
            BtnClose.IsEnabled = true;
        }
    }

    private void SetProgress(double val)
    {
        PbMain.Value = val;
    }

    private void AddLog(string text)
    {
        TbLog.Text += text + "\n";
        SvLog.ScrollToBottom();
        // The status line shows at most 60 characters: a 75-character entry shows its first 60
        // followed by "...".
        TxStatus.Text = text.Length > 60 ? text[..60] + "..." : text;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
