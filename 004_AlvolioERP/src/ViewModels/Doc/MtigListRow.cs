/*
 * Holds one bindable transaction list row; the toolkit generator turns each marked field into a
 * public property that raises change notifications, and no value here is derived from another.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class MtigListRow : ObservableObject
{
    [ObservableProperty] private string _mday = "";
    [ObservableProperty] private long _no1;
    [ObservableProperty] private long _code;
    [ObservableProperty] private string _cname = "";
    [ObservableProperty] private decimal _gs;
    [ObservableProperty] private decimal _vat;
    [ObservableProperty] private decimal _ig;
    [ObservableProperty] private decimal _hms;
    [ObservableProperty] private string _bigo = "";
}
