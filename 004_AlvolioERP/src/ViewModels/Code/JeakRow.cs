/*
 * One editable person code row whose three string properties notify bindings on change and start
 * empty.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Code;

public partial class JeakRow : ObservableObject
{
    [ObservableProperty] private string _code = "";
    [ObservableProperty] private string _id = "";
    [ObservableProperty] private string _jname = "";
}
