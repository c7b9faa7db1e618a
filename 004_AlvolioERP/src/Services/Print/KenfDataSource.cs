/*
 * Supplies one KenfViewModel's item lines to a print form. The constructor drops blank lines,
 * RecordCount reports how many remain, and the form calls GetRowValue for each field of each row
 * index. A field is picked by its PiTxt alias when set, otherwise by its numeric PiGu. Rows whose
 * Sname starts with "@@" or "@#" print as cumulative or total lines instead. Page-level text is
 * handed to KenfSangHoBienHwan.Transform along with the view model and title.
 */
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.Services.Print;

/// <summary>
/// KenfViewModel 1건을 품의서(kenf) 인쇄 양식에 공급하는 데이터 소스.
///
///   일반 행: PiTxt(식별 문자열) 또는 PiGu(번호)로 행 값 선택
///   누계 행: Sname이 "@@"로 시작 → 품명 칸에 "@@" 뒤 텍스트
///   계 행:   Sname이 "@#"로 시작 → 품명 칸에 "--- 계 ---", 금액 칸에 Tg
/// </summary>
public sealed class KenfDataSource : IPrintFormDataSource
{
    /// <summary>
    /// Kept only so Transform can pass the view model on.
    /// </summary>
    private readonly KenfViewModel _vm;
    private readonly List<KsanItem> _lines;

    public KenfDataSource(KenfViewModel vm, string title)
    {
        _vm = vm;
        Title = title;
        // A line stays if it has a positive Scode, Su or Tg, or a non-blank Sname. A line carrying
        // only Tgem or Pbg is dropped. Row indices and the "no" numbering count this filtered
        // list.
        _lines = vm.Items.Where(it => it.Scode > 0 || !string.IsNullOrWhiteSpace(it.Sname) || it.Su > 0 || it.Tg > 0).ToList();
    }

    public string Title { get; }
    public int RecordCount => _lines.Count;

    /// <summary>
    /// Every placeholder substitution is passed through, with this source's view model and title
    /// attached.
    /// </summary>
    public string Transform(byte gu, string txt, int pageNo) => KenfSangHoBienHwan.Transform(gu, txt, pageNo, _vm, Title);

    public string GetRowValue(PrintFormItem item, int rowIdx)
    {
        // An index outside the filtered list prints an empty cell.
        var row = rowIdx >= 0 && rowIdx < _lines.Count ? _lines[rowIdx] : null;
        if (row == null) return "";

        // 누계 행: Sname이 "@@" 또는 "@#" 로 시작하면 누계/계.
        var name = row.Sname ?? "";
        // Ordinal comparison checks the marker characters exactly, without culture rules.
        var isCumSigned = name.StartsWith("@@", StringComparison.Ordinal);
        var isSumSigned = name.StartsWith("@#", StringComparison.Ordinal);
        if (isCumSigned || isSumSigned)
        {
            // PiTxt가 비어 있으면 PiGu 사용, 있으면 PiTxt에서 PiGu 유도
            var gu = string.IsNullOrEmpty(item.PiTxt) ? (int)item.PiGu : PiTxtToGu(item.PiTxt);
            // For example, Sname "@@누계" prints "누계" in name-type cells (3, 11, 13), and every
            // other cell stays blank.
            if (isCumSigned)
            {
                // "@@누계" — 품명 칸에 누계 텍스트
                return gu switch
                {
                    3 or 11 or 13 => name[2..],  // "@@" 제거
                    _ => "",
                };
            }
            else // isSumSigned
            {
                // "@#계" — 품명 칸에 계 표시, 금액 칸에 Tg
                return gu switch
                {
                    3 or 11 or 13 => "--- 계 ---",
                    8 => row.Tg != 0 ? row.Tg.ToString("#,##0") : "",
                    _ => "",
                };
            }
        }

        // PiTxt가 있으면 PiTxt 기반, 아니면 기존 PiGu(int) 기반
        if (!string.IsNullOrEmpty(item.PiTxt))
            return B2ByAlias(item.PiTxt, row, rowIdx);
        // Reached only for ordinary rows with no PiTxt.
        return B2ByGu(item.PiGu, row, rowIdx);
    }

    // 식별 문자열("no","품명","규격","금액" ...) → PiGu 번호.
    private static int PiTxtToGu(string alias)
        => alias.ToLowerInvariant() switch
        {
            "no" or "순번" or "no1" => 1,
            "번호" or "sno" => 2,
            "품명" or "sname" => 3,
            "규격" or "kug" => 4,
            "단위" or "unit" => 5,
            "su" or "수량" => 6,
            "tg" or "단가" => 7,
            "금액" or "tgem" => 8,
            "비고" or "pbg" => 9,
            "vat" or "부가세" => 10,
            _ => 0,
        };

    // PiTxt 문자열로 직접 매칭 — PiGu 0(미설정) 상태에서도 동작
    private static string B2ByAlias(string alias, KsanItem row, int rowIdx)
        => alias.ToLowerInvariant() switch
        {
            "no" or "순번" or "no1" => (rowIdx + 1).ToString(),
            "번호" or "sno" => row.Sno ?? "",
            "품명" or "sname" => row.Sname ?? "",
            "규격" or "kug" => row.Kug ?? "",
            "단위" or "unit" => row.Unit ?? "",
            "su" or "수량" => row.Su != 0 ? row.Su.ToString("#,##0.##") : "",
            "tg" or "단가" => row.Tg != 0 ? row.Tg.ToString("#,##0") : "",
            "tgem" or "금액" => row.Tgem != 0 ? row.Tgem.ToString("#,##0") : "",
            "pbg" or "비고" => row.Pbg ?? "",
            "vat" or "부가세" => row.Tgem != 0 ? (row.Tgem / 10).ToString("#,##0") : "",
            _ => "",
        };

    /// <summary>
    /// A zero Su, Tg or Tgem prints blank instead of "0". Su keeps up to two decimals, so 1234.5
    /// prints "1,234.5". Code 10 prints a tenth of Tgem with no decimals. Codes 11 and 13 join
    /// Sname and Kug with one or three spaces, and Trim drops the gap when Kug is empty.
    /// </summary>
    private static string B2ByGu(int gu, KsanItem row, int rowIdx)
        => gu switch
        {
            1 => (rowIdx + 1).ToString(),
            2 => row.Sno ?? "",
            3 => row.Sname ?? "",
            4 => row.Kug ?? "",
            5 => row.Unit ?? "",
            6 => row.Su != 0 ? row.Su.ToString("#,##0.##") : "",
            7 => row.Tg != 0 ? row.Tg.ToString("#,##0") : "",
            8 => row.Tgem != 0 ? row.Tgem.ToString("#,##0") : "",
            9 => row.Pbg ?? "",
            10 => row.Tgem != 0 ? (row.Tgem / 10).ToString("#,##0") : "",
            11 => (row.Sname + " " + row.Kug).Trim(), // 품명+규격 합침
            13 => (row.Sname + "   " + row.Kug).Trim(),
            _ => "",
        };
}
