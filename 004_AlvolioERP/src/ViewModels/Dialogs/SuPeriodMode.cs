/*
 * Period modes Yearly, Monthly and Daily; Yearly is the zero default.
 */
namespace Alvolio.ERP.ViewModels.Dialogs;

public enum SuPeriodMode {
    Yearly,
    Monthly,
    Daily
}
