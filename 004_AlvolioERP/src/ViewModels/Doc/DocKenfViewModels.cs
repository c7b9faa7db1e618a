/*
 * Two observable row types for WPF binding, each raising change notifications through fields the
 * toolkit generates into properties. KenfListRow holds plain values only. KsanItem derives its
 * Tgem total from Su and Tg, and compares the editable name, spec and unit against master values
 * the caller sets.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Alvolio.ERP.Helpers;
using Alvolio.ERP.Services;
using ClosedXML.Excel;
using ExcelDataReader;
using Alvolio.ERP.Views.Doc;

namespace Alvolio.ERP.ViewModels.Doc;

// ══════════════════════════════════════════════════════════
// KenfListRow
// ══════════════════════════════════════════════════════════
public partial class KenfListRow : ObservableObject
{
    [ObservableProperty] private long _kcode;
    [ObservableProperty] private long _code;
    [ObservableProperty] private string _cname       = "";
    [ObservableProperty] private string _kday        = "";
    [ObservableProperty] private decimal _gs;
    [ObservableProperty] private decimal _vat;
    [ObservableProperty] private string _bg2         = "";
}

// ══════════════════════════════════════════════════════════
// KsanItem
// ══════════════════════════════════════════════════════════
public partial class KsanItem : ObservableObject
{
    [ObservableProperty] private int _no1;
    [ObservableProperty] private string _sno      = "";
    [ObservableProperty] private long _scode;
    [ObservableProperty] private string _sname    = "";
    [ObservableProperty] private string _kug      = "";
    [ObservableProperty] private string _unit     = "";
    /// <summary>
    /// Su and Tg also raise PropertyChanged for Tgem, which has no backing field; without this a
    /// bound total would stay stale after an edit.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Tgem))]
    private decimal _su;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Tgem))]
    private decimal _tg;
    [ObservableProperty] private decimal _ig;
    [ObservableProperty] private decimal _stg;
    [ObservableProperty] private int _prt   = 1;
    [ObservableProperty] private string _pbg = "";
    [ObservableProperty] private string _bar = "";
    [ObservableProperty] private string _bo  = "";
    [ObservableProperty] private string _jum = "";

    /// <summary>
    /// These have no change notification and must be filled before the ForSave values are read, or
    /// any non-empty text counts as an override.
    /// </summary>
    public string MasterSname { get; set; } = "";
    public string MasterKug   { get; set; } = "";
    public string MasterUnit  { get; set; } = "";

    /// <summary>
    /// Example: Su 3 and Tg 1500 gives Tgem 4500.
    /// </summary>
    public decimal Tgem => Su * Tg;

    /// <summary>
    /// Empty text or text equal to the master yields "", so only a real override is kept; Sname
    /// "Bolt" with MasterSname "Bolt" saves "".
    /// </summary>
    public string SnameForSave => !string.IsNullOrEmpty(Sname) && Sname != MasterSname ? Sname : "";
    public string KugForSave   => !string.IsNullOrEmpty(Kug)   && Kug  != MasterKug   ? Kug  : "";
    public string UnitForSave  => !string.IsNullOrEmpty(Unit)  && Unit != MasterUnit  ? Unit : "";
}
