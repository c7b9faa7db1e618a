/*
 * Code-behind for the statement page. It maps F9 and F8 to the PCallViewModel's print and
 * spreadsheet-export commands. F12 and the close button both close the host window's selected tab
 * through MainViewModel.CloseTabCommand. Enter in the customer code box loads that customer's
 * statement.
 */
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc
{
    public partial class PCallPage : System.Windows.Controls.UserControl
    {
        public PCallPage()
        {
            InitializeComponent();
        }

        private void CloseBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Closes whichever tab the MainViewModel has selected; nothing happens when the page
            // has no window or the window's DataContext is not a MainViewModel.
            if (System.Windows.Window.GetWindow(this)?.DataContext is MainViewModel mvm &&
                mvm.SelectedTab is TabItemModel tab)
            {
                mvm.CloseTabCommand.Execute(tab);
            }
        }

        // TxtGcode에서 Enter → 거래처 청구서 불러오기
        private async void TxtGcode_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter || DataContext is not PCallViewModel vm) return;
            e.Handled = true;
            // Text that is not an integer is ignored.
            if (int.TryParse(TxtGcode.Text, out int gcode))
                await vm.LoadAsync(gcode);
        }

        // 단축키: F9=인쇄, F8=엑셀, F12=닫기
        private void Page_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // No shortcut works until the DataContext is a PCallViewModel, and that includes F12.
            if (DataContext is not PCallViewModel vm) return;
            switch (e.Key)
            {
                case System.Windows.Input.Key.F9:
                    vm.PrintCommand.Execute(null);
                    e.Handled = true;
                    break;
                case System.Windows.Input.Key.F8:
                    vm.ExcelExportCommand.Execute(null);
                    e.Handled = true;
                    break;
                case System.Windows.Input.Key.F12:
                    // Reuses the button handler so that F12 closes the same selected tab.
                    CloseBtn_Click(sender, e);
                    e.Handled = true;
                    break;
            }
        }
    }
}
