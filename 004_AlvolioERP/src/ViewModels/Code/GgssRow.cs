/*
 * Period-transaction grid row; each field becomes a generated property that raises change
 * notifications, and empty-string defaults keep text cells non-null.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Code;

/// <summary>기간거래 그리드 행 — 6 필드(SCODE/MDAY/SNAME/KUG/UNIT/GEM).</summary>
public partial class GgssRow : ObservableObject
{
    [ObservableProperty] private int _scode;
    [ObservableProperty] private string _mday = "";
    [ObservableProperty] private string _sname = "";
    [ObservableProperty] private string _kug = "";
    [ObservableProperty] private string _unit = "";
    [ObservableProperty] private decimal _gem;
}
