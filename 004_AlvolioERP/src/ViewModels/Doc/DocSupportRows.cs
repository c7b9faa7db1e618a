/*
 * Holds grid row models for three list screens, plus a detail line and a combo item. The three
 * list rows derive from ObservableObject, so only a tick made through IsChecked raises change
 * notification. KenfRow and JumuRow turn their integer codes Vx and Gubu into text by indexing
 * static label arrays, and give an empty string for any code outside the array.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>
/// 견적용청구서 그리드의 1행 표시 모델.
/// </summary>
public sealed partial class KenfRow : ObservableObject
{
    /// <summary>
    /// Index 0 holds an empty string, so a Vx of 0 shows blank, the same as an out-of-range code.
    /// All rows share these arrays.
    /// </summary>
    private static readonly string[] VxLabels = ["", "청구", "포함", "없음", "수정"];
    private static readonly string[] KenfGubuLabels = ["발행", "계약", "판매", "보류", "취소"];

    /// <summary>
    /// The source generator turns this field into an IsChecked property that raises
    /// PropertyChanged. CheckSeq beside it is a plain property and raises nothing when set.
    /// </summary>
    [ObservableProperty] private bool _isChecked;

    public int CheckSeq { get; set; }
    public string Kday { get; set; } = "";
    public string Kcode { get; set; } = "";
    public string GereName { get; set; } = "";
    public string Tel { get; set; } = "";
    public string Htel { get; set; } = "";
    public string Fax { get; set; } = "";
    public string Bigo2 { get; set; } = "";
    public decimal Gs { get; set; }
    public decimal Vat { get; set; }
    /// <summary>
    /// Computed on every read with no notification, so a bound cell won't refresh if Gs or Vat
    /// change after display. For example, Gs 10000 and Vat 1000 give 11000.
    /// </summary>
    public decimal Tgs => Gs + Vat;
    public int Vx { get; set; }
    public int Gubu { get; set; }
    public string Bg2 { get; set; } = "";
    public string Bg1 { get; set; } = "";
    public string Bg { get; set; } = "";
    public string Juso { get; set; } = "";

    /// <summary>
    /// The bounds check stops a bad code from throwing. Vx 2 gives the third label, while -1 or 5
    /// give an empty string.
    /// </summary>
    public string VxLabel => Vx < 0 || Vx >= VxLabels.Length ? "" : VxLabels[Vx];
    public string GubuLabel => Gubu < 0 || Gubu >= KenfGubuLabels.Length ? "" : KenfGubuLabels[Gubu];
}

/// <summary>
/// 주문서 그리드의 1행 표시 모델.
/// </summary>
public sealed partial class JumuRow : ObservableObject
{
    private static readonly string[] VxLabels = ["", "청구", "포함", "없음", "수정"];
    /// <summary>
    /// Holds eight labels, so a Gubu of 5 to 7 has text here while the same value on KenfRow shows
    /// blank.
    /// </summary>
    private static readonly string[] JumuGubuLabels = ["의뢰", "계약", "주문", "보류", "취소", "도착", "배송", "완료"];

    [ObservableProperty] private bool _isChecked;

    public int CheckSeq { get; set; }
    public string Jday { get; set; } = "";
    public string Jcode { get; set; } = "";
    public string GereName { get; set; } = "";
    public string Tel { get; set; } = "";
    public string Htel { get; set; } = "";
    public string Fax { get; set; } = "";
    public string Bigo2 { get; set; } = "";
    public decimal Gs { get; set; }
    public decimal Vat { get; set; }
    public decimal Tgs => Gs + Vat;
    public int Vx { get; set; }
    public int Gubu { get; set; }
    public string Bg2 { get; set; } = "";
    public string Bg1 { get; set; } = "";
    public string Bg { get; set; } = "";
    public string Juso { get; set; } = "";

    public string VxLabel => Vx < 0 || Vx >= VxLabels.Length ? "" : VxLabels[Vx];
    public string GubuLabel => Gubu < 0 || Gubu >= JumuGubuLabels.Length ? "" : JumuGubuLabels[Gubu];
}

/// <summary>
/// 거래처(담당자) 그리드의 1행 표시 모델.
/// </summary>
public sealed partial class GereRow : ObservableObject
{
    [ObservableProperty] private bool _isChecked;

    public int CheckSeq { get; set; }
    public int Code { get; set; }
    public string Name { get; set; } = "";
    public string Tel { get; set; } = "";
    public string Htel { get; set; } = "";
    public string Fax { get; set; } = "";
    public string Gcode { get; set; } = "";
    public string Juso { get; set; } = "";
}

/// <summary>
/// 견적서/주문서/견적용청구서의 전표 상세행.
/// </summary>
public sealed class DetailRow
{
    public int SeqNo { get; set; }
    public int Scode { get; set; }
    public decimal Su { get; set; }
    public string Sname { get; set; } = "";
    public string Kug { get; set; } = "";
    public string Unit { get; set; } = "";
    public decimal Tg { get; set; }
    public decimal Tgem { get; set; }
    public string Bigo { get; set; } = "";
}

/// <summary>
/// 품목/거구 콤보 항목.
/// </summary>
public sealed class GeguItem
{
    public string Gcode { get; set; } = "";
    public string GName { get; set; } = "";

    /// <summary>
    /// Returning GName lets a ComboBox without DisplayMemberPath show the name instead of the type
    /// name.
    /// </summary>
    public override string ToString() => GName;
}
