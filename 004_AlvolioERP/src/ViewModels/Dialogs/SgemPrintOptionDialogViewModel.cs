/*
 * Holds the period, total-position and sort choices for the sales-by-customer print, each
 * defaulting to the first option shown to the user.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Dialogs;

/// <summary>
/// 거래처별매출(Sgem) 인쇄 옵션 다이얼로그 ViewModel.
/// SgemPrintOptionDialog.xaml 1:1 대응.
/// </summary>
public partial class SgemPrintOptionDialogViewModel : ObservableObject
{
    /// <summary>데이터 기간</summary>
    [ObservableProperty] private PeriodOption _period = PeriodOption.Recent3Months;

    /// <summary>합계 위치</summary>
    [ObservableProperty] private SumPosition _sumPos = SumPosition.LastPage;

    /// <summary>정렬</summary>
    [ObservableProperty] private SortOrder _sort = SortOrder.Code;

    /// <summary>"최근 3개월" 옵션의 실측 기간 텍스트 (예: "(202607~202610)").</summary>
    public string Recent3RangeText { get; set; } = "";

    /// <summary>
    /// The nested enums are the value types of the bound properties. Recent3RangeText raises no
    /// change notification, so it must be set before the view reads it.
    /// </summary>
    public enum PeriodOption { Recent3Months, Quarter4 }
    public enum SumPosition { EachPage, LastPage }
    public enum SortOrder { Code, Name, AmountDesc }
}
