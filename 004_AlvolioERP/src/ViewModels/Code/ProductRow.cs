/*
 * Holds one editable product row; the toolkit's source generator turns each field into a public
 * property, such as Code or Sname, that raises change notifications for bound screens.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Code;

/// <summary>
/// 상품정보 행
/// </summary>
public partial class ProductRow : ObservableObject
{
    [ObservableProperty] private long _code;
    [ObservableProperty] private int _gcode;
    /// <summary>
    /// Strings start empty rather than null, so bindings see a value before a record loads.
    /// </summary>
    [ObservableProperty] private string _sname = "";
    [ObservableProperty] private string _kug = "";
    [ObservableProperty] private string _unit = "";
    [ObservableProperty] private string _jum = "";
    [ObservableProperty] private string _bar = "";
    [ObservableProperty] private decimal _ig;
    [ObservableProperty] private decimal _tg;
    [ObservableProperty] private decimal _cjj;
    [ObservableProperty] private decimal _cjg;
    [ObservableProperty] private decimal _cgem;
    [ObservableProperty] private string _cbo = "";
    [ObservableProperty] private string _bigo = "";
}
