/*
 * Holds the row and list-item types that the voucher search screen binds to. MtigSearchRow raises
 * change notification only for IsChecked, so ticks reach the view, while FillRows sets its other
 * values once.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class MtigSearchRow : ObservableObject
{
    [ObservableProperty] private bool _isChecked;
    /// <summary>
    /// Stays 0 while unticked; the search view model assigns it, never the row itself.
    /// </summary>
    public int CheckSeq { get; set; }
    public string Mday { get; set; } = "";
    public long No1 { get; set; }
    public long Code { get; set; }
    public string Cname { get; set; } = "";
    public string Tel { get; set; } = "";
    public string Hp { get; set; } = "";
    public decimal Gs { get; set; }
    public decimal Vat { get; set; }
    public decimal Total { get; set; }
    public decimal Ig { get; set; }
    public decimal Hms { get; set; }
    public string Bigo { get; set; } = "";
}

public class MtigCompanyItem
{
    public int Com { get; set; }
    public string CName { get; set; } = "";
    public string Display => $"{Com}. {CName}";
}

public class WarehouseItem : ObservableObject
{
    public int Cno { get; set; }
    public string Cname { get; set; } = "";
    /// <summary>
    /// D2 pads the number to two digits, so Cno 7 shows as 07.
    /// </summary>
    public string Display => $"{Cno:D2} {Cname}";
}
