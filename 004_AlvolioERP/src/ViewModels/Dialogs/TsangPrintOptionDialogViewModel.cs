/*
 * Holds period, total-position and sort choices for the customer balance print. It adds a custom
 * month range used with the Custom period.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Dialogs;

/// <summary>
/// 거래처별잔액(Tsang) 인쇄 옵션 다이얼로그 ViewModel.
/// TsangPrintOptionDialog.xaml 1:1 대응.
/// </summary>
public partial class TsangPrintOptionDialogViewModel : ObservableObject
{
    /// <summary>"최근 3개월" 옵션의 실측 기간 텍스트 (예: "(202603~202606)").</summary>
    public string Recent3RangeText { get; set; } = "";

    /// <summary>데이터 기간</summary>
    [ObservableProperty] private PeriodOption _period = PeriodOption.Recent3Months;

    /// <summary>합계 위치: 각 페이지 하단 / 마지막 페이지만</summary>
    [ObservableProperty] private SumPosition _sumPos = SumPosition.LastPage;

    /// <summary>정렬</summary>
    [ObservableProperty] private SortOrder _sort = SortOrder.Code;

    /// <summary>직접 선택 시작월</summary>
    [ObservableProperty] private DateTime _customStart = DateTime.Today.AddMonths(-2);

    /// <summary>직접 선택 종료월</summary>
    [ObservableProperty] private DateTime _customEnd = DateTime.Today;

    /// <summary>
    /// CustomStart and CustomEnd are computed once, when the object is created. The default custom
    /// range is therefore the creation month and the two months before it.
    /// </summary>
    public enum PeriodOption { Recent3Months, Quarter4, Custom }
    public enum SumPosition { EachPage, LastPage }
    public enum SortOrder { Code, Name, Balance }
}
