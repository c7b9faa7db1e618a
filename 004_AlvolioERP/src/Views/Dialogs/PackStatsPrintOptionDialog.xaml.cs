/*
 * Shows a modal dialog that edits two pack statistics print choices: where totals go and the sort
 * order. The constructor loads the saved settings into Vm, then checks the matching radio buttons.
 * From then on, the Checked handlers keep Vm in step with the user's clicks. Print and Close set
 * UserResult and close the window, and Save stores the current choices without closing.
 */
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.ViewModels.Dialogs;
using System.Windows;
using System.Windows.Input;

namespace Alvolio.ERP.Views.Dialogs;

public partial class PackStatsPrintOptionDialog : Window
{
    public PackStatsPrintOptionViewModel Vm { get; }
    /// <summary>
    /// Starts as Cancel, so closing the window any way other than Print leaves Cancel for the
    /// caller.
    /// </summary>
    public Result UserResult { get; private set; } = Result.Cancel;

    public PackStatsPrintOptionDialog()
    {
        Vm = new PackStatsPrintOptionViewModel();

        // 저장된 설정 로드
        var settings = PackStatsPrintSettings.Load();
        // The stored ints are cast without a range check. An unknown value falls to the else or
        // default branch below, and checking that radio makes its handler overwrite Vm with
        // AllAtEnd or Code.
        var sumPos = (PackStatsPrintOptionViewModel.SumPosition)settings.SumPos;
        var sort = (PackStatsPrintOptionViewModel.SortOrder)settings.Sort;

        // ViewModel에 직접 대입 (RadioButton Checked 핸들러는 IsChecked=true 시에만 발화하므로 초기값 수동 설정)
        Vm.SumPos = sumPos;
        Vm.Sort = sort;

        DataContext = Vm;
        // A Checked event raised while the XAML is still loading returns early at the null checks
        // in the handlers.
        InitializeComponent();

        // RadioButton UI에 저장값 반영
        if (sumPos == PackStatsPrintOptionViewModel.SumPosition.EachPage)
            RbSumEach.IsChecked = true;
        else
            RbSumLast.IsChecked = true;

        switch (sort)
        {
            case PackStatsPrintOptionViewModel.SortOrder.Name:         RbSortName.IsChecked = true;      break;
            case PackStatsPrintOptionViewModel.SortOrder.PackCountDesc: RbSortPackCount.IsChecked = true; break;
            case PackStatsPrintOptionViewModel.SortOrder.PackSuDesc:    RbSortPackSu.IsChecked = true;    break;
            default:                                                    RbSortCode.IsChecked = true;      break;
        }
    }

    /// <summary>
    /// Both sum radios share this handler. It reads RbSumEach rather than sender, so either event
    /// yields the same value.
    /// </summary>
    private void SumPos_Checked(object sender, RoutedEventArgs e)
    {
        if (Vm == null || RbSumEach == null) return;
        Vm.SumPos = RbSumEach.IsChecked == true
            ? PackStatsPrintOptionViewModel.SumPosition.EachPage
            : PackStatsPrintOptionViewModel.SumPosition.LastPage;
    }

    /// <summary>
    /// If no sort radio is checked, Vm.Sort keeps its previous value.
    /// </summary>
    private void Sort_Checked(object sender, RoutedEventArgs e)
    {
        if (Vm == null || RbSortCode == null) return;
        if (RbSortCode.IsChecked == true)
            Vm.Sort = PackStatsPrintOptionViewModel.SortOrder.Code;
        else if (RbSortName.IsChecked == true)
            Vm.Sort = PackStatsPrintOptionViewModel.SortOrder.Name;
        else if (RbSortPackCount.IsChecked == true)
            Vm.Sort = PackStatsPrintOptionViewModel.SortOrder.PackCountDesc;
        else if (RbSortPackSu.IsChecked == true)
            Vm.Sort = PackStatsPrintOptionViewModel.SortOrder.PackSuDesc;
    }

    private void PrintBtn_Click(object sender, RoutedEventArgs e)
    {
        UserResult = Result.Print;
        // Setting DialogResult closes the modal window. UserResult is set first so it is ready
        // when ShowDialog returns.
        DialogResult = true;
    }

    private void SaveSettingsBtn_Click(object sender, RoutedEventArgs e)
    {
        // Stores the enums as ints, which the constructor casts back on the next open.
        new PackStatsPrintSettings
        {
            SumPos = (int)Vm.SumPos,
            Sort   = (int)Vm.Sort
        }.Save();

        MessageBox.Show("설정이 저장되었습니다.", "설정저장", MessageBoxButton.OK, MessageBoxImage.Information);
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
            case Key.F9: // 인쇄
                // Marking the key handled stops further routing. The button handler then runs as
                // if it had been clicked.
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

    public enum Result { Print, Cancel }
}
