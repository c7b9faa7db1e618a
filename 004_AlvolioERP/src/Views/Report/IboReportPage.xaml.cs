/*
 * Refreshes the view model each time the page loads. On print, it renders the view model into a
 * FixedDocument and shows that document in a preview window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Alvolio.ERP.ViewModels.Report;

namespace Alvolio.ERP.Views.Report
{
    /// <summary>
    /// 영업일보 — 인쇄는 IboPrintRenderer 양식으로 PrintPreviewWindow 에 띄운다.
    /// </summary>
    public partial class IboReportPage : UserControl
    {
        public IboReportPage()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Loaded can fire again when the page is shown again, and each time it re-queries.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is IboReportViewModel vm)
                await vm.RefreshAsync();
        }

        private void OnPrintClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is not IboReportViewModel vm) return;
            // Printing needs at least one buy, sales or cash row; the summaries and balances are
            // not checked.
            if (vm.BuyRows.Count == 0 && vm.SelRows.Count == 0 && vm.HenRows.Count == 0)
            {
                System.Windows.MessageBox.Show(Window.GetWindow(this),
                    "먼저 [조회]를 실행하세요.", "인쇄",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            FixedDocument fDoc = IboPrintRenderer.Render(vm);
            var win = new Alvolio.ERP.Views.Doc.PrintPreviewWindow(fDoc,
                $"영업일보현황  {vm.TargetDate:yyyy년 MM월 dd일}") { Owner = Window.GetWindow(this) };
            // Show is modeless, so the page stays usable while the preview is open.
            win.Show();
        }
    }
}
