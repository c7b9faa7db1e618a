/*
 * VAT grid row; the fields become notifying properties, and GuLabel maps Mgu to a purchase or
 * sales label.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Code;

/// <summary>부가세 그리드 행 — 5 필드(GU/DAY/GS/VAT/BIGO).
/// GuLabel: 21=매출, 그 외=매입.</summary>
public partial class VatRow : ObservableObject
{
    /// <summary>
    /// The default 0 labels a new row as purchase until a code is set.
    /// </summary>
    [ObservableProperty] private int _mgu;
    [ObservableProperty] private string _vday = "";
    [ObservableProperty] private decimal _vgs;
    [ObservableProperty] private decimal _vvat;
    [ObservableProperty] private string _bigo = "";

    /// <summary>GU 표시 라벨 (매입/매출).</summary>
    public string GuLabel => Mgu == 21 ? "매출" : "매입";
}
