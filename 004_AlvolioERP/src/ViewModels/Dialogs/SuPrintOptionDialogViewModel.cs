/*
 * Holds the period mode, split, total-position and sort choices for the stock status print. It
 * exposes two option labels whose wording depends on the period mode.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Dialogs;

/// <summary>
/// 재고상태표(Su) 인쇄 옵션 다이얼로그 ViewModel.
/// SuPrintOptionDialog.xaml 1:1 대응.
/// </summary>
public partial class SuPrintOptionDialogViewModel : ObservableObject
{
    /// <summary>기간 모드 변경 시 라벨도 같이 갱신되도록.</summary>
    [ObservableProperty] private SuPeriodMode _periodMode;

    /// <summary>
    /// Each arm names the one-page span for the mode. Any mode without an arm falls back to the
    /// bare label.
    /// </summary>
    public string RecentShortLabel => PeriodMode switch
    {
        SuPeriodMode.Yearly  => "옵션 A: 최근 3년 (1페이지)",
        SuPeriodMode.Monthly => "옵션 A: 최근 3개월 (1페이지)",
        SuPeriodMode.Daily   => "옵션 A: 최근 7일 (1페이지)",
        _ => "옵션 A"
    };

    /// <summary>
    /// Gives the full range and how many pages it is split into. For example, Monthly gives 12
    /// months in 4 pages of 3 months each.
    /// </summary>
    public string FullSplitLabel => PeriodMode switch
    {
        SuPeriodMode.Yearly  => "옵션 B: 6년 2분할 (페이지당 3년)",
        SuPeriodMode.Monthly => "옵션 B: 12개월 4분할 (페이지당 3개월)",
        SuPeriodMode.Daily   => "옵션 B: 28~31일 4~5분할 (페이지당 7일)",
        _ => "옵션 B"
    };

    /// <summary>
    /// The generated setter only announces PeriodMode. Without these two calls, bound labels would
    /// keep showing the previous mode's wording.
    /// </summary>
    partial void OnPeriodModeChanged(SuPeriodMode value)
    {
        OnPropertyChanged(nameof(RecentShortLabel));
        OnPropertyChanged(nameof(FullSplitLabel));
    }

    /// <summary>
    /// The split and sort choices raise no notifications beyond their own.
    /// </summary>
    [ObservableProperty] private SuPrintSplit _split;
    [ObservableProperty] private SumPosition _sumPos = SumPosition.LastPage;
    [ObservableProperty] private SortOrder _sort = SortOrder.Code;

    public enum SumPosition { EachPage, LastPage }
    public enum SortOrder { Code, Name, StockDesc }
}
