/*
 * Settings page that closes its own tab, either from its close button or when the view model
 * raises CloseRequested. Both paths close the main window's currently selected tab.
 */
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Setup;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Alvolio.ERP.Views.Setup
{
    public partial class PgSetPage : UserControl
    {
        public PgSetPage()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing the old view model stops it from closing a tab after this page has
            // been given another DataContext.
            if (e.OldValue is PgSetViewModel oldVm)
                oldVm.CloseRequested -= Vm_CloseRequested;

            if (e.NewValue is PgSetViewModel newVm)
                newVm.CloseRequested += Vm_CloseRequested;
        }

        private void Vm_CloseRequested(object? sender, EventArgs e)
        {
            CloseTab();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            CloseTab();
        }

        // 현재 탭 닫기 (MainViewModel.CloseTabCommand 활용)
        private void CloseTab()
        {
            var win = Window.GetWindow(this);
            // Nothing happens if the page is not in a window or the window's DataContext is not a
            // MainViewModel.
            if (win?.DataContext is MainViewModel mainVm)
            {
                // 현재 선택된 탭을 닫음
                var tab = mainVm.SelectedTab;
                if (tab != null)
                    mainVm.CloseTabCommand.Execute(tab);
            }
        }
    }
}
