/*
 * Holds one observable report row pairing CodeId and Jname with Ig and Tg amounts.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Report;

public partial class IboHenRow : ObservableObject
{
    [ObservableProperty] private string _codeId = "";
    [ObservableProperty] private string _jname = "";
    [ObservableProperty] private decimal _ig, _tg;
}
