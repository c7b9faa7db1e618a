namespace Alvolio.House.Cad;

/// <summary>제품 전반(코어·CLI·UI) 공용 문구. UI 항상 표시는 본 문구와 별개로 둘 수 있으나, 내용은 일치.</summary>
public static class HouseCadText
{
    /// <summary>AGENTS.md §3.4의 항상 표시 면책과 같은 의미(한 줄 동일). 변경 시 문서와 일치.</summary>
    public const string Disclaimer =
        "본 도면은 자재 산출용 개념도이며 구조 안전성 검토·인허가 도면이 아닙니다.";
}
