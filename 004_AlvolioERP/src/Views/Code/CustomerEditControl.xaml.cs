/*
 * Fills an empty Bname or Bjuso from Name or Juso when its box gets focus, through the
 * ICustomerEditAutoCopy view model in DataContext.
 */
using System.Windows.Controls;

namespace Alvolio.ERP.Views.Code
{
    public partial class CustomerEditControl : UserControl
    {
        public CustomerEditControl()
        {
            InitializeComponent();
        }

        private void OnBnameGotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is Alvolio.ERP.ViewModels.Code.ICustomerEditAutoCopy vm)
            {
                // Copies only when the target is blank and the source is not, so text already
                // entered is never overwritten.
                if (string.IsNullOrWhiteSpace(vm.Bname) &&
                    !string.IsNullOrWhiteSpace(vm.Name))
                    vm.Bname = vm.Name;
            }
        }

        private void OnBjusoGotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is Alvolio.ERP.ViewModels.Code.ICustomerEditAutoCopy vm)
            {
                if (string.IsNullOrWhiteSpace(vm.Bjuso) &&
                    !string.IsNullOrWhiteSpace(vm.Juso))
                    vm.Bjuso = vm.Juso;
            }
        }
    }
}
