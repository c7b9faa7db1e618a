/*
 * Holds one editable order line for a grid. Setting Su, Tg or Ig also raises change notifications
 * for the computed Tgem and Igem, because those have no backing fields of their own. The
 * SnameForSave, KugForSave and UnitForSave getters return the edited text only when it is
 * non-empty and differs from the matching Master value, which must be filled in first. For
 * example, Kug "M10" against MasterKug "M10" yields "".
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>
/// 수주서 산출(JSan) 행 - UI 표시/편집용
/// </summary>
public partial class JsanItem : ObservableObject
{
    [ObservableProperty] private int _no1;
    [ObservableProperty] private string _sno = "";
    [ObservableProperty] private long _scode;
    [ObservableProperty] private string _sname = "";
    [ObservableProperty] private string _kug = "";
    [ObservableProperty] private string _unit = "";
    /// <summary>
    /// Su feeds both computed amounts, so changing it notifies both; for example, Su 3 with Tg
    /// 1,500 gives Tgem 4,500.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(Tgem))]
    [NotifyPropertyChangedFor(nameof(Igem))]
    [ObservableProperty] private decimal _su;
    [NotifyPropertyChangedFor(nameof(Tgem))]
    [ObservableProperty] private decimal _tg;
    /// <summary>
    /// Ig affects only Igem; for example, Su 2 with Ig 800 gives Igem 1,600.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(Igem))]
    [ObservableProperty] private decimal _ig;
    [ObservableProperty] private int _prt = 1;
    [ObservableProperty] private string _pbg = "";

    /// <summary>
    /// 거래처금액 = 수량 × 거래처단가 (계산 컬럼)
    /// </summary>
    public decimal Tgem => Su * Tg;

    /// <summary>
    /// 매입처금액 = 수량 × 매입처단가 (계산 컬럼)
    /// </summary>
    public decimal Igem => Su * Ig;

    /// <summary>
    /// 마스터 품목명
    /// </summary>
    public string MasterSname { get; set; } = "";

    /// <summary>
    /// 마스터 규격
    /// </summary>
    public string MasterKug { get; set; } = "";

    /// <summary>
    /// 마스터 단위
    /// </summary>
    public string MasterUnit { get; set; } = "";

    /// <summary>
    /// 저장용 품명 (마스터와 같으면 빈 문자열)
    /// </summary>
    public string SnameForSave =>
        !string.IsNullOrEmpty(Sname) && Sname != MasterSname ? Sname : "";

    /// <summary>
    /// 저장용 규격
    /// </summary>
    public string KugForSave =>
        !string.IsNullOrEmpty(Kug) && Kug != MasterKug ? Kug : "";

    /// <summary>
    /// 저장용 단위
    /// </summary>
    public string UnitForSave =>
        !string.IsNullOrEmpty(Unit) && Unit != MasterUnit ? Unit : "";
}
