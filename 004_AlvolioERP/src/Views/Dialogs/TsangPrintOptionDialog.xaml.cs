/*
 * Seeds the view model from saved settings, builds the window, then checks the radio buttons that
 * match. Each group's Checked handler then copies the selection back into Vm. Print and Close set
 * UserResult and DialogResult for the caller. Save stores Vm's choices as integers and keeps the
 * dialog open. F9, F11 and F12 call the same handlers as the buttons.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Alvolio.ERP.ViewModels.Dialogs;
using SettingsType = Alvolio.ERP.Infrastructure.TsangPrintSettings;

namespace Alvolio.ERP.Views.Dialogs;

public partial class TsangPrintOptionDialog : Window
{
	public enum Result { Print, Cancel }
	public TsangPrintOptionDialogViewModel Vm { get; }
	public Result UserResult { get; private set; } = Result.Cancel;

	public TsangPrintOptionDialog(string recent3RangeText)
	{
		Vm = new TsangPrintOptionDialogViewModel {
			Recent3RangeText = recent3RangeText,
		};
		var settings = SettingsType.Load();
		// Stored integers are cast without range checks. A value that matches no case lands in the
		// else or default branch below. Checking that button fires its handler, which overwrites
		// Vm, so an unmatched stored Sort ends up as Code.
		var period = (TsangPrintOptionDialogViewModel.PeriodOption)settings.Period;
		var sumPos = (TsangPrintOptionDialogViewModel.SumPosition)settings.SumPos;
		var sort = (TsangPrintOptionDialogViewModel.SortOrder)settings.Sort;
		Vm.Period = period;
		Vm.SumPos = sumPos;
		Vm.Sort = sort;
		DataContext = Vm;
		InitializeComponent();

		RbRecent3.Content = "최근 3개월 (" + recent3RangeText + ")";

		if (period == TsangPrintOptionDialogViewModel.PeriodOption.Quarter4)
			RbQuarter4.IsChecked = true;
		else
			RbRecent3.IsChecked = true;

		if(sumPos == TsangPrintOptionDialogViewModel.SumPosition.EachPage)
			RbSumEach.IsChecked = true;
		else
			RbSumLast.IsChecked = true;

		switch(sort) {
		case TsangPrintOptionDialogViewModel.SortOrder.Name:
			RbSortName.IsChecked = true;
			break;
		case TsangPrintOptionDialogViewModel.SortOrder.Balance:
			RbSortBalance.IsChecked = true;
			break;
		default:
			RbSortCode.IsChecked = true;
			break;
		}
	}

	private void Period_Checked(object sender, RoutedEventArgs e)
	{
		// Returns early while Vm or the named buttons are not yet assigned, which covers Checked
		// firing before the constructor has finished.
		if(Vm is null || RbRecent3 is null) return;
		if(RbRecent3.IsChecked == true)
			Vm.Period = TsangPrintOptionDialogViewModel.PeriodOption.Recent3Months;
		else if(RbQuarter4.IsChecked == true)
			Vm.Period = TsangPrintOptionDialogViewModel.PeriodOption.Quarter4;
	}

	private void SumPos_Checked(object sender, RoutedEventArgs e)
	{
		if(Vm is null || RbSumEach is null) return;
		Vm.SumPos = RbSumEach.IsChecked == true
			? TsangPrintOptionDialogViewModel.SumPosition.EachPage
			: TsangPrintOptionDialogViewModel.SumPosition.LastPage;
	}

	private void Sort_Checked(object sender, RoutedEventArgs e)
	{
		if(Vm is null || RbSortCode is null) return;
		if(RbSortCode.IsChecked == true)
			Vm.Sort = TsangPrintOptionDialogViewModel.SortOrder.Code;
		else if(RbSortName.IsChecked == true)
			Vm.Sort = TsangPrintOptionDialogViewModel.SortOrder.Name;
		else if(RbSortBalance.IsChecked == true)
			Vm.Sort = TsangPrintOptionDialogViewModel.SortOrder.Balance;
	}

	/// <summary>
	/// Setting DialogResult closes a window opened with ShowDialog; callers read UserResult for the
	/// outcome.
	/// </summary>
	private void PrintBtn_Click(object sender, RoutedEventArgs e)
	{
		UserResult = Result.Print;
		DialogResult = true;
	}

	private void SaveSettingsBtn_Click(object sender, RoutedEventArgs e)
	{
		// Each enum is saved as its integer value, which the constructor casts back on the next
		// open.
		var settings = new SettingsType {
			Period = (int)Vm.Period,
			SumPos = (int)Vm.SumPos,
			Sort = (int)Vm.Sort,
		};
		settings.Save();
		MessageBox.Show("설정이 저장되었습니다.", "설정저장", MessageBoxButton.OK, MessageBoxImage.Information);
	}

	private void CloseBtn_Click(object sender, RoutedEventArgs e)
	{
		UserResult = Result.Cancel;
		DialogResult = false;
	}

	private void Window_KeyDown(object sender, KeyEventArgs e)
	{
		// Handled stops further routing of these three keys; all other keys pass through
		// untouched.
		switch(e.Key) {
		case Key.F12:
			e.Handled = true;
			CloseBtn_Click(sender, new RoutedEventArgs());
			break;
		case Key.F9:
			e.Handled = true;
			PrintBtn_Click(sender, new RoutedEventArgs());
			break;
		case Key.F11:
			e.Handled = true;
			SaveSettingsBtn_Click(sender, new RoutedEventArgs());
			break;
		}
	}
}
