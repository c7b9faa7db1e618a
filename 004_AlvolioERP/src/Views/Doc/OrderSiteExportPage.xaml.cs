/*
 * Code-behind for the export list page, following the same pattern with an
 * OrderSiteExportViewModel: it searches on load while Rows is empty and searches again on Enter in
 * the search box. A double-click opens order management for the selected OrdSiteRow only when the
 * click did not land on an editable cell. It finds that cell by walking up the visual tree from
 * the clicked element.
 */
namespace Alvolio.ERP.Views.Doc
{
    /// <summary>배송비 지급(이지어드민) 반출 조회 페이지</summary>
    public partial class OrderSiteExportPage
    {
        public OrderSiteExportPage()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is ViewModels.Doc.OrderSiteExportViewModel vm
                && vm.Rows.Count == 0)
            {
                await vm.SearchCommand.ExecuteAsync(null);
            }
        }

        private async void SearchText_KeyDown(object sender,
            System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter
                && DataContext is ViewModels.Doc.OrderSiteExportViewModel vm)
            {
                await vm.SearchCommand.ExecuteAsync(null);
                e.Handled = true;
            }
        }

        private async void MainGrid_MouseDoubleClick(object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            if (DataContext is not ViewModels.Doc.OrderSiteExportViewModel vm) return;
            if ((sender as System.Windows.Controls.DataGrid)?.SelectedItem
                    is not Models.OrdSiteRow row) return;

            // 쓰기 가능한 셀을 더블클릭한 경우는 편집으로 남겨둔다
            var cell = FindAncestor<System.Windows.Controls.DataGridCell>(
                e.OriginalSource as System.Windows.DependencyObject);
            // A null cell means the click landed outside any cell, for example on a row header, so
            // the order still opens; only writable cells are left for editing.
            if (cell != null && !cell.IsReadOnly) return;

            await vm.OpenOrderManageAsync(row);
        }

        private static T? FindAncestor<T>(System.Windows.DependencyObject? d)
            where T : System.Windows.DependencyObject
        {
            // Climbs visual parents until it reaches an element of type T or runs past the root,
            // where the result is null.
            while (d != null && d is not T)
                d = System.Windows.Media.VisualTreeHelper.GetParent(d);
            return d as T;
        }
    }
}
