/*
 * Holds one observable report row of a name and four amounts; Total is Gs plus Vat.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Report;

public partial class IboTxRow : ObservableObject
{
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private decimal _gs, _vat, _ig, _dcg;
    public decimal Total => Gs + Vat;
}
