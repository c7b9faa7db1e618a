/*
 * Maps form field numbers to text from the estimate view model with the same numbering as
 * JumuBindHeader, where Kcode and Kday replace the order code and date. A null view model or
 * unknown number prints nothing. Own-company fields 70 to 79 read SupplierCache directly on each
 * call.
 */
using System;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.Infrastructure;

public static class KenfBindHeader
{
    public static string Get(int bind, KenfViewModel? vm, string rawText, int pageNo, string title)
    {
        if (vm == null) return "";

        // Code 26 puts the long-form date into the raw text at each "@@", or prints the date alone
        // when the raw text is empty. Code 41 falls back to Cname when GereBname is empty. Code 77
        // always builds one line, so an empty phone and fax still print "Tel:, Fax:".
        return bind switch
        {
            0  => rawText ?? "",
            1  => vm.KcodeText ?? "",
            2  => vm.Kday.ToString("yyyy-MM-dd"),
            3  => vm.Cname ?? "",
            4  => vm.Bigo1 ?? "",
            5  => vm.Bigo2 ?? "",
            6  => vm.Gs.ToString("#,#"),
            7  => vm.Vat.ToString("#,#"),
            8  => vm.Hap.ToString("#,#"),
            9  => Calriren.CalrirenHan(vm.Hap, "한글"),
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
            26 => Replace2(rawText, vm.Kday.ToString("yyyy년 MM월 dd일")),
            27 => Replace2(rawText, title),
            29 => (vm.Tel + " , " + vm.HTel).Trim(' ', ','),
            30 => vm.HTel ?? "",
            31 => vm.Tel ?? "",
            32 => vm.Fax ?? "",
            51 => $"{vm.Kday:yy}-{vm.KcodeText.PadLeft(4, '0')}",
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
    /// Same mapping as JumuBindHeader's VxLabel: values outside 0 to 2 print nothing.
    /// </summary>
    private static string VxLabel(int vx) => vx switch
    {
        0 => "부가세별도",
        1 => "부가세포함",
        2 => "부가세포함",
        _ => "",
    };

    private static string Replace2(string txt, string val)
        => string.IsNullOrEmpty(txt) ? (val ?? "") : txt.Replace("@@", val ?? "");

    /// <summary>
    /// Code 102 prints a fixed prefix followed by this string.
    /// </summary>
    private static string AppVersion =>
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "v1.0";
}
