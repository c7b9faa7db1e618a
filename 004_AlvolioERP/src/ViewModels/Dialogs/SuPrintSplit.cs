/*
 * Two print split choices; RecentShort is zero, the default value.
 */
namespace Alvolio.ERP.ViewModels.Dialogs;

public enum SuPrintSplit {
    RecentShort,
    FullSplit
}
