/*
 * Resolves a field code to text for the order form. It works like JumuBindHeader but with its own
 * rules: an unknown code or a null view model returns the original text instead of an empty
 * string. Codes 26 and 27 both insert the document kind taken from the title. The whole switch
 * result is coalesced, so a null from any arm prints as empty.
 */
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Infrastructure;

/// <summary>
/// CalrirenPrt 상호변환 — Jumu 전용
/// </summary>
public static class JumuSangHoBienHwan
{
    public static string Transform(byte gu, string txt, int pg, JumuViewModel? vm, string title)
    {
        if (vm == null) return txt ?? "";

        var t   = txt ?? "";
        // Removes the spaces and trims every trailing 서, so "주 문 서" gives "주문". A title made only
        // of those characters becomes empty.
        var cap = (title ?? "").Replace(" ", "").TrimEnd('서');  // 문서 종류 (예: "주문")
        // A null or emptied title falls back to the default kind, so 26 and 27 never insert an
        // empty value.
        if (string.IsNullOrEmpty(cap)) cap = "주문";

        // Code 3 uses GereBname unless it is blank or whitespace. Code 16 reads Uday rather than
        // Jday. Code 29 trims only Tel, and codes 30 and 52 always print empty.
        return (gu switch
        {
            0  => t,                                                         // 자유텍스트
            1  => vm.JcodeText,                                              // 문서번호 순수
            2  => vm.Jday.ToString("yyyy년 MM월 dd일"),
            3  => string.IsNullOrWhiteSpace(vm.GereBname) ? vm.Cname ?? "" : vm.GereBname, // 사업장 거래처명
            4  => vm.Bigo1 ?? "",                                            // 헤드기타 1
            5  => vm.Bigo2 ?? "",                                            // 헤드기타 2
            6  => vm.Gs.ToString("#,#"),
            7  => vm.Vat.ToString("#,#"),
            8  => vm.Hap.ToString("#,#"),
            9  => Calriren.CalrirenHan(vm.Hap, "한글"),
            10 => VxLabel(vm.Vx),
            11 => vm.Bg1 ?? "",                                              // 기타1
            12 => vm.Bg2 ?? "",                                              // 기타2
            13 => vm.Bg3 ?? "",                                              // 기타3
            14 => vm.Bg4 ?? "",                                              // 기타4
            15 => vm.Bg5 ?? "",                                              // 기타5
            16 => vm.Uday.ToString("yyyy년 MM월 dd일"),
            17 => title,
            18 => $"(₩{vm.Hap:#,#})",
            19 => vm.Bg ?? "",
            21 => pg.ToString(),                                             // 현재페이지
            26 => Replace2(t, cap),
            27 => Replace2(t, cap),                                          // "주문" 문서종류
            29 => (vm.Tel ?? "").Trim(' ', ','),
            30 => "",                                                        // 핸드폰 미사용
            31 => vm.Tel ?? "",
            32 => vm.Fax ?? "",
            51 => $"{vm.Jday:yy}-{vm.JcodeText.PadLeft(4, '0')}",
            52 => "",                                                        // 양식코드 미사용
            // ── 자사 공급자 정보 ──────
            70 => SupplierCache.Regno,
            71 => SupplierCache.Name,
            72 => SupplierCache.Ceo,
            73 => SupplierCache.Addr,
            74 => SupplierCache.Uptae,
            75 => SupplierCache.Upjong,
            76 => SupplierCache.Tel,
            77 => "Tel:" + SupplierCache.Tel + ", Fax:" + SupplierCache.Fax,
            79 => SupplierCache.Fax,
            _  => t,
        }) ?? "";
    }

    private static string VxLabel(int vx) => vx switch
    {
        0 => "부가세별도",
        1 => "부가세포함",
        2 => "부가세포함",
        _ => "",
    };

    /// <summary>
    /// No null guard on val is needed here, because the only caller passes cap, which is never
    /// null.
    /// </summary>
    private static string Replace2(string txt, string val)
        => string.IsNullOrEmpty(txt) ? val : txt.Replace("@@", val);
}
