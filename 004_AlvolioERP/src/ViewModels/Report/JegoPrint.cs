/*
 * Two print choices; StockAmount is zero and is the default value.
 */
namespace Alvolio.ERP.ViewModels.Report;

public enum JegoPrint { StockAmount, Shrink }
