/*
 * Gives menu tag strings permission codes of the form category.action; callers look a tag up
 * before checking the code, and a tag missing from the table gets no code. Several tags share one
 * code, so a single granted code opens every screen mapped to it.
 */
namespace Alvolio.ERP.Services;

/// <summary>
/// 메뉴 노드의 Tag 에 부여할 권한 코드.
/// 등록되지 않은 메뉴는 권한 체크 없이 통과한다(점진 적용).
/// 새 메뉴를 추가하면 본 맵에 한 줄 추가.
/// </summary>
public static class MenuPermissionMap
{
    /// <summary>
    /// Keys use the default ordinal, case-sensitive comparison, so tags must match exactly. Entries
    /// go through the indexer, so a repeated key silently replaces the earlier value instead of
    /// throwing.
    /// </summary>
    public static readonly Dictionary<string, string> Map = new()
    {
        // ── MOASA/MOASAE 매출 화면 ──
        ["V_MTIG"] = "매출.조회",

        // ── MOASB 매입 ──
        ["V_MITG"] = "매입.조회",

        // ── MOASC 생산소모/창고이동 ──
        ["V_MSSG"] = "생산소모.조회",
        ["V_MSCC"] = "창고이동.조회",

        // ── MOASD 현금출금 ──
        ["V_HEN"]  = "현금.조회",
        ["V_HEN2"] = "현금.조회",

        // ── MOASE/MOASEE 견적 ──
        ["D_KENF"] = "견적.조회",

        // ── MOASF/MOASFF 주문 ──
        ["D_JUMU"] = "주문.조회",

        // ── MOASH/MOASHH 세금계산서 ──
        ["D_SEG"]  = "세금.조회",
        ["D_GES"]  = "세금.조회",

        // ── 기준 정보 ──
        ["C_GERE"] = "고객.조회",
        ["C_SANG"] = "상품.조회",
        ["C_ACCO"] = "계정.조회",
        ["C_GUBU"] = "구분.조회",
        ["C_DAM"]  = "담당자.조회",

        // fjlkup 공용 lookup — 기준정보에서 호출 시 구분 메뉴가 매핑됨
        // (단, fjlkup 의 일부 클릭은 매출 처리에서도 쓰이므로 호출자 ViewModel 단에서 우회 권장)
        ["LOOKUP_GERE"] = "고객.조회",
        ["LOOKUP_SANG"] = "상품.조회",

        // ── MOASJ 데이터 엑셀 in-out ──
        ["O_XLIN"]       = "주문배송.조회",
        ["O_MAIN"]       = "주문배송.조회",
        ["O_XLOUT"]      = "주문배송.조회",
        ["O_TRACK"]      = "주문배송.조회",
        ["O_SITE"]       = "주문배송.조회",
        ["O_FEE"]        = "주문배송.조회",

        // ── MOASR 세무보고서 ──
        ["R_VAT"]        = "세금.조회",
        ["R_GEMT2"]      = "세금.조회",
        ["R_RETURN"]     = "상품.조회",
        ["R_JAN"]        = "상품.조회",
        ["R_JJG"]        = "상품.조회",
        ["R_SIT"]        = "매출.조회",
        ["R_HSUM"]       = "매출.조회",
        ["R_SGEM"]       = "상품.조회",
        ["R_GUSON"]      = "상품.조회",
        ["R_SU"]         = "상품.조회",

        // ── MOASE/MOASEE 발주서 ──
        ["E_PORDER"]     = "주문배송.조회",
        ["E_POSP"]       = "주문배송.조회",
        ["E_JUMU"]       = "주문배송.조회",
        ["E_LABEL"]      = "매출.인쇄",
        ["E_BAR"]        = "상품.조회",

        // ── MOASQ 회계코드별 ──
        ["A_JEPO_SUM"]   = "회계인쇄.조회",
        ["A_ACCO_HIST"]  = "회계인쇄.조회",
        ["A_ACCO_BAL"]   = "회계인쇄.조회",
        ["A_JEPO_LIST"]  = "회계인쇄.조회",
        ["A_CASH_BOOK"]  = "회계인쇄.조회",
        ["A_DAY_SUM"]    = "회계인쇄.조회",
        ["A_TRIAL"]      = "회계인쇄.조회",
        ["A_PNL"]        = "회계인쇄.조회",
        ["A_BS"]         = "회계인쇄.조회",
    };

    /// <summary>
    /// An unmapped tag returns false with permCode set to null.
    /// </summary>
    public static bool TryGetPermission(string tag, out string? permCode) =>
        Map.TryGetValue(tag, out permCode);
}
