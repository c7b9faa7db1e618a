/*
 * Modal order-form editor around a JumuViewModel taken from the service provider: ShowAsync builds
 * the window, the constructor marks the view model as embedded, binds it and hooks CloseRequested,
 * and the Loaded handler then starts a new record, loads one or copies one according to the mode.
 * When the view model raises CloseRequested, the dialog closes with a true result, which ShowAsync
 * returns as saved.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc
{
    /// <summary>
    /// 주문서(JEAD0500) 편집 Dialog.
    /// DataContext 는 DI 의 JumuViewModel 인스턴스를 그대로 사용 — 상태 주입 후 ShowDialog.
    /// ViewModel 의 CloseRequested 가 발생하면 DialogResult = true 로 닫는다.
    /// </summary>
    public partial class JumuEditWindow : Window
    {
        private readonly JumuViewModel _vm;
        private readonly JumuEditorMode _mode;
        private readonly long _jcode;

        private JumuEditWindow(JumuViewModel vm, JumuEditorMode mode, long jcode)
        {
            InitializeComponent();
            _vm = vm;
            _mode = mode;
            _jcode = jcode;

            vm.IsEmbeddedEditor = true;
            DataContext = vm;
            vm.CloseRequested += OnCloseRequested;

            Title = mode switch
            {
                JumuEditorMode.Add  => "주문서 — 신규 입력",
                JumuEditorMode.Edit => $"주문서 — 수정 (jcode={jcode})",
                JumuEditorMode.Copy => $"주문서 — 복사 입력 (원본 jcode={jcode})",
                _ => "주문서"
            };

            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        private void OnCloseRequested()
        {
            // Setting DialogResult throws if the window was not shown with ShowDialog, so that
            // exception is ignored and the window is closed anyway.
            try { DialogResult = true; } catch { /* ShowDialog 미완료 상태 방어 */ }
            Close();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // 바인딩 전파를 위해 Background 우선순위까지 양보
            await Dispatcher.Yield(DispatcherPriority.Background);
            // Edit and Copy with a jcode of zero or less load nothing; any failure is shown in a
            // message box and the window stays open.
            try
            {
                switch (_mode)
                {
                    case JumuEditorMode.Add:
                        await _vm.NewAsync();
                        break;
                    case JumuEditorMode.Edit:
                        if (_jcode > 0) await _vm.LoadRecordAsync(_jcode);
                        break;
                    case JumuEditorMode.Copy:
                        if (_jcode > 0) await _vm.CopyFromJcodeAsync(_jcode);
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "주문서 편집 창 초기화 실패:\n" + ex.Message,
                    "주문서", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // Detaches the handler so a later CloseRequested from the same view model no longer
            // reaches this closed window.
            _vm.CloseRequested -= OnCloseRequested;
        }

        /// <summary>주문서 편집 창을 표시하고 저장 여부를 반환한다.</summary>
        public static Task<bool> ShowAsync(Window owner, JumuEditorMode mode, long jcode = 0)
        {
            var vm = App.GetService<JumuViewModel>();
            var dlg = new JumuEditWindow(vm, mode, jcode) { Owner = owner };
            // ShowDialog blocks until the window closes; a null result counts as not saved, and
            // the returned task is already complete.
            bool saved = dlg.ShowDialog() ?? false;
            return Task.FromResult(saved);
        }
    }
}
