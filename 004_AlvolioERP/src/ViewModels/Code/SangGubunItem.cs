/*
 * Pairs a category code with a name, and its ToString returns that name so a drop-down shows it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Code;

/// <summary>
/// 상품구분 콤보박스 항목
/// </summary>
public class SangGubunItem : ObservableObject
{
    public int Gcode { get; set; }

    public override string ToString() => Name;
    public string Name { get; set; } = "";
}
