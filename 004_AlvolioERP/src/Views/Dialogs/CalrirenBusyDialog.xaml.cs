/*
 * Runs a delegate on a thread-pool thread while a modal progress window is shown, then returns the
 * delegate's result. RunAsync links two Progress reporters to the view model and starts the work
 * from the dialog's Loaded event. When the work ends, it closes the dialog by setting
 * DialogResult. Cancellation yields null, and any other exception is thrown again after the window
 * has closed.
 */
using Alvolio.ERP.ViewModels.Dialogs;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Alvolio.ERP.Views.Dialogs
{
    /// <summary>
    /// 프로그레스 모달
    /// </summary>
    public partial class CalrirenBusyDialog : Window
    {
        public CalrirenBusyDialog()
        {
            InitializeComponent();
        }

        public static async Task<T?> RunAsync<T>(
            Window owner,
            string title,
            Func<IProgress<int>, IProgress<string>, CancellationToken, Task<T>> work)
            where T : class
        {
            CalrirenBusyDialogViewModel vm = new() { Message = title };
            CalrirenBusyDialog dlg = new() { Owner = owner, DataContext = vm };

            // Progress instances created here on the UI thread post their callbacks back to it, so
            // the work can report from the pool thread.
            IProgress<int> progress = new Progress<int>(p => vm.ProgressValue = p);
            IProgress<string> subProgress = new Progress<string>(s => vm.SubMessage = s);

            T? result = null;
            Exception? error = null;

            dlg.Loaded += async (_, _) =>
            {
                try
                {
                    // The same token goes to Task.Run and to the work itself, so cancelling can
                    // stop the work before it starts or while it runs.
                    result = await Task.Run(() => work(progress, subProgress, vm.Cts.Token), vm.Cts.Token);
                    if (dlg.IsVisible)
                        dlg.DialogResult = true;
                }
                catch (OperationCanceledException)
                {
                    if (dlg.IsVisible)
                        dlg.DialogResult = false;
                }
                catch (Exception ex)
                {
                    error = ex;
                    if (dlg.IsVisible)
                        dlg.DialogResult = false;
                }
            };

            // ShowDialog blocks here while the Loaded handler runs the work; it returns only once
            // DialogResult has been set.
            bool? ok = dlg.ShowDialog();

            if (error != null)
                throw error;

            // Null means cancellation, failure or a work result that was itself null.
            return ok == true ? result : null;
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is CalrirenBusyDialogViewModel vm)
            {
                vm.CancelCommand.Execute(null);
            }

            DialogResult = false;
        }
    }
}
