/*
 * Three report types; Sum is zero and is the default value.
 */
namespace Alvolio.ERP.ViewModels.Report;

public enum SitReportType { Sum, Purchase, Sales }
