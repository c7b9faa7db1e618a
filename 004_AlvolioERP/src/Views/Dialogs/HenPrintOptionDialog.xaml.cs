/*
 * Lets the user edit five report titles, starting from the stored settings, then print with them,
 * store them as defaults, or close. Each action builds a fresh settings object from the text
 * boxes, but only printing copies it into Settings, so after ShowDialog a caller finds the edited
 * titles on Print and the loaded ones otherwise.
 */
using System.Windows;
using System.Windows.Input;
using Alvolio.ERP.Infrastructure;

namespace Alvolio.ERP.Views.Dialogs;

/// <summary>산란계 출력/문서제목 설정 다이얼로그.</summary>
public partial class HenPrintOptionDialog : Window
{
    public enum Result
    {
        Print,
        Cancel,
    }

    /// <summary>
    /// Starts as Cancel, so closing through the window frame also reports Cancel.
    /// </summary>
    public Result UserResult { get; private set; } = Result.Cancel;
    public HenPrintSettings Settings { get; private set; }

    public HenPrintOptionDialog()
    {
        InitializeComponent();
        Settings = HenPrintSettings.Load();
        Title1Box.Text = Settings.Title1;
        Title2Box.Text = Settings.Title2;
        Title3Box.Text = Settings.Title3;
        Title4Box.Text = Settings.Title4;
        Title5Box.Text = Settings.Title5;
    }

    private HenPrintSettings CurrentSettings() => new()
    {
        Title1 = Title1Box.Text,
        Title2 = Title2Box.Text,
        Title3 = Title3Box.Text,
        Title4 = Title4Box.Text,
        Title5 = Title5Box.Text,
    };

    private void PrintBtn_Click(object sender, RoutedEventArgs e)
    {
        Settings = CurrentSettings();
        UserResult = Result.Print;
        // Setting DialogResult ends the modal ShowDialog call, which requires the dialog to have
        // been opened with ShowDialog.
        DialogResult = true;
    }

    private void SaveSettingsBtn_Click(object sender, RoutedEventArgs e)
    {
        // Leaves Settings and UserResult untouched and keeps the dialog open.
        CurrentSettings().Save();
        MessageBox.Show("설정이 저장되었습니다.", "설정저장", MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        UserResult = Result.Cancel;
        DialogResult = false;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.F9:
                // Marking the key handled stops it from routing further.
                e.Handled = true;
                PrintBtn_Click(sender, new RoutedEventArgs());
                break;
            case Key.F11:
                e.Handled = true;
                SaveSettingsBtn_Click(sender, new RoutedEventArgs());
                break;
            case Key.F12:
                e.Handled = true;
                CloseBtn_Click(sender, new RoutedEventArgs());
                break;
        }
    }
}
