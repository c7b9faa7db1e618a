/*
 * Deal types InOut, Refund and All; InOut is the zero default.
 */
namespace Alvolio.ERP.ViewModels.Report;

public enum DealType { InOut, Refund, All }
