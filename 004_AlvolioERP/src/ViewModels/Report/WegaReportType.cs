/*
 * Six report groupings; ByDate is zero and is the default value.
 */
namespace Alvolio.ERP.ViewModels.Report;

public enum WegaReportType { ByDate, ByCustomer, ByGroupProduct, ByProduct, ByCustomerSum, ByCustomerGroup }
