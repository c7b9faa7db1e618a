/*
 * Holds total-position and sort choices for the goods in/out print. PeriodText is display-only and
 * raises no change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Dialogs;

/// <summary>
/// 상품입출명세서(Sit) 인쇄 옵션 다이얼로그 ViewModel.
/// SitPrintOptionDialog.xaml 1:1 대응.
/// </summary>
public partial class SitPrintOptionDialogViewModel : ObservableObject
{
    /// <summary>산출기간 텍스트 표시용.</summary>
    public string PeriodText { get; set; } = "";

    /// <summary>합계 위치: 각 페이지 하단 / 마지막 페이지만</summary>
    [ObservableProperty] private SumPosition _sumPos = SumPosition.LastPage;

    /// <summary>정렬: 날짜 부터 / 날짜 역순</summary>
    [ObservableProperty] private SortOrder _sort = SortOrder.DateAsc;

    /// <summary>
    /// These enums are local to this class, so they are separate types from the same-named enums in
    /// the other option view models.
    /// </summary>
    public enum SumPosition { EachPage, LastPage }
    public enum SortOrder { DateAsc, DateDesc }
}
