/*
 * Holds one product row for a grid. The toolkit's source generator turns each underscored field
 * into a public property that raises change notifications, which is why the class is partial.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Code;

/// <summary>품목 허브 그리드 행.</summary>
public partial class ProductHubRow : ObservableObject
{
    [ObservableProperty] private long    _code;
    /// <summary>
    /// String fields start empty rather than null, so bindings and string calls have a value before
    /// anything is assigned.
    /// </summary>
    [ObservableProperty] private string  _sname = "";
    [ObservableProperty] private string  _kug   = "";
    [ObservableProperty] private string  _unit  = "";
    [ObservableProperty] private decimal _cjg;        // 공장도가
    [ObservableProperty] private decimal _ig;         // 입고단가
    [ObservableProperty] private decimal _tg;         // 출고단가
    [ObservableProperty] private decimal _cjj;        // 재고수량
    [ObservableProperty] private string  _cbo = "";   // 바코드
    [ObservableProperty] private string  _gcode = ""; // 거래처코드
}
