/*
 * Resolves a header, customer or supplier code of the statement grid template to text. The
 * document and customer come from a MtigViewModel, and the sender comes from the static
 * SupplierCache. The caller passes the cell's own text for the "@@" codes, along with the page
 * number and the title. A null view model or an unknown code gives an empty string, and "#,#"
 * amounts print blank when zero.
 */
using System;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.Infrastructure
{
    /// <summary>
    /// 명세서(인쇄센터) grid common 양식 헤더/발신자 영역 bind 값.
    /// bind 번호는 엑셀 mform_field5 의 #bind=N# 과 1:1.
    ///
    /// 거래처 정보 (bsaup/bdepo/bjuso/but/buj):
    ///   bind 33~45 전체를 MtigViewModel 의 거래처(받는자) 값으로 통일 처리함.
    /// </summary>
    public static class MtigBindHeader
    {
        /// <summary>bind 번호에 해당하는 문자열 값 반환. 알 수 없으면 빈 문자열.</summary>
        public static string Get(int bind, MtigViewModel? vm, string? rawText, int pageNo, string? title)
        {
            // A null view model blanks every code, including the time and version footers that do
            // not read it.
            if (vm == null) return "";

            // Code 22 indexes the seven-character weekday string by DayOfWeek, which counts from
            // Sunday as 0, so a Sunday fills "@@" with the first character. Code 39 joins GereBut
            // and GereBuj with " / " and trims slashes and spaces, so a missing part leaves the
            // other alone; 78 joins the supplier pair untrimmed. Codes 40 and 42 to 45 repeat 33
            // to 37. Code 56 works out as Hms - (Gs + Vat) + Ig + Dcg, for example 150,000 -
            // 110,000 + 20,000 + 5,000 = 65,000. Codes 61 to 63 zero-pad, so month 3 gives "03".
            return bind switch
            {
                // ── 문서 기본 ────────────────────────────────────────────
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
                22 => Replace2(rawText, "일월화수목금토"[(int)vm.Mday.DayOfWeek].ToString()),
                26 => Replace2(rawText, vm.Mday.ToString("yyyy년 MM월 dd일")),
                27 => Replace2(rawText, title ?? ""),
                29 => (vm.Tel + " , " + vm.HTel).Trim(' ', ','),
                30 => vm.HTel ?? "",
                31 => vm.Tel ?? "",
                32 => vm.Fax ?? "",

                // ── 거래처(받는자) 정보 (bind 33~45) ─────────────────────
                // (bsaup/bdepo/bjuso/but/buj 는 거래처=받는자 기준으로 통일)
                33 => vm.GereBsaup ?? "",   // 거래처 사업자번호
                34 => vm.GereBdepo ?? "",   // 거래처 계좌
                35 => vm.GereBjuso ?? "",   // 거래처 주소
                36 => vm.GereBut ?? "",     // 거래처 업태
                37 => vm.GereBuj ?? "",     // 거래처 종목
                38 => "",
                39 => (vm.GereBut + " / " + vm.GereBuj).Trim(' ', '/'),  // 업태/종목 결합

                40 => vm.GereBsaup ?? "",
                41 => vm.Cname ?? "",
                42 => vm.GereBdepo ?? "",
                43 => vm.GereBjuso ?? "",
                44 => vm.GereBut ?? "",
                45 => vm.GereBuj ?? "",

                // ── 문서번호 / 금액 보조 (bind 51, 56~63) ─────────────────
                51 => $"{vm.Mday:yy}-{(string.IsNullOrEmpty(vm.No1Text) ? vm.No1.ToString() : vm.No1Text).PadLeft(4, '0')}",
                56 => (vm.Hms - (vm.Gs + vm.Vat) + vm.Ig + vm.Dcg).ToString("#,#"),
                57 => vm.Ig.ToString("#,#"),
                59 => vm.Hms.ToString("#,#"),
                61 => vm.Mday.Year.ToString("0000"),
                62 => vm.Mday.Month.ToString("00"),
                63 => vm.Mday.Day.ToString("00"),

                // ── 공급처 정보 (bind 68~79) ── SupplierCache에서 조회
                68 => "",  // 명세서 폼 미사용
                69 => "",  // 명세서 폼 미사용
                70 => SupplierCache.Regno,   // 사업자등록번호
                71 => SupplierCache.Name,    // 사업자명
                72 => SupplierCache.Ceo,     // 대표자
                73 => SupplierCache.Addr,    // 주소
                74 => SupplierCache.Uptae,   // 업태
                75 => SupplierCache.Upjong,  // 업종
                76 => SupplierCache.Tel,     // 전화번호
                77 => "Tel:" + SupplierCache.Tel + ", Fax:" + SupplierCache.Fax,
                78 => SupplierCache.Uptae + " / " + SupplierCache.Upjong,  // 업태/업종 결합
                79 => SupplierCache.Fax,     // 팩스

                // ── 시스템 푸터 bind (모든 프로그램 공통) ────────────────────
                // 100: 출력시간, 101: 앱버전, 102: 전체(원본)
                100 => System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                101 => AppVersion,
                102 => "002  erp1 " + AppVersion,

                _ => "",
            };
        }

        /// <summary>
        /// Each Vx value from 0 to 4 has its own label, and values outside that range print empty.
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
            // A null or empty cell text yields the value alone. A null value is treated as empty,
            // so "@@" is simply removed.
            if (string.IsNullOrEmpty(txt)) return val ?? "";
            return txt.Replace("@@", val ?? "");
        }

        /// <summary>앱버전 숫자만 (예: "1.5.6.0")</summary>
        private static string AppVersion =>
            System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "v1.0";
    }
}
