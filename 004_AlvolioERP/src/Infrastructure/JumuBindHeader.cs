/*
 * Maps a form field number to printable text from the order view model, the current page, the form
 * title and the cached own-company data. Code 0 passes the raw text through, 26 and 27 insert a
 * value into it, and 100 to 102 add the print time and program version. Unknown numbers and a null
 * view model print nothing.
 */
using System;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.Infrastructure;

/// <summary>
/// CalrirenPrt 양식관리 바인딩 필드 헬퍼
/// Jumu 전용 — 주문 거래처/기본정보/합계/페이지/자사 지원
/// </summary>
public static class JumuBindHeader
{
    /// <summary>
    /// 바인딩 번호에 해당하는 실제 출력 텍스트 반환
    /// </summary>
    public static string Get(int bind, JumuViewModel? vm, string rawText, int pageNo, string title)
    {
        if (vm == null) return "";

        // The "#,#" format prints zero as an empty string, so 18 gives "(₩)" for a zero Hap. Code
        // 29 trims commas and spaces only at the ends, so an empty HTel leaves just Tel. Code 51
        // gives a two-digit year and a hyphen, then the code left-padded to four digits (37
        // becomes "0037").
        return bind switch
        {
            0 => rawText ?? "",
            1 => vm.JcodeText ?? "",
            2 => vm.Jday.ToString("yyyy-MM-dd"),
            3 => vm.Cname ?? "",
            4 => vm.Bigo1 ?? "",
            5 => vm.Bigo2 ?? "",
            6 => vm.Gs.ToString("#,#"),
            7 => vm.Vat.ToString("#,#"),
            8 => vm.Hap.ToString("#,#"),
            9 => Calriren.CalrirenHan(vm.Hap, "한글"),
            10 => VxLabel(vm.Vx),
            11 => vm.Bg1 ?? "",
            12 => vm.Bg2 ?? "",
            13 => vm.Bg3 ?? "",
            14 => vm.Bg4 ?? "",
            15 => vm.Bg5 ?? "",
            17 => title,
            18 => $"(₩{vm.Hap:#,#})",
            19 => vm.Bg ?? "",
            21 => pageNo.ToString(),
            26 => Replace2(rawText, vm.Jday.ToString("yyyy년 MM월 dd일")),
            27 => Replace2(rawText, title),
            29 => (vm.Tel + " , " + vm.HTel).Trim(' ', ','),
            30 => vm.HTel ?? "",
            31 => vm.Tel ?? "",
            32 => vm.Fax ?? "",
            51 => $"{vm.Jday:yy}-{vm.JcodeText.PadLeft(4, '0')}",
            40 => vm.GereBsaup ?? "",
            41 => string.IsNullOrEmpty(vm.GereBname) ? vm.Cname : vm.GereBname,
            42 => vm.GereBdepo ?? "",
            43 => vm.GereBjuso ?? "",
            44 => vm.GereBut ?? "",
            45 => vm.GereBuj ?? "",
            68 => "", // 수주인수자 미사용
            69 => "", // 인수인 미사용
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
            100  => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            101  => AppVersion,
            102  => "002  erp1 " + AppVersion,
            _ => "",
        };
    }

    /// <summary>
    /// Values 1 and 2 share one label, and any other value prints nothing.
    /// </summary>
    private static string VxLabel(int vx) => vx switch
    {
        0 => "부가세별도",
        1 => "부가세포함",
        2 => "부가세포함",
        _ => "",
    };

    /// <summary>
    /// An empty template returns the value alone. Otherwise every "@@" is replaced, so "Date: @@"
    /// becomes "Date: " plus the value, and a template without "@@" prints unchanged.
    /// </summary>
    private static string Replace2(string txt, string val)
        => string.IsNullOrEmpty(txt) ? (val ?? "") : txt.Replace("@@", val ?? "");

    /// <summary>
    /// Read on each call. Falls back to "v1.0" when there is no entry assembly or it has no
    /// version.
    /// </summary>
    private static string AppVersion =>
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "v1.0";
}
