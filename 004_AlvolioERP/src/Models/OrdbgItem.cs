/*
 * The toolkit's source generator turns each [ObservableProperty] field into a public property that
 * raises change notifications; the computed label has no field of its own and relies on the two
 * hooks at the end to announce its changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.Models;

public partial class OrdbgItem : ObservableObject
{
    [ObservableProperty]
    private int _no;

    [ObservableProperty]
    private string _gcode = "";

    [ObservableProperty]
    private string _gName = "";

    /// <summary>
    /// Computed on every read: Gcode "A1" with GName "Bolt" gives "A1.Bolt", while an empty or null
    /// GName gives just "A1".
    /// </summary>
    public string GcodeDisplay => string.IsNullOrEmpty(GName) ? Gcode : $"{Gcode}.{GName}";

    /// <summary>발주단가 (원화)</summary>
    [ObservableProperty]
    private decimal _bsgem;

    [ObservableProperty]
    private string _bdate = "";

    /// <summary>발주외화납</summary>
    [ObservableProperty]
    private decimal _bgem1;

    /// <summary>발주환율납</summary>
    [ObservableProperty]
    private decimal _bgem2;

    /// <summary>발주O/P</summary>
    [ObservableProperty]
    private bool _igu;

    /// <summary>발주외화</summary>
    [ObservableProperty]
    private decimal _bgem;

    /// <summary>거래처번호(발주서)</summary>
    [ObservableProperty]
    private int _bex;

    /// <summary>발주단가 (외화단가)</summary>
    [ObservableProperty]
    private decimal _bsu;

    [ObservableProperty]
    private string _bgu1 = "";

    [ObservableProperty]
    private string _bgu2 = "";

    [ObservableProperty]
    private string _bgu3 = "";

    [ObservableProperty]
    private string _bgu4 = "";

    [ObservableProperty]
    private string _bgu5 = "";

    [ObservableProperty]
    private string _bgu6 = "";

    [ObservableProperty]
    private string _bgu = "";

    [ObservableProperty]
    private string _obno = "";

    [ObservableProperty]
    private string _bigo = "";

    /// <summary>
    /// The generator cannot see that GcodeDisplay depends on Gcode, so without this bound views
    /// would keep showing the old label.
    /// </summary>
    partial void OnGcodeChanged(string value) => OnPropertyChanged(nameof(GcodeDisplay));

    /// <summary>
    /// Same reason as the Gcode hook, for a change of name.
    /// </summary>
    partial void OnGNameChanged(string value) => OnPropertyChanged(nameof(GcodeDisplay));
}
