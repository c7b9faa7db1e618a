/*
 * One material row of a house type: the hsan columns (formula, spec, section number) joined to the
 * mall's gs price. Dapper fills it by column name; Compute, the product pick and the sum pass then
 * change the quantity, price and store columns in place, so the grid is notified of each change.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.Models.House;

public partial class HouseMaterial : ObservableObject
{
    /// <summary>하우스코드</summary>
    public int Code { get; set; }
    /// <summary>순서 — 1000 의 배수는 섹션 합계 행</summary>
    public int N1 { get; set; }
    /// <summary>자재명</summary>
    public string Sn { get; set; } = "";
    /// <summary>규격 — @A0/@B1/@C0 행은 계산 때 길이가 바뀐다</summary>
    [ObservableProperty] private string _ku = "";
    /// <summary>단위</summary>
    public string Un { get; set; } = "";
    /// <summary>수량</summary>
    [ObservableProperty] private decimal _su;
    /// <summary>단가 (gs.tg)</summary>
    [ObservableProperty] private decimal _tg;
    /// <summary>금액 — 섹션 행은 소계</summary>
    [ObservableProperty] private decimal _gem;
    /// <summary>상품명 (gs.sname)</summary>
    [ObservableProperty] private string _sname = "";
    /// <summary>매장규격</summary>
    [ObservableProperty] private string _kug = "";
    /// <summary>매장단위</summary>
    [ObservableProperty] private string _unit = "";
    /// <summary>상품코드 — 없으면 단가 저장에서 빠진다</summary>
    [ObservableProperty] private int? _scode;
    /// <summary>원가</summary>
    [ObservableProperty] private decimal _ig;
    /// <summary>원가금액 (컬럼 igem)</summary>
    [ObservableProperty] private decimal _iGem;
    /// <summary>계산된 식</summary>
    [ObservableProperty] private string _gg = "";
    /// <summary>기본 수량</summary>
    public decimal Ds { get; set; }
    public string Bg { get; set; } = "";
    /// <summary>계산식 ({0}… 자리에 Dt 값)</summary>
    public string Gs { get; set; } = "";
    /// <summary>계산식 인자 (쉼표 구분)</summary>
    public string Dt { get; set; } = "";
    /// <summary>규격변환 플래그 (@A0, @B1, @C0)</summary>
    public string Gk { get; set; } = "";
    public string Dn { get; set; } = "";
}
