/*
 * Holds a code and its name; Display pads Com to two digits, so Com 7 shows as 07 followed by
 * Cname.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>프로세스 comcode 항목 (mssg 전용)</summary>
public class MssgComItem : ObservableObject
{
    public int    Com   { get; set; }
    public string Cname { get; set; } = "";
    public string Display => $"{Com:D2} {Cname}";
}
