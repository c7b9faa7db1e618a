namespace Alvolio.ERP.Infrastructure;

/// <summary>
/// 거래 종류 PrfType 과 그 표시명·편집창 제목.
///
/// CalrirenSangPrt.mdb 의 ProgNo 테이블에 없던 구분이다 — 원본은 14개 상품전용
/// 테이블마다 판매명세서 1..4 가 하드코딩되어 거래명세서, 구매(세금)계산서,
/// 구매견적기록부, 주문서는 출력인쇄창 자체가 없었다. 여기서는 매입·매출
/// 어느 쪽 품목을 쓰든, 어느 거래 문서든 거래명세서·거래명세서2(비고2줄)·
/// 단일양식(양식2 고정)으로 인쇄가 가능하도록 하나의 테이블로 통합한다.
///
/// 제목은 거래마다 같은 슬롯(거래명세서1..N)으로 불렸지만, 제목창에서 직접
/// 입력받으므로 출력 시점의 문맥으로만 쓰인다.
/// </summary>
public static class PrintFormTypeRegistry
{
    /// <summary>도큐먼트 타입 표시명. PrintFormService.DocTypeLabel 대체.</summary>
    public static string LabelOf(string code)
        => All.FirstOrDefault(e => e.Code == code).Label ?? code;

    /// <summary>(PrfType, 화면 표시명). 트리의 순서가 곧 이 순서다.</summary>
    public static readonly IReadOnlyList<Entry> All = new[]
    {
        new Entry("T", "거래명세서"),
        new Entry("K", "견적서"),
        new Entry("J", "주문서"),
    };

    /// <param name="Code">T(거래), K(견적), J(주문).</param>
    public readonly record struct Entry(string Code, string Label);
}
