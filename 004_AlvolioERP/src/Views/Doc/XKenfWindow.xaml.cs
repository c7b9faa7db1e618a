/*
 * A window that owns its own XKenfViewModel, closes when that view model raises RequestClose, and
 * maps F8 to save and F12 to close.
 */
using System.Windows;
using System.Windows.Input;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc;

public partial class XKenfWindow : Window
{
    public XKenfViewModel ViewModel { get; }

    public XKenfWindow()
    {
        InitializeComponent();

        ViewModel = new XKenfViewModel();
        DataContext = ViewModel;

        // ViewModel에서 창 닫기 요청 시 처리
        ViewModel.RequestClose += () => Close();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // F8 saves only when SaveCommand allows it, but the key is marked handled either way.
        if (e.Key == Key.F8)
        {
            if (ViewModel.SaveCommand.CanExecute(null))
                ViewModel.SaveCommand.Execute(null);

            e.Handled = true;
        }
        else if (e.Key == Key.F12)
        {
            Close();
            e.Handled = true;
        }
    }
}
