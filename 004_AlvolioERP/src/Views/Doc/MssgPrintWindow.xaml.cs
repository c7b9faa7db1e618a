/*
 * When the window loads, it shows the document's date, number and company/warehouse, lists the
 * installed printers and loads the saved print settings into the controls. Print copies the price
 * flag and margins into the view model and calls its Preview. Saving writes the same values, plus
 * the chosen printer, through MssgPrintSettings.
 */
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Controls;
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.Views.Doc
{
    public partial class MssgPrintWindow : Window
    {
        private readonly MssgViewModel _vm;
        public MssgPrintWindow(MssgViewModel vm) { InitializeComponent(); _vm = vm; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            lblMday.Text    = _vm.Mday.ToString("yyyy-MM-dd");
            lblNo1.Text     = _vm.No1.ToString();
            // A missing company or warehouse leaves only the empty side of the " / " separator.
            lblCompany.Text = _vm.SelectedCompany?.Cname + " / " + _vm.SelectedWarehouse?.Cname;

            // 프린터 목록
            try
            {
                // Failures while listing printers are swallowed, so the dialog still opens, just
                // with an empty printer list.
                foreach (string p in PrinterSettings.InstalledPrinters)
                    cmbPrinter.Items.Add(p);
            }
            catch { }

            // 저장된 설정 로드
            var ps = MssgPrintSettings.Load();
            chkPrice.IsChecked = ps.ShowPrice;

            // The saved printer is matched by exact name. If it is unset or no longer installed,
            // the system default printer is selected instead, and if that also fails nothing is
            // selected.
            if (!string.IsNullOrEmpty(ps.PrinterName))
            {
                for (int i = 0; i < cmbPrinter.Items.Count; i++)
                {
                    if (cmbPrinter.Items[i]?.ToString() == ps.PrinterName)
                    { cmbPrinter.SelectedIndex = i; break; }
                }
            }

            if (cmbPrinter.SelectedIndex < 0)
            {
                try
                {
                    string defaultName = new System.Drawing.Printing.PrinterSettings().PrinterName;
                    for (int i = 0; i < cmbPrinter.Items.Count; i++)
                    {
                        if (cmbPrinter.Items[i]?.ToString() == defaultName)
                        { cmbPrinter.SelectedIndex = i; break; }
                    }
                }
                catch { }
            }
            // Each margin is shown only if its text form parses back as a double.
            if (double.TryParse(ps.MarginTop.ToString(), out double mt))
                txtMarginTop.Text = mt.ToString();

            if (double.TryParse(ps.MarginLeft.ToString(), out double ml))
                txtMarginLeft.Text = ml.ToString();
        }

        /// <summary>
        /// Unparsable margin text is stored as 0, an unchecked or indeterminate price box as false,
        /// and an empty printer selection as an empty name.
        /// </summary>
        private MssgPrintSettings CollectSettings() => new MssgPrintSettings
        {
            PrinterName = cmbPrinter.SelectedItem?.ToString() ?? "",
            ShowPrice   = chkPrice.IsChecked ?? false,
            MarginTop   = double.TryParse(txtMarginTop.Text,  out double mt) ? mt : 0,
            MarginLeft  = double.TryParse(txtMarginLeft.Text, out double ml) ? ml : 0
        };

        private void ApplySettingsToViewModel()
        {
            // This uses the same parsing rules as CollectSettings, so printing and saving read the
            // fields identically.
            _vm.PrintShowPrice  = chkPrice.IsChecked ?? false;
            _vm.PrintMarginTop  = double.TryParse(txtMarginTop.Text,  out double mt) ? mt : 0;
            _vm.PrintMarginLeft = double.TryParse(txtMarginLeft.Text, out double ml) ? ml : 0;
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            ApplySettingsToViewModel();
            _vm.Preview();
        }

        private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            CollectSettings().Save();
            MessageBox.Show("설정이 저장되었습니다.", "설정저장", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
