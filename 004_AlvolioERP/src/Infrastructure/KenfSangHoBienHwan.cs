/*
 * Turns a numeric field code from an estimate template into the text to print, reading the
 * document from a KenfViewModel and supplier details from the static SupplierCache. The caller
 * passes the cell's own text, the page number and the document title along with the code. A null
 * view model, or a code with no case, returns that cell text unchanged. Amounts use "#,#", so a
 * zero amount prints as an empty string.
 */
using System;
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.Services;          // SupplierCache
using Alvolio.ERP.ViewModels.Doc;    // KenfViewModel
using Alvolio.Windows.WPF;

namespace Alvolio.ERP.Infrastructure
{
    /// <summary>
    /// SangHoBienHwan 클래스의 C# 이식 (kenf 견적서).
    /// ━━ 포팅된 gu 코드 ━━━━━━━━━━━━━━━━━━━━━━━━━
    ///  0 : 일반 텍스트
    ///  1 : 문서번호 (kcode)
    ///  2 : 작성일
    ///  3 : 거래처명
    ///  4 : 비고1 (bigo1)
    ///  5 : 비고2 (bigo2)
    ///  6 : 공급가액
    ///  7 : 부가세
    ///  8 : 합계
    ///  9 : 합계 한글
    /// 10 : 부가세구분
    /// 11~15 : bg1~bg5
    /// 17 : 문서 제목
    /// 18 : 합계 (₩포함)
    /// 19 : 비고
    /// 21 : 페이지번호
    /// 26 : @@를 제목으로 치환
    /// 27 : @@를 제목으로 치환
    /// 29 : 전화+HP
    /// 32 : 팩스
    /// 51 : 문서번호 짧은형 (YY-NNNN)
    /// 70 : 공급자 사업자등록번호
    /// 71 : 공급자 상사명
    /// 72 : 공급자 대표자
    /// 73 : 공급자 주소
    /// 74 : 공급자 업태
    /// 75 : 공급자 종목
    /// 76 : 공급자 전화
    /// 77 : 공급자 전화+팩스
    /// 79 : 공급자 팩스
    /// 81 : bg5 ('/' 분리 1번 인덱스)
    /// 82 : bg5 ('/' 분리 2번 인덱스)
    /// 83 : bg5 ('/' 분리 3번 인덱스)
    /// 85 : 공급가액+부가세 (₩포함)
    /// 87 : 부가세 (10%)
    /// 88 : 공급가액+부가세
    /// 89 : gu=88 금액 한글
    /// ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
    /// </summary>
    public static class KenfSangHoBienHwan
    {
        /// <summary>
        /// gu 코드를 실제 데이터로 치환합니다.
        /// </summary>
        /// <param name="gu">치환 코드 번호</param>
        /// <param name="txt">원본 텍스트 (@@ 등 포함)</param>
        /// <param name="pg">현재 페이지 번호 (1부터)</param>
        /// <param name="vm">데이터 소스 (KenfViewModel)</param>
        /// <param name="title">문서 제목</param>
        public static string Transform(byte gu, string txt, int pg,
            KenfViewModel vm, string title)
        {
            // Without a view model no field can be resolved, so the cell's literal text is printed
            // instead, or nothing when that is null.
            if (vm == null) return txt ?? "";

            // @@ 치환용 제목 처리
            string T = txt ?? "";
            // 제목에서 "서", " " 제거
            string docTitle = (title ?? "")
                .Replace(" ", "")
                .TrimEnd('서');
            // docTitle drops every space and then every trailing '서': "견 적 서" becomes "견적서" and
            // then "견적". A null or blank title, or one made only of '서', leaves it empty, so this
            // fallback applies. Only codes 26 and 27 use docTitle.
            if (string.IsNullOrEmpty(docTitle)) docTitle = "견적";

            switch (gu)
            {
                // ━━ 기본 ━━━━━━━━━━━━━━━━━━━━━
                case 0:
                    return T;

                case 1:   // 문서번호 (전체)
                    return vm.KcodeText ?? "";

                case 2:   // 작성일
                    return vm.Kday.ToString("yyyy년 MM월 dd일");

                case 3:   // 거래처명
                    return string.IsNullOrWhiteSpace(vm.GereBname)
                        ? (vm.Cname ?? "") : vm.GereBname;

                // ━━ 비고/금액 ━━━━━━━━━━━━━━━━
                case 4:   return vm.Bigo1 ?? "";
                case 5:   return vm.Bigo2 ?? "";
                // "#,#" prints no digit for zero, so a zero amount leaves the cell blank; 1234567
                // prints as "1,234,567", and fractions are rounded to whole units.
                case 6:   return vm.Gs.ToString("#,#");
                case 7:   return vm.Vat.ToString("#,#");
                case 8:   return vm.Hap.ToString("#,#");
                case 9:   return Calriren.CalrirenHan(vm.Hap, "한글") ?? "";   // 합계 한글
                // Vx 0 prints as tax excluded, 1 and 2 both as tax included, and any other value
                // as an empty string.
                case 10:  return VxLabel(vm.Vx);                     // 부가세구분

                // ━━ bg1~bg5 ━━━━━━━━━━━━━━━━
                case 11: return vm.Bg1 ?? "";
                case 12: return vm.Bg2 ?? "";
                case 13: return vm.Bg3 ?? "";
                case 14: return vm.Bg4 ?? "";
                case 15: return vm.Bg5 ?? "";

                // ━━ 제목 / 합계 ━━━━━━━━━━━━━━
                case 17: return title ?? "";
                case 18: return $"(₩{vm.Hap:#,#})";
                case 19: return vm.Bg ?? "";

                // ━━ 페이지 ━━━━━━━━━━━━━━━━━━━
                case 21: return pg.ToString();

                // ━━ 제목 @@ 치환 ━━━━━━━━━━━━
                case 26:
                    // Codes 26 and 27 behave the same. Every "@@" in the cell text becomes
                    // docTitle, so "@@ 번호" with the title "견적서" gives "견적 번호". An empty cell
                    // prints docTitle alone.
                    return Replace2(T, docTitle);
                case 27:
                    return Replace2(T, docTitle);

                // ━━ 전화/팩스 ━━━━━━━━━━━━━━━
                case 29: return (vm.Tel + " , " + vm.HTel).Trim(' ', ',');
                case 30: return vm.HTel ?? "";
                case 31: return vm.Tel ?? "";
                case 32: return vm.Fax ?? "";

                // ━━ 문서번호 짧은형 ━━━━━━━━━
                case 51:
                    // The two-digit year of Kday, a dash, then KcodeText left-padded with zeros to
                    // four characters: "37" becomes "0037". A code of four or more characters is
                    // kept whole.
                    return $"{vm.Kday:yy}-{(vm.KcodeText ?? "").PadLeft(4, '0')}";

                case 52:
                    return "";

                // ━━ 공급자 정보 ━━━━━━━━━━━━━
                case 68: return vm.HTel ?? "";
                case 69: return "";

                // Codes 70 to 79 read from the static SupplierCache rather than from vm, so they
                // print the same on every document. A null field prints as empty.
                case 70: return SupplierCache.Regno ?? "";
                case 71: return SupplierCache.Name ?? "";
                case 72: return SupplierCache.Ceo ?? "";
                case 73: return SupplierCache.Addr ?? "";
                case 74: return SupplierCache.Uptae ?? "";
                case 75: return SupplierCache.Upjong ?? "";
                case 76: return SupplierCache.Tel ?? "";
                case 77:
                    return "Tel:" + SupplierCache.Tel + ", Fax:" + SupplierCache.Fax;
                case 79: return SupplierCache.Fax ?? "";

                // ━━ bg5 분리 ━━━━━━━━━━━━━━━━
                case 81: return Bg5Part(vm.Bg5, 1);
                case 82: return Bg5Part(vm.Bg5, 2);
                case 83: return Bg5Part(vm.Bg5, 3);

                // ━━ 공급가액+부가세 ━━━━━━━━━━
                case 85: return $"(₩{vm.Gs * 1.1m:#,#})";
                // Codes 85 and 87 to 89 are computed from Gs alone, not read from Vat or Hap. With
                // Gs 12,340, code 87 gives "1,234" (one tenth) and 88 gives "13,574" (Gs times
                // 1.1). Code 89 spells out 13,574, and 85 prints "(₩13,574)".
                case 87: return (vm.Gs / 10m).ToString("#,#");
                case 88: return (vm.Gs * 1.1m).ToString("#,#");
                case 89: return Calriren.CalrirenHan(vm.Gs * 1.1m, "한글") ?? "";

                default:
                    return T;
            }
        }

