/*
 * Shows the invoice's date, number and customer from the view model, then fills the printer list
 * and controls from the stored print settings. Print and save both read the current control values
 * through CollectSettings, so edits that were not saved still apply to printing. Printing passes
 * the view model and those values to SetaPrintRenderer and shows the result in a modal preview.
 */
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.ViewModels.Doc;
using System.Drawing.Printing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Alvolio.ERP.Views.Doc;

/// <summary>세타 계산서 인쇄 설정창 (CodeBehind 방식)</summary>
public partial class SetaPrintWindow : Window
{
    private readonly SetaViewModel _vm;

    public SetaPrintWindow(SetaViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // 계산서 정보 표시
        lblMday.Text  = _vm.Mday.ToString("yyyy-MM-dd");
        lblSno.Text   = _vm.Sno.ToString();
        lblCname.Text = _vm.Cname;

        // 프린터 목록
        try
        {
            // If listing the printers throws, the list keeps only the names added before the
            // failure.
            foreach (string p in PrinterSettings.InstalledPrinters)
                cmbPrinter.Items.Add(p);
        }
        catch { }

        var saved = SetaPrintSettings.Load();
        // The "0.##" format trims trailing zeros, so 10 shows as "10" and 12.345 as "12.35".
        txtMarginLeft.Text = saved.MarginLeft.ToString("0.##");
        txtMarginTop .Text = saved.MarginTop.ToString("0.##");
        chkStamp        .IsChecked = saved.ShowStamp;
        chkDate         .IsChecked = saved.ShowDate;
        chkSupplierName  .IsChecked = saved.ShowSupplierName;
        chkBigo         .IsChecked = saved.ShowBigo;

        // The saved printer wins only on an exact name match; otherwise the system default is
        // tried next.
        if (!string.IsNullOrEmpty(saved.PrinterName))
        {
            for (int i = 0; i < cmbPrinter.Items.Count; i++)
            {
                if (cmbPrinter.Items[i]?.ToString() == saved.PrinterName)
                { cmbPrinter.SelectedIndex = i; break; }
            }
        }
        // If neither name matches, nothing is selected and CollectSettings stores an empty printer
        // name.
        if (cmbPrinter.SelectedIndex < 0)
        {
            try
            {
                var defaultName = new System.Drawing.Printing.PrinterSettings().PrinterName;
                for (int i = 0; i < cmbPrinter.Items.Count; i++)
                {
                    if (cmbPrinter.Items[i]?.ToString() == defaultName)
                    { cmbPrinter.SelectedIndex = i; break; }
                }
            }
            catch { }
        }
    }

    /// <summary>현재 UI 에서 설정 수집</summary>
    private SetaPrintSettings CollectSettings()
    {
        // A failed parse leaves the margin at 0, so "abc" prints and saves as a zero margin.
        double.TryParse(txtMarginLeft.Text, out double ml);
        double.TryParse(txtMarginTop .Text, out double mt);
        return new SetaPrintSettings
        {
            PrinterName      = cmbPrinter.SelectedItem?.ToString() ?? "",
            MarginLeft       = ml,
            MarginTop        = mt,
            ShowStamp        = chkStamp       .IsChecked == true,
            ShowDate         = chkDate        .IsChecked == true,
            ShowSupplierName  = chkSupplierName .IsChecked == true,
            ShowBigo         = chkBigo        .IsChecked == true,
        };
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        var s     = CollectSettings();
        var grid  = SetaPrintRenderer.Render(_vm, s.MarginLeft, s.MarginTop,
                                              s.ShowStamp, s.ShowDate, s.ShowSupplierName, s.ShowBigo);
        // Owner is whichever window is active, or null if none is.
        var win   = new PrintPreviewWindow(grid, "계산서", null, null, _vm.Cname)
        {
            Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        };
        win.ShowDialog();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
    {
        CollectSettings().Save();
        MessageBox.Show("설정이 저장되었습니다.", "설정저장", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
