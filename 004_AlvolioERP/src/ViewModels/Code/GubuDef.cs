namespace Alvolio.ERP.ViewModels.Code
{
    /// <summary>구분 등록 화면 한 개에 대응하는 정의 (메타데이터).</summary>
    public record GubuDef(
        string Key,           // 인덱스 키 ("gegu","sagu","jegu","segu","sag1"...)
        string TabLabel,      // 네비게이션 탭 헤더 Content
        string Table,         // DB 테이블명 (예: "gegu")
        string NameHeader,    // 이름 컬럼 헤더 (예: "거 래 처 구 분 명")
        string[]? RelatedMoves = null, // 참조 검사용 "다른테이블:참조컬럼"
        string CodeColumn = "gcode",  // 키 컬럼명
        string NameColumn = "gname"); // 이름 컬럼명
}
