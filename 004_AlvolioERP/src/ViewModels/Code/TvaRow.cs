/*
 * Per-invoice VAT detail row; the fields become notifying properties, and GuLabel reads Mgu, so a
 * new row with Mgu 0 shows purchase.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Code;

/// <summary>계산서별 부가세 상세 그리드 행 — 4 필드(MGU/DAY/GEM/BG).</summary>
public partial class TvaRow : ObservableObject
{
    [ObservableProperty] private int _mgu;
    [ObservableProperty] private string _mday = "";
    [ObservableProperty] private decimal _gem;
    [ObservableProperty] private string _bg = "";

    /// <summary>GU 표시 라벨 (매입/매출).</summary>
    public string GuLabel => Mgu == 21 ? "매출" : "매입";
}
