/*
 * Holds the packing statistics print choices, sort order and total position, as bindable
 * properties; totals start on the last page and sorting starts at Code.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Dialogs;

public partial class PackStatsPrintOptionViewModel : ObservableObject
{
    [ObservableProperty]
    private SortOrder  _sort;
    [ObservableProperty]
    private SumPosition _sumPos = SumPosition.LastPage;

    public enum SortOrder
    {
        Code,
        Name,
        PackCountDesc,
        PackSuDesc,
    }

    public enum SumPosition
    {
        EachPage,
        LastPage,
    }
}
