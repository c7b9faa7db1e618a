/*
 * Holds the item row, company entry and search-grid row models. SetgItem chains its change hooks:
 * a change to Su or Dan recomputes Gem, a change to Gem recomputes VatAmt as a truncated tenth,
 * and any VatAmt change that does not come from that recomputation switches the row to manual,
 * after which Gem changes leave the tax alone. SetgSearchRow is a display row whose label
 * properties turn codes into text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alvolio.ERP.ViewModels.Doc;

// ══════════════════════════════════════════════════════════════════
// SetgItem — 품목 행 (ObservableObject)
// ══════════════════════════════════════════════════════════════════
public partial class SetgItem : ObservableObject
{
    [ObservableProperty] private string  _mm  = "";
    [ObservableProperty] private string  _dd  = "";
    [ObservableProperty] private string  _sku = "";
    [ObservableProperty] private decimal _su;
    [ObservableProperty] private decimal _dan;
    [ObservableProperty] private decimal _gem;
    [ObservableProperty] private decimal _vatAmt;

    /// <summary>이 행이 부가세 자동계산의 기준 행이면 true</summary>
    public bool IsVatDocOwner { get; set; } = true;
    /// <summary>
    /// Once set, this class never clears it; only outside code can return the row to automatic tax.
    /// </summary>
    public bool VatManual { get; set; }
    private bool _suppressManual;

    private void SetVatAuto(decimal v)
    {
        // The flag is raised only around the assignment so that the synchronous OnVatAmtChanged
        // can tell an automatic write from a user edit.
        _suppressManual = true;
        VatAmt = v;
        _suppressManual = false;
    }

    /// <summary>
    /// Gem is recomputed only when both values are nonzero; clearing either one keeps the previous
    /// Gem. Example: Su 3 and Dan 1500 give Gem 4500 and then VatAmt 450.
    /// </summary>
    partial void OnSuChanged(decimal value)     { if (Su != 0 && Dan != 0) Gem = Su * Dan; }
    partial void OnDanChanged(decimal value)    { if (Su != 0 && Dan != 0) Gem = Su * Dan; }
    /// <summary>
    /// The cast to long truncates toward zero: Gem 1234.5 gives 123, and Gem -15 gives -1.
    /// </summary>
    partial void OnGemChanged(decimal value)    { if (!VatManual && IsVatDocOwner) SetVatAuto((long)(value / 10)); }
    /// <summary>
    /// The generated setter calls this only when the value actually changes, so assigning the same
    /// VatAmt does not make the row manual.
    /// </summary>
    partial void OnVatAmtChanged(decimal value) { if (!_suppressManual) VatManual = true; }
}

// ══════════════════════════════════════════════════════════════════
// SetgCompany — 회사 콤보박스 항목
// ══════════════════════════════════════════════════════════════════
public class SetgCompany : ObservableObject
{
    public int    Com   { get; set; }
    public string CName { get; set; } = "";
    /// <summary>
    /// Com is zero-padded to two digits, so Com 5 shows as "05 " followed by the name.
    /// </summary>
    public override string ToString() => $"{Com:D2} {CName}";
}

// ══════════════════════════════════════════════════════════════════
// SetgSearchRow — 계산서 검색 그리드 행
// ══════════════════════════════════════════════════════════════════
public partial class SetgSearchRow : ObservableObject
{
    public int    Mgu        { get; set; }
    /// <summary>
    /// Only 21 gets the first label; every other value, 0 included, shows the second.
    /// </summary>
    public string MguLabel   => Mgu == 21 ? "발급" : "수취";
    public string Kno        { get; set; } = "";
    public int    Sno        { get; set; }
    public string Mday       { get; set; } = "";
    public string Cname      { get; set; } = "";
    public string Bname      { get; set; } = "";
    public string Bsaup      { get; set; } = "";
    public decimal Gem       { get; set; }
    public decimal Vat       { get; set; }
    public decimal Total     { get; set; }
    public string Bg         { get; set; } = "";
    public int    Gu         { get; set; }
    /// <summary>1=영수, 3=카드, 그 외=청구</summary>
    public string GuLabel    => Gu == 1 ? "영수" : "청구";
    public bool   IsCard     => Gu == 3;
    public int    Tbcy       { get; set; }
    public string TbcyLabel  => Tbcy == 1 ? "영세율" : "일반";
    public int    Tbgu       { get; set; }
    /// <summary>
    /// A code that is not in the map shows as the bare number, so 12 shows as "12".
    /// </summary>
    public string TbguLabel  => TbguMap.TryGetValue(Tbgu, out var s) ? s : Tbgu.ToString();
    public int    Xgu        { get; set; }
    public string Pubcode    { get; set; } = "";
    public string Issueid    { get; set; } = "";
    public string Tbtxt      { get; set; } = "";
    /// <summary>
    /// IsChecked is the only property that raises change notifications; the others are set once
    /// when the row is built.
    /// </summary>
    [ObservableProperty] private bool _isChecked;

    private static readonly Dictionary<int, string> TbguMap = new()
    {
        [0]="0.세금계산서등록",[1]="1.전송대기",[2]="2.전송처리",
        [3]="3.수신자 미승인",[4]="4.수신자 승인",[5]="5.수신자 반송",
        [6]="6.발행취소 요청",[7]="7.발행취소/전송오류",[8]="8.국세청 접수중",[9]="9.국세청 전송"
    };
}
