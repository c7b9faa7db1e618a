/*
 * Defines data models: an init-only caller-ID record that can't change after it is built, a
 * settable four-field class, and a map marker whose position, highlight and display text notify
 * bound views when they change.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.Models;

/// <summary>
/// CID 수신 정보 불변 클래스.
/// </summary>
public sealed class CidCallInfo
{
    public int    C1         { get; init; }
    public string Phone      { get; init; } = "";
    public string Line       { get; init; } = "";
    public string Name       { get; init; } = "";
    public DateTime ReceivedAt { get; init; }
}

public sealed class ImgSang
{
    public string Gu { get; set; } = "";
    public string Fname { get; set; } = "";
    public int Scode { get; set; }
    public int Fsz { get; set; }
}

public partial class LocationMarker : ObservableObject
{
    /// <summary>좌표를 매핑하는 대상 시스템 번호(sang.scode)</summary>
    public long Scode { get; set; }

    /// <summary>
    /// The toolkit generates public Left, Top, IsHighlighted and Cbo properties from these fields,
    /// so bindings and code must use those names rather than the underscore fields.
    /// </summary>
    [ObservableProperty]
    private double _left;

    [ObservableProperty]
    private double _top;

    [ObservableProperty]
    private bool _isHighlighted;

    /// <summary>화면 표시용 텍스트</summary>
    [ObservableProperty]
    private string _cbo = "";
}
