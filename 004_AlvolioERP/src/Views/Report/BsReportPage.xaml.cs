/*
 * Code-behind for the balance-sheet view: F9 and F12 call the same handlers as the print and close
 * buttons, and printing renders the bound BsReportViewModel into a preview window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Report;
using Alvolio.ERP.Views.Doc;

namespace Alvolio.ERP.Views.Report
{
    public partial class BsReportPage : UserControl
    {
        public BsReportPage()
        {
            InitializeComponent();

            // PreviewKeyDown tunnels, so the keys are caught even when a child control has focus.
            // Marking them handled stops them going further.
            this.PreviewKeyDown += (_, e) =>
            {
                switch (e.Key)
                {
                    case Key.F9:
                        Print_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                        break;
                    case Key.F12:
                        CloseBtn_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                        break;
                }
            };
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not BsReportViewModel vm) return;
            // Nothing is rendered until the view model reports CalcDone; otherwise the user is
            // asked to run the query first.
            if (!vm.CalcDone)
            {
                MessageBox.Show("먼저 조회를 실행하세요.", "인쇄", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var fd = BsPrintRenderer.Render(vm);
            // The preview is modeless but owned by this view's window.
            var win = new PrintPreviewWindow(fd, "대차대조표") { Owner = Window.GetWindow(this) };
            win.Show();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Closes the main view model's selected tab. Nothing happens when there is no window
            // or its DataContext is not a MainViewModel.
            var main = Window.GetWindow(this)?.DataContext as MainViewModel;
            if (main != null && main.SelectedTab is TabItemModel tab)
                main.CloseTabCommand.Execute(tab);
        }
    }
}
