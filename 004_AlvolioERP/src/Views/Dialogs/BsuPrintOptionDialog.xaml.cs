/*
 * Lets the user choose subtotal placement and sort order for the customer daily report, starting
 * from the defaults saved in BsuPrintSettings. The radio buttons are the input, and their Checked
 * handlers copy each choice into the view model, which also supplies the period text through
 * DataContext. Print and Close set UserResult and DialogResult, which ends the modal dialog. Save
 * writes the current view model values as integers and leaves the dialog open, and F9, F11 and F12
 * call the same handlers.
 */
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.ViewModels.Dialogs;
using System.Windows;
using System.Windows.Input;

namespace Alvolio.ERP.Views.Dialogs;

/// <summary>
/// 거래처 일계표 인쇄 옵션 다이얼로그.
/// F9=인쇄, F11=설정저장, F12=닫기
/// </summary>
public partial class BsuPrintOptionDialog : Window
{
    /// <summary>
    /// UserResult starts as Cancel, so every way of closing other than Print reports Cancel.
    /// </summary>
    public enum Result { Print, Cancel }

    public BsuPrintOptionDialogViewModel Vm { get; }

    /// <summary>사용자 선택 결과 — 인쇄 클릭 시 Print, 그 외 Cancel.</summary>
    public Result UserResult { get; private set; } = Result.Cancel;

    public BsuPrintOptionDialog(string periodText)
    {
        // The view model and DataContext are set before InitializeComponent so the PeriodText
        // binding resolves on first load.
        Vm = new BsuPrintOptionDialogViewModel { PeriodText = periodText };

        // 저장된 기본값 복원
        var s = BsuPrintSettings.Load();
        // The saved integers are cast without a range check, and the radio setup below falls back
        // to Last and Name for any other value.
        var pos  = (BsuPrintOptionDialogViewModel.SumPosition)s.SumPos;
        var sort = (BsuPrintOptionDialogViewModel.SortOrder)s.Sort;
        Vm.SumPos = pos;
        Vm.Sort   = sort;
        DataContext = Vm;

        InitializeComponent();

        // 라디오버튼 초기화
        if (pos == BsuPrintOptionDialogViewModel.SumPosition.EachPage) RbSumEach.IsChecked = true;
        else                                                       RbSumLast.IsChecked = true;
        // Checking a button here fires Sort_Checked, which writes back to Vm: a saved Sort of 7
        // takes the default branch, checks RbSortName and leaves Vm.Sort as Name.
        switch (sort)
        {
            case BsuPrintOptionDialogViewModel.SortOrder.Qty: RbSortQty.IsChecked = true; break;
            case BsuPrintOptionDialogViewModel.SortOrder.Sum: RbSortSum.IsChecked = true; break;
            default:                                         RbSortName.IsChecked = true; break;
        }
    }

    /// <summary>RadioButton Checked 이벤트 → ViewModel 속성 동기화.</summary>
    private void SumPos_Checked(object sender, RoutedEventArgs e)
    {
        // Returns early while Vm or the radio fields are still null.
        if (Vm == null || RbSumEach == null) return;
        Vm.SumPos = RbSumEach.IsChecked == true
            ? BsuPrintOptionDialogViewModel.SumPosition.EachPage
            : BsuPrintOptionDialogViewModel.SumPosition.LastPage;
    }

    private void Sort_Checked(object sender, RoutedEventArgs e)
    {
        if (Vm == null || RbSortName == null || RbSortQty == null || RbSortSum == null) return;
        // Qty is tested before Sum, and any other state maps to Name.
        Vm.Sort = RbSortQty.IsChecked == true ? BsuPrintOptionDialogViewModel.SortOrder.Qty
                : RbSortSum.IsChecked == true ? BsuPrintOptionDialogViewModel.SortOrder.Sum
                : BsuPrintOptionDialogViewModel.SortOrder.Name;
    }

    private void PrintBtn_Click(object sender, RoutedEventArgs e)
    {
        UserResult = Result.Print;
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void SaveSettingsBtn_Click(object sender, RoutedEventArgs e)
    {
        // Saving does not close the dialog, and a later Print uses the same Vm values.
        new BsuPrintSettings { SumPos = (int)Vm.SumPos, Sort = (int)Vm.Sort }.Save();
        MessageBox.Show("설정이 저장되었습니다.", "설정저장",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        UserResult = Result.Cancel;
        DialogResult = false;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Any other key stays unhandled and continues to the focused control.
        switch (e.Key)
        {
            case Key.F9:
                e.Handled = true;
                PrintBtn_Click(sender, new RoutedEventArgs());
                break;
            case Key.F11:
                e.Handled = true;
                SaveSettingsBtn_Click(sender, new RoutedEventArgs());
                break;
            case Key.F12:
                e.Handled = true;
                CloseBtn_Click(sender, new RoutedEventArgs());
                break;
        }
    }
}
