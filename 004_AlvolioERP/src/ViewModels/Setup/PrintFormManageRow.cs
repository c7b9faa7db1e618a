/*
 * Pairs a zoom scale with its label and holds one saved print form as a row; only its name,
 * default flag and item count notify the screen when changed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Setup;

public record ZoomOption(double Scale, string Label);

// ───────────────── PrintFormManageRow ──────────────
public partial class PrintFormManageRow : ObservableObject
{
    public int PfCode { get; init; }
    public string PfType { get; init; } = "";
    [ObservableProperty] private string _pfName = "";
    /// <summary>
    /// Unknown type codes fall back to the raw code. PfType is init-only, so this label never
    /// changes after creation.
    /// </summary>
    public string TypeLabel => PfType switch { "T"=>"거래명세서", "K"=>"견적서", "J"=>"주문서", _=>PfType };
    public string OrientLabel { get; init; } = "";
    [ObservableProperty] private bool _isDefault;
    [ObservableProperty] private int  _itemCount;
}
