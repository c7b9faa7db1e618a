/*
 * Holds one printable line as fields that the toolkit turns into properties raising change
 * notification, plus a computed line total.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class BarPrintItem : ObservableObject
{
    [ObservableProperty]
    private int _no1;
    [ObservableProperty]
    private long _scode;
    [ObservableProperty]
    private string _sname = "";
    [ObservableProperty]
    private string _kug = "";
    [ObservableProperty]
    private string _unit = "";
    [ObservableProperty]
    private decimal _su;
    [ObservableProperty]
    private decimal _ig;
    [ObservableProperty]
    private decimal _tg;
    [ObservableProperty]
    private int _prt;
    [ObservableProperty]
    private string _pbg = "";

    /// <summary>
    /// Recomputed on every read, so Su 3 and Tg 1.50 give 4.50.
    /// </summary>
    public decimal Gem => Su * Tg;
}
