/*
 * Holds one bindable line item: the toolkit generator turns each marked field into a notifying
 * public property, and two amounts are computed on read from Su and the unit prices.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class TsanItem : ObservableObject
{
    /// <summary>
    /// Recomputed on every read, e.g. Su 3 and Tg 1500 give 4500; setting Su or Tg notifies it.
    /// </summary>
    public decimal Tgem   => Su * Tg;
    public decimal Igem   => Su * Ig;

    [ObservableProperty
]    private int _no1;
    [ObservableProperty] private string _sno = "";
    [ObservableProperty] private long   _scode;
    [ObservableProperty] private string _sname = "";
    [ObservableProperty] private string _kug = "";
    [ObservableProperty] private string _unit = "";
    /// <summary>
    /// Plain auto-properties: assigning them raises no change notification.
    /// </summary>
    public string MasterSname { get; set; } = "";
    public string MasterKug { get; set; } = "";
    public string MasterUnit { get; set; } = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Tgem)), NotifyPropertyChangedFor(nameof(Igem))] private decimal _su;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Tgem))] private decimal _tg;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Igem))] private decimal _ig;
    [ObservableProperty] private int    _cno;
    /// <summary>
    /// Prt starts at 1 rather than 0.
    /// </summary>
    [ObservableProperty] private int    _prt = 1;
    [ObservableProperty] private string _pbg = "";
    [ObservableProperty] private string _lotno = "";
    [ObservableProperty] private long   _idno;
    [ObservableProperty] private long   _icode;
    [ObservableProperty] private string _bg = "";
    [ObservableProperty] private string _bar = "";
}
