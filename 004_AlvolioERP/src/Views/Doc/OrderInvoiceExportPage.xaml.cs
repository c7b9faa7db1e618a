/*
 * Drives the bulk print page for shipping confirmations and statements. It runs a default search
 * on load and searches again when Enter is pressed in the search box. It also keeps the view
 * model's checked-row count current when rows are ticked by double-click or by checkbox edit.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvolio.ERP.Models;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc
{
    /// <summary>
    /// 출고확인서/거래명세서 일괄출력 페이지
    /// </summary>
    public partial class OrderInvoiceExportPage : UserControl
    {
        public OrderInvoiceExportPage()
        {
            InitializeComponent();

            Loaded += async (_, _) =>
            {
                // Only an empty list triggers the search, so earlier results stay when the page is
                // loaded again.
                if (DataContext is OrderInvoiceExportViewModel vm && vm.Rows.Count == 0)
                    await vm.SearchCommand.ExecuteAsync(null);   // 목록이 비어있으면 기본조회
            };
        }

        /// <summary>검색창에서 Enter 누르면 조회 실행</summary>
        private async void SearchText_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && DataContext is OrderInvoiceExportViewModel vm)
            {
                await vm.SearchCommand.ExecuteAsync(null);
                e.Handled = true;
            }
        }

        /// <summary>
        /// 행 더블클릭 = 체크 토글.
        /// </summary>
        private void MainGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not OrderInvoiceExportViewModel vm) return;
            if (MainGrid.SelectedItem is not OrdbgSearchRow row) return;
            // Flipping IsSelected in code does not recount the rows, so the count is refreshed
            // explicitly.
            row.IsSelected = !row.IsSelected;
            vm.RefreshCheckedCount();
        }

        private void MainGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // 체크박스 클릭 시 SelCount 즉시 갱신
            if (DataContext is OrderInvoiceExportViewModel vm)
                vm.RefreshCheckedCount();
        }
    }
}
