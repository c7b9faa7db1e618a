/*
 * Content of a tab whose menu tag has no screen: MainViewModel.OpenTab shows it with the tag and
 * title so the menu entry still opens something.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels;

public partial class TabPlaceholderViewModel : ObservableObject
{
    [ObservableProperty] private string _key = "";
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _message = "";
}
