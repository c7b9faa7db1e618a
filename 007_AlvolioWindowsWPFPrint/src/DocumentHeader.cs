/*
 * Holds one document's header values as an immutable, value-compared record; the amounts are
 * decimal.
 */
using System;

namespace Alvolio.Windows.WPF.Print;
public sealed record DocumentHeader
{
    public DateTime DocDate      { get; init; }
    public int No1               { get; init; }
    public decimal Tgsum         { get; init; }
    public decimal Vat           { get; init; }
    public decimal Total         { get; init; }
    public string Memo           { get; init; } = "";
    /// <summary>
    /// KeepUntil is nullable, so it can be absent; DocDate, when unset, defaults to
    /// DateTime.MinValue.
    /// </summary>
    public DateTime? KeepUntil   { get; init; }
    public decimal PrevBalance   { get; init; }
    public decimal TodayBalance  { get; init; }
}
