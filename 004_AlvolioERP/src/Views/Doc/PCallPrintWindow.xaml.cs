/*
 * Print window for one customer's statement. It takes a PCallViewModel from the app's services,
 * loads it for the given gcode once the window is shown, and then overlays the saved print
 * settings. Buttons and function keys run print, spreadsheet export, settings save and close. The
 * save path collects the current view-model values and persists them, and the next window reads
 * them back on Loaded.
 */
using System.Windows;
using System.Windows.Input;
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc
{
    public partial class PCallPrintWindow : Window
    {
        private readonly PCallViewModel _vm;

        public PCallPrintWindow(int gcode)
        {
            // 거래처 미선택 — 빈 창은 팝업을 덮어버리므로 즉시 닫는다
            if (gcode <= 0)
            {
                System.Windows.MessageBox.Show("거래처를 먼저 선택하세요.", "청구서 출력",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                Dispatcher.BeginInvoke(new System.Action(() => Close()));
                InitializeComponent();
                return;
            }

            InitializeComponent();
            _vm = App.GetService<PCallViewModel>();
            DataContext = _vm;
            // 데이터 로드 후 저장된 사용자 설정값을 적용한다
            Loaded += async (_, _) =>
            {
                await _vm.LoadAsync(gcode);
                PCallPrintSettings.ApplyToViewModel(
                    PCallPrintSettings.Load(), _vm);
            };
        }

        // 단축키: F9=인쇄, F8=엑셀, F11=설정저장, F12=닫기
        protected override void OnKeyDown(KeyEventArgs e)
        {
            switch (e.Key)
            {
                // The handlers ignore their arguments, so they are called with null event args.
                case Key.F9: BtnPrint_Click(this, null!); break;
                case Key.F8: _vm.ExcelExportCommand.Execute(null); break;
                case Key.F11: BtnSaveSettings_Click(this, null!); break;
                case Key.F12: Close(); break;
            }
            // The shortcuts never set e.Handled, so base handling always runs after them.
            base.OnKeyDown(e);
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
            => _vm?.PrintCommand?.Execute(null);

        private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // Collect reads the live view-model values, and Save stores them for
            // PCallPrintSettings.Load to use in the Loaded handler.
            var s = PCallPrintSettings.Collect(_vm);
            s.Save();
            System.Windows.MessageBox.Show("설정이 저장되었습니다.",
                "설정저장", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
