/*
 * Resolves a header or sender-area code of the statement and order templates to text, reading the
 * document from a MitgViewModel and the supplier from the static SupplierCache. The caller
 * supplies the cell's own text for the "@@" codes, along with the page number and the title. A
 * null view model or an unknown code gives an empty string. Amount codes use "#,#", so zero
 * amounts print blank.
 */
using System;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.Infrastructure
{
    /// <summary>
    /// 명세서 수주서(m1g3a) / 거래명세서(m1g3) common 양식 헤더/발신자 영역 bind 값.
    /// bind 번호는 엑셀 mform_field5 의 #bind=N# 과 1:1.
    /// </summary>
    public static class MitgBindHeader
    {
        /// <summary>bind 번호에 해당하는 문자열 값 반환. 알 수 없으면 빈 문자열.</summary>
        public static string Get(int bind, MitgViewModel? vm, string? rawText, int pageNo, string? title)
        {
            if (vm == null) return "";

            // Code 1 prints No1Text unless it is null or empty, and falls back to No1 then. Code
            // 51 is the two-digit year of Mday, a dash, and the number left-padded with zeros to
            // four characters, so "37" becomes "0037". Code 26 fills "@@" with Mday in Korean long
            // form, and 27 fills it with the title. Code 29 joins Tel and HTel with " , " and
            // trims spaces and commas from both ends, so a missing HTel leaves only Tel. Code 100
            // is the local time at the moment of the call.
            return bind switch
            {
                1 => string.IsNullOrEmpty(vm.No1Text) ? vm.No1.ToString() : vm.No1Text,
                2 => vm.Mday.ToString("yyyy-MM-dd"),
                3 => vm.Cname ?? "",
                5 => vm.Dam == 0 ? "" : vm.Dam.ToString(),
                6 => vm.Gs.ToString("#,#"),
                7 => vm.Vat.ToString("#,#"),
                8 => vm.Hap.ToString("#,#"),
                9 => Calriren.CalrirenHan(vm.Hap, "한글"),
                10 => VxLabel(vm.Vx),
                17 => title,
                18 => $"(₩{vm.Hap:#,#})",
                19 => vm.Bigo ?? "",
                21 => pageNo.ToString(),
                26 => Replace2(rawText, vm.Mday.ToString("yyyy년 MM월 dd일")),
                27 => Replace2(rawText, title ?? ""),
                29 => (vm.Tel + " , " + vm.HTel).Trim(' ', ','),
                30 => vm.HTel ?? "",
                31 => vm.Tel ?? "",
                32 => vm.Fax ?? "",
                33 => vm.Ig.ToString("#,#"),
                34 => vm.Dcg.ToString("#,#"),
                35 => vm.Hms.ToString("#,#"),
                36 => vm.GereHms.ToString("#,#"),
                51 => $"{vm.Mday:yy}-{(string.IsNullOrEmpty(vm.No1Text) ? vm.No1.ToString() : vm.No1Text).PadLeft(4, '0')}",
                40 => "",
                41 => vm.Cname ?? "",
                42 => "",
                43 => "",
                44 => "",
                45 => "",
                68 => "",
                69 => "",

                // ── 공급처 정보 (bind 70~79) ── SupplierCache에서 조회
                70 => SupplierCache.Regno,
                71 => SupplierCache.Name,
                72 => SupplierCache.Ceo,
                73 => SupplierCache.Addr,
                74 => SupplierCache.Uptae,
                75 => SupplierCache.Upjong,
                76 => SupplierCache.Tel,
                77 => "Tel:" + SupplierCache.Tel + ", Fax:" + SupplierCache.Fax,
                79 => SupplierCache.Fax,

                // ── 시스템 푸터 bind ──────────────────────────────────────
                // 100: 출력시간 (yyyy-MM-dd HH:mm:ss)
                100 => System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                // 101: 앱버전 숫자만
                101 => AppVersion,
                // 102 = 전체 원본 줄
                102 => "002  erp1 " + AppVersion,

                _ => "",
            };
        }

        /// <summary>
        /// Unlike the estimate mapping, each Vx value from 0 to 4 has its own label; any other
        /// value prints empty.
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

        private static string Replace2(string? txt, string val)
        {
            // Empty cell text yields the value alone. A null value counts as empty, so "@@" is
            // removed rather than left in place.
            if (string.IsNullOrEmpty(txt)) return val ?? "";
            return txt.Replace("@@", val ?? "");
        }

        /// <summary>앱버전 숫자만 (예: "1.5.6.0")</summary>
        private static string AppVersion =>
            System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "v1.0";
    }
}
