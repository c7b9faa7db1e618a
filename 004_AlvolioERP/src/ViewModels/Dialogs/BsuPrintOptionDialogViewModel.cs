/*
 * Holds the statement print choices, sort order and total position, as bindable properties; totals
 * start on the last page and sorting starts at Name, the first enum member.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Dialogs;

/// <summary>
/// 거래명세표 출력 옵션 다이얼로그 ViewModel
/// </summary>
public partial class BsuPrintOptionDialogViewModel : ObservableObject
{
    /// <summary>기간 표시 (읽기 전용)</summary>
    public string PeriodText { get; set; } = "";

    /// <summary>정렬</summary>
    [ObservableProperty]
    private SortOrder
        _sort;

    /// <summary>합계 위치</summary>
    [ObservableProperty]
    private SumPosition _sumPos = SumPosition.LastPage;

    /// <summary>
    /// Name is first, so it is the default value of _sort.
    /// </summary>
    public enum SortOrder { Name, Qty, Sum }
    public enum SumPosition { EachPage, LastPage }
}
