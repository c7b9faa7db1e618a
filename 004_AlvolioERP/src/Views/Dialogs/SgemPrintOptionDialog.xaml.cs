/*
 * Lets the user choose period, sum position and sort order before printing, starting from the
 * saved settings, and hands the choices back through Vm and UserResult. The constructor casts the
 * stored integers to the view-model enums and checks the matching radio buttons. Each Checked
 * handler then writes the checked button back into Vm. Print and Close set UserResult and
 * DialogResult, Save writes Vm to the store without closing, and F9, F11 and F12 run those same
 * three actions.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.ViewModels.Dialogs;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage  = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace Alvolio.ERP.Views.Dialogs;

/// <summary>인쇄 시 항목 선택 다이얼로그.</summary>
public partial class SgemPrintOptionDialog : Window
{
    public enum Result { Print, Cancel }

    public SgemPrintOptionDialogViewModel Vm { get; }
    /// <summary>
    /// Starts as Cancel, so closing from the title bar reports Cancel.
    /// </summary>
    public Result UserResult { get; private set; } = Result.Cancel;

    public SgemPrintOptionDialog(string recent3RangeText)
    {
        Vm = new SgemPrintOptionDialogViewModel { Recent3RangeText = recent3RangeText };
        var persisted = SgemPrintSettings.Load();
        // The casts are unchecked; a stored number with no case below falls to the default button,
        // and checking it raises its Checked handler, which overwrites Vm with Recent3Months,
        // LastRow or Code.
        var period  = (SgemPrintOptionDialogViewModel.PeriodOption)persisted.Period;
        var sumPos  = (SgemPrintOptionDialogViewModel.SumPosition)persisted.SumPos;
        var sortOrd = (SgemPrintOptionDialogViewModel.SortOrder)persisted.Sort;
        Vm.Period = period;
        Vm.SumPos = sumPos;
        Vm.Sort = sortOrd;
        DataContext = Vm;

        InitializeComponent();

        // RadioButton의 Content를 코드에서 설정 (XAML Binding 없이)
        RbRecent3.Content = $"최근 3개월 ({recent3RangeText})";

        (period switch
        {
            SgemPrintOptionDialogViewModel.PeriodOption.Quarter4 => RbQuarter4,
            _ => RbRecent3,
        }).IsChecked = true;

        (sumPos == SgemPrintOptionDialogViewModel.SumPosition.EachPage ? RbSumEach : RbSumLast)
            .IsChecked = true;

        (sortOrd switch
        {
            SgemPrintOptionDialogViewModel.SortOrder.Name => RbSortName,
            SgemPrintOptionDialogViewModel.SortOrder.AmountDesc => RbSortAmount,
            _ => RbSortCode,
        }).IsChecked = true;
    }

    /// <summary>
    /// The guard skips events raised while Vm or the named buttons are unassigned; if neither
    /// period button is checked, the current value stays.
    /// </summary>
    private void Period_Checked(object sender, RoutedEventArgs e)
    {
        if (Vm == null || RbRecent3 == null) return;
        Vm.Period = RbRecent3.IsChecked == true
            ? SgemPrintOptionDialogViewModel.PeriodOption.Recent3Months
            : RbQuarter4.IsChecked == true
                ? SgemPrintOptionDialogViewModel.PeriodOption.Quarter4
                : Vm.Period;
    }

    private void SumPos_Checked(object sender, RoutedEventArgs e)
    {
        if (Vm == null || RbSumEach == null) return;
        // Anything other than RbSumEach being checked yields LastRow.
        Vm.SumPos = RbSumEach.IsChecked == true
            ? SgemPrintOptionDialogViewModel.SumPosition.EachPage
            : SgemPrintOptionDialogViewModel.SumPosition.LastPage;
    }

    private void Sort_Checked(object sender, RoutedEventArgs e)
    {
        if (Vm == null || RbSortCode == null) return;
        Vm.Sort = RbSortCode.IsChecked == true
            ? SgemPrintOptionDialogViewModel.SortOrder.Code
            : RbSortName.IsChecked == true
                ? SgemPrintOptionDialogViewModel.SortOrder.Name
                : RbSortAmount.IsChecked == true
                    ? SgemPrintOptionDialogViewModel.SortOrder.AmountDesc
                    : Vm.Sort;
    }

    /// <summary>
    /// Setting DialogResult closes a window opened with ShowDialog and makes it return true; the
    /// choices are not saved here.
    /// </summary>
    private void PrintBtn_Click(object sender, RoutedEventArgs e)
    {
        UserResult = Result.Print;
        DialogResult = true;
    }

    private void SaveSettingsBtn_Click(object sender, RoutedEventArgs e)
    {
        // Stores the enums as the integers the constructor casts back on the next open.
        var settings = new SgemPrintSettings
        {
            Period = (int)Vm.Period,
            SumPos = (int)Vm.SumPos,
            Sort   = (int)Vm.Sort,
        };
        settings.Save();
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
        // Marking the key handled stops further routing; other keys pass through untouched.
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
