/*
 * Holds one contact row; the toolkit generates a public property for each field, and those
 * properties raise change notifications for bound WPF controls.
 */
namespace Alvolio.ERP.ViewModels.Code;

using CommunityToolkit.Mvvm.ComponentModel;

public partial class DamRow : ObservableObject
{
    [ObservableProperty] private long _dam;
    /// <summary>
    /// String fields start empty rather than null, so a newly created row binds blanks instead of
    /// nulls.
    /// </summary>
    [ObservableProperty] private string _dname = "";
    [ObservableProperty] private string _djumu = "";
    [ObservableProperty] private string _dtel = "";
    [ObservableProperty] private string _dhtel = "";
    [ObservableProperty] private string _djuso = "";
    [ObservableProperty] private string _dupn = "";
    [ObservableProperty] private string _dbg = "";
}
