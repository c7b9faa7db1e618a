/*
 * Two period types; Daily is zero and is the default value.
 */
namespace Alvolio.ERP.ViewModels.Report;

public enum SitPeriodType { Daily, Monthly }
