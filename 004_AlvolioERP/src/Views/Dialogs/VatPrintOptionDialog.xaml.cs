/*
 * Shows and edits the print options for a purchase or sales VAT report: period, where totals go
 * and sort order. The constructor loads the saved settings, copies them into the view model and
 * checks the matching radio buttons. From then on, each radio group's Checked handler writes the
 * user's choice back into the view model. Print or Close sets UserResult and closes the dialog.
 * Save writes the current view-model values back to the settings without closing. F9, F11 and F12
 * run the same handlers as the three buttons.
 */
using System.Windows;
using Alvolio.ERP.ViewModels.Dialogs;

namespace Alvolio.ERP.Views.Dialogs
{
    public partial class VatPrintOptionDialog : Window
    {
        public VatPrintOptionViewModel Vm { get; }
        /// <summary>
        /// Starts as Cancel, so closing the window any other way than Print still reports Cancel.
        /// </summary>
        public Result UserResult { get; private set; } = Result.Cancel;

        public VatPrintOptionDialog(VatPrintOptionViewModel vm)
        {
            Vm = vm;
            DataContext = vm;

            // 저장된 설정에서 복원
            var s = Infrastructure.VatPrintSettings.Load();
            // Stored integers are cast straight to the enums, so an out-of-range number becomes an
            // undefined enum value here. The radio logic below then maps it to a default.
            VatPrintOptionViewModel.PeriodOption period = (VatPrintOptionViewModel.PeriodOption)s.Period;
            VatPrintOptionViewModel.SumPosition sumPos = (VatPrintOptionViewModel.SumPosition)s.SumPos;
            VatPrintOptionViewModel.SortOrder sort = (VatPrintOptionViewModel.SortOrder)s.Sort;
            Vm.Period = period;
            Vm.SumPos = sumPos;
            Vm.Sort = sort;

            // The view model is filled before the controls exist. The radio buttons are checked
            // only after this call.
            InitializeComponent();


            // 표시용 기본 정보
            TbBaseDate.Text = vm.BaseDate.ToString("yyyy-MM-dd");
            // Shows the kind of report chosen by IsPurchase.
            TbGubun.Text = vm.IsPurchase ? "매입 (mgu=11)" : "매출 (mgu=21)";
            TbGereGubun.Text = (vm.UseGubunFilter && vm.SelectedGubun != null)
                ? "구분: " + vm.SelectedGubun.Display
                : "전체";

            // 최근 3개월 텍스트
            RbRecent3.Content = $"최근 3개월 ({vm.Recent3RangeText})";

            // 복원된 라디오 반영
            if (period == VatPrintOptionViewModel.PeriodOption.Quarter4) RbQuarter4.IsChecked = true;
            else RbRecent3.IsChecked = true;

            // Checking a radio button raises its Checked handler, which writes back to the view
            // model. So an unknown stored value ends up as the fallback choice. For example, a
            // stored Period of 7 checks RbRecent3, and Period becomes Recent3Months.
            if (sumPos == VatPrintOptionViewModel.SumPosition.EachPage) RbSumEach.IsChecked = true;
            else RbSumLast.IsChecked = true;

            switch (sort)
            {
                case VatPrintOptionViewModel.SortOrder.Code: RbSortCode.IsChecked = true; break;
                case VatPrintOptionViewModel.SortOrder.Balance: RbSortBalance.IsChecked = true; break;
                // Any Sort other than Code or Balance, including an undefined value, selects name
                // order.
                default: RbSortName.IsChecked = true; break;
            }
        }

        private void Period_Checked(object sender, RoutedEventArgs e)
        {
            // Returns early if a Checked event arrives before the named controls are connected.
            if (Vm == null || RbRecent3 == null) return;
            if (RbRecent3.IsChecked == true) Vm.Period = VatPrintOptionViewModel.PeriodOption.Recent3Months;
            else if (RbQuarter4.IsChecked == true) Vm.Period = VatPrintOptionViewModel.PeriodOption.Quarter4;
        }
        private void SumPos_Checked(object sender, RoutedEventArgs e)
        {
            if (Vm == null || RbSumEach == null) return;
            // Whichever SumPos button fires, only RbSumEach's state decides the value. Anything
            // other than Each becomes Last.
            Vm.SumPos = (RbSumEach.IsChecked == true)
                ? VatPrintOptionViewModel.SumPosition.EachPage
                : VatPrintOptionViewModel.SumPosition.LastPage;
        }
        private void Sort_Checked(object sender, RoutedEventArgs e)
        {
            if (Vm == null || RbSortName == null) return;
            if (RbSortName.IsChecked == true) Vm.Sort = VatPrintOptionViewModel.SortOrder.Name;
            else if (RbSortCode.IsChecked == true) Vm.Sort = VatPrintOptionViewModel.SortOrder.Code;
            else if (RbSortBalance.IsChecked == true) Vm.Sort = VatPrintOptionViewModel.SortOrder.Balance;
        }

        private void PrintBtn_Click(object sender, RoutedEventArgs e)
        {
            UserResult = Result.Print;
            // Setting DialogResult closes a window shown with ShowDialog.
            DialogResult = true;
        }

        private void SaveSettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            // Enums are saved as integers, the same form the constructor casts back.
            var s = new Infrastructure.VatPrintSettings
            {
                Period = (int)Vm.Period,
                SumPos = (int)Vm.SumPos,
                Sort = (int)Vm.Sort
            };
            // Saving leaves the dialog open, so the user can still print or close.
            s.Save();
            MessageBox.Show("설정이 저장되었습니다.", "설정저장", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            UserResult = Result.Cancel;
            DialogResult = false;
        }

        public enum Result { Print, Cancel }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.F9)
            {
                // Marked handled so the key does not route any further.
                e.Handled = true;
                PrintBtn_Click(sender, new RoutedEventArgs());
            }
            else if (e.Key == System.Windows.Input.Key.F11)
            {
                e.Handled = true;
                SaveSettingsBtn_Click(sender, new RoutedEventArgs());
            }
            else if (e.Key == System.Windows.Input.Key.F12)
            {
                e.Handled = true;
                CloseBtn_Click(sender, new RoutedEventArgs());
            }
        }
    }
}
