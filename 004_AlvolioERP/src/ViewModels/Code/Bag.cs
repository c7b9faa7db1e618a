/*
 * Grid row types whose [ObservableProperty] fields become generated public properties that raise
 * change notifications, so edits appear in bound WPF views. CodeItem is a plain class that builds
 * its selection-list text from its code and name.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Code;

public partial class ProdEstimateRow : ObservableObject
{
    [ObservableProperty] private string _kcode = "";
    [ObservableProperty] private string _kday = "";
    [ObservableProperty] private string _gname = "";

    /// <summary>
    /// Gem is stored on its own, and nothing here recomputes it when Su or Tg changes.
    /// </summary>
    [ObservableProperty] private decimal _su;
    [ObservableProperty] private decimal _tg;
    [ObservableProperty] private decimal _gem;

    [ObservableProperty] private string _bigo = "";
}

public partial class ProdOrderRow : ObservableObject
{
    [ObservableProperty] private string _jcode = "";
    [ObservableProperty] private string _jday = "";
    [ObservableProperty] private string _gname = "";

    [ObservableProperty] private decimal _su;
    [ObservableProperty] private decimal _tg;
    [ObservableProperty] private decimal _gem;

    [ObservableProperty] private string _bigo = "";
}

public partial class ObfeeRow : ObservableObject
{
    /// <summary>
    /// Su is an int in this row, not a decimal as in the production rows.
    /// </summary>
    [ObservableProperty] private int _su;
    [ObservableProperty] private decimal _gem;
    [ObservableProperty] private string _bg = "";
}

public partial class SangGgssRow : ObservableObject
{
    [ObservableProperty] private string _mday = "";
    [ObservableProperty] private long _code;
    [ObservableProperty] private string _gname = "";
    [ObservableProperty] private decimal _gem;
}

public sealed class CodeItem
{
    public string Gcode { get; set; } = "";
    public string Gname { get; set; } = "";

    /// <summary>
    /// Gcode "A1" and Gname "Bolt" give "A1 Bolt". An empty or null Gcode gives just the name, with
    /// no leading space.
    /// </summary>
    public string Display => string.IsNullOrEmpty(Gcode)
        ? Gname
        : $"{Gcode} {Gname}";
}
