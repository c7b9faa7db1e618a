/*
 * Describes one permission row in which an empty or null Label marks the row as lazy. Setting
 * Label re-announces IsLazy, but only when the value actually changes, because SetProperty returns
 * false for an equal value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Setup;

public partial class PermissionItem : ObservableObject
{
    public int    PermId      { get; set; }
    public string FirstUsedAt { get; set; } = "";
    [ObservableProperty] private string _category    = "";
    public string Code        { get; set; } = "";
    [ObservableProperty] private string  _description = "";
    [ObservableProperty] private bool    _enabled     = true;

    private string? _label;
    public  string  Label    { get => _label!; set { if (SetProperty(ref _label, value)) OnPropertyChanged(nameof(IsLazy)); } }
    public  bool    IsLazy   => string.IsNullOrEmpty(Label);
}
