/*
 * Keeps one report row as bindable values; the toolkit generates a public property for each marked
 * field that raises change notification, so bound WPF views refresh whenever a value is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;


namespace Alvolio.ERP.ViewModels.Report;

public partial class TsangDetailRow: ObservableObject
{
    /// <summary>
    /// Text fields start empty, not null, so a new row binds without null values.
    /// </summary>
    [ObservableProperty] private string _mgu = "";

    [ObservableProperty] private string _mday = "";

    [ObservableProperty] private long _code;

    [ObservableProperty] private string _name = "";

    [ObservableProperty] private long _scode;

    [ObservableProperty] private string _sname = "";

    [ObservableProperty] private string _kug = "";

    [ObservableProperty] private string _unit = "";

    /// <summary>
    /// Numeric fields start at zero and are each set independently.
    /// </summary>
    [ObservableProperty] private decimal _su;

    [ObservableProperty] private decimal _tg;

    [ObservableProperty] private decimal _tgem;

    [ObservableProperty] private string _pbg = "";
}
