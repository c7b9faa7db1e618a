/*
 * Dialog that fills the printer list, loads saved BarPrintSettings into the controls, and turns
 * the controls back into settings for saving or for rendering a preview. The form combo's position
 * is used directly as the renderer's FormIndex, where the first two entries both mean the 5×12
 * sheet. Settings are stored only by the save button; printing uses the current controls without
 * saving them.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.Infrastructure;
using Alvolio.Windows.WPF;

namespace Alvolio.ERP.Views.Doc;

public partial class BarPrintWindow
{
    private readonly BarPrintViewModel _vm;

    public BarPrintWindow(BarPrintViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Printers are listed before settings are applied so the saved PrinterName can be
            // matched; an enumeration failure leaves the list empty.
            foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            {
                cmbPrinter.Items.Add(printer);
            }
        }
        catch
        {
        }

        var s = BarPrintSettings.Load();
        ApplySettingsToControls(s);

        // 기본 프린터 선택
        if (cmbPrinter.SelectedIndex < 0)
        {
            // Runs only when the saved name matched nothing; a fresh PrinterSettings reports the
            // system default printer, which is selected if it is in the list.
            try
            {
                var defaultPrinter = new System.Drawing.Printing.PrinterSettings().PrinterName;
                for (int i = 0; i < cmbPrinter.Items.Count; i++)
                {
                    if (cmbPrinter.Items[i]?.ToString() == defaultPrinter)
                    {
                        cmbPrinter.SelectedIndex = i;
                        break;
                    }
                }
            }
            catch { }
        }
    }

    private void ApplySettingsToControls(BarPrintSettings s)
    {
        // 양식 인덱스 매핑
        int uiIndex = s.FormIndex;
        if (uiIndex == 1) uiIndex = 0; // 1은 0과 동일
        if (uiIndex == 5) uiIndex = 4; // 5는 4와 동일

        // Out-of-range indexes, such as -1 saved with no form selected, leave the combo's
        // selection untouched.
        if (uiIndex >= 0 && uiIndex < cmbForm.Items.Count)
            cmbForm.SelectedIndex = uiIndex;

        // An empty or unmatched PrinterName leaves the printer unselected, which Window_Loaded
        // then fills with the default.
        if (!string.IsNullOrEmpty(s.PrinterName))
        {
            for (int i = 0; i < cmbPrinter.Items.Count; i++)
            {
                if (cmbPrinter.Items[i]?.ToString() == s.PrinterName)
                {
                    cmbPrinter.SelectedIndex = i;
                    break;
                }
            }
        }

        chkShowPrice.IsChecked = s.PrintShowPrice;
        chkGuideLine.IsChecked = s.PrintGuideLine;
        txtStartRow.Text = s.StartRow.ToString();
        txtStartCol.Text = s.StartCol.ToString();
        txtMarginTop.Text = s.MarginTop.ToString();
        txtMarginLeft.Text = s.MarginLeft.ToString();
    }

    private BarPrintSettings CollectSettings()
    {
        var s = new BarPrintSettings
        {
            FormIndex = cmbForm.SelectedIndex,
            PrinterName = cmbPrinter.SelectedItem?.ToString() ?? "",
            PrintShowPrice = chkShowPrice.IsChecked == true,
            PrintGuideLine = chkGuideLine.IsChecked == true
        };
        // Fields that do not parse keep the values a new BarPrintSettings starts with instead of
        // raising an error; start values below 1 are clamped later in Render.
        if (int.TryParse(txtStartRow.Text, out int row)) s.StartRow = row;
        if (int.TryParse(txtStartCol.Text, out int col)) s.StartCol = col;
        if (double.TryParse(txtMarginTop.Text, out double mt)) s.MarginTop = mt;
        if (double.TryParse(txtMarginLeft.Text, out double ml)) s.MarginLeft = ml;
        return s;
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        var s = CollectSettings();

        // Prt=1 항목 제외
        var itemsToPrint = _vm.Items.Where(x => x.Prt != 1).ToList();
        if (itemsToPrint.Count == 0)
        {
            MessageBox.Show("인쇄할 항목이 없습니다. (Prt=1 제외 후 인쇄 대상 0건)", "알림");
            return;
        }

        // The preview window receives the rendered document and the printer name, which is empty
        // when no printer is selected.
        var doc = BarPrintRenderer.Render(itemsToPrint, s);

        string printerName = cmbPrinter.SelectedItem?.ToString() ?? "";
        var win = new PrintPreviewWindow(doc, "바코드 라벨", printerName, null, null)
        {
            Owner = this
        };
        win.ShowDialog();
    }

    private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
    {
        var s = CollectSettings();
        s.Save();
        MessageBox.Show("설정이 저장되었습니다.", "설정저장", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
