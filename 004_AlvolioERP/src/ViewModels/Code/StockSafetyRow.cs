/*
 * Holds one stock row with its shortage figure. The shortage is stored as assigned, not derived
 * from the stock quantity, so changing the stock leaves it unchanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Code;

/// <summary>재고/안전 행.</summary>
public partial class StockSafetyRow : ObservableObject
{
    [ObservableProperty] private int    _cno;
    [ObservableProperty] private string _cname = "";
    [ObservableProperty] private decimal _cjg;      // 공장도가
    [ObservableProperty] private decimal _cjj;      // 재고수량
    [ObservableProperty] private decimal _lack;     // 부족수량
}
