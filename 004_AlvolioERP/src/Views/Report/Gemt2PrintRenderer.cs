/*
 * Builds an A4 landscape FixedDocument of partner sales or purchase amounts. Render sorts the
 * DataView rows once, splits them into pages of RowsPerPage through PrintPaginator.Plan, and has
 * BuildPage draw each page on a Canvas at absolute positions. Each page also receives the full
 * sorted list so the grand total can be computed on the last page. A page holds the title, period,
 * page number, headers, row text, a fixed 27-row grid (26 with per-page totals), optional totals, a continuation notice and
 * the print time. Missing or non-numeric amounts count as zero throughout, through GetDec.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Alvolio.ERP.ViewModels.Dialogs;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.Views.Report
{
    /// <summary>
    /// 거래처 실적 인쇄 렌더러 — 옵션 모달 기반.
    /// </summary>
    public static class Gemt2PrintRenderer
    {
        /// <summary>
        /// Governs both page breaking and the row grid height: 27 rows of 6 units make 162, the
        /// offset BuildPage uses to place the total box below the rows; per-page totals use one row fewer.
        /// </summary>
        private const int RowsPerPage = 27;

        public static FixedDocument Render(
            DataView rowsView,
            bool isPurchase,
            Gemt2PrintOptionDialogViewModel options,
            string periodText)
        {
            FixedDocument doc = new FixedDocument();
            doc.DocumentPaginator.PageSize = PrintMm.A4Landscape;

            // The sorted list is kept and passed to every page because the LastPage total sums all
            // of it, not just the last page.
            List<DataRowView> rows = ExtractAndSortRows(rowsView, options.Sort);
            IReadOnlyList<PrintPaginator.PrintPage<DataRowView>> pages =
                PrintPaginator.Plan(rows, options.SumPos == Gemt2PrintOptionDialogViewModel.SumPosition.EachPage ? RowsPerPage - 1 : RowsPerPage);

            for (int i = 0; i < pages.Count; i++)
            {
                PrintPaginator.PrintPage<DataRowView> pg = pages[i];
                FixedPage fp = BuildPage(pg.Rows.ToList(), isPurchase, periodText,
                    pg.PageNo, options.SumPos, rows, pg.IsLast);
                PageContent pc = new PageContent();
                ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
                doc.Pages.Add(pc);
            }
            return doc;
        }

        /// <summary>
        /// Copies the view's rows in view order, then reorders them by name ascending or by tgs,
        /// tg1 or tg2 descending so the largest amounts print first; any other option falls back to
        /// name order.
        /// </summary>
        private static List<DataRowView> ExtractAndSortRows(DataView rowsView, Gemt2PrintOptionDialogViewModel.SortOrder sort)
        {
            List<DataRowView> all = new List<DataRowView>();
            foreach (DataRowView drv in rowsView) all.Add(drv);

            switch (sort)
            {
                case Gemt2PrintOptionDialogViewModel.SortOrder.Name:
                    return all.OrderBy(r => r["name"]?.ToString() ?? "").ToList();
                case Gemt2PrintOptionDialogViewModel.SortOrder.Tgs:
                    return all.OrderByDescending(r => GetDec(r, "tgs")).ToList();
                case Gemt2PrintOptionDialogViewModel.SortOrder.Tg1:
                    return all.OrderByDescending(r => GetDec(r, "tg1")).ToList();
                case Gemt2PrintOptionDialogViewModel.SortOrder.Tg2:
                    return all.OrderByDescending(r => GetDec(r, "tg2")).ToList();
                default:
                    return all.OrderBy(r => r["name"]?.ToString() ?? "").ToList();
            }
        }

        private static FixedPage BuildPage(List<DataRowView> rows, bool isPurchase,
            string periodText, int pageNo, Gemt2PrintOptionDialogViewModel.SumPosition sumPos,
            List<DataRowView> allRows, bool isLastPage)
        {
            FixedPage fp = new FixedPage
            {
                Width = PrintMm.A4Landscape.Width,
                Height = PrintMm.A4Landscape.Height,
            };
            Canvas cv = new Canvas
            {
                Width = PrintMm.A4Landscape.Width,
                Height = PrintMm.A4Landscape.Height,
            };
            fp.Children.Add(cv);

            // The column widths total 277, the same width as the title and continuation box, so
            // the table spans x 10 to x 287; aligns and headers are indexed in step with widths.
            double[] widths = { 80, 33, 33, 33, 30, 30, 38 };
            string[] aligns = { "left", "right", "right", "right", "right", "right", "right" };
            // Only the third amount header changes between purchase and sales, while the other
            // labels and the row columns stay the same.
            string lbl3 = isPurchase ? "매 입 금 액" : "매 출 금 액";
            string[] headers = { "거 래 처 명", "과 세 금 액", "면 세 금 액", lbl3, "부 가 세", "할 인 액", "입 금 액" };

            // 제목
            PrintDraw.DrawFormTitle(cv, 10, 277, 9, "거  래  처   실  적", 15, "B");
            PrintDraw.DrawDoubleLineColor(cv, 110, 185, 16, 0.5, 3, null);

            // 기간
            PrintDraw.DrawText(cv, 13, 29, "기 간 : " + periodText, 10, "L");
            PrintDraw.DrawText(cv, 257, 29, "Page = " + pageNo, 10, "R");

            // 컬럼 헤더
            double yHeader = 34;
            double[] hLines = { 3, 1, 2 };
            PrintDraw.DrawBoxB(cv, 10, yHeader, 6, 1, hLines, widths, headers, 9);
            // Rows start just below the 6-unit header at 34 + 6 = 40, so row ri sits at 40 + 6 ×
            // ri and the last of 27 rows at 196.
            yHeader += 6;

            // 데이터 행
            double dy = yHeader;
            int ri = 0;
            foreach (DataRowView drv in rows)
            {
                double ry = dy + ri * 6;
                double cx = 10;
                string[] vals = {
                    drv["name"]?.ToString() ?? "",
                    PrintAmount.NumOrBlank(GetDec(drv, "tg1")),
                    PrintAmount.NumOrBlank(GetDec(drv, "tg2")),
                    PrintAmount.NumOrBlank(GetDec(drv, "tgs")),
                    PrintAmount.NumOrBlank(GetDec(drv, "tvat")),
                    PrintAmount.NumOrBlank(GetDec(drv, "tdcg")),
                    PrintAmount.NumOrBlank(GetDec(drv, "tig")),
                };
                for (int ci = 0; ci < vals.Length; ci++)
                {
                    // Maps the alignment words to the codes passed to DrawText, and any word other
                    // than right or center falls to L.
                    string al = aligns[ci] == "right" ? "R" : (aligns[ci] == "center" ? "M" : "L");
                    // Text is inset 1 unit from the cell's left edge and limited to the cell width
                    // less 2, which keeps it off the box lines.
                    PrintDraw.DrawText(cv, cx + 1, ry + 1.2, vals[ci], 8.5, al, 0, "", null, null, 0, widths[ci] - 2);
                    cx += widths[ci];
                }
                ri++;
            }

            // 행 영역 박스 — 페이지당 행 수 만큼
            int gridRows = sumPos == Gemt2PrintOptionDialogViewModel.SumPosition.EachPage ? RowsPerPage - 1 : RowsPerPage;
            double[] dLines = { 2, 0.5, 1 };
            string[] emptyStrs = new string[widths.Length];  // 빈 헤더 — 단지 라인 용
            // The grid is drawn for gridRows rows with empty headers even on a short last page,
            // so every page shows the same frame.
            PrintDraw.DrawBoxB(cv, 10, yHeader, 6, gridRows, dLines, widths, emptyStrs, 8.5);

            // 합계 위치 — 행 영역 바로 아래
            double ySum = dy + gridRows * 6;

            // 합계 출력: Top 모드에서는 매 페이지(페이지 합계), LastPage 모드에서는 마지막 페이지에만(전체 합계)
            if (sumPos == Gemt2PrintOptionDialogViewModel.SumPosition.EachPage || (sumPos == Gemt2PrintOptionDialogViewModel.SumPosition.LastPage && isLastPage))
            {
                decimal[] sums;
                // Top totals use only this page's rows, while LastPage totals use allRows, the
                // whole sorted list, so amounts on earlier pages are included.
                if (sumPos == Gemt2PrintOptionDialogViewModel.SumPosition.EachPage)
                {
                    // 이 페이지 행들의 합계
                    sums = new decimal[]
                    {
                        rows.Sum(r => GetDec(r, "tg1")),
                        rows.Sum(r => GetDec(r, "tg2")),
                        rows.Sum(r => GetDec(r, "tgs")),
                        rows.Sum(r => GetDec(r, "tvat")),
                        rows.Sum(r => GetDec(r, "tdcg")),
                        rows.Sum(r => GetDec(r, "tig")),
                    };
                }
                else
                {
                    // 전체 행의 합계
                    sums = new decimal[]
                    {
                        allRows.Sum(r => GetDec(r, "tg1")),
                        allRows.Sum(r => GetDec(r, "tg2")),
                        allRows.Sum(r => GetDec(r, "tgs")),
                        allRows.Sum(r => GetDec(r, "tvat")),
                        allRows.Sum(r => GetDec(r, "tdcg")),
                        allRows.Sum(r => GetDec(r, "tig")),
                    };
                }

                double[] sumWidths = { 80, 33, 33, 33, 30, 30, 38 };
                string[] sumEmpty = { "[합 계]", "", "", "", "", "", "" };
                PrintDraw.DrawBoxB(cv, 10, ySum, 6, 1, new double[] { 3, 1, 1 }, sumWidths, sumEmpty, 10);
                // Amount totals start at x 90, the right edge of the 80-wide name column that
                // begins at 10, and advance by the next column's width, so sums[si] lines up with
                // data column si + 1.
                double cxs = 90;
                for (int si = 0; si < sums.Length; si++)
                {
                    PrintDraw.DrawText(cv, cxs + 1, ySum + 1.2, PrintAmount.NumOrBlank(sums[si]), 8.5, "R", 0, "B", boxW: sumWidths[si + 1] - 2);
                    cxs += sumWidths[si + 1];
                }

                // This moves the continuation notice below the total box when a total was drawn,
                // putting it at 203 (202 + 1) below a total box that starts at 196.
                ySum += 6;
            }

            // 다음 페이지 계속
            if (!isLastPage)
            {
                // A single 277-wide cell spans the whole table, and it appears on every page
                // except the last.
                double[] contWidths = { 277 };
                string[] contEmpty = { "※   다 음 페 이 지 계 속   ※" };
                PrintDraw.DrawBoxB(cv, 10, ySum + 1, 6, 1, new double[] { 3, 1, 1 }, contWidths, contEmpty, 9);
            }

            // 인쇄일
            PrintDraw.DrawText(cv, 257, 9,
                "인쇄일: " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                8, "R");

            return fp;
        }

        /// <summary>
        /// Returns 0 for null, DBNull, a missing column or a value Convert.ToDecimal cannot
        /// convert, so sorting, row text and totals never fail on a bad cell.
        /// </summary>
        private static decimal GetDec(DataRowView drv, string col)
        {
            try
            {
                object o = drv[col];
                return (o == null || o is DBNull) ? 0m : Convert.ToDecimal(o);
            }
            catch { return 0m; }
        }
    }
}
