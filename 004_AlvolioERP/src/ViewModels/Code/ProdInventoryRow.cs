/*
 * Holds one inventory status row with generated observable properties. The amount is stored as
 * assigned and is never recomputed here from price and quantity.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Code;

/// <summary>품목현황 행.</summary>
public partial class ProdInventoryRow : ObservableObject
{
    [ObservableProperty] private int     _cno;
    [ObservableProperty] private string  _cbo = "";
    [ObservableProperty] private decimal _cjg;       // 공장도가
    [ObservableProperty] private decimal _cjj;       // 수량
    [ObservableProperty] private decimal _cgem;      // 금액
}
