/*
 * Holds one trade history row for a grid, with generated change-notifying properties, plus a
 * read-only label derived from the trade code.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Code;

/// <summary>품목 상세 거래 행 (매입/매출).</summary>
public partial class ProdTradingRow : ObservableObject
{
    [ObservableProperty] private int    _mgu;    // 21=매출, 그 외=매입
    [ObservableProperty] private string _mday = "";
    [ObservableProperty] private int    _no1;
    [ObservableProperty] private string _gname   = "";
    [ObservableProperty] private decimal _su;    // 수량
    [ObservableProperty] private decimal _tg;    // 단가
    [ObservableProperty] private decimal _gem;   // 금액
    [ObservableProperty] private string _bigo    = "";

    /// <summary>
    /// Only 21 maps to the sale label; any other value, including 0 on a new row, maps to purchase.
    /// Changing Mgu raises notification for Mgu only, not for this label.
    /// </summary>
    public string GuLabel => Mgu == 21 ? "매출" : "매입";
}
