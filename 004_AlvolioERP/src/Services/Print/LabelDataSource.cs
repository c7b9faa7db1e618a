/*
 * Supplies the text for a printed label form from a DataTable of order rows. The print engine
 * calls Transform for page-level fields and GetRowValue for each form item on each row. A row
 * value is chosen by the item's text alias when one is set, and by its numeric code otherwise.
 * Every column read goes through a helper that catches all exceptions and returns an empty string,
 * so a missing column or an unconvertible value prints blank instead of stopping the print.
 * Numeric fields also print blank when their value is zero.
 */
using Alvolio.Windows.WPF.Print;
using System.Data;

namespace Alvolio.ERP.Services.Print;

/// <summary>
/// VB6 H_라벨전표 대응 - DataTable(주문 행) → PrintFormItem 매핑
/// VB6 tmp: No, Sn(상품명), Sk(규격), Sit(단위), su(수량), tg(단가), tgem(금액), pbg(비고),
///          bg(장식문), bigo(LOT요약-/ 구분), name(거래처), bname(상호), mday, no1, no2(LOT번호)
/// </summary>
public sealed class LabelDataSource : IPrintFormDataSource
{
    /// <summary>
    /// Rows are addressed by their index in this table, and RecordCount is its row count, so the
    /// form prints one record per row in table order.
    /// </summary>
    private readonly DataTable _dt;
    /// <summary>
    /// Date given by the caller for the title and for page code 1; the per-row "mday" alias and
    /// code 30 read the row's own column instead.
    /// </summary>
    private readonly string _mday;

    public LabelDataSource(DataTable dt, string mday)
    {
        _dt   = dt;
        _mday = mday;
    }

    public string Title       => $"라벨전표  [{_mday}]";
    public int    RecordCount => _dt.Rows.Count;

    /// <summary>
    /// Code 0 and any unknown code both return the item's own text, with null turned into an empty
    /// string; code 201 prints pageNo exactly as it is passed in.
    /// </summary>
    public string Transform(byte gu, string txt, int pageNo)
    {
        return gu switch
        {
            0   => txt ?? "",        // 고정텍스트
            1   => _mday,            // 날짜(출고일)
            201 => $"{pageNo}",      // 페이지번호
            _   => txt ?? ""
        };
    }

    public string GetRowValue(PrintFormItem item, int rowIdx)
    {
        // An out-of-range index returns blank, so form slots beyond the last row print empty.
        if (rowIdx < 0 || rowIdx >= _dt.Rows.Count)
            return "";

        var row = _dt.Rows[rowIdx];

        // PI_TXT 우선. 없으면 PI_GU 폴백
        if (!string.IsNullOrEmpty(item.PiTxt))
            return B2ByAlias(item.PiTxt, row, rowIdx);

        return B2ByGu(item.PiGu, row, rowIdx);
    }

    /// <summary>
    /// Latin aliases match without regard to case. The alias "no1" gives the running row number
    /// (index 0 prints "1"), whereas code 31 reads the no1 column.
    /// </summary>
    private static string B2ByAlias(string alias, DataRow row, int rowIdx) =>
        alias.ToLowerInvariant() switch
        {
            "no" or "순번" or "순서" or "no1"=> (rowIdx + 1).ToString(),
            "sn" or "sname" or "품명"          => CalrirenN(row, "Sn"),
            "sk" or "kug" or "규격"            => CalrirenN(row, "Sk"),
            "sit" or "unit" or "단위"          => CalrirenN(row, "Sit"),
            "su" or "수량"                     => CalrirenFmt(row, "su", "#,##0.##"),
            "tg" or "단가"                     => CalrirenFmt(row, "tg", "#,##0"),
            "tgem" or "금액"                   => CalrirenFmt(row, "tgem", "#,##0"),
            "pbg" or "비고"                    => CalrirenN(row, "pbg"),
            "bg" or "포장비고"                 => CalrirenN(row, "bg"),
            "bigo" or "상품비고"               => CalrirenN(row, "bigo"),
            "vat" or "부가세"                  => CalrirenVat(row),
            "name" or "거래처명"               => CalrirenN(row, "name"),
            "bname" or "상호"                  => CalrirenN(row, "bname"),
            "mday"                             => CalrirenN(row, "mday"),
            "lot" or "lotno"                   => BuildLotNo(row),
            _                                  => ""
        };

