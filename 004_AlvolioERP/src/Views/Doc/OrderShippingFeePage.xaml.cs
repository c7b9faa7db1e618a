/*
 * Code-behind for a page whose DataContext is expected to be an OrderShippingFeeViewModel. It runs
 * the view model's search on load, runs it again when Enter is pressed in the search box, and
 * passes the selected OrdbgFeeRow to the view model to open order management on a grid
 * double-click. Every handler does nothing when the DataContext is another type.
 */
namespace Alvolio.ERP.Views.Doc
{
    /// <summary>거래처별 배송비 조회 페이지</summary>
    public partial class OrderShippingFeePage
    {
        public OrderShippingFeePage()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Loaded can fire again each time the page is re-shown; the empty-Rows check keeps
            // rows already fetched from being searched again.
            if (DataContext is ViewModels.Doc.OrderShippingFeeViewModel vm
                && vm.Rows.Count == 0)
            {
                await vm.SearchCommand.ExecuteAsync(null);
            }
        }

        private async void SearchText_KeyDown(object sender,
            System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter
                && DataContext is ViewModels.Doc.OrderShippingFeeViewModel vm)
            {
                await vm.SearchCommand.ExecuteAsync(null);
                e.Handled = true;
            }
        }

        private async void MainGrid_MouseDoubleClick(object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            if (DataContext is not ViewModels.Doc.OrderShippingFeeViewModel vm) return;
            // Uses the grid's current selection rather than the element under the pointer, and
            // returns when nothing is selected or the item is not an OrdbgFeeRow.
            if ((sender as System.Windows.Controls.DataGrid)?.SelectedItem
                    is not Models.OrdbgFeeRow row) return;
            await vm.OpenOrderManageAsync(row);
        }
    }
}
