/*
 * Holds the print choices for a single category group of the stock list, sort order and total
 * position, as bindable properties; totals start on the last page and sorting starts at Name, the
 * first enum member.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Dialogs;

/// <summary>
/// 재고목록표 단일 Gubun Group 출력 옵션 다이얼로그 ViewModel
/// VB: rgeaj11t2.frm 의 Combo1 SortIndex 선택 UI 이관
/// </summary>
public partial class Gemt2PrintOptionDialogViewModel : ObservableObject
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
    public enum SortOrder { Name, Tgs, Tg1, Tg2 }
    public enum SumPosition { EachPage, LastPage }
}
