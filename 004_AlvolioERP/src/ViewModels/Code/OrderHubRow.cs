/*
 * Order grid row; each field becomes a generated property that raises change notifications for the
 * bound grid.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Code;

public partial class OrderHubRow : ObservableObject
{
    [ObservableProperty] private string _jcode = "";
    [ObservableProperty] private string _jday  = "";
    [ObservableProperty] private decimal _jgs;
    [ObservableProperty] private string _bigo = "";
}
