/*
 * Two print choices; Basic is zero and is the default value.
 */
namespace Alvolio.ERP.ViewModels.Report;

public enum JjgPrint { Basic, MainSupplier }
