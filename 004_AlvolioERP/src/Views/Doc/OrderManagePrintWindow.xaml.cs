/*
 * Fills a print-options dialog from the view model and the saved print settings, then sends the
 * user's choices back out. On load it shows the order's key, date and buyer, lists the installed
 * printers, and selects the saved printer or, failing that, the system default. Print copies the
 * controls into the view model and then awaits its preview. Save writes the same values through
 * OrderManagePrintSettings. Both paths use the same fallbacks: a margin that does not parse
 * becomes 0, an unselected form becomes 2 and an unselected title becomes 0.
 */
using System;
using System.Drawing.Printing;
using System.Windows;
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc;

public partial class OrderManagePrintWindow : Window
{
    private readonly OrderManageViewModel _vm;

    public OrderManagePrintWindow(OrderManageViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        lblXkey.Text = _vm.Xkey;
        lblJdate.Text = _vm.Jdate;
        lblBname.Text = _vm.Bname;

        // If listing the printers throws, the list keeps whatever was added so far and loading
        // goes on.
        try
        {
            foreach (string name in PrinterSettings.InstalledPrinters)
                cmbPrinter.Items.Add(name);
        }
#pragma warning disable ERP013
        catch { }
#pragma warning restore ERP013

        var settings = OrderManagePrintSettings.Load();
        chkPrice.IsChecked = settings.ShowPrice;
        chkBuyerInfo.IsChecked = settings.ShowBuyerInfo;

        // The saved name must equal an installed printer's name exactly, and the first match wins.
        if (!string.IsNullOrEmpty(settings.PrinterName))
        {
            for (int i = 0; i < cmbPrinter.Items.Count; i++)
            {
                if (cmbPrinter.Items[i]?.ToString() == settings.PrinterName)
                {
                    cmbPrinter.SelectedIndex = i;
                    break;
                }
            }
        }

        // 설정된 프린터가 없으면 기본 프린터 자동 선택
        if (cmbPrinter.SelectedIndex < 0)
        {
            // This runs only when the saved name was empty or matched no listed printer.
            try
            {
                string defaultPrinter = new PrinterSettings().PrinterName;
                for (int i = 0; i < cmbPrinter.Items.Count; i++)
                {
                    if (cmbPrinter.Items[i]?.ToString() == defaultPrinter)
                    {
                        cmbPrinter.SelectedIndex = i;
                        break;
                    }
                }
            }
#pragma warning disable ERP013
            catch { }
#pragma warning restore ERP013
        }

        // The margin box is filled only when the saved value's text parses back as a double.
        if (double.TryParse(settings.MarginTop.ToString(), out double mt))
            txtMarginTop.Text = mt.ToString();
        if (double.TryParse(settings.MarginLeft.ToString(), out double ml))
            txtMarginLeft.Text = ml.ToString();

        // Clamp keeps a saved index inside the list. For example, a saved form 5 with three items
        // gives index 2, and -1 gives 0.
        cmbPrintForm.SelectedIndex = Math.Clamp(settings.PrintForm, 0, cmbPrintForm.Items.Count - 1);
        cmbPrintTitle.SelectedIndex = Math.Clamp(settings.PrintTitleIndex, 0, cmbPrintTitle.Items.Count - 1);
    }

    private OrderManagePrintSettings CollectSettings()
    {
        return new OrderManagePrintSettings
        {
            PrinterName     = cmbPrinter.SelectedItem?.ToString() ?? "",
            ShowPrice       = chkPrice.IsChecked ?? false,
            ShowBuyerInfo   = chkBuyerInfo.IsChecked ?? false,
            MarginTop       = double.TryParse(txtMarginTop.Text, out double mt) ? mt : 0,
            MarginLeft      = double.TryParse(txtMarginLeft.Text, out double ml) ? ml : 0,
            PrintForm       = (cmbPrintForm.SelectedIndex >= 0 ? cmbPrintForm.SelectedIndex : 2),
            PrintTitleIndex = (cmbPrintTitle.SelectedIndex >= 0 ? cmbPrintTitle.SelectedIndex : 0),
        };
    }

    /// <summary>현재 UI 값을 ViewModel 출력 옵션으로 반영합니다.</summary>
    private void ApplySettingsToViewModel()
    {
        _vm.PrintShowPrice      = chkPrice.IsChecked ?? false;
        _vm.PrintShowBuyerInfo  = chkBuyerInfo.IsChecked ?? false;
        _vm.PrintMarginTop      = double.TryParse(txtMarginTop.Text, out double mt) ? mt : 0;
        _vm.PrintMarginLeft     = double.TryParse(txtMarginLeft.Text, out double ml) ? ml : 0;
        _vm.PrintForm           = cmbPrintForm.SelectedIndex >= 0 ? cmbPrintForm.SelectedIndex : 2;
        _vm.PrintTitleIndex     = cmbPrintTitle.SelectedIndex >= 0 ? cmbPrintTitle.SelectedIndex : 0;
    }

    private async void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        // The view model gets the options first, so the preview uses the values on screen now.
        ApplySettingsToViewModel();
        await _vm.PrintAsync(_vm.PrintForm);
    }

    private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
    {
        // The values saved are read from the controls when the button is clicked.
        CollectSettings().Save();
        MessageBox.Show("설정이 저장되었습니다.", "설정저장", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