    /// <summary>
    /// Codes not listed here, such as 2 or 12, print blank. Codes 11 and 13 join name and spec with
    /// one or three spaces, and Trim drops that gap when the spec is empty.
    /// </summary>
    private static string B2ByGu(int gu, DataRow row, int rowIdx) => gu switch
    {
        0 => "",
        1 => (rowIdx + 1).ToString(),
        3 => CalrirenN(row, "Sn"),
        4 => CalrirenN(row, "Sk"),
        5 => CalrirenN(row, "Sit"),
        6 => CalrirenFmt(row, "su", "#,##0.##"),
        7 => CalrirenFmt(row, "tg", "#,##0"),
        8 => CalrirenFmt(row, "tgem", "#,##0"),
        9 => CalrirenN(row, "pbg"),
        10=> CalrirenVat(row),
        11=> (CalrirenN(row, "Sn") + " " + CalrirenN(row, "Sk")).Trim(),
        13=> (CalrirenN(row, "Sn") + "   " + CalrirenN(row, "Sk")).Trim(),
        20=> CalrirenN(row, "name"),
        21=> CalrirenN(row, "bname"),
        30=> CalrirenN(row, "mday"),
        31=> CalrirenN(row, "no1"),
        40=> CalrirenLotPart(row, 0),
        41=> CalrirenLotPart(row, 1),
        42=> CalrirenLotPart(row, 2),
        43=> CalrirenBgPart(row, 0),
        44=> CalrirenBgPart(row, 1),
        45=> CalrirenBgPart(row, 2),
        60=> BuildLotNo(row),
        _ => ""
    };

    private static string CalrirenN(DataRow r, string col)
    {
        try
        {
            return Calriren.CalrirenNull(r[col]);
        }
        catch { return ""; }
    }

    /// <summary>
    /// "#,##0.##" keeps up to two decimals, so 1234.5 prints "1,234.5"; "#,##0" rounds to a whole
    /// number, so 1234.56 prints "1,235".
    /// </summary>
    private static string CalrirenFmt(DataRow r, string col, string fmt)
    {
        try
        {
            var value = Calriren.CalrirenDec(r[col]);
            return value != 0 ? value.ToString(fmt) : "";
        }
        catch { return ""; }
    }

    // 부가세 = 금액 / 10
    private static string CalrirenVat(DataRow r)
    {
        try
        {
            // A tgem of 12,344 gives 1234.4, which prints "1,234".
            var tgem = Calriren.CalrirenDec(r["tgem"]);
            return tgem != 0 ? (tgem / 10m).ToString("#,##0") : "";
        }
        catch { return ""; }
    }

    // VB6: bigo.Split("/") → [0]=LOT날짜,[1]=공급자,[2]=LOT번호
    private static string CalrirenLotPart(DataRow r, int idx)
    {
        try
        {
            // Returns the trimmed piece at idx. For "A / B", idx 1 gives "B"; asking for a piece
            // past the last one gives blank.
            var bigo = Calriren.CalrirenNull(r["bigo"]);
            if (string.IsNullOrEmpty(bigo)) return "";
            var parts = bigo.Split('/');
            return idx < parts.Length ? parts[idx].Trim() : "";
        }
        catch { return ""; }
    }

    // VB6: bg.Split("|") → [0]=주문일,[1]=장식문원문,[2]=LOT번호
    private static string CalrirenBgPart(DataRow r, int idx)
    {
        try
        {
            // Uses the same piece rule as CalrirenLotPart, but splits on '|'.
            var bg = Calriren.CalrirenNull(r["bg"]);
            if (string.IsNullOrEmpty(bg)) return "";
            var parts = bg.Split('|');
            return idx < parts.Length ? parts[idx].Trim() : "";
        }
        catch { return ""; }
    }

    // VB6: "*" & LOT날짜 & Format(no1,"000") & Format(no2,"000") & "*"
    private static string BuildLotNo(DataRow r)
    {
        try
        {
            var mday  = Calriren.CalrirenNull(r["mday"]);
            // The "000" format pads to three digits (no1 7 and no2 12 give "*{mday}007012*"). It
            // does not cut longer values, so 1234 keeps all four digits.
            var no1   = Calriren.CalrirenInt(r["no1"]).ToString("000");
            var no2   = Calriren.CalrirenInt(r["no2"]).ToString("000");
            return $"*{mday}{no1}{no2}*";
        }
        catch { return ""; }
    }
}
