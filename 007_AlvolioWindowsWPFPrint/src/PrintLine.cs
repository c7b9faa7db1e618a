/*
 * Holds one line item as an immutable, value-compared sealed record.
 */
namespace Alvolio.Windows.WPF.Print;
public sealed record PrintLine
{
    /// <summary>
    /// The string properties have no initializer, so any that are not set stay null, unlike in the
    /// header records.
    /// </summary>
    public string Sno   { get; init; }
    public string Sname { get; init; }
    public string Kug   { get; init; }
    public string Unit  { get; init; }
    /// <summary>
    /// Decimal fields that are not set default to zero.
    /// </summary>
    public decimal Su   { get; init; }
    public decimal Tg   { get; init; }
    public decimal Tgem { get; init; }
    public string Pbg   { get; init; }
    public string Bar   { get; init; }
    public string Bg    { get; init; }
    public decimal Ig   { get; init; }
    public int Qvx      { get; init; }
    public decimal Qvat { get; init; }
    public decimal Qgem { get; init; }
    public decimal Qsum { get; init; }
}
