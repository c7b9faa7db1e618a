/*
 * Supplies print-field text for a document built from a view model's item lines. The constructor
 * keeps only the non-blank items once, and row indexes then refer to that snapshot. Page-level
 * fields are passed on to MtigSangHoBienHwan.Transform together with the view model and the title.
 * For each row, an item whose name starts with "@@" or "@#" is handled as a total row that fills
 * only its name and amount columns. Any other row is resolved by the text alias first and by the
 * numeric code when no alias is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.Services.Print
{
    // VB6 H_출하계량백분 / H_입고계량백분 / H_호환 Grid_Transform_A + Grid_B2 매핑
    //  - PI_TXT 우선, 없으면 PI_GU 로 현재 행(rowIdx) 값 추출
    //  - 품명이 @@ / @# 로 시작하는 행은 백분계 행
    public sealed class MtigDataSource : IPrintFormDataSource
    {
        private readonly MtigViewModel _vm;
        /// <summary>
        /// Built with ToList, so items added to or removed from vm.Items later are not seen;
        /// RecordCount counts this list.
        /// </summary>
        private readonly List<TsanItem> _lines;

        /// <summary>
        /// An item is kept if it has a positive code, a non-blank name, or a positive quantity or
        /// price. An item that has only an amount or a note is dropped, so index 0 is the first
        /// kept item and not necessarily vm.Items[0].
        /// </summary>
        public MtigDataSource(MtigViewModel vm, string title)
        {
            _vm   = vm;
            Title = title;
            // VB6 호환전표 Transform_A: 빈 행(blank Tag) 건너뜀
            _lines = vm.Items
                       .Where(it => it.Scode > 0 || !string.IsNullOrWhiteSpace(it.Sname)
                                 || it.Su > 0 || it.Tg > 0)
                       .ToList();
        }

        public string Title { get; }
        public int RecordCount => _lines.Count;

        public string Transform(byte gu, string txt, int pageNo) =>
            MtigSangHoBienHwan.Transform(gu, txt, pageNo, _vm, Title);

        public string GetRowValue(PrintFormItem item, int rowIdx)
        {
            // An index out of range gives blank, so unused form rows print empty.
            var row = rowIdx >= 0 && rowIdx < _lines.Count ? _lines[rowIdx] : null;
            if (row == null) return "";

            var sname = row.Sname ?? "";
            // Ordinal comparison matches the prefix characters exactly, whatever the current
            // culture.
            bool isTotG = sname.StartsWith("@@", StringComparison.Ordinal);
            bool isTotM = sname.StartsWith("@#", StringComparison.Ordinal);

            // On total rows an alias is first turned into a code, so aliases and codes follow one
            // table; an alias with no mapping becomes 0 and prints blank.
            if (isTotG || isTotM)
            {
                // VB6 Transform_A: 백분계 행은 PI_GU 별로 품명/금액 컬럼만 값 반환
                int eff = string.IsNullOrEmpty(item.PiTxt)
                          ? item.PiGu
                          : PiTxtToGu(item.PiTxt);

                // A "@@" row prints its name without the two-character prefix in the name columns
                // (3, 11, 13), so "@@Subtotal" prints "Subtotal". A "@#" row prints a fixed label
                // there and prints Tg, not Tgem, in amount column 8. Every other column is blank.
                return isTotG
                    ? eff switch { 3 or 11 or 13 => sname[2..], _ => "" }
                    : eff switch
                    {
                        3 or 11 or 13 => "--- 계 ---",
                        8             => row.Tg != 0 ? row.Tg.ToString("#,##0") : "",
                        _             => ""
                    };
            }

            // PI_TXT (DB문자 인수) 우선, 없으면 PI_GU 폴백
            if (!string.IsNullOrEmpty(item.PiTxt))
                return B2ByAlias(item.PiTxt, row, rowIdx);
            // The alias path also covers "ig"/원가 for Ig, which has no numeric code. Bg is reached
            // by the alias "bg" or by code 17.
            return B2ByGu(item.PiGu, row, rowIdx);
        }

        // VB6 TRef.TR_Pt 역매핑 – DB문자(PI_TXT) → PI_GU (백분계 분기용)
        private static int PiTxtToGu(string alias) =>
            alias.ToLowerInvariant() switch
            {
                "no" or "순번" or "순서" or "no1" => 1,
                "번호"          or "sno"          => 2,
                "품명"          or "sname"         => 3,
                "규격"          or "kug"           => 4,
                "품명및규격"    or "품명규격"      => 11,
                "단위"          or "unit"          => 5,
                "su"            or "수량"          => 6,
                "tg"            or "단가"          => 7,
                "금액"          or "tgem"          => 8,
                "비고"          or "pbg"           => 9,
                "vat"           or "부가세"        => 10,
                "bar"           or "바코드"        => 16,
                _ => 0
            };

        // VB6 에서는 TR_Pt=PI_TXT 매칭으로 값 셋업 → PI_GU 와 무관하게 필드 추출
        private static string B2ByAlias(string alias, TsanItem row, int rowIdx) =>
            alias.ToLowerInvariant() switch
            {
                "no" or "순번" or "순서" or "no1" => (rowIdx + 1).ToString(),
                "번호" or "sno"                    => row.Sno ?? "",
                "품명" or "sname"                  => row.Sname ?? "",
                "규격" or "kug"                    => row.Kug ?? "",
                "품명및규격" or "품명규격"          => (row.Sname + " " + row.Kug).Trim(),
                "단위" or "unit"                   => row.Unit ?? "",
                "su" or "수량"                     => row.Su != 0 ? row.Su.ToString("#,##0.##") : "",
                "tg" or "단가"                     => row.Tg != 0 ? row.Tg.ToString("#,##0") : "",
                "tgem" or "금액"                   => row.Tgem != 0 ? row.Tgem.ToString("#,##0") : "",
                "ig" or "원가"                     => row.Ig != 0 ? row.Ig.ToString("#,##0") : "",
                "pbg" or "비고"                    => row.Pbg ?? "",
                "vat" or "부가세"                  => row.Tgem != 0 ? (row.Tgem / 10m).ToString("#,##0") : "",
                "bar" or "바코드"                  => row.Bar ?? "",
                "bg"                               => row.Bg ?? "",
                _ => ""
            };

        /// <summary>
        /// String concatenation treats a null Sname or Kug as empty, so codes 11 and 13 never throw
        /// on nulls. Code 10 is a tenth of Tgem, so 15,000 prints "1,500". Codes 12, 14 and 15 and
        /// any unlisted code print blank.
        /// </summary>
        private static string B2ByGu(int gu, TsanItem row, int rowIdx) => gu switch
        {
            1  => (rowIdx + 1).ToString(),
            2  => row.Sno ?? "",
            3  => row.Sname ?? "",
            4  => row.Kug ?? "",
            5  => row.Unit ?? "",
            6  => row.Su != 0 ? row.Su.ToString("#,##0.##") : "",
            7  => row.Tg != 0 ? row.Tg.ToString("#,##0") : "",
            8  => row.Tgem != 0 ? row.Tgem.ToString("#,##0") : "",
            9  => row.Pbg ?? "",
            10 => row.Tgem != 0 ? (row.Tgem / 10m).ToString("#,##0") : "",
            11 => (row.Sname + " " + row.Kug).Trim(),
            13 => (row.Sname + "   " + row.Kug).Trim(),
            16 => row.Bar ?? "",
            17 => row.Bg ?? "",
            _  => ""
        };
    }
}
