/*
 * Holds report print choices; the toolkit generates notifying Sort and SumPos properties from
 * these fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Dialogs;

public partial class WegaPrintOptionDialogViewModel : ObservableObject
{
    public enum SortOrder
    {
        DateAsc,
        DateDesc
    }

    public enum SumPosition
    {
        EachPage,
        LastPage
    }

    /// <summary>
    /// Left unset, so it starts at DateAsc, the enum's first value.
    /// </summary>
    [ObservableProperty] private SortOrder _sort;

    public string PeriodText { get; set; } = "";
    [ObservableProperty] private SumPosition _sumPos = SumPosition.LastPage;
}
