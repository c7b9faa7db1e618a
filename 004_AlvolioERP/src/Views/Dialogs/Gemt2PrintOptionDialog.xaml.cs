/*
 * Shows print options for a period report and reports the choice through UserResult. The
 * constructor loads the saved settings, copies them into the view model and then ticks the
 * matching radio buttons. Those ticks raise the Checked handlers, which keep the view model in
 * step with whichever button is on. Print and close set UserResult before DialogResult, and the
 * function keys reuse the same click handlers.
 */
using System.Windows;
using System.Windows.Input;
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.ViewModels.Dialogs;

namespace Alvolio.ERP.Views.Dialogs;

public partial class Gemt2PrintOptionDialog : Window
{
    public enum Result { Print, Cancel }
    public Gemt2PrintOptionDialogViewModel Vm { get; }
    /// <summary>
    /// Stays Cancel when the window is closed any other way than the print path, for example from
    /// the title bar.
    /// </summary>
    public Result UserResult { get; private set; } = Result.Cancel;

    public Gemt2PrintOptionDialog(string periodText)
    {
        Vm = new Gemt2PrintOptionDialogViewModel { PeriodText = periodText };
        var saved = Gemt2PrintSettings.Load();
        // The saved integers are cast without a range check; an unknown sum value falls to the
        // Last button below, whose Checked handler then overwrites Vm.SumPos with Last.
        Gemt2PrintOptionDialogViewModel.SumPosition pos = (Gemt2PrintOptionDialogViewModel.SumPosition)saved.SumPos;
        Gemt2PrintOptionDialogViewModel.SortOrder sort = (Gemt2PrintOptionDialogViewModel.SortOrder)saved.Sort;
        Vm.SumPos = pos;
        Vm.Sort = sort;
        DataContext = Vm;
        InitializeComponent();

        // Setting IsChecked here raises the Checked handlers, so the view model is written once
        // more from the buttons.
        if (pos == Gemt2PrintOptionDialogViewModel.SumPosition.EachPage) RbSumEach.IsChecked = true;
        else RbSumLast.IsChecked = true;

        switch (sort)
        {
            case Gemt2PrintOptionDialogViewModel.SortOrder.Tgs: RbSortTgs.IsChecked = true; break;
            case Gemt2PrintOptionDialogViewModel.SortOrder.Tg1: RbSortTg1.IsChecked = true; break;
            case Gemt2PrintOptionDialogViewModel.SortOrder.Tg2: RbSortTg2.IsChecked = true; break;
            default: RbSortName.IsChecked = true; break;
        }
    }

    private void SumPos_Checked(object sender, RoutedEventArgs e)
    {
        // Returns early while the view model or the button fields are not yet assigned.
        if (Vm == null || RbSumEach == null) return;
        Vm.SumPos = RbSumEach.IsChecked == true
            ? Gemt2PrintOptionDialogViewModel.SumPosition.EachPage
            : Gemt2PrintOptionDialogViewModel.SumPosition.LastPage;
    }

    private void Sort_Checked(object sender, RoutedEventArgs e)
    {
        // Checked fires only for the newly ticked button, so all four are read and Name is the
        // fallback when none of the other three is on.
        if (Vm == null || RbSortName == null || RbSortTgs == null || RbSortTg1 == null || RbSortTg2 == null) return;
        if (RbSortTgs.IsChecked == true) Vm.Sort = Gemt2PrintOptionDialogViewModel.SortOrder.Tgs;
        else if (RbSortTg1.IsChecked == true) Vm.Sort = Gemt2PrintOptionDialogViewModel.SortOrder.Tg1;
        else if (RbSortTg2.IsChecked == true) Vm.Sort = Gemt2PrintOptionDialogViewModel.SortOrder.Tg2;
        else Vm.Sort = Gemt2PrintOptionDialogViewModel.SortOrder.Name;
    }

    private void PrintBtn_Click(object sender, RoutedEventArgs e)
    {
        UserResult = Result.Print;
        // Setting DialogResult closes a window opened with ShowDialog and makes that call return
        // true.
        DialogResult = true;
    }

    private void SaveSettingsBtn_Click(object sender, RoutedEventArgs e)
    {
        // Stored as integers that the constructor casts back to the same enums.
        var settings = new Gemt2PrintSettings
        {
            SumPos = (int)Vm.SumPos,
            Sort = (int)Vm.Sort
        };
        settings.Save();
        System.Windows.MessageBox.Show("설정이 저장되었습니다.", "설정저장", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        UserResult = Result.Cancel;
        DialogResult = false;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.F9: // 출력
                // Marks the key handled so it is not routed further.
                e.Handled = true;
                PrintBtn_Click(sender, new RoutedEventArgs());
                break;
            case Key.F11: // 설정저장
                e.Handled = true;
                SaveSettingsBtn_Click(sender, new RoutedEventArgs());
                break;
            case Key.F12: // 닫기
                e.Handled = true;
                CloseBtn_Click(sender, new RoutedEventArgs());
                break;
        }
    }
}
