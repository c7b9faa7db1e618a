/*
 * Options dialog for printing a stock-transfer statement. On load it fills the header labels,
 * lists the installed printers and restores the saved choices, falling back to the system default
 * printer. Print copies the price flag and the margins onto the view model and then calls Preview.
 * Save stores the form, printer included, through MsccPrintSettings without touching the view
 * model.
 */
using System.Drawing.Printing;
using System.Windows;
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc;

/// <summary>
/// 창고이동 인쇄 옵션 창
/// </summary>
public partial class MsccPrintWindow : Window
{
    private readonly MsccViewModel _vm;

    public MsccPrintWindow(MsccViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        lblMday.Text = _vm.Mday.ToString("yyyy-MM-dd");
        lblNo1.Text = _vm.No1.ToString();
        lblCna.Text = _vm.Cna;

        // 설치된 프린터 나열
        try { foreach (string p in PrinterSettings.InstalledPrinters) cmbPrinter.Items.Add(p); } catch { }

        // 저장된 설정 불러오기
        var s = MsccPrintSettings.Load();
        chkPrice.IsChecked = s.ShowPrice;
        if (!string.IsNullOrEmpty(s.PrinterName))
        {
            for (int i = 0; i < cmbPrinter.Items.Count; i++)
                if (cmbPrinter.Items[i]?.ToString() == s.PrinterName) { cmbPrinter.SelectedIndex = i; break; }
        }
        // 저장된 프린터가 없으면 Windows 기본 프린터 선택
        if (cmbPrinter.SelectedIndex < 0)
        {
            try
            {
                var defName = new PrinterSettings().PrinterName;
                for (int i = 0; i < cmbPrinter.Items.Count; i++)
                    if (cmbPrinter.Items[i]?.ToString() == defName) { cmbPrinter.SelectedIndex = i; break; }
            }
            catch { }
        }
        if (double.TryParse(s.MarginTop.ToString(), out var mt)) txtMarginTop.Text = mt.ToString();
        if (double.TryParse(s.MarginLeft.ToString(), out var ml)) txtMarginLeft.Text = ml.ToString();
    }

    private MsccPrintSettings CollectSettings() => new()
    {
        PrinterName = cmbPrinter.SelectedItem?.ToString() ?? "",
        ShowPrice = chkPrice.IsChecked ?? false,
        MarginTop  = double.TryParse(txtMarginTop.Text,  out var mt) ? mt : 0,
        MarginLeft = double.TryParse(txtMarginLeft.Text, out var ml) ? ml : 0
    };

    private void ApplySettingsToViewModel()
    {
        // The printer choice is not copied to the view model; margin text that does not parse
        // becomes 0, and the renderer treats 0 as no shift.
        _vm.PrintShowPrice  = chkPrice.IsChecked ?? false;
        _vm.PrintMarginTop  = double.TryParse(txtMarginTop.Text,  out var mt) ? mt : 0;
        _vm.PrintMarginLeft = double.TryParse(txtMarginLeft.Text, out var ml) ? ml : 0;
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e) { ApplySettingsToViewModel(); _vm.Preview(); }

    private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
    {
        // Saving does not change the current view model; the stored values are read back the next
        // time the window loads.
        CollectSettings().Save();
        MessageBox.Show("설정이 저장되었습니다.", "설정저장", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
