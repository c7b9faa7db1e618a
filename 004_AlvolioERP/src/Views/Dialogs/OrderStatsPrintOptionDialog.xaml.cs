/*
 * Lets the user choose where sums are placed and how order statistics are sorted, starting from
 * saved settings, and reports Print or Cancel through UserResult. The constructor copies the
 * stored values into the view model and checks the matching radio buttons. From then on, the
 * Checked handlers keep Vm in step with the buttons. F9, F11 and F12 call the print, save and
 * close handlers.
 */
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.ViewModels.Dialogs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static Alvolio.ERP.ViewModels.Dialogs.OrderStatsPrintOptionViewModel;

namespace Alvolio.ERP.Views.Dialogs
{
    public partial class OrderStatsPrintOptionDialog : Window
    {
        public OrderStatsPrintOptionViewModel Vm { get; }
        /// <summary>
        /// Starts as Cancel, so closing through the window frame also counts as cancel.
        /// </summary>
        public Result UserResult { get; private set; } = Result.Cancel;

        public OrderStatsPrintOptionDialog()
        {
            Vm = new OrderStatsPrintOptionViewModel();

            // 저장된 설정 로드
            var settings = OrderStatsPrintSettings.Load();
            // The stored integers are cast straight to the enums.
            var sumPos = (SumPosition)settings.SumPos;
            var sortOrder = (SortOrder)settings.Sort;
            Vm.SumPos = sumPos;
            Vm.Sort = sortOrder;

            DataContext = Vm;
            InitializeComponent();

            // 저장된 설정으로 라디오버튼 초기화
            if (sumPos == SumPosition.EachPage)
                RbSumEach.IsChecked = true;
            else
                RbSumLast.IsChecked = true;
            // Checking a button here raises Sort_Checked, so Vm.Sort is rewritten from the
            // buttons. An unknown stored value ends up as Code, just as an unknown sum value ends
            // up checking Last.
            switch (sortOrder)
            {
                case SortOrder.Name:
                    RbSortName.IsChecked = true;
                    break;
                case SortOrder.CountDesc:
                    RbSortCount.IsChecked = true;
                    break;
                case SortOrder.SaleDesc:
                    RbSortSale.IsChecked = true;
                    break;
                default:
                    RbSortCode.IsChecked = true;
                    break;
            }
        }

        private void SumPos_Checked(object sender, RoutedEventArgs e)
        {
            // The guard skips Checked events raised while InitializeComponent is still assigning
            // the named buttons.
            if (Vm == null || RbSumEach == null) return;
            // Both buttons of the group share this handler, so the state of RbSumEach alone
            // decides the value.
            Vm.SumPos = RbSumEach.IsChecked == true ? SumPosition.EachPage : SumPosition.LastPage;
        }

        private void Sort_Checked(object sender, RoutedEventArgs e)
        {
            if (Vm == null || RbSortCode == null) return;
            // Whichever button fired, the chain reads all four; with none checked, Vm.Sort keeps
            // its previous value.
            if (RbSortCode.IsChecked == true) Vm.Sort = SortOrder.Code;
            else if (RbSortName.IsChecked == true) Vm.Sort = SortOrder.Name;
            else if (RbSortCount.IsChecked == true) Vm.Sort = SortOrder.CountDesc;
            else if (RbSortSale.IsChecked == true) Vm.Sort = SortOrder.SaleDesc;
        }

        private void PrintBtn_Click(object sender, RoutedEventArgs e)
        {
            UserResult = Result.Print;
            // Setting DialogResult closes the dialog, and the caller sees Print in UserResult.
            DialogResult = true;
        }

        private void SaveSettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only the current Vm values are saved, and the dialog stays open, so the user can
            // save and then still print or close.
            var settings = new OrderStatsPrintSettings
            {
                SumPos = (int)Vm.SumPos,
                Sort = (int)Vm.Sort,
            };
            settings.Save();
            MessageBox.Show("설정이 저장되었습니다.", "설정저장", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            UserResult = Result.Cancel;
            DialogResult = false;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.F9:
                    e.Handled = true;
                    // Fresh event args are enough because the handlers never read them.
                    PrintBtn_Click(sender, new RoutedEventArgs());
                    break;
                case Key.F11:
                    e.Handled = true;
                    SaveSettingsBtn_Click(sender, new RoutedEventArgs());
                    break;
                case Key.F12:
                    e.Handled = true;
                    CloseBtn_Click(sender, new RoutedEventArgs());
                    break;
            }
        }

        public enum Result { Print, Cancel }
    }
}
