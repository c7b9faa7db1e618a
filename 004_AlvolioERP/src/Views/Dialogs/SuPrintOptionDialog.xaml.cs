/*
 * Seeds the view model from saved settings, checks the matching radio buttons, and lets each
 * Checked handler copy the selection back into Vm. Print, Close and F9/F11/F12 behave as in the
 * buttons' handlers. The split choice is stored separately for yearly, monthly and daily reports,
 * and periodMode picks which one is read on open and written on save. Sum position and sort are
 * shared by all modes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Alvolio.ERP.ViewModels.Dialogs;
using SettingsType = Alvolio.ERP.Infrastructure.SuPrintSettings;

namespace Alvolio.ERP.Views.Dialogs;

public partial class SuPrintOptionDialog : Window
{
	public enum Result { Print, Cancel }
	public SuPrintOptionDialogViewModel Vm { get; }
	public Result UserResult { get; private set; } = Result.Cancel;

	public SuPrintOptionDialog(string rangeText, SuPeriodMode periodMode)
	{
		Vm = new SuPrintOptionDialogViewModel {
			PeriodMode = periodMode,
		};
		var settings = SettingsType.Load();
		// For example, Monthly reads MonthlySplit. A mode outside the three falls back to
		// RecentShort, and Save then writes no split for it.
		var split = periodMode switch {
			SuPeriodMode.Yearly => (SuPrintSplit)settings.YearlySplit,
			SuPeriodMode.Monthly => (SuPrintSplit)settings.MonthlySplit,
			SuPeriodMode.Daily => (SuPrintSplit)settings.DailySplit,
			_ => SuPrintSplit.RecentShort,
		};
		Vm.Split = split;
		Vm.SumPos = (SuPrintOptionDialogViewModel.SumPosition)settings.SumPos;
		Vm.Sort = (SuPrintOptionDialogViewModel.SortOrder)settings.Sort;
		DataContext = Vm;
		InitializeComponent();
		// A null or empty rangeText keeps the title set in XAML.
		if(!string.IsNullOrEmpty(rangeText))
			Title = "상품집계 인쇄 옵션 — " + rangeText;

		// Checking a button raises its Checked handler, which rewrites Vm from the buttons. A
		// stored split, sum position or sort that matches no case here therefore ends up as
		// RecentShort, Last or Code.
		if(split == SuPrintSplit.FullSplit)
			RbFullSplit.IsChecked = true;
		else
			RbRecentShort.IsChecked = true;

		if(Vm.SumPos == SuPrintOptionDialogViewModel.SumPosition.EachPage)
			RbSumEach.IsChecked = true;
		else
			RbSumLast.IsChecked = true;

		switch(Vm.Sort) {
		case SuPrintOptionDialogViewModel.SortOrder.Name:
			RbSortName.IsChecked = true;
			break;
		case SuPrintOptionDialogViewModel.SortOrder.StockDesc:
			RbSortStock.IsChecked = true;
			break;
		default:
			RbSortCode.IsChecked = true;
			break;
		}
	}

	private void Split_Checked(object sender, RoutedEventArgs e)
	{
		// Guards against Checked firing before Vm or the named buttons exist.
		if(Vm is null || RbRecentShort is null) return;
		// With only two buttons, anything other than RecentShort being checked means FullSplit.
		Vm.Split = RbRecentShort.IsChecked == true ? SuPrintSplit.RecentShort : SuPrintSplit.FullSplit;
	}

	private void SumPos_Checked(object sender, RoutedEventArgs e)
	{
		if(Vm is null || RbSumEach is null) return;
		Vm.SumPos = RbSumEach.IsChecked == true
			? SuPrintOptionDialogViewModel.SumPosition.EachPage
			: SuPrintOptionDialogViewModel.SumPosition.LastPage;
	}

	private void Sort_Checked(object sender, RoutedEventArgs e)
	{
		if(Vm is null || RbSortCode is null) return;
		if(RbSortCode.IsChecked == true)
			Vm.Sort = SuPrintOptionDialogViewModel.SortOrder.Code;
		else if(RbSortName.IsChecked == true)
			Vm.Sort = SuPrintOptionDialogViewModel.SortOrder.Name;
		else if(RbSortStock.IsChecked == true)
			Vm.Sort = SuPrintOptionDialogViewModel.SortOrder.StockDesc;
	}

	private void PrintBtn_Click(object sender, RoutedEventArgs e)
	{
		UserResult = Result.Print;
		DialogResult = true;
	}

	private void SaveSettingsBtn_Click(object sender, RoutedEventArgs e)
	{
		// Loads before changing so the other modes' splits survive. For example, saving from a
		// Daily dialog changes only DailySplit, plus SumPos and Sort.
		var settings = SettingsType.Load();
		switch(Vm.PeriodMode) {
		case SuPeriodMode.Yearly:
			settings.YearlySplit = (int)Vm.Split;
			break;
		case SuPeriodMode.Monthly:
			settings.MonthlySplit = (int)Vm.Split;
			break;
		case SuPeriodMode.Daily:
			settings.DailySplit = (int)Vm.Split;
			break;
		}
		settings.SumPos = (int)Vm.SumPos;
		settings.Sort = (int)Vm.Sort;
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
