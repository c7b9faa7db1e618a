/*
 * Supplies fixed placeholder values so a print form can be previewed in the designer without real
 * data. Transform fills header fields by their numeric code and page number. GetRowValue fills
 * body rows by field alias or code, with values that change with the zero-based row index. In code
 * mode, header fields and rows show their bracketed code instead, so a layout can be checked field
 * by field.
 */
using System;

namespace Alvolio.Windows.WPF.Print;

/// <summary>Designer 샘플 미리보기 데이터</summary>
public sealed class DesignerSampleDataSource : IPrintFormDataSource
{
    private readonly bool _showCodes;

    public string Title => "샘플 미리보기";
    public int RecordCount { get; }

    public DesignerSampleDataSource(int rowsAcBody = 12, int rowsBcBody = -1, bool showCodes = false)
    {
        // A non-positive rowsBcBody falls back to rowsAcBody, so the defaults of 12 and -1 give 12
        // + 12 - 3 = 21 records.
        int bCount = rowsBcBody > 0 ? rowsBcBody : rowsAcBody;
        // The Max keeps at least one record even when the sum is small or negative.
        RecordCount = Math.Max(1, rowsAcBody + bCount - 3);
        _showCodes = showCodes;
    }

    public string Transform(byte gu, string txt, int pageNo)
    {
        // In code mode, any nonzero code shows as a two-digit tag, so 5 becomes "[05]"; code 0
        // still returns the literal text.
        if (_showCodes && gu > 0) return $"[{gu:D2}]";
        string t = txt ?? "";
        // Several values come from today's date and change from day to day. Codes 26 and 27
        // replace "@@" in the given text, code 17 keeps non-empty text, and codes not listed
        // return the text as passed.
        return gu switch
        {
            0 => t,
            1 => $"{DateTime.Today:yyyy-MM-dd}-1",
            2 => DateTime.Today.ToString("yyyy년 MM월 dd일"),
            6 => "1,000,000",
            7 => "100,000",
            8 => "1,100,000",
            9 => "금일백십만원정",
            10 => "부가세별도",
            17 => t.Length > 0 ? t : "거래명세서",
            18 => "(₩1,100,000)",
            19 => "비고(샘플)",
            21 => pageNo.ToString(),
            22 => "토",
            26 => t.Replace("@@", DateTime.Today.ToString("yyyy년 MM월 dd일")),
            27 => t.Replace("@@", "거래명세서"),
            41 => $"{DateTime.Today:yyyy년 MM월 dd일} (토)",
            42 => DateTime.Now.ToString("HH:mm"),
            51 => $"{DateTime.Today:yy}-0001",
            56 => "500,000",
            57 => "200,000",
            58 => "10,000",
            59 => "1,100,000",
            61 => DateTime.Today.Year.ToString(),
            62 => DateTime.Today.Month.ToString("00"),
            63 => DateTime.Today.Day.ToString("00"),
            64 => DateTime.Today.ToString("yyyy-MM-dd"),
            3 => "거래처명(샘플)",
            29 => "010-1234-5678",
            30 => "010-1234-5678",
            31 => "02-1234-5678",
            32 => "02-9999-9999",
            33 => "123-45-67890",
            34 => "도소매",
            35 => "서울시 강남구 테헤란로 123",
            36 => "도소매",
            37 => "식품",
            39 => "도소매 / 식품",
            70 => "234-56-78901",
            71 => "AlvoLio",
            72 => "대표자(샘플)",
            73 => "경기도 예시시 샘플로 45",
            74 => "도소매",
            75 => "농자재",
            76 => "061-555-0100",
            77 => "Tel:061-555-0100, Fax:061-555-0101",
            78 => "도소매 / 농자재",
            79 => "061-555-0101",
            _ => t,
        };
    }

    public string GetRowValue(PrintFormItem item, int rowIdx)
    {
        // Rows at or past RecordCount come back empty, so a body taller than the sample prints
        // blank lines.
        if (rowIdx >= RecordCount) return "";
        if (_showCodes)
        {
            // The code wins over the alias in code mode, while outside code mode the alias wins.
            if (item.PiGu > 0) return $"[{item.PiGu:D2}]";
            if (!string.IsNullOrEmpty(item.PiTxt)) return "[" + item.PiTxt + "]";
            return "[?]";
        }
        // A non-empty alias that SampleByAlias does not know returns "", even when PiGu would have
        // matched.
        if (!string.IsNullOrEmpty(item.PiTxt)) return SampleByAlias(item.PiTxt, rowIdx);
        return SampleByGu(item.PiGu, rowIdx);
    }

    /// <summary>
    /// Row numbers are shown 1-based: for rowIdx 2, code 2 gives "P-003" and code 8 gives "30,000".
    /// </summary>
    private static string SampleByGu(int gu, int rowIdx) => gu switch
    {
        1 => (rowIdx + 1).ToString(),
        2 => $"P-{rowIdx + 1:000}",
        3 => $"상품명 {rowIdx + 1}",
        4 => $"규격-{rowIdx + 1}",
        5 => "개",
        6 => (rowIdx + 1).ToString("#,0"),
        7 => "10,000",
        8 => ((rowIdx + 1) * 10000).ToString("#,0"),
        9 => $"비고{rowIdx + 1}",
        10 => ((rowIdx + 1) * 1000).ToString("#,0"),
        11 => $"상품명 {rowIdx + 1} 규격-{rowIdx + 1}",
        13 => $"상품명 {rowIdx + 1}   규격-{rowIdx + 1}",
        16 => "8801234000000",
        _ => "",
    };

    /// <summary>
    /// ToLowerInvariant makes the Latin aliases case-insensitive. Most aliases give the same values
    /// as a matching code in SampleByGu, but "원가"/"ig" has no code and uses 8,000 per row.
    /// </summary>
    private static string SampleByAlias(string alias, int rowIdx) =>
        alias.ToLowerInvariant() switch
        {
            "순번" or "no" or "순서" or "no1" => (rowIdx + 1).ToString(),
            "번호" or "sno" => $"P-{rowIdx + 1:000}",
            "품명" or "sname" => $"상품명 {rowIdx + 1}",
            "규격" or "kug" => $"규격-{rowIdx + 1}",
            "품명및규격" or "품명규격" => $"상품명 {rowIdx + 1} 규격-{rowIdx + 1}",
            "단위" or "unit" => "개",
            "수량" or "su" => (rowIdx + 1).ToString("#,0"),
            "단가" or "tg" => "10,000",
            "원가" or "ig" => ((rowIdx + 1) * 8000).ToString("#,0"),
            "금액" or "tgem" => ((rowIdx + 1) * 10000).ToString("#,0"),
            "비고" or "pbg" => $"비고{rowIdx + 1}",
            "부가세" or "vat" => ((rowIdx + 1) * 1000).ToString("#,0"),
            "바코드" or "bar" => "8801234000000",
            _ => "",
        };
}
