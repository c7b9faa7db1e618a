/*
 * Holds one order search row as observable fields, each exposed through a generated property that
 * raises change notifications for WPF bindings, plus two read-only labels computed from the Gu and
 * Bex values.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.Models;

public partial class OrdbgSearchRow : ObservableObject
{
    /// <summary>
    /// Each field becomes a public property without the underscore and with a capital first letter,
    /// so _xkey becomes Xkey.
    /// </summary>
    [ObservableProperty] private string _xkey = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BexLabel))] private int    _bex;
    [ObservableProperty] private string _gcode = "";
    [ObservableProperty] private string _bdate = "";
    [ObservableProperty] private decimal _bsgem;
    [ObservableProperty] private decimal _bsu;
    [ObservableProperty] private string _bgu1 = "";
    [ObservableProperty] private string _bgu2 = "";
    [ObservableProperty] private decimal _bgem1;
    [ObservableProperty] private decimal _bgem2;
    [ObservableProperty] private decimal _bgem;
    [ObservableProperty] private bool   _igu;
    [ObservableProperty] private int    _no1;
    [ObservableProperty] private string _bzip = "";
    [ObservableProperty] private string _obno = "";
    [ObservableProperty] private string _bigo = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(GuLabel))] private int    _gu;
    [ObservableProperty] private string _jname = "";
    [ObservableProperty] private string _jtel = "";
    [ObservableProperty] private string _bname = "";
    [ObservableProperty] private string _btel = "";
    [ObservableProperty] private string _bjuso = "";
    [ObservableProperty] private string _bmsg = "";
    [ObservableProperty] private string _gname = "";
    [ObservableProperty] private long?  _scode;
    [ObservableProperty] private string _sname = "";
    [ObservableProperty] private int    _cn;
    [ObservableProperty] private bool   _isSelected;

    /// <summary>
    /// Computed on each read from Gu; a code with no entry, such as 4, falls back to its digits, so
    /// it shows "4".
    /// </summary>
    public string GuLabel => Gu switch
    {
        0 => "입금전",
        1 => "배송준비중",
        2 => "배송완료",
        3 => "포장중",
        5 => "회수중",
        6 => "취소완료",
        7 => "교환완료",
        _ => Gu.ToString()
    };

    /// <summary>
    /// Any nonzero Bex, negative included, shows the check mark; zero shows an empty string.
    /// </summary>
    public string BexLabel => Bex != 0 ? "✓" : "";
}
