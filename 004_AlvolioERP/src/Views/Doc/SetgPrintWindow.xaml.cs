/*
 * Fills a print dialog from the view model and from saved settings, lets the user edit them, and
 * turns the controls back into a settings object to save or to print. Window_Loaded must run
 * first, since it fills the printer list and the option controls that CollectSettings reads. When
 * choosing a printer, the saved name wins, then the system default.
 */
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.ViewModels.Doc;
using System.Drawing.Printing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Alvolio.ERP.Views.Doc;

/// <summary>
/// SetgPrintWindow.xaml에 대한 상호 작용 논리
/// </summary>
public partial class SetgPrintWindow : Window
{
    /// <summary>
    /// Supplies the header, date, number and customer, and is passed whole to the renderer.
    /// </summary>
    private readonly SetgViewModel _vm;

    public SetgPrintWindow(SetgViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        lblHeader.Text = _vm.IsVatDoc ? "🖨 세금계산서 인쇄" : "🖨 계산서 인쇄";
        lblMday.Text = _vm.Mday.ToString("yyyy-MM-dd");
        lblSno.Text = _vm.Sno.ToString();
        lblCname.Text = _vm.Cname;

        // 프린터 목록 로드
        try
        {
            // If listing printers fails, the error is swallowed and the combo stays empty, so no
            // printer is selected and SelectedIndex stays -1.
            foreach (var printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                cmbPrinter.Items.Add(printer);
        }
        catch { }

        // 저장된 사용자 설정 로드
        var s = SetgPrintSettings.Load();
        // "0.##" shows at most two decimals, so 2.5 shows as "2.5" and 3.0 as "3".
        txtMarginLeft.Text = s.MarginLeft.ToString("0.##");
        txtMarginTop.Text = s.MarginTop.ToString("0.##");
        chkStamp.IsChecked = s.ShowStamp;
        chkDate.IsChecked = s.ShowDate;
        chkSupplierName.IsChecked = s.ShowSupplierName;
        chkBigo.IsChecked = s.ShowBigo;

        // 저장된 프린터가 있으면 먼저 선택 시도
        if (!string.IsNullOrEmpty(s.PrinterName))
        {
            // Compares each item's text exactly with the saved name, and the first match wins.
            for (int i = 0; i < cmbPrinter.Items.Count; i++)
                if (cmbPrinter.Items[i]?.ToString() == s.PrinterName)
                { cmbPrinter.SelectedIndex = i; break; }
        }
        // 기본 프린터 선택 (저장값이 없거나 매칭 실패 시)
        if (cmbPrinter.SelectedIndex < 0)
        {
            // A new PrinterSettings reports the default printer's name; any failure leaves nothing
            // selected.
            try
            {
                var def = new System.Drawing.Printing.PrinterSettings().PrinterName;
                for (int i = 0; i < cmbPrinter.Items.Count; i++)
                    if (cmbPrinter.Items[i]?.ToString() == def)
                    { cmbPrinter.SelectedIndex = i; break; }
            }
            catch { }
        }
    }

    /// <summary>
    /// Text that fails to parse becomes 0 (for example, "abc" gives 0), and an unchecked or
    /// undetermined box gives false.
    /// </summary>
    private SetgPrintSettings CollectSettings()
        => new SetgPrintSettings
        {
            PrinterName = cmbPrinter.SelectedItem?.ToString() ?? "",
            MarginLeft = double.TryParse(txtMarginLeft.Text, out double ml) ? ml : 0,
            MarginTop = double.TryParse(txtMarginTop.Text, out double mt) ? mt : 0,
            ShowStamp = chkStamp.IsChecked ?? false,
            ShowDate = chkDate.IsChecked ?? false,
            ShowSupplierName = chkSupplierName.IsChecked ?? false,
            ShowBigo = chkBigo.IsChecked ?? false,
        };

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        var s = CollectSettings();   // 설정 창에서 수정한 값 반영
        string label = _vm.IsVatDoc ? "세금계산서" : "계산서";
        // Uses the values just collected, so unsaved edits still affect this print.
        var renderer = SetgPrintRenderer.Render(_vm, s.MarginLeft, s.MarginTop,
                                                s.ShowStamp, s.ShowDate,
                                                s.ShowSupplierName, s.ShowBigo);
        // The owner is whichever window is active at the click, or null if none is.
        var preview = new PrintPreviewWindow(renderer, label, null, null, defaultFileBaseName: _vm.Cname)
        {
            Owner = System.Windows.Application.Current?.Windows.OfType<Window>()
                        .FirstOrDefault(w => w.IsActive)
        };
        preview.ShowDialog();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
    {
        CollectSettings().Save();
        System.Windows.MessageBox.Show("설정이 저장되었습니다.", "설정저장", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
