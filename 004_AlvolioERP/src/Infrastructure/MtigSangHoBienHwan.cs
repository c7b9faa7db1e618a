/*
 * Turns one placeholder field of a printed document into its final text. The numeric field index
 * gu chooses whether the result is a document value, a customer value or a supplier value.
 * Transform reads everything from the MtigViewModel passed in, plus the page number and title the
 * caller supplies, while supplier fields come from Services.SupplierCache. A few indexes keep the
 * field's own text and only replace "@@" inside it. The private helpers format the tax label, the
 * weekday and pieces of the remark text.
 */
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Infrastructure;

/// <summary>
/// mtidg 의 T_SangHo_BienHwan 포팅.
/// VB 의 <c>Case N</c> 과 1:1 로 대응하며, N 은 mtidg 그리드의 컬럼 인덱스다.
///
/// 원본 mtidg 는 textBox 의 Text 안에 출력물 변환 토큰이 문자열로 들어 있다가
/// 인쇄 직전 이 함수가 바꿔치기한다. ({@img:..., {printshow_date}, @@ 등)
/// ERP 는 컨트롤에서 ViewModel 로 끌어올린 원시값으로 채우기 때문에, 인덱스별로
/// 그에 해당하는 ViewModel 필드를 바로 대입한다.
/// </summary>
public static class MtigSangHoBienHwan
{
    public static string Transform(byte gu, string txt, int pg, MtigViewModel? vm, string title)
    {
        // Without a view model there is nothing to fill in, so the field's own text comes back
        // unchanged, with null turned into an empty string.
        if (vm == null) return txt ?? "";
        string s = txt ?? "";

        // Indexes that are not listed, such as 4 or 5, fall through to default and keep the field
        // text as it is.
        switch (gu)
        {
            case 0: // {img:\1.bmp}
                return s;

            case 1: // {printshow_no}
                return $"{vm.Mday:yyyy-MM-dd}-{vm.No1}";

            case 2: // {printshow_date}
                return vm.PrintShowDate ? vm.Mday.ToString("yyyy년 MM월 dd일") : "";

            case 3: // {printshow_sang}
                return vm.Cname ?? "";

            case 6: // {printshow_gs}
                // The "#,#" format adds thousands separators and prints nothing for zero: 1234567
                // gives "1,234,567", but 0 gives "".
                return vm.Gs.ToString("#,#");

            case 7: // {printshow_vat}
                return vm.Vat.ToString("#,#");

            case 8: // {printshow_hap}
                return vm.Hap.ToString("#,#");

            case 9: // {printshow_hanhap}
                return Calriren.CalrirenHan(vm.Hap, "한글");

            case 10: // {printshow_vx}
                return VxLabel(vm.Vx);

            case 17: // {printshow_title}
                return title;

            case 18: // {printshow_case_hap}
                return $"(₩{vm.Hap:#,#})";

            case 19: // {printshow_bigo}
                return vm.Bigo ?? "";

            case 21: // {printshow_pg}
                return pg.ToString();

            // Cases 22, 26 and 27 keep the layout text around the value. A field reading "(@@)"
            // becomes "(월)" on a Monday, and an empty field becomes just the value.
            case 22: // {if:\4,@요일일자,}  Replace2(txt, 요일)
                return Replace2(s, CalrirenWeekChar(vm.Mday));

            case 26: // {if:\4,@일자,}  Replace2(txt, gu10)
                return Replace2(s, vm.Mday.ToString("yyyy년 MM월 dd일"));

            case 27: // {if:\4,@제목,}  Replace2(txt, txtTitle)
                return Replace2(s, title);

            case 29: // {if:\4,거래처전화,}  Tel + " , " + HTel
                // Joins both numbers and trims spaces and commas from the ends. With only a mobile
                // number the leading " , " disappears, and with neither number the result is
                // empty.
                return (vm.Tel + " , " + vm.HTel).Trim(' ', ',');

            case 30: // {if:\4,거래처핸드폰,}
                return vm.HTel ?? "";

            case 31: // {if:\4,거래처전화,}
                return vm.Tel ?? "";

            case 32: // {if:\4,거래처팩스,}
                return vm.Fax ?? "";

            case 33: // {if:\4,회사상호,}
                return vm.GereBsaup ?? "";

            case 34: // {if:\4,회사성함,}
                return vm.GereBdepo ?? "";

            case 35: // {if:\4,회사주소,}
                return vm.GereBjuso ?? "";

            case 36: // {if:\4,회사업태,}
                return vm.GereBut ?? "";

            case 37: // {if:\4,회사종목,}
                return vm.GereBuj ?? "";

            case 38: // {if:\4,비고2줄,}
                return BigoLine2(vm.Bigo);

            case 39: // {if:\4,회사업태종목,}
                return (vm.GereBut + " / " + vm.GereBuj).Trim(' ', '/');

            case 41: // {if:\13,날짜요일,}  `yyyy년 MM월 dd일 (요일)`
                return $"{vm.Mday:yyyy년 MM월 dd일} ({CalrirenWeekChar(vm.Mday)})";

            case 42: // {if:\13,날짜시간,}  Time$
                // Uses the clock at print time, not the document date.
                return DateTime.Now.ToString("HH:mm");

            case 43: // {if:\13,비고분리3,}  비고를 '/' 로 나눈 [1]
                // Cases 43 and 44 take the second and third '/'-separated parts of the remark
                // (zero-based 1 and 2), so "a / b / c" gives "b" and "c".
                return BigoSlash(vm.Bigo, 1);

            case 44: // {if:\13,비고분리4,}
                return BigoSlash(vm.Bigo, 2);

            case 45: // {if:\13,상품명,}
                return vm.Cname ?? "";

            case 51: // {if:\13,일자번호,}  `yy-NNNN`
                // Uses No1Text when it has text and No1 otherwise, left-padded with zeros to four
                // characters. No1 7 gives "0007" after the two-digit year and a dash, and longer
                // numbers are not cut.
                return $"{vm.Mday:yy}-{(string.IsNullOrEmpty(vm.No1Text) ? vm.No1.ToString() : vm.No1Text).PadLeft(4, '0')}";

            case 56: // {printshow_prev_hap}
                // Rebuilds the previous balance from the current figures: Hms 50000, Hap 20000, Ig
                // 5000 and Dcg 0 give 35000, printed "35,000". Cases 56 to 59 print nothing unless
                // PrintShowPrevBalance is set.
                return vm.PrintShowPrevBalance ? (vm.Hms - vm.Hap + vm.Ig + vm.Dcg).ToString("#,#") : "";

            case 57: // {printshow_prev_ig}
                return vm.PrintShowPrevBalance ? vm.Ig.ToString("#,#") : "";

            case 58: // {printshow_prev_dcg}
                return vm.PrintShowPrevBalance ? vm.Dcg.ToString("#,#") : "";

            case 59: // {printshow_prev_hms}
                return vm.PrintShowPrevBalance ? vm.Hms.ToString("#,#") : "";

            case 61: // {printshow_date_yyyy}
                return vm.PrintShowDate ? vm.Mday.Year.ToString() : "";

            case 62: // {printshow_date_mm}
                return vm.PrintShowDate ? vm.Mday.Month.ToString("00") : "";

            case 63: // {printshow_date_dd}
                return vm.PrintShowDate ? vm.Mday.Day.ToString("00") : "";

            case 64: // {printshow_date_yyyymmdd}
                return vm.PrintShowDate ? vm.Mday.ToString("yyyy-MM-dd") : "";

            case 70: // {printshow_compregno}
                // Cases 70 to 79 ignore the view model's customer data and read the supplier's own
                // details from Services.SupplierCache.
                return Services.SupplierCache.Regno;

            case 71: // {printshow_compname}
                return Services.SupplierCache.Name;

            case 72: // {printshow_compceo}
                return Services.SupplierCache.Ceo;

            case 73: // {printshow_compaddr}
                return Services.SupplierCache.Addr;

            case 74: // {printshow_compupte}
                return Services.SupplierCache.Uptae;

            case 75: // {printshow_compupchong}
                return Services.SupplierCache.Upjong;

            case 76: // {printshow_comptel}
                return Services.SupplierCache.Tel;

            case 77: // {printshow_telfax}
                return $"Tel:{Services.SupplierCache.Tel}, Fax:{Services.SupplierCache.Fax}";

            case 78: // {printshow_compupte_83}
                return $"{Services.SupplierCache.Uptae} / {Services.SupplierCache.Upjong}";

            case 79: // {printshow_compfax}
                return Services.SupplierCache.Fax;

            case 85: // {if:\13,부가세합계,}  Gs * 1.1
                // Cases 85, 88 and 89 add ten percent tax to the supply amount: Gs 10000 gives
                // 11000, shown here as "(₩11,000)".
                return $"(₩{vm.Gs * 1.1m:#,#})";

            case 87: // {if:\13,부가세,}  Gs / 10
                // Takes ten percent of the supply amount. The format has no decimal places, so a
                // fractional tax is rounded in the printed text.
                return (vm.Gs / 10m).ToString("#,#");

            case 88: // {if:\13,부가세포함,}  Gs * 1.1
                return (vm.Gs * 1.1m).ToString("#,#");

            case 89: // {if:\13,부가세포함한글,}  CalrirenHan(Gs * 1.1, "한글")
                return Calriren.CalrirenHan(vm.Gs * 1.1m, "한글");

            default:
                return s;
        }
    }

