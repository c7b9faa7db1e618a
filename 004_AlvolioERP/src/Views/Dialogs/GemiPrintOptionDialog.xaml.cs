/*
 * Lets the user pick sort order and paper orientation for the accounts list print, and shows the
 * already chosen purchase/sales type and account filters as text. The constructor sets the radio
 * buttons from the view model, and each button writes its choice back to the view model when
 * checked. Print and Close end the dialog through DialogResult and record UserResult, while Save
 * Settings copies the view model into GemiPrintSettings without closing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.ViewModels.Dialogs;

namespace Alvolio.ERP.Views.Dialogs;

public partial class GemiPrintOptionDialog : Window
{
    public enum Result { Print, Cancel }

    public GemiPrintOptionViewModel Vm { get; }
    /// <summary>
    /// Stays Cancel unless Print is chosen, so closing by the title bar also reads as Cancel.
    /// </summary>
    public Result UserResult { get; private set; } = Result.Cancel;

    public GemiPrintOptionDialog(GemiPrintOptionViewModel vm)
    {
        Vm = vm;
        DataContext = vm;
        InitializeComponent();

        // 구분 텍스트
        TbGubun.Text = vm.IsPurchase ? "매입 (mgu=11)" : "매출 (mgu=21)";

        // 거래구분 텍스트
        var gereParts = new List<string>();
        if (vm.IncludeAll) gereParts.Add("모든거래처 포함");
        // A range is listed only when the filter is on and both ends are set; with nothing listed,
        // the text falls back to the default wording.
        if (vm.UseGubunFilter && vm.GubunFrom != null && vm.GubunTo != null)
            gereParts.Add("구분: " + vm.GubunFrom.Display + " ~ " + vm.GubunTo.Display);
        TbGereGubun.Text = gereParts.Count > 0 ? string.Join(", ", gereParts) : "기본 (전체)";

        // 정렬 라디오 초기화
        switch (vm.Sort)
        {
            case GemiPrintOptionViewModel.SortOrder.Code:    RbSortCode.IsChecked = true;    break;
            case GemiPrintOptionViewModel.SortOrder.Gubun:   RbSortGubun.IsChecked = true;   break;
            case GemiPrintOptionViewModel.SortOrder.Balance: RbSortBalance.IsChecked = true;  break;
            // Any sort value without its own case, including Name, checks the name button.
            default:                                         RbSortName.IsChecked = true;    break;
        }

        // 가로/세로 라디오 초기화
        if (vm.Orientation == GemiPrintOptionViewModel.PrintOrientation.Portrait)
            RbPortrait.IsChecked = true;
        else
            RbLandscape.IsChecked = true;
    }

    private void Sort_Checked(object sender, RoutedEventArgs e)
    {
        // Checked also fires when the constructor sets a button. This guard returns if that
        // happens before Vm or the named buttons are assigned. The handler reads the buttons
        // rather than the sender, and if none is checked, Vm.Sort keeps its value.
        if (Vm == null || RbSortName == null) return;
        if (RbSortName.IsChecked == true)      Vm.Sort = GemiPrintOptionViewModel.SortOrder.Name;
        else if (RbSortCode.IsChecked == true)    Vm.Sort = GemiPrintOptionViewModel.SortOrder.Code;
        else if (RbSortGubun.IsChecked == true)   Vm.Sort = GemiPrintOptionViewModel.SortOrder.Gubun;
        else if (RbSortBalance.IsChecked == true) Vm.Sort = GemiPrintOptionViewModel.SortOrder.Balance;
    }

    private void Orient_Checked(object sender, RoutedEventArgs e)
    {
        if (Vm == null || RbLandscape == null) return;
        // Any state other than the landscape button being checked maps to Portrait.
        Vm.Orientation = RbLandscape.IsChecked == true
            ? GemiPrintOptionViewModel.PrintOrientation.Landscape
            : GemiPrintOptionViewModel.PrintOrientation.Portrait;
    }

    private void PrintBtn_Click(object sender, RoutedEventArgs e)
    {
        UserResult = Result.Print;
        DialogResult = true;
    }

    private void SaveSettingsBtn_Click(object sender, RoutedEventArgs e)
    {
        // Enum values are stored as integers, so reordering SortOrder or PrintOrientation members
        // would change what saved settings mean. A missing range end is saved as an empty code.
        var s = new GemiPrintSettings
        {
            IsPurchase      = Vm.IsPurchase,
            IncludeAll      = Vm.IncludeAll,
            UseGubunFilter  = Vm.UseGubunFilter,
            GubunFromCode   = Vm.GubunFrom?.GCode ?? "",
            GubunToCode     = Vm.GubunTo?.GCode ?? "",
            Sort            = (int)Vm.Sort,
            Orientation          = (int)Vm.Orientation,
            ShowHtelInPhone      = Vm.ShowHtelInPhone,
            ShowHtelInBigo       = Vm.ShowHtelInBigo,
            ShowGereBigoInBigo   = Vm.ShowGereBigoInBigo
        };
        s.Save();
        MessageBox.Show("설정이 저장되었습니다.", "설정저장", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        UserResult = Result.Cancel;
        DialogResult = false;
    }

    // ── 키보드 단축키: 출력(F9), 설정저장(F11), 닫기(F12) ──
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.F9:
                // Marking the key handled stops further routing once the matching button handler
                // runs.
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
