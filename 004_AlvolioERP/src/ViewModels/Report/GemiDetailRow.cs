/*
 * Holds one bindable detail row of text, integer and decimal fields whose generated properties
 * raise change notifications, so bound views refresh whenever any value is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Report;

public partial class GemiDetailRow : ObservableObject
{
    [ObservableProperty]
    private string _mday = "";

    [ObservableProperty]
    private int _no1;

    [ObservableProperty]
    private string _mguLabel = "";

    [ObservableProperty]
    private decimal _gs;

    [ObservableProperty]
    private decimal _ig;

    [ObservableProperty]
    private decimal _hms;

    [ObservableProperty]
    private string _bigo = "";
}
