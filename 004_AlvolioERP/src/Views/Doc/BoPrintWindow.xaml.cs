/*
 * Fills the printer list, loads saved label settings into the controls and falls back to the
 * system default printer when no saved printer matches. Printing and saving both rebuild a
 * settings object from the current control values through CollectSettings, so the two always see
 * the same input. Printing generates the label items, stops with a message if there are none, and
 * otherwise renders them and opens a modal preview. F9, F11 and F12 do the same as the three
 * buttons.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvolio.ERP.Infrastructure;

namespace Alvolio.ERP.Views.Doc;

public partial class BoPrintWindow : Window
{
    public BoPrintWindow()
    {
        InitializeComponent();
    }

    // ---- 로드: 저장된 설정을 컨트롤에 반영 ----
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // 프린터 목록
        try
        {
            // If listing printers throws, the error is swallowed and the list stays empty, so no
            // printer can be selected later.
            foreach (var p in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                cmbPrinter.Items.Add(p);
        }
        catch { }

        // 저장된 설정 로드 및 컨트롤에 반영
        var s = BoPrintSettings.Load();
        // This must run after the printer list is filled, because the saved printer name is
        // matched against the items already in the combo box.
        ApplySettingsToControls(s);

        // 프린터 기본값: 저장된 프린터 없으면 기본 프린터 선택
        if (cmbPrinter.SelectedIndex < 0)
        {
            // This runs only when the saved name was empty or matched no installed printer.
            try
            {
                var defName = new System.Drawing.Printing.PrinterSettings().PrinterName;
                for (int i = 0; i < cmbPrinter.Items.Count; i++)
                {
                    // Matching is an exact string comparison on the item's ToString, so a renamed
                    // printer will not match.
                    if (cmbPrinter.Items[i]?.ToString() == defName)
                    {
                        cmbPrinter.SelectedIndex = i;
                        break;
                    }
                }
            }
            catch { }
        }
    }

    // ---- 키보드 단축키 ----
    // F9: 출력, F11: 설정저장, F12: 닫기
    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.F9: // F9 출력
                // The handlers do not read their event arguments, so null is passed. e.Handled is
                // not set, so the key still reaches base.OnKeyDown.
                BtnPrint_Click(this, null!);
                break;
            case Key.F11: // F11 설정저장
                BtnSaveSettings_Click(this, null!);
                break;
            case Key.F12: // F12 닫기
                Close();
                break;
        }
        base.OnKeyDown(e);
    }

    // ---- 컨트롤에 설정 반영 ----
    private void ApplySettingsToControls(BoPrintSettings s)
    {
        // 서식
        if (s.FormIndex >= 0 && s.FormIndex < cmbForm.Items.Count)
            cmbForm.SelectedIndex = s.FormIndex;

        // 프린터
        if (!string.IsNullOrEmpty(s.PrinterName))
        {
            // An index outside the combo box items is skipped above, leaving the current selection
            // as it was.
            for (int i = 0; i < cmbPrinter.Items.Count; i++)
            {
                if (cmbPrinter.Items[i]?.ToString() == s.PrinterName)
                {
                    cmbPrinter.SelectedIndex = i;
                    break;
                }
            }
        }

        // 외곽선
        chkGuideLine.IsChecked = s.PrintGuideLine;

        // 위치 조정
        txtStartRow.Text = s.StartRow.ToString();
        txtStartCol.Text = s.StartCol.ToString();
        txtMarginTop.Text = s.MarginTop.ToString();
        txtMarginLeft.Text = s.MarginLeft.ToString();

        // 출력 대상 범위
        txtWhStart.Text = s.WhStart.ToString();
        txtWhEnd.Text = s.WhEnd.ToString();
        txtPaStart.Text = s.PaStart.ToString();
        txtPaEnd.Text = s.PaEnd.ToString();
        txtLrStart.Text = s.LrStart.ToString();
        txtLrEnd.Text = s.LrEnd.ToString();
        txtHiStart.Text = s.HiStart.ToString();
        txtHiEnd.Text = s.HiEnd.ToString();
    }

    // ---- 컨트롤에서 설정 수집 ----
    private BoPrintSettings CollectSettings()
    {
        // An unselected form (-1) is saved as 0, and no printer is saved as an empty string.
        var s = new BoPrintSettings
        {
            FormIndex = cmbForm.SelectedIndex >= 0 ? cmbForm.SelectedIndex : 0,
            PrinterName = cmbPrinter.SelectedItem?.ToString() ?? "",
            PrintGuideLine = chkGuideLine.IsChecked == true,
        };

        // 위치 조정
        if (int.TryParse(txtStartRow.Text, out int sr)) s.StartRow = sr;
        // A field that does not parse keeps the value the new settings object starts with. For
        // example, "abc" in start row does not raise an error and silently uses that starting
        // value.
        if (int.TryParse(txtStartCol.Text, out int sc)) s.StartCol = sc;
        // Margins are parsed as double using the current culture's decimal separator.
        if (double.TryParse(txtMarginTop.Text, out double mt)) s.MarginTop = mt;
        if (double.TryParse(txtMarginLeft.Text, out double ml)) s.MarginLeft = ml;

        // 출력 대상 범위
        if (int.TryParse(txtWhStart.Text, out int whS)) s.WhStart = whS;
        if (int.TryParse(txtWhEnd.Text, out int whE)) s.WhEnd = whE;
        if (int.TryParse(txtPaStart.Text, out int paS)) s.PaStart = paS;
        if (int.TryParse(txtPaEnd.Text, out int paE)) s.PaEnd = paE;
        if (int.TryParse(txtLrStart.Text, out int lrS)) s.LrStart = lrS;
        if (int.TryParse(txtLrEnd.Text, out int lrE)) s.LrEnd = lrE;
        if (int.TryParse(txtHiStart.Text, out int hiS)) s.HiStart = hiS;
        if (int.TryParse(txtHiEnd.Text, out int hiE)) s.HiEnd = hiE;

        return s;
    }

    // ---- 출력 ----
    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        var s = CollectSettings();
        var items = BoPrintRenderer.GenerateItems(s);
        // An empty range produces no items, so the user gets a message and no preview opens.
        if (items.Count == 0)
        {
            MessageBox.Show("생성된 항목이 없습니다. 범위를 확인하세요.", "알림");
            return;
        }

        var doc = BoPrintRenderer.Render(items, s);

        // 출력 미리보기 윈도우 호출
        string printerName = cmbPrinter.SelectedItem?.ToString() ?? "";
        var previewWnd = new PrintPreviewWindow(
            doc, "보관위치 라벨", printerName);
        // Setting the owner keeps the preview above this window. ShowDialog blocks here until the
        // preview closes.
        previewWnd.Owner = this;
        previewWnd.ShowDialog();
    }

    // ---- 설정저장 ----
    private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
    {
        var s = CollectSettings();
        // Any unparsable field is saved with its starting value, not with the text shown.
        s.Save();
        MessageBox.Show("설정이 저장되었습니다.", "설정저장",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ---- 닫기 ----
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
