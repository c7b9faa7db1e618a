/*
 * Designer window built around a PrintFormManageViewModel passed in by the caller, showing a
 * rendered preview of its current form. The preview is rebuilt on load, when CurrentForm changes,
 * when PreviewRefreshRequested is raised and when the show-codes box toggles. Handlers are removed
 * on Closed so the view model no longer calls into a closed window.
 */
using Alvolio.Windows.WPF.Print;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels.Setup;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alvolio.ERP.Views.Setup
{
    public partial class PrintFormDesignerWindow : Window
    {
        public PrintFormManageViewModel Vm { get; }

        public PrintFormDesignerWindow(PrintFormManageViewModel vm)
        {
            InitializeComponent();
            Vm = vm;
            DataContext = vm;
            vm.PropertyChanged += Vm_PropertyChanged;
            vm.PreviewRefreshRequested += RefreshPreview;
            Closed += (_, _) =>
            {
                vm.PropertyChanged -= Vm_PropertyChanged;
                vm.PreviewRefreshRequested -= RefreshPreview;
            };
            Loaded += (_, _) => RefreshPreview();
        }

        private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Vm.CurrentForm))
                RefreshPreview();
        }

        private void RefreshPreview()
        {
            var form = Vm.CurrentForm;
            if (form == null)
            {
                PreviewViewer.Document = null;
                return;
            }

            // The form's item list is replaced with AllItems on every refresh, so the render
            // always uses the current item set.
            form.Items.Clear();
            foreach (var item in Vm.AllItems)
                form.Items.Add(item);

            // A PfOx of 2 gives A4 landscape (297 by 210 mm); any other value gives portrait.
            double pageW = form.PfOx == 2 ? 297 : 210;
            double pageH = form.PfOx == 2 ? 210 : 297;

            // Millimetres become device-independent pixels at 96 per inch; for example, 210 mm
            // gives 210 × 96 / 25.4 ≈ 793.7.
            var pageSize = new System.Windows.Size(
                pageW * 96.0 / 25.4,
                pageH * 96.0 / 25.4);

            // The sample grid uses one less than PfAc and PfBc, with a minimum of 1. A PfAc of 0
            // falls back to 12, giving 11 columns, and a PfBc of 0 reuses the column count. For
            // example, PfAc 5 and PfBc 0 give 4 by 4.
            int cols = Math.Max(1, (form.PfAc > 0 ? form.PfAc : 12) - 1);
            int rows = form.PfBc > 0 ? Math.Max(1, form.PfBc - 1) : cols;

            PreviewViewer.Document = PrintFormRenderer.Render(
                form,
                new DesignerSampleDataSource(cols, rows, ShowCodesCheck?.IsChecked == true),
                pageSize);
        }

        private void DataGrid_MouseDoubleClick(object? sender, MouseButtonEventArgs e)
        {
            if (sender is DataGrid dg && dg.SelectedItem is PrintFormItem item)
                Vm.EditItemCommand.Execute(item);
        }

        private void ShowCodesCheck_Changed(object? sender, RoutedEventArgs e)
        {
            RefreshPreview();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();
    }
}
