/*
 * One editable account code row; the toolkit generates a notifying public property from each
 * field, and every field starts as an empty string rather than null.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Code;

public partial class AccoRow : ObservableObject
{
    [ObservableProperty] private string _code = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _gubu1 = "";
    [ObservableProperty] private string _name1 = "";
    [ObservableProperty] private string _gubu = "";
    [ObservableProperty] private string _gubu2 = "";
    [ObservableProperty] private string _gubu3 = "";
}
