/*
 * Shows a document's date, code and customer name from the view model and lists the installed
 * printers. On load, the labels are filled first, then the printer list, then the default printer
 * is selected by exact name. The print button asks the view model for a preview.
 */
using System.Windows;
using System.Windows.Controls;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc
{
    public partial class KenfPrintWindow : Window
    {
        private readonly KenfViewModel _vm;

        public KenfPrintWindow(KenfViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = vm;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            lblKday.Text   = _vm.Kday.ToString("yyyy-MM-dd");
            lblKcode.Text  = _vm.KcodeText;
            lblCname.Text  = _vm.Cname;

            // 설치된 프린터 목록 채우기
            try
            {
                // Enumeration failures are swallowed, so the list may stay empty or partial while
                // the dialog still opens.
                foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                    cmbPrinter.Items.Add(p);
            }
            catch { }

            // 기본 프린터 선택
            if (cmbPrinter.SelectedIndex < 0)
            {
                try
                {
                    // A new PrinterSettings reports the system default printer; if no listed name
                    // equals it, nothing is selected.
                    string def = new System.Drawing.Printing.PrinterSettings().PrinterName;
                    for (int i = 0; i < cmbPrinter.Items.Count; i++)
                        if (cmbPrinter.Items[i]?.ToString() == def) { cmbPrinter.SelectedIndex = i; break; }
                }
                catch { }
            }
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            _vm.PreviewAsync();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
