namespace Alvolio.Windows.WPF.Print;

/// <summary>
/// 디자이너 샘플 / 실거래 데이터 공급.
/// <see cref="Transform"/>: 머리말(gu) 치환
/// <see cref="GetRowValue"/>: 몸통 행 필드 값
/// </summary>
public interface IPrintFormDataSource
{
    /// <summary>
    /// Shown as the preview or print title.
    /// </summary>
    string Title { get; }
    /// <summary>
    /// Row indexes at or above this count are treated as beyond the data.
    /// </summary>
    int RecordCount { get; }

    /// <summary>
    /// Fills header field gu for the page numbered pageNo, falling back to txt.
    /// </summary>
    string Transform(byte gu, string txt, int pageNo);
    string GetRowValue(PrintFormItem item, int rowIdx);

    /// <summary>건별 여부 (기본 false)</summary>
    bool IsGeonbyeol => false;
}
