/*
 * Works like the customer list tab but for DamViewModel and DamsGrid. It loads on Loaded, scrolls
 * to the last row, and re-scrolls at background priority whenever the row collection changes.
 * Enter refreshes the list, F9 opens DamPrintWindow, and the close button closes the main view
 * model's selected tab. This page has no log viewer.
 */
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Code;
using Alvolio.ERP.Views.Dialogs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DataGrid = System.Windows.Controls.DataGrid;
using TextBox = System.Windows.Controls.TextBox;

namespace Alvolio.ERP.Views.Code;

public partial class DamPage : UserControl
{
    public DamPage()
    {
        InitializeComponent();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;

        PreviewKeyDown += (_, e) =>
        {
            // Only a bare F9 opens printing; any modifier lets the key through to the focused
            // control.
            if (e.Key == Key.F9 && Keyboard.Modifiers == ModifierKeys.None)
            {
                Print_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
        };
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is DamViewModel vm)
        {
            // Subscribing before the await means additions made while loading also trigger a
            // scroll.
            vm.Rows.CollectionChanged -= Rows_CollectionChanged;
            vm.Rows.CollectionChanged += Rows_CollectionChanged;
            await vm.LoadAsync();
            ScrollToLast();
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is DamViewModel vm)
            vm.Rows.CollectionChanged -= Rows_CollectionChanged;
    }

    /// <summary>마지막 행(신규로 생긴 가장 큰 code) 자동 스크롤.</summary>
    private void Rows_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
        Dispatcher.BeginInvoke(new Action(ScrollToLast), System.Windows.Threading.DispatcherPriority.Background);

    private void ScrollToLast()
    {
        if (DataContext is not DamViewModel vm) return;
        // The empty-list guard keeps Rows[^1] from throwing.
        if (vm.Rows.Count == 0) return;
        var last = vm.Rows[^1];
        DamsGrid.ScrollIntoView(last);
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter does nothing while the refresh command reports it cannot execute.
        if (DataContext is DamViewModel vm && vm.RefreshCommand.CanExecute(null))
            vm.RefreshCommand.Execute(null);
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var win = new DamPrintWindow { Owner = Window.GetWindow(this) };
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show("인쇄 창 열기 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Closes the selected tab, which is not necessarily looked up from this page. It is a
        // no-op without a MainViewModel or a selected tab.
        if (Window.GetWindow(this)?.DataContext is MainViewModel mvm)
        {
            var tab = mvm.SelectedTab;
            if (tab is not null)
                mvm.CloseTabCommand.Execute(tab);
        }
    }
}
