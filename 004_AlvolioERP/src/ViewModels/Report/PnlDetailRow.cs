/*
 * Defines two report row shapes: an immutable positional record for profit-and-loss lines, and a
 * mutable class whose generated properties raise change notifications so bound views refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Report;

/// <summary>
/// 손익계산서 상세표 행 모델
/// </summary>
public record PnlDetailRow(string Code, string Name, decimal DgAmt, decimal JgAmt);

/// <summary>
/// 당해연도 사업비상세표 행 모델
/// </summary>
public partial class SgemDetailRow : ObservableObject
{
    /// <summary>
    /// Each field becomes a generated public property, such as Su, that notifies on assignment.
    /// </summary>
    [ObservableProperty] private decimal _su;
    [ObservableProperty] private decimal _tg;
    [ObservableProperty] private decimal _gem;

    /// <summary>
    /// Text fields start empty, never null.
    /// </summary>
    [ObservableProperty] private string _mgu = "";
    [ObservableProperty] private string _mday = "";
    [ObservableProperty] private string _gereName = "";
    [ObservableProperty] private string _sName = "";
    [ObservableProperty] private string _kug = "";
    [ObservableProperty] private string _unit = "";
    [ObservableProperty] private string _pbg = "";
}
