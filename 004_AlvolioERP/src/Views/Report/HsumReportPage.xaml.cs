/*
 * Code-behind for the trial-balance tab. It binds F9 and F12 to the print and close handlers,
 * checks that the view model has rows before printing, and closes a tab through the main window's
 * view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Report;

namespace Alvolio.ERP.Views.Report
{
   public partial class HsumReportPage : UserControl
   {
        /// <summary>합계잔액시산표 (hsum) 탭 UserControl</summary>
        public HsumReportPage()
        {
            InitializeComponent();
            // PreviewKeyDown tunnels, so the shortcuts fire even when a child such as a DatePicker
            // has focus. Setting Handled stops the key from going any further.
            PreviewKeyDown += (_, e) =>
            {
                switch (e.Key)
                {
                    case Key.F9: Print_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                    case Key.F12: CloseBtn_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                }
            };
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not HsumReportViewModel vm) return;
            // A null or empty RowsView means no query has run yet, so the user is asked to run one
            // first.
            if (vm.RowsView == null || vm.RowsView.Count == 0)
            {
                MessageBox.Show("먼저 조회를 실행하세요.", "인쇄", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            MessageBox.Show("인쇄 기능은 다음 단계에서 제공됩니다.", "인쇄", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>탭 닫기 — 부모 Window.DataContext(MainViewModel)의 CloseTabCommand 호출</summary>
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when the control has no window, when the window's DataContext is not a
            // MainViewModel, or when no tab is selected. Otherwise it closes whichever tab is
            // currently selected.
            if (Window.GetWindow(this)?.DataContext is MainViewModel mvm
                && mvm.SelectedTab is TabItemModel tab)
            {
                mvm.CloseTabCommand.Execute(tab);
            }
        }
   }
}
