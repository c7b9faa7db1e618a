/*
 * Maps a column code of a statement or order body to the text printed for one MitgItem line; a
 * null item or an unknown code prints nothing.
 */
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Infrastructure
{
    /// <summary>
    /// 명세서 수주서(m1g3a) / 거래명세서(m1g3) common 양식 본문 필드 → 값 변환.
    /// 행 데이터(DataRow) 대신 MitgItem을 직접 받음.
    ///
    /// 포팅된 gu 코드:
    ///   1 : 순번 / 2 : 상품코드 / 3 : 상품명 / 4 : 규격
    ///   5 : 단위 / 6 : 수량   / 7 : 단가   / 8 : 금액
    ///   9 : 비고 / 10: 창고ID / 11: LOT번호
    ///  12 : 입고단가 / 13 : 입고금액 / 14 : 행비고
    /// </summary>
    public static class MitgBindField
    {
        /// <summary>bind 코드별 필드값 반환 — 0값/빈값은 비움.</summary>
        public static string Get(int bind, MitgItem? it)
        {
            if (it == null) return "";

            // Zero numbers are blanked instead of printing 0. Quantity keeps up to three decimals,
            // so 1234.5 gives "1,234.5" and 2 gives "2". Prices and amounts use N0, which rounds
            // to whole units with the current culture's group separator.
            return bind switch
            {
                1 => it.No1 == 0 ? "" : it.No1.ToString(),
                2 => it.Sno ?? "",
                3 => it.Sname ?? "",
                4 => it.Kug ?? "",
                5 => it.Unit ?? "",
                6 => it.Su == 0m ? "" : it.Su.ToString("#,##0.###"),
                7 => it.Tg == 0m ? "" : it.Tg.ToString("N0"),
                8 => it.Tgem == 0m ? "" : it.Tgem.ToString("N0"),
                9 => it.Pbg ?? "",
                10 => it.Cno == 0 ? "" : it.Cno.ToString(),
                11 => it.Lotno ?? "",
                12 => it.Ig == 0m ? "" : it.Ig.ToString("N0"),
                13 => it.Igem == 0m ? "" : it.Igem.ToString("N0"),
                14 => it.Bg ?? "",
                _ => "",
            };
        }
    }
}
