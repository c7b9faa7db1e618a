namespace Alvolio.ERP.Services;

/// <summary>견적서 엑셀 양식 한 줄 (양식종류.txt: 명칭,템플릿파일,매핑파일,is_base).</summary>
public record KenfFormEntry(string DisplayName, string TemplateFile, string MappingFile, bool IsDefault);
