/*
 * Modal print dialog for the current order. On load it shows the order date, number and customer
 * from the shared JumuViewModel. It fills the printer list from the installed printers and
 * preselects the system default when it is found by name. The print button hands off to the view
 * model's PreviewAsync.
 */
using System.Drawing.Printing;
using System.Printing;
using System.Windows;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc;

public partial class JumuPrintWindow : Window
{
    private readonly JumuViewModel _vm;

    public JumuPrintWindow(JumuViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        lblJday.Text = _vm.Jday.ToString("yyyy-MM-dd");
        lblJcode.Text = _vm.JcodeText;
        lblCname.Text = _vm.Cname;

        // A failure while listing printers is swallowed and leaves the list empty, so the window
        // still opens.
        try
        {
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                cmbPrinter.Items.Add(printer);
            }
        }
        catch { }
        if (cmbPrinter.SelectedIndex < 0)
        {
            try
            {
                // 기본 프린터가 없으면 예외 발생 → 무시
                var defPrinter = new PrinterSettings().PrinterName;
                // The default printer is matched by exact name; if it is not in the list, nothing
                // is selected.
                for (int i = 0; i < cmbPrinter.Items.Count; i++)
                {
                    if (cmbPrinter.Items[i]?.ToString() == defPrinter)
                    {
                        cmbPrinter.SelectedIndex = i;
                        break;
                    }
                }
            }
            catch { }
        }
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        _vm.PreviewAsync();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
