/*
 * Category list tab that loads its view model when shown and closes the selected tab through the
 * main window's view model.
 */
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Code;
using System.Windows;
using System.Windows.Controls;

namespace Alvolio.ERP.Views.Code;

public partial class GubuPage : UserControl
{
    public GubuPage()
    {
        InitializeComponent();
        // 화면 열릴 때 즉시 로드 (명시적 Load 버튼 폐지)
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded fires again each time the control re-enters the visual tree, so LoadAsync can run
        // more than once.
        if (DataContext is GubuViewModel vm)
            await vm.LoadAsync();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this)?.DataContext is MainViewModel mvm)
        {
            var tab = mvm.SelectedTab;
            if (tab is not null)
                mvm.CloseTabCommand.Execute(tab);
        }
    }
}
