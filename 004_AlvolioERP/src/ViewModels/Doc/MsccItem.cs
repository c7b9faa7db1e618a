/*
 * Holds one editable line of an mscc document, with a code, name, spec, unit, quantity, unit price
 * and amount. Changes to Su or Tg only raise change notice for Tgem; the amount changes when
 * RecalcTgem runs. The Master-prefixed values are plain properties that do not raise change
 * notice.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class MsccItem : ObservableObject
{
    public int No1 { get; set; }
    public long Scode { get; set; }
    public decimal Ig { get; set; }

    [ObservableProperty] private string _sname = "";
    [ObservableProperty] private string _kug   = "";
    [ObservableProperty] private string _unit  = "";
    public string MasterSname { get; set; } = "";
    public string MasterKug { get; set; } = "";
    public string MasterUnit { get; set; } = "";

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Tgem))] private decimal _su;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Tgem))] private decimal _tg;
    [ObservableProperty] private decimal _tgem;

    public int Prt { get; set; } = 1;
    public string Pbg { get; set; } = "";

    public void RecalcTgem()
    {
        // Su 3 and Tg 1500 give 4500; if either is zero, Tgem keeps its old value.
        if (Su != 0 && Tg != 0)
            Tgem = Su * Tg;
    }

    /// <summary>
    /// Ig, Unit, Prt and Pbg are not checked, so a row with only these filled counts as empty.
    /// </summary>
    public bool IsEmpty =>
        Scode == 0 &&
        string.IsNullOrWhiteSpace(Sname) &&
        string.IsNullOrWhiteSpace(Kug) &&
        Su == 0 && Tg == 0;
}