    /// <summary>
    /// Maps Vx values 0 to 4 to the tax-handling labels printed on the document; any other value
    /// prints nothing.
    /// </summary>
    private static string VxLabel(int vx) => vx switch
    {
        0 => "부가세별도",
        1 => "부가세청구",
        2 => "부가세포함",
        3 => "부가세없음",
        4 => "부가세수정",
        _ => "",
    };

    /// <summary>
    /// An empty field yields the value alone. Otherwise every "@@" is replaced, and a field without
    /// "@@" comes back unchanged.
    /// </summary>
    private static string Replace2(string txt, string val) =>
        string.IsNullOrEmpty(txt) ? val : txt.Replace("@@", val);

    /// <summary>
    /// Returns the one-character Korean weekday name that cases 22 and 41 print next to dates.
    /// </summary>
    private static string CalrirenWeekChar(DateTime d) => d.DayOfWeek switch
    {
        DayOfWeek.Sunday => "일",
        DayOfWeek.Monday => "월",
        DayOfWeek.Tuesday => "화",
        DayOfWeek.Wednesday => "수",
        DayOfWeek.Thursday => "목",
        DayOfWeek.Friday => "금",
        DayOfWeek.Saturday => "토",
        _ => ""
    };

    private static string BigoLine2(string? bigo)
    {
        if (string.IsNullOrEmpty(bigo)) return "";
        // Splits on '\n' and trims a trailing '\r', so both LF and CRLF remarks work; a one-line
        // remark yields "".
        var parts = bigo.Split('\n');
        return parts.Length > 1 ? parts[1].Trim('\r') : "";
    }

    private static string BigoSlash(string? bigo, int idx)
    {
        if (string.IsNullOrEmpty(bigo)) return "";
        // idx is zero-based and each part is trimmed; an index past the last part yields "" rather
        // than throwing.
        var parts = bigo.Split('/');
        return idx < parts.Length ? parts[idx].Trim() : "";
    }
}
