/*
 * Holds an observable count with four amounts; Total is recomputed from Gs and Vat.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Report;

public partial class IboSummary : ObservableObject
{
    [ObservableProperty] private int _cnt;
    [ObservableProperty] private decimal _gs, _vat, _ig, _dcg;
    public decimal Total => Gs + Vat;
}
