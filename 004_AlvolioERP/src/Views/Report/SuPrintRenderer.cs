/*
 * Builds a paginated A4 portrait FixedDocument from a DataView of per-product stock rows. Rows
 * with a product code are the data rows, and the first row without one is the grand-total row. The
 * periods are cut into column groups (PageSpec), and every group reprints all data rows across
 * pages planned by PrintPaginator. Each group gets its own ColLayout. BuildPage draws one page
 * onto a canvas: the header table, body cells, an optional sum row and a continuation box. CalcJs
 * shifts the carried-over stock forward so that it matches the group's first period.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Alvolio.ERP.ViewModels.Dialogs;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.Views.Report
{
    /// <summary>상품 입출고 현황(상품별 집계) A4 인쇄.</summary>
    public static class SuPrintRenderer
    {
        /// <summary>
        /// Used both to split rows into pages and as the body height of the drawn table: 38 rows at
        /// 6mm each is 228mm, which is where BuildPage places the sum row.
        /// </summary>
        private const int RowsPerPage = 38;

        /// <summary>페이지 분할 스펙(시작 열·열 수·기간 표시).</summary>
        private record PageSpec(int StartIdx, int ColCount, string Title);

        /// <summary>열 폭·정렬 레이아웃.</summary>
        private record ColLayout(double[] Cw, string[] Align, double LeftFixedMm, double JsColMm, double DataColMm);

        /// <summary>상품 입출고 현황(상품별) A4 세로 문서 생성.</summary>
        /// <param name="rowsView">상품별 데이터 행(품목코드가 없는 행은 합계 행).</param>
        /// <param name="labels">기간 열 라벨.</param>
        /// <param name="options">사용자 확정 인쇄 옵션(기간 분할·합계 위치·정렬).</param>
        /// <param name="baseDate">조회 기준일.</param>
        public static FixedDocument Render(DataView rowsView, string[] labels,
            SuPrintOptionDialogViewModel options, DateTime baseDate)
        {
            var doc = new FixedDocument();
            doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;

            // Data rows and the total row are split from the same view, so the total row never
            // appears among the body rows.
            var rows = ExtractAndSortRows(rowsView, options.Sort);
            var sumDrv = ExtractSumRow(rowsView);
            int totalCols = labels.Length;
            bool isDaily = options.PeriodMode == SuPeriodMode.Daily;
            bool sumEachPage = options.SumPos == SuPrintOptionDialogViewModel.SumPosition.EachPage;

            // Period labels are 1-based in the data columns, so a spec's StartIdx of 0 means
            // column suffix 1.
            var pageSpecs = BuildPageSpecs(options.PeriodMode, options.Split, totalCols);

            for (int s = 0; s < pageSpecs.Count; s++)
            {
                var ps = pageSpecs[s];
                bool isLastGroup = s == pageSpecs.Count - 1;
                // Turns the zero-based spec into 1-based column suffixes, e.g. StartIdx 3 with
                // ColCount 3 gives 4,5,6, which are read as i4/t4 through i6/t6.
                int[] colIdx = Enumerable.Range(ps.StartIdx + 1, ps.ColCount).ToArray();
                // A suffix beyond the label array gets an empty header label instead of throwing.
                string[] colLabels = colIdx.Select(ci => ci - 1 < labels.Length ? labels[ci - 1] : "").ToArray();
                var layout = GetLayout(isDaily, ps.ColCount);

                // Periods before the group's first column are folded into the carried-over stock,
                // so their count equals StartIdx.
                int jsStartOffset = ps.StartIdx;

                // Pages are planned again for every column group over the same rows, so the
                // document has one full set of row pages per group.
                var pages = PrintPaginator.Plan(rows, RowsPerPage);
                for (int p = 0; p < pages.Count; p++)
                {
                    var pg = pages[p];
                    bool isLastOfGroup = pg.IsLast;
                    bool isLastPage = isLastGroup && isLastOfGroup;
                    // With per-page sums every page gets a subtotal; otherwise the last page of
                    // each group shows the grand total for that group's periods.
                    bool drawSum = sumEachPage || isLastOfGroup;

                    var fp = BuildPage(pg.Rows.ToList(), sumDrv, colIdx, colLabels, ps.Title, layout,
                        jsStartOffset, baseDate, pg.PageNo, pg.TotalPages, drawSum, isLastOfGroup, options.SumPos, isDaily);
                    AddPage(doc, fp);
                }
            }
            return doc;
        }

        /// <summary>
        /// Yearly and monthly specs use fixed offsets (yearly recent = columns 4–6, monthly recent
        /// = 10–12) regardless of totalCols. Daily specs follow totalCols. Any other mode/split
        /// pair shows at most the first three periods.
        /// </summary>
        private static List<PageSpec> BuildPageSpecs(SuPeriodMode mode, SuPrintSplit split, int totalCols) =>
            (mode, split) switch
            {
                (SuPeriodMode.Yearly, SuPrintSplit.RecentShort) => new List<PageSpec> { new(3, 3, "최근 3년") },
                (SuPeriodMode.Yearly, SuPrintSplit.FullSplit) => new List<PageSpec>
                    {
                        new(0, 3, "1/2"), new(3, 3, "2/2"),
                    },
                (SuPeriodMode.Monthly, SuPrintSplit.RecentShort) => new List<PageSpec> { new(9, 3, "최근 3개월") },
                (SuPeriodMode.Monthly, SuPrintSplit.FullSplit) => new List<PageSpec>
                    {
                        new(0, 3, "1/4"), new(3, 3, "2/4"), new(6, 3, "3/4"), new(9, 3, "4/4"),
                    },
                (SuPeriodMode.Daily, SuPrintSplit.RecentShort) =>
                    new List<PageSpec> { new(Math.Max(0, totalCols - 7), Math.Min(7, totalCols), "최근 7일") },
                (SuPeriodMode.Daily, SuPrintSplit.FullSplit) => BuildDailySpecs(totalCols),
                _ => new List<PageSpec> { new(0, Math.Min(3, totalCols), "전체") },
            };

        /// <summary>
        /// 일계 7열 단위 분할.
        /// </summary>
        private static List<PageSpec> BuildDailySpecs(int totalCols)
        {
            var result = new List<PageSpec>();
            // Example: 31 daily columns give n = 5 groups starting at 0, 7, 14, 21, 28, titled
            // "1/5" to "5/5". Zero columns give no groups and thus no pages.
            int n = (int)Math.Ceiling(totalCols / 7.0);
            for (int p = 0; p < n; p++)
            {
                int startIdx = p * 7;
                // Only the final group can be short, e.g. 31 − 28 = 3 columns.
                int colCount = Math.Min(7, totalCols - startIdx);
                result.Add(new PageSpec(startIdx, colCount, $"{p + 1}/{n}"));
            }
            return result;
        }

        private static ColLayout GetLayout(bool isDaily, int colCount)
        {
            // Four fixed columns (code, name, unit, carried-over stock) plus an in/out pair per
            // period.
            int totalCols = 4 + colCount * 2;
            var cw = new double[totalCols];
            var align = new string[totalCols];

            if (isDaily)
            {
                cw[0] = 10; cw[1] = 26; cw[2] = 5; cw[3] = 12;
                align[0] = "right"; align[1] = "left"; align[2] = "center"; align[3] = "right";
                for (int ci = 4; ci < totalCols; ci++) { cw[ci] = 9.6; align[ci] = "right"; }
                // Daily: 10+26+5 = 41mm left block, 12mm stock, and 7 periods × 2 × 9.6 = 134.4mm,
                // about 187mm in total.
                return new ColLayout(cw, align, LeftFixedMm: 41, JsColMm: 12, DataColMm: 9.6);
            }

            cw[0] = 12; cw[1] = 36; cw[2] = 6; cw[3] = 16;
            align[0] = "right"; align[1] = "left"; align[2] = "center"; align[3] = "right";
            for (int ci = 4; ci < totalCols; ci++) { cw[ci] = 20; align[ci] = "right"; }
            // Yearly/monthly: 12+36+6 = 54mm left block, 16mm stock, and 3 periods × 2 × 20 =
            // 120mm, exactly 190mm, the same width as the continuation box.
            return new ColLayout(cw, align, LeftFixedMm: 54, JsColMm: 16, DataColMm: 20);
        }

        private static List<DataRowView> ExtractAndSortRows(DataView rowsView, SuPrintOptionDialogViewModel.SortOrder sort)
        {
            var dataRows = new List<DataRowView>();
            foreach (DataRowView drv in rowsView)
            {
                // A null or DBNull code marks the total row, which ExtractSumRow picks up instead.
                if (drv["scode"] != null && !(drv["scode"] is DBNull))
                    dataRows.Add(drv);
            }
            // StockDesc sorts on the raw js value, not the shifted CalcJs value. The default sorts
            // codes numerically, and a code that does not convert becomes 0 and goes first. Ties
            // keep view order because OrderBy is stable.
            return sort switch
            {
                SuPrintOptionDialogViewModel.SortOrder.Name =>
                    dataRows.OrderBy(r => r["sname"]?.ToString() ?? "").ToList(),
                SuPrintOptionDialogViewModel.SortOrder.StockDesc =>
                    dataRows.OrderByDescending(r => GetDec(r, "js")).ToList(),
                _ =>
                    dataRows.OrderBy(r => GetLong(r, "scode")).ToList(),
            };
        }

        private static DataRowView? ExtractSumRow(DataView rowsView)
        {
            foreach (DataRowView drv in rowsView)
            {
                // Returns the first codeless row only; null if the view has none.
                if (drv["scode"] == null || drv["scode"] is DBNull)
                    return drv;
            }
            return null;
        }

        private static void AddPage(FixedDocument doc, FixedPage fp)
        {
            // A FixedPage must be attached to a PageContent before the page is added to the
            // document.
            var pc = new PageContent();
            ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
            doc.Pages.Add(pc);
        }

        /// <summary>단일 FixedPage — 제목, 헤더 표, 데이터 행, 합계 행, 계속 표시.</summary>
        private static FixedPage BuildPage(List<DataRowView> rows, DataRowView? sumDrv, int[] colIdx, string[] colLabels,
            string rangeText, ColLayout layout, int jsStartOffset, DateTime baseDate,
            int pageNo, int totalPages, bool drawSumOnPage, bool isLastInGroup,
            SuPrintOptionDialogViewModel.SumPosition sumPos, bool isDaily)
        {
            var fp = new FixedPage { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
            var c = new Canvas { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
            fp.Children.Add(c);

            int n = colIdx.Length;

            PrintDraw.DrawFormTitle(c, 10, 190, 9, "상  품  집  계", 15, "B");
            PrintDraw.DrawDoubleLineColor(c, 75, 135, 16, 0.5, 3);
            PrintDraw.DrawText(c, 13, 29, "기간 : " + rangeText, 10, "L");
            PrintDraw.DrawText(c, 170, 29, "Page = " + pageNo, 10, "R");

            double tblY = 34;
            var pcw = new[] { 5.0, 5.0, 6.0 };
            var bcw = new[] { 3.0, 1.0, 2.0, 1.0, 1.0 };
            var hcw = new[] { 9.0, 9.0, 9.0 };
            var hdrLeads = new List<int> { 1, 1, 1, 1 };
            // Each fixed column leads with 1 and each period with 2, matching the two body columns
            // (in, out) that sit under each period label.
            for (int i = 0; i < n; i++) hdrLeads.Add(2);
            string inLabel = isDaily ? "입" : "입고";
            string outLabel = isDaily ? "출" : "출고";
            var hd = new List<string> { "코드", "품명(규격)", "단위", "이월재고" };
            // Each period contributes three header strings: its label, then the in and out
            // captions (shortened for daily).
            for (int i = 0; i < n; i++) { hd.Add(colLabels[i]); hd.Add(inLabel); hd.Add(outLabel); }
            PrintDraw.DrawBoxBB(c, 10, tblY, pcw, RowsPerPage,
                bcw, hdrLeads.ToArray(), layout.Cw, hd.ToArray(), hcw);
            // Body rows start below the two header bands, 10mm under the table top (y 44).
            tblY += pcw[0] + pcw[1];

            // Body rows
            double rowY = tblY;
            int dataRowIdx = 0;
            foreach (var drv in rows)
            {
                // Rows are placed 6mm apart, counting from the page's first row.
                double dataY = rowY + dataRowIdx * 6;
                double tx = 10;

                long scod = GetLong(drv, "scode");
                // Stock is shifted by the periods left of this group, so it is the balance just
                // before the first printed period.
                decimal jsVal = CalcJs(drv, jsStartOffset);

                int totalTextCols = 4 + n * 2;
                var cellTexts = new string[totalTextCols];
                var cellVals = new decimal[totalTextCols];

                // A code of 0, or one that failed to convert, prints blank.
                cellTexts[0] = scod > 0 ? scod.ToString() : "";

                // 품명(규격) = 품명 + " (" + 규격 + ")"
                cellTexts[1] = GetSnameKug(drv);

                cellTexts[2] = drv["unit"]?.ToString() ?? "";
                cellTexts[3] = PrintAmount.NumOrBlank(jsVal);
                cellVals[3] = jsVal;

                for (int ci = 0; ci < n; ci++)
                {
                    decimal inVal = GetDec(drv, $"i{colIdx[ci]}");
                    decimal outVal = GetDec(drv, $"t{colIdx[ci]}");
                    cellTexts[4 + ci * 2] = PrintAmount.NumOrBlank(inVal);
                    cellTexts[4 + ci * 2 + 1] = PrintAmount.NumOrBlank(outVal);
                    cellVals[4 + ci * 2] = inVal;
                    cellVals[4 + ci * 2 + 1] = outVal;
                }

                for (int ci = 0; ci < cellTexts.Length; ci++)
                {
                    // Only numeric cells (index 3 onward) can turn red for negative values.
                    bool isNeg = ci >= 3 && cellVals[ci] < 0;
                    var alignCode = layout.Align[ci] == "right" ? "R" : (layout.Align[ci] == "center" ? "M" : "L");
                    // Text is inset 1mm on each side of its cell width.
                    PrintDraw.DrawText(c, tx + 1, dataY + 1.2, cellTexts[ci], 8.5, alignCode, 0, "",
                        isNeg ? Brushes.Red : null, null, 0, layout.Cw[ci] - 2);
                    tx += layout.Cw[ci];
                }

                dataRowIdx++;
            }

            // 합계 행
            double sumY = rowY + 228;
            // The sum row sits at a fixed 228mm below the body start, just past the 38th possible
            // row, no matter how many rows this page holds.
            if (drawSumOnPage)
            {
                decimal totalJs;
                var sums = new decimal[n * 2];
                // Per-page mode totals only this page's rows, so it is a page subtotal. The
                // last-page mode reads the precomputed total row instead.
                if (sumPos == SuPrintOptionDialogViewModel.SumPosition.EachPage)
                {
                    totalJs = rows.Sum(r => CalcJs(r, jsStartOffset));
                    for (int ci = 0; ci < n; ci++)
                    {
                        sums[ci * 2] = rows.Sum(r => GetDec(r, $"i{colIdx[ci]}"));
                        sums[ci * 2 + 1] = rows.Sum(r => GetDec(r, $"t{colIdx[ci]}"));
                    }
                }
                else
                {
                    // Without a total row, every sum prints as 0 formatted by NumOrBlank.
                    totalJs = sumDrv != null ? CalcJs(sumDrv, jsStartOffset) : 0;
                    for (int ci = 0; ci < n; ci++)
                    {
                        sums[ci * 2] = sumDrv != null ? GetDec(sumDrv, $"i{colIdx[ci]}") : 0;
                        sums[ci * 2 + 1] = sumDrv != null ? GetDec(sumDrv, $"t{colIdx[ci]}") : 0;
                    }
                }

                int totalSumCw = 2 + n * 2;
                var sumCws = new double[totalSumCw];
                var sumCells = new string[totalSumCw];
                // The sum box merges code, name and unit into one LeftFixedMm cell holding the
                // caption. The stock and period cells keep the body widths, so the figures line up
                // with the columns above.
                sumCws[0] = layout.LeftFixedMm; sumCws[1] = layout.JsColMm;
                sumCells[0] = "[합 계]";
                for (int vi = 2; vi < totalSumCw; vi++) sumCws[vi] = layout.DataColMm;

                PrintDraw.DrawBoxB(c, 10, sumY, 6, 1,
                    new[] { 3.0, 1.0, 1.0 }, sumCws, sumCells, 10, "");

                // Figures are drawn over the empty cells of the box, bold and right-aligned, in
                // red when negative.
                PrintDraw.DrawText(c, 10 + layout.LeftFixedMm + 1, sumY + 1.2,
                    PrintAmount.NumOrBlank(totalJs), 8.5, "R", 0, "B", totalJs < 0 ? Brushes.Red : null, boxW: layout.JsColMm - 2);
                double sumTx = 10 + layout.LeftFixedMm + layout.JsColMm;
                foreach (var sv in sums)
                {
                    PrintDraw.DrawText(c, sumTx + 1, sumY + 1.2,
                        PrintAmount.NumOrBlank(sv), 8.5, "R", 0, "B", sv < 0 ? Brushes.Red : null, boxW: layout.DataColMm - 2);
                    sumTx += layout.DataColMm;
                }
                // Moves the continuation box down by one row when a sum row was drawn.
                sumY = sumY + 6;
            }

            // 그룹의 마지막 페이지가 아니면 "다음 페이지 계속" 표시
            if (!isLastInGroup)
            {
                var contCw = new[] { 190.0 };
                var contText = new[] { "※   다 음 페 이 지 계 속   ※" };
                // Drawn 1mm below the sum row, or below the body area when no sum row was drawn,
                // on every page except a group's last.
                PrintDraw.DrawBoxB(c, 10, sumY + 1, 6, 1,
                    new[] { 3.0, 1.0, 1.0 }, contCw, contText, 9, "");
            }

            // Stamps the current clock time, not the query base date.
            PrintDraw.DrawText(c, 200, 288, "인쇄일: " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm"), 8, "R");

            return fp;
        }

        // 이월재고 = js + 조회 시작 이전 구간의 (입고 − 출고) 누계

        private static decimal CalcJs(DataRowView drv, int jsStartOffset)
        {
            // Example: js 100 with StartIdx 2, i1 = 20, t1 = 5, i2 = 0, t2 = 10 gives 100 + 15 −
            // 10 = 105. With StartIdx 0 it is js unchanged.
            decimal jg = GetDec(drv, "js");
            for (int k = 1; k <= jsStartOffset; k++) jg += GetDec(drv, $"i{k}") - GetDec(drv, $"t{k}");
            return jg;
        }

        // ── Cell helpers ──

        /// <summary>품명(규격) = 품명 + " (" + 규격 + ")" — 규격이 비어 있으면 품명만.</summary>
        private static string GetSnameKug(DataRowView drv)
        {
            string sname = drv["sname"]?.ToString() ?? "";
            string kug = drv["kug"]?.ToString() ?? "";
            // Example: sname "Bolt" with kug "M6" gives "Bolt (M6)". An empty kug leaves just
            // "Bolt".
            return string.IsNullOrEmpty(kug) ? sname : $"{sname} ({kug})";
        }

        private static decimal GetDec(DataRowView drv, string col)
        {
            try
            {
                var v = drv[col];
                // Null, DBNull and any exception (such as a missing column or non-numeric text)
                // all give 0, so a period column absent from the view reads as zero.
                return v == null || v is DBNull ? 0 : Convert.ToDecimal(v);
            }
            catch { return 0; }
        }

        private static long GetLong(DataRowView drv, string col)
        {
            try
            {
                var v = drv[col];
                // Same fallbacks as GetDec: null, DBNull or any conversion or lookup failure give
                // 0.
                return v == null || v is DBNull ? 0 : Convert.ToInt64(v);
            }
            catch { return 0; }
        }
    }
}
