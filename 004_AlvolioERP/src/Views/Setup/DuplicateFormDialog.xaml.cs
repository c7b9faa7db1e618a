/*
 * Modal dialog that builds its own view model from the source form's type, code and name, and
 * exposes the chosen target type, code and name for the caller to read after it closes.
 */
using Alvolio.ERP.ViewModels.Setup;
using System.Windows;

namespace Alvolio.ERP.Views.Setup
{
    public partial class DuplicateFormDialog : Window
    {
        private readonly DuplicateFormDialogViewModel _vm;

        public string TargetType => _vm.SelectedType.Code;
        public int    TargetCode => _vm.TargetCode;
        public string TargetName => _vm.TargetName;

        public DuplicateFormDialog(string sourceType, int sourceCode, string sourceName)
        {
            InitializeComponent();
            _vm = new DuplicateFormDialogViewModel(sourceType, sourceCode, sourceName);
            DataContext = _vm;
            // The view model's InitAsync runs only after the window has loaded, not in the
            // constructor.
            Loaded += async (_, _) => await _vm.InitAsync();
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return this value.
            DialogResult = true;
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
