/*
 * Defines row types for the user, role and permission screens. Fields that the view may edit or
 * watch are observable properties and raise change notices. Ids, codes and counts are plain
 * properties, so later assignments to them do not refresh bound controls. PermissionGroup holds
 * permission rows together with a category key and a display label.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Setup;

public partial class UserRow : ObservableObject
{
    public int    UserId   { get; set; }
    public int    UserCode { get; set; }
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private bool   _isMaster;
    [ObservableProperty] private bool   _enabled = true;
    public int?   RoleId   { get; set; }
    [ObservableProperty] private string _roleName = "";
}

public partial class RoleRow : ObservableObject
{
    public int    RoleId          { get; set; }
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _description = "";
    /// <summary>
    /// PermissionCount is a plain property, so setting it after binding does not update the view.
    /// </summary>
    public int    PermissionCount { get; set; }
}

public partial class PermissionItemRow : ObservableObject
{
    public int    PermId { get; set; }
    public string Code   { get; set; } = "";
    public string Label  { get; set; } = "";
    public string Category { get; set; } = "";
    [ObservableProperty] private bool _isGranted;
}

public class PermissionGroup
{
    public string                       Category      { get; set; } = "";
    public string                       CategoryLabel { get; set; } = "";
    public List<PermissionItemRow>      Items         { get; set; } = [];
}
