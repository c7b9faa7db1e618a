/*
 * Holds one customer's details as an immutable sealed record. Properties can only be set at
 * construction or through with-expressions, and two instances are equal when all their values
 * match.
 */
namespace Alvolio.Windows.WPF.Print;
public sealed record CustomerHeader
{
    public int Code      { get; init; }
    /// <summary>
    /// Each string property starts as "", so an unset field reads as empty rather than null.
    /// </summary>
    public string Cname  { get; init; } = "";
    public string Boss   { get; init; } = "";
    public string Bno    { get; init; } = "";
    public string Tel    { get; init; } = "";
    public string Fax    { get; init; } = "";
    public string Juso   { get; init; } = "";
    public string Email  { get; init; } = "";
    public string Bigo   { get; init; } = "";
    public string Bigo2  { get; init; } = "";
    public string Tcode  { get; init; } = "";
    public string Tname  { get; init; } = "";
}
