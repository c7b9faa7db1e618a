/*
 * One observable row of the order list; each generated property raises change notifications, so a
 * bound grid refreshes when a field is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>
/// 수주서 관리 리스트 한 줄
/// </summary>
public partial class JumuListRow : ObservableObject
{
    [ObservableProperty] private long _jcode;
    [ObservableProperty] private long _code;
    [ObservableProperty] private string _cname = "";
    [ObservableProperty] private string _jday = "";
    [ObservableProperty] private decimal _gs;
    [ObservableProperty] private decimal _vat;
    [ObservableProperty] private string _bg2 = "";
}
