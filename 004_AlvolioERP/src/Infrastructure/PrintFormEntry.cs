/*
 * Describes one row of the print form list: its id, whether it is a built-in standard form, its
 * name, and the code and type to give a newly created form. Label puts a star before standard
 * forms, and ToString returns Label so list controls show that text.
 */
namespace Alvolio.ERP.Infrastructure;

/// <summary>
/// 인쇄 형태 목록의 한 줄. CalrirenSangPrt.mdb 의 ProgNo 테이블에 해당한다.
///
/// 원본은 거래별 점보양식(판매명세서1..4 → ⑧단일양식 고정 → ⑨.. 사용자정의)
/// 하나뿐이었고 번호도 1..4 만 고정값으로 박혀 있었다. ERP 는 거래 종류마다
/// 여러 형태를 두고 사용자가 이름붙여 추가할 수 있게 일반화한다.
/// </summary>
public class PrintFormEntry
{
    /// <summary>0 = 내장 형태. 1 이상이면 ProgNo.Pf.</summary>
    public int PfId { get; init; }

    /// <summary>표준(★) 여부. 삭제·이름변경 불가, 출력폼설정 초기화의 대상.</summary>
    public bool IsDefault { get; init; }

    /// <summary>IsDefault 가 true 일 때만 의미가 있다. 'printform.*'</summary>
    public string? BuiltinId { get; init; }

    public string PfName { get; init; } = "";

    // -- 신규생성(다른 거래 형태에서 가져오기) --
    // 새 형태의 PfCode·PfType. 다른 형태의 PfCode 를 그대로 넘기면 새 형태의
    // 품목들이 그 형태 소속으로 묶인다. PfType 을 안 옮기면 품목 삭제·저장이 빠진다.

    public int NewPfCode { get; init; }

    public string? NewPfType { get; init; }

    public string Label => IsDefault ? $"★ {PfName}" : PfName;

    public override string ToString() => Label;
}