        // ━━ 헬퍼 메서드 ━━

        /// <summary>부가세 구분 레이블</summary>
        private static string VxLabel(int vx) => vx switch
        {
            0 => "부가세별도",
            1 or 2 => "부가세포함",
            _ => "",
        };

        /// <summary>
        /// gu=26/27 : @@를 치환.
        /// txt가 비어 있으면 val 반환, 아니면 txt 안의 @@를 val로 교체.
        /// </summary>
        private static string Replace2(string txt, string val)
        {
            // An empty cell yields the value alone. Otherwise every "@@" is replaced, and text
            // with no "@@" comes back unchanged.
            if (string.IsNullOrEmpty(txt)) return val;
            return txt.Replace("@@", val);
        }

        /// <summary>
        /// bg5를 '/'로 분리해 (4개 항목일 때만) idx번째 항목 반환.
        /// </summary>
        private static string Bg5Part(string? bg5, int idx)
        {
            if (string.IsNullOrEmpty(bg5)) return "";
            var parts = bg5.Split('/');
            // Only a value with exactly four '/'-separated parts is split. Any other count, or an
            // index outside 0 to 3, prints nothing. Transform asks only for indexes 1 to 3: "A/ B
            // /C/D" with index 1 gives "B" after trimming, while "A/B/C" gives "".
            if (parts.Length != 4 || idx < 0 || idx >= 4) return "";
            return parts[idx].Trim();
        }
    }
}
