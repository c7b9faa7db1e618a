/*
 * Turns one estimate line item into the text for a numbered form field. Besides the basic fields
 * also found in JumuBindField, it adds combined name-and-spec text and price columns split by Sno.
 */
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Infrastructure;

public static class KenfBindField
{
    /// <summary>CalrirenPrt 양식의 데이터바인딩</summary>
    public static string Get(int bind, KsanItem it) => Get(bind, it, 0);

    public static string Get(int bind, KsanItem it, int sn)
    {
        if (it == null) return "";
        // 품목명/구격: 사용자 수정값(Sname/Kug) 우선, 빈 값이면 마스터값으로 폴백
        var sname = !string.IsNullOrEmpty(it.Sname) || !string.IsNullOrEmpty(it.Kug)
            ? (it.Sname ?? "")
            : (it.MasterSname ?? "");
        // The choice covers the pair. If either user value is non-empty, both user values are
        // used, so Sname "Bolt" with an empty Kug prints "Bolt" alone. Only when both are empty
        // are both master values used.
        var kug = !string.IsNullOrEmpty(it.Sname) || !string.IsNullOrEmpty(it.Kug)
            ? (it.Kug ?? "")
            : (it.MasterKug ?? "");
        // Codes 71 to 73 show Tg only in the column that matches Sno. An empty Sno counts as "1"
        // and a null Sno matches no column. Codes 81 to 83 do the same for Su times Tg, so Su 2,
        // Tg 1500 and Sno "2" give "3,000" in 82 only.
        return bind switch
        {
            1  => it.No1 == 0 ? "" : it.No1.ToString(),
            2  => it.Sno   ?? "",
            3  => it.Sname ?? "",
            4  => it.Kug   ?? "",
            5  => it.Unit  ?? "",
            6  => it.Su    == 0 ? "" : it.Su.ToString("#,##0.###"),
            7  => it.Tg    == 0 ? "" : it.Tg.ToString("#,##0.###"),
            8  => it.Tgem  == 0 ? "" : it.Tgem.ToString("N0"),
            9  => it.Pbg    ?? "",
            10 => ((it.Su * it.Tg) / 10).ToString("#,#"),
            11 => (sname + " " + kug).Trim(),
            13 => (sname + "   " + kug).Trim(),
            16 => it.Bar   ?? "",
            17 => it.Bo    ?? "",
            18 => it.Jum   ?? "",
            27 => it.Stg   == 0 ? "" : it.Stg.ToString("#,##0.###"),
            71 => it.Sno is "1" or "" ? (it.Tg == 0 ? "" : it.Tg.ToString("#,##0.###")) : "",
            72 => it.Sno == "2" ? (it.Tg == 0 ? "" : it.Tg.ToString("#,##0.###")) : "",
            73 => it.Sno == "3" ? (it.Tg == 0 ? "" : it.Tg.ToString("#,##0.###")) : "",
            81 => it.Sno is "1" or "" ? ((it.Su * it.Tg) == 0 ? "" : (it.Su * it.Tg).ToString("#,#")) : "",
            82 => it.Sno == "2" ? ((it.Su * it.Tg) == 0 ? "" : (it.Su * it.Tg).ToString("#,#")) : "",
            83 => it.Sno == "3" ? ((it.Su * it.Tg) == 0 ? "" : (it.Su * it.Tg).ToString("#,#")) : "",
            _  => "",
        };
    }
}
