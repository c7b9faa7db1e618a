/*
 * A test page that runs ten half-second steps inside the busy dialog. Each step reports 10 to 100
 * percent and a step label. Afterwards it shows whether a result came back.
 */
using System.Windows;
using Alvolio.ERP.Views.Dialogs;

namespace Alvolio.ERP.Views.Dev
{
    public partial class UiSamplerPage : System.Windows.Controls.UserControl
    {
        public UiSamplerPage()
        {
            InitializeComponent();
        }

        private async void BusyTestBtn_Click(object sender, RoutedEventArgs e)
        {
            var r = await CalrirenBusyDialog.RunAsync<object>(
                Window.GetWindow(this), "테스트 진행 중...",
                async (progress, sub, ct) =>
                {
                    for (int i = 1; i <= 10; i++)
                    {
                        // The token is checked before each step and also passed to Delay, so a
                        // cancel also cuts short a wait in progress.
                        ct.ThrowIfCancellationRequested();
                        await System.Threading.Tasks.Task.Delay(500, ct);
                        progress.Report(i * 10);
                        sub.Report($"단계 {i} / 10");
                    }
                    return new object();
                });
            // A null result is shown as cancelled. The work itself always returns a non-null
            // object when it finishes all ten steps.
            MessageBox.Show(r == null ? "취소됨" : "완료!");
        }
    }
}
