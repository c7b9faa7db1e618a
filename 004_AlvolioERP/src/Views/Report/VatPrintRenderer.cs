/*
 * Turns the report's DataView into an A4 portrait FixedDocument for printing. Render drops rows
 * without a code and sorts the rest in the chosen order. It then hands them to either the
 * recent-three-months layout or the four-quarter layout. Both split the rows into pages with
 * PrintPaginator.Plan, draw each page with BuildPage and attach it with AddPage. BuildPage works
 * in millimetre coordinates against the shared column widths CW and alignments ALIGN, reading the
 * one-based tgs/tvat columns named by the month indices it is given. The Get helpers turn missing,
 * null or unconvertible cells into zero or an empty string, so one bad cell cannot stop a page
 * from drawing.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using Alvolio.Windows.WPF.Print;
using Alvolio.ERP.ViewModels.Dialogs;

namespace Alvolio.ERP.Views.Report
{
    /// <summary>세금확인 출력 렌더러 — FixedDocument 생성</summary>
    public static class VatPrintRenderer
    {
        // ── 출력 상수 ──
        private const int RowsPerPage = 38;     // 본문 행수/페이지
        /// <summary>
        /// Together with UW, CW and RowsPerPage this fixes the page grid: CW adds up to 12 + 34 + 6
        /// × 24 = 190 mm, exactly UW, so the table runs from 10 mm to 200 mm.
        /// </summary>
        private const double LX       = 10;     // 좌여백 10mm

        // A4 세로 가용폭 실측: 210 − 10 − 10 = 190mm
        private const double UW = 190; // 가용폭 (A4 190mm)

        // 코드 12mm + 거래처명 34mm, 월별 금액 24mm × 6
        private static readonly double[] CW = { 12, 34, 24, 24, 24, 24, 24, 24 };

        // 정렬 방식
        private static readonly string[] ALIGN = { "right", "left", "right", "right", "right", "right", "right", "right" };

        // ═══════════════════════════════════════════════════════════
        // 진입점: ViewModel 조건 → FixedDocument 생성
        // ═══════════════════════════════════════════════════════════
        public static FixedDocument Render(
            DataView rowsView,
            VatPrintOptionViewModel options)
        {
            var doc = new FixedDocument();
            doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;

            // DataView → List<DataRowView> (합계행 제외)
            var allRows = ExtractAndSortRows(rowsView, options);

            // Any period other than Quarter4 falls through to the recent-three-months layout.
            if (options.Period == VatPrintOptionViewModel.PeriodOption.Quarter4)
                RenderQuarter4(doc, allRows, options);
            else
                RenderRecent3(doc, allRows, options);

            return doc;
        }

        // ── 최근3개월 ──
        private static void RenderRecent3(
            FixedDocument doc,
            List<DataRowView> allRows,
            VatPrintOptionViewModel opts)
        {
            string mguLabel = opts.IsPurchase ? "매입" : "매출";
            // MonthHeaders is zero-based while the data columns are one-based, so headers 9, 10
            // and 11 label columns 10, 11 and 12 in monthIndices. A header array shorter than
            // twelve leaves those labels blank instead of throwing.
            string m1 = opts.MonthHeaders.Length > 9 ? opts.MonthHeaders[9] : "";
            string m2 = opts.MonthHeaders.Length > 10 ? opts.MonthHeaders[10] : "";
            string m3 = opts.MonthHeaders.Length > 11 ? opts.MonthHeaders[11] : "";
            string rangeText = m1 + " ~ " + m3;
            int[] monthIndices = { 10, 11, 12 };

            // Recent mode honours the user's SumPos choice, unlike the quarter layout.
            var pages = PrintPaginator.Plan(allRows, RowsPerPage);
            for (int pi = 0; pi < pages.Count; pi++)
            {
                var pg = pages[pi];
                var fp = BuildPage(pg.Rows.ToList(), allRows, mguLabel,
                    m1, m2, m3, rangeText, opts.BaseDate,
                    pg.PageNo, pg.TotalPages, monthIndices,
                    opts.SumPos, pg.IsLast);
                AddPage(doc, fp);
            }
        }

        // ── 4분기 ──
        private static void RenderQuarter4(
            FixedDocument doc,
            List<DataRowView> allRows,
            VatPrintOptionViewModel opts)
        {
            string mguLabel = opts.IsPurchase ? "매입" : "매출";

            // 4분기: Q1(1,2,3) Q2(4,5,6) Q3(7,8,9) Q4(10,11,12)
            var quarters = new[]
            {
                (Q: 1, Months: new[] { 1, 2, 3 }),
                (Q: 2, Months: new[] { 4, 5, 6 }),
                (Q: 3, Months: new[] { 7, 8, 9 }),
                (Q: 4, Months: new[] { 10, 11, 12 }),
            };

            // Each quarter paginates the full row list again, so the document holds four complete
            // runs of the partner list and four times the page count of a single run.
            foreach (var qtr in quarters)
            {
                // Month n of the quarter reads header n − 1 and columns tgs n / tvat n; for
                // example, Q2 uses headers 3, 4 and 5 with tgs4 to tgs6.
                string m1 = opts.MonthHeaders.Length > qtr.Months[0] - 1 ? opts.MonthHeaders[qtr.Months[0] - 1] : "";
                string m2 = opts.MonthHeaders.Length > qtr.Months[1] - 1 ? opts.MonthHeaders[qtr.Months[1] - 1] : "";
                string m3 = opts.MonthHeaders.Length > qtr.Months[2] - 1 ? opts.MonthHeaders[qtr.Months[2] - 1] : "";
                string rangeText = m1 + " ~ " + m3 + " (Q" + qtr.Q + ")";
                string quarterLabel = "Q" + qtr.Q;

                var pages = PrintPaginator.Plan(allRows, RowsPerPage);
                for (int pi = 0; pi < pages.Count; pi++)
                {
                    var pg = pages[pi];
                    // Totals are forced to LastPage here, so each quarter's run ends with totals
                    // over all rows for that quarter's three months.
                    var fp = BuildPage(pg.Rows.ToList(), allRows, mguLabel,
                        m1, m2, m3, rangeText, opts.BaseDate,
                        pg.PageNo, pg.TotalPages, qtr.Months,
                        VatPrintOptionViewModel.SumPosition.LastPage, pg.IsLast, quarterLabel);
                    AddPage(doc, fp);
                }
            }
        }

        // ═══════════════════════════════════════════════════════════
        // 페이지 1장 생성
        // ═══════════════════════════════════════════════════════════
        private static FixedPage BuildPage(
            List<DataRowView> rows,
            List<DataRowView> allRowsForSum,
            string mguLabel,
            string m1, string m2, string m3, string rangeText,
            DateTime baseDate,
            int pageNo, int totalPages,
            int[] monthIndices,
            VatPrintOptionViewModel.SumPosition sumPos,
            bool isLastPage,
            string quarterLabel = "")
        {
            var fp = new FixedPage
            {
                Width = PrintMm.A4Portrait.Width,
                Height = PrintMm.A4Portrait.Height
            };
            var c = new Canvas { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
            fp.Children.Add(c);

            // ── 제목 ──
            string title = "세  금  확  인 (" + mguLabel + ")";
            PrintDraw.DrawFormTitle(c, LX, UW, 9, title, 16, "B");
            PrintDraw.DrawDoubleLineColor(c, 75, 135, 16, 0.5, 3);
            PrintDraw.DrawText(c, 13, 29, "기간 : " + rangeText, LX);
            PrintDraw.DrawText(c, 170, 29, "Page = " + pageNo, LX, "R");

            // ═══ 표 헤더 ═══
            double y = 34;
            // The header box is drawn from these arrays, and its shared column widths come from CW
            // so header cells line up with the body cells.
            var colW = new[] { 5.0, 5.0, 6.0 };
            var colN = new double[] { 3, 1, 2, 1, 1 };
            var colA = new[] { 1, 1, 2, 2, 2 };
            var hdr = new[] { "코드", "거래처명", m1, mguLabel + "액", "부가세", m2, mguLabel + "액", "부가세", m3, mguLabel + "액", "부가세" };
            var cw = new[] { 9.0, 9, 9 };
            PrintDraw.DrawBoxBB(c, LX, y, colW, RowsPerPage, colN, colA, CW, hdr, cw);

            // Only the first two colW bands move y, so data rows begin at 34 + 5 + 5 = 44 mm.
            y += colW[0] + colW[1];
            double rowsTop = y;

            // ── 데이터 행 ──
            int idx = 0;
            foreach (var r in rows)
            {
                // Rows sit on a fixed 6 mm pitch: row 0 is at 44 mm and row 37 at 44 + 37 × 6 =
                // 266 mm, so a page must carry no more than RowsPerPage rows.
                double ry = rowsTop + idx * 6;
                double x = LX;
                // Cell order matches CW and ALIGN index by index: code, name, then amount and tax
                // for each of the three months in monthIndices.
                var vals = new string[]
                {
                    GetLong(r, "code").ToString(),
                    GetStr(r, "name"),
                    PrintAmount.NumOrBlank(GetDec(r, "tgs" + monthIndices[0])),
                    PrintAmount.NumOrBlank(GetDec(r, "tvat" + monthIndices[0])),
                    PrintAmount.NumOrBlank(GetDec(r, "tgs" + monthIndices[1])),
                    PrintAmount.NumOrBlank(GetDec(r, "tvat" + monthIndices[1])),
                    PrintAmount.NumOrBlank(GetDec(r, "tgs" + monthIndices[2])),
                    PrintAmount.NumOrBlank(GetDec(r, "tvat" + monthIndices[2])),
                };
                for (int i = 0; i < vals.Length; i++)
                {
                    // Only "right" and "center" map to R and M; anything else, including "left"
                    // for the name column, becomes L.
                    string hAlign = ALIGN[i] == "right" ? "R" : (ALIGN[i] == "center" ? "M" : "L");
                    // Text starts 1 mm inside the cell and 1.2 mm below the row top, and maxWidth
                    // leaves 1 mm of padding on each side.
                    PrintDraw.DrawText(c, x + 1, ry + 1.2, vals[i], 8.5, hAlign, boxW: CW[i] - 2);
                    x += CW[i];
                }
                idx++;
            }

            // y jumps to the bottom of the full 38-row box even when the page has fewer rows, so
            // totals and the continuation mark always sit at the same height.
            y = rowsTop + RowsPerPage * 6; // 228

            // ── 합계행: (sumPos=FirstPage) 또는 (sumPos=LastPage && isLast) → 그림 ──
            bool drawSum = sumPos == VatPrintOptionViewModel.SumPosition.EachPage
                        || (sumPos == VatPrintOptionViewModel.SumPosition.LastPage && isLastPage);
            // With FirstPage the condition holds on every page; with LastPage it holds only on the
            // last page. Any other SumPosition value draws no totals.
            if (drawSum)
            {
                // FirstPage sums only this page's rows, giving a per-page subtotal. LastPage sums
                // allRowsForSum, which is every extracted row, not just those on the last page.
                decimal s1 = sumPos == VatPrintOptionViewModel.SumPosition.EachPage
                    ? rows.Sum(r => GetDec(r, "tgs" + monthIndices[0]))
                    : allRowsForSum.Sum(r => GetDec(r, "tgs" + monthIndices[0]));
                decimal s2 = sumPos == VatPrintOptionViewModel.SumPosition.EachPage
                    ? rows.Sum(r => GetDec(r, "tvat" + monthIndices[0]))
                    : allRowsForSum.Sum(r => GetDec(r, "tvat" + monthIndices[0]));
                decimal s3 = sumPos == VatPrintOptionViewModel.SumPosition.EachPage
                    ? rows.Sum(r => GetDec(r, "tgs" + monthIndices[1]))
                    : allRowsForSum.Sum(r => GetDec(r, "tgs" + monthIndices[1]));
                decimal s4 = sumPos == VatPrintOptionViewModel.SumPosition.EachPage
                    ? rows.Sum(r => GetDec(r, "tvat" + monthIndices[1]))
                    : allRowsForSum.Sum(r => GetDec(r, "tvat" + monthIndices[1]));
                decimal s5 = sumPos == VatPrintOptionViewModel.SumPosition.EachPage
                    ? rows.Sum(r => GetDec(r, "tgs" + monthIndices[2]))
                    : allRowsForSum.Sum(r => GetDec(r, "tgs" + monthIndices[2]));
                decimal s6 = sumPos == VatPrintOptionViewModel.SumPosition.EachPage
                    ? rows.Sum(r => GetDec(r, "tvat" + monthIndices[2]))
                    : allRowsForSum.Sum(r => GetDec(r, "tvat" + monthIndices[2]));

                // The first cell spans code plus name (12 + 34 = 46 mm) and six 24 mm cells
                // follow, totalling 190 mm like the body.
                var cols7 = new[] { 46.0, 24, 24, 24, 24, 24, 24 };
                var vals7 = new[] { "[합 계]", "", "", "", "", "", "" };
                PrintDraw.DrawBoxB(c, LX, y, 6, 1, new[] { 3.0, 1, 1 }, cols7, vals7, LX);
                // The sums are drawn over the empty cells, starting at LX + 46 = 56 mm and
                // stepping 24 mm, so s1 to s6 line up under the month amount and tax columns.
                double sx = LX + 46;
                foreach (var sv in new[] { s1, s2, s3, s4, s5, s6 })
                {
                    PrintDraw.DrawText(c, sx + 1, y + 1.2, PrintAmount.NumOrBlank(sv), 8.5, "R", 0, "B", boxW: 22);
                    sx += 24;
                }
                // Moving y past the totals row keeps the continuation box below it when both
                // appear on the same page.
                y += 6;
            }

            // ── 계속/끝 ──
            if (!isLastPage)
            {
                // The continuation mark is one cell spanning the full 190 mm width, placed 1 mm
                // below the current y.
                var col8 = new[] { UW };
                var val8 = new[] { "※   다 음 페 이 지 계 속   ※" };
                PrintDraw.DrawBoxB(c, LX, y + 1, 6, 1, new[] { 3.0, 1, 1 }, col8, val8, 9);
            }

            // The print timestamp comes from DateTime.Now at the moment the page is built, not
            // from baseDate.
            PrintDraw.DrawText(c, LX + UW, 288,
                "인쇄일: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                8, "R");

            return fp;
        }

        // ═══════════════════════════════════════════════════════════
        // 헬퍼들
        // ═══════════════════════════════════════════════════════════
        private static List<DataRowView> ExtractAndSortRows(DataView rowsView, VatPrintOptionViewModel opts)
        {
            var list = new List<DataRowView>();
            foreach (DataRowView drv in rowsView)
            {
                // Rows with no code are excluded from both the printed rows and every total.
                if (drv["code"] is DBNull || drv["code"] == null) continue;
                list.Add(drv);
            }

            // Unknown sort values fall back to name order. Balance ranks rows by their
            // twelve-month tgs sum, largest first.
            return opts.Sort switch
            {
                VatPrintOptionViewModel.SortOrder.Code =>
                    list.OrderBy(r => GetLong(r, "code")).ToList(),
                VatPrintOptionViewModel.SortOrder.Balance =>
                    // 합계 컬럼이 없으므로 tgs1~12 합산으로 역순 정렬
                    list.OrderByDescending(r => Enumerable.Range(1, 12).Sum(i => GetDec(r, $"tgs{i}"))).ToList(),
                _ => list.OrderBy(r => GetStr(r, "name")).ToList()
            };
        }

        private static void AddPage(FixedDocument doc, FixedPage fp)
        {
            // A FixedPage can enter a FixedDocument only inside a PageContent, and IAddChild is
            // how that child is attached in code.
            var pc = new PageContent();
            ((IAddChild)pc).AddChild(fp);
            doc.Pages.Add(pc);
        }

        private static decimal GetDec(DataRowView drv, string col)
        {
            // Any failure, such as a missing column or a value Convert cannot handle, yields 0.
            // Sums and the Balance sort key therefore treat bad cells as zero.
            try
            {
                var v = drv[col];
                return (v == null || v is DBNull) ? 0m : Convert.ToDecimal(v);
            }
            catch { return 0m; }
        }

        private static string GetStr(DataRowView drv, string col)
        {
            // A missing column or a failing ToString yields an empty string, which sorts first
            // under name order.
            try
            {
                var v = drv[col];
                return (v == null || v is DBNull) ? "" : (v.ToString() ?? "");
            }
            catch { return ""; }
        }

        private static long GetLong(DataRowView drv, string col)
        {
            // An unconvertible code becomes 0, so such rows come first under Code order and print
            // as "0".
            try
            {
                var v = drv[col];
                return (v == null || v is DBNull) ? 0L : Convert.ToInt64(v);
            }
            catch { return 0L; }
        }
    }
}
