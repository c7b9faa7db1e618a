/*
 * Loads the dashboard view model's data once, on the control's first Loaded event, and only when
 * its DataContext is an OpsDashboardViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc
{
    /// <summary>
    /// 영업/출고 현황 페이지. 처음 로드될 때 ViewModel 의 데이터를 불러온다.
    /// </summary>
    public partial class OpsDashboardPage : UserControl
    {
        private bool _initialized;

        public OpsDashboardPage()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control re-enters the visual tree, so this flag keeps
            // the load to a single run.
            if (_initialized) return;
            _initialized = true;

            if (DataContext is OpsDashboardViewModel vm)
            {
                // Any exception from loading is caught and dropped here.
                try { await vm.LoadAsync(); } catch { }
            }
        }
    }
}
