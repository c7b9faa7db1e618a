/*
 * Prints a balance list from a DataView as A4 pages. Render copies the view's rows into a list and
 * lets PrintPaginator.Plan cut them into pages. It then calls BuildPage for each planned page with
 * that page's rows, page number and last-page flag. BuildPage draws the title, the header box and
 * the row texts, then a fixed 36-row grid over them. Every page except the last also gets a
 * continuation note.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Alvolio.Windows.WPF.Print;
using WDrawing = System.Drawing;
using WMedia = System.Windows.Media;

namespace Alvolio.ERP.Views.Doc
{
    /// <summary>
    /// 간이장부(JAN) 잔액 페이지 렌더러.
    /// Paginator(36행/페이지): 1패스 페이지계획 → 2패스 본문+다음페이지 안내.
    /// 행: DataRowView → { CodeId, Name1, Jname, Sjg, Tjg, IsSubtotal }.
    /// </summary>
    public static class JanPrintRenderer
    {
        /// <summary>
        /// The paginator and the grid drawing both use this value, so the grid always has exactly
        /// as many rows as a page can hold.
        /// </summary>
        private const int RowsPerPage = 36;

        /// <summary>rows/baseText 는 호출가가 만든 스냅샷에서 온다 — 본 메서드는 UI/VM 에 손대지 않는다.</summary>
        public static FixedDocument Render(DataView rowsView, string reportTitle, string baseText)
        {
            var doc = new FixedDocument();
            doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;

            // ── Paginator.Pass1: 행을 36행 단위로 자른 페이지 계획 ──
            var all = new List<DataRowView>();
            // Enumerating a DataView yields DataRowView items, and they are copied into a list so
            // Plan can slice them.
            foreach (DataRowView drv in rowsView) all.Add(drv);
            var plan = PrintPaginator.Plan(all, RowsPerPage);

            for (int p = 0; p < plan.Count; p++)
            {
                var pg = plan[p];
                var page = BuildPage(pg.Rows, reportTitle, baseText, pg.PageNo, pg.IsLast);
                var pc = new PageContent();
                ((System.Windows.Markup.IAddChild)pc).AddChild(page);
                doc.Pages.Add(pc);
            }
            return doc;
        }

        /// <summary>페이지 1장 (rows ≤ 36행).</summary>
        private static FixedPage BuildPage(IEnumerable<DataRowView> rows, string reportTitle,
            string baseText, int pageNo, bool isLastPage)
        {
            var page = new FixedPage { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
            var bg = new Canvas { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
            page.Children.Add(bg);

            // colW / colAln / keys
            var colW   = new[] { 24.0,  55.0,  55.0,  28.0,  28.0 };
            // The five widths sum to 190, filling x=10 to x=200. Keys, heads and alignments are
            // matched to the widths by index.
            var colAln = new[] { "left", "left", "left", "right", "right" };
            var heads  = new[] { "코  드", "계 정 과 목", "적 요 내 용", "적요잔액", "계정잔액" };
            var keys   = new[] { "CodeId", "Name1", "Jname", "Sjg", "Tjg" };

            // 본문 — 양식
            PrintDraw.DrawFormTitle(bg, 10, 190, 9, "잔     액", 16, "B");
            PrintDraw.DrawText(bg, 10, 29, baseText, 10);
            PrintDraw.DrawText(bg, 170, 29, "Page = " + pageNo, 10, "R");

            // The header box takes y 34 to 40. Data rows start at 40 in bands 6 high, so row 35
            // begins at 250 and the grid ends at 256.
            double y = 34;
            double[] rScale = { 3.0, 1.0, 2.0 };
            PrintDraw.DrawBoxB(bg, 10, y, 6, 1, rScale, colW, heads, 9, "");
            y += 6;

            double tableY = y;
            int rowIdx = 0;
            double rowH = 6, xCell;

            foreach (var drv in new List<DataRowView>(rows))
            {
                // Anything other than a boxed true, including DBNull, gives a normal row.
                bool isSubtotal = drv["IsSubtotal"] is bool b && b;
                double yy = tableY + rowIdx * rowH;
                xCell = 10;

                for (int i = 0; i < keys.Length; i++)
                {
                    string txt;
                    // Which of Sjg and Tjg prints depends only on IsSubtotal, so a row never shows
                    // both. Subtotal rows are also drawn bold below.
                    if (isSubtotal)
                    {
                        // 소계행 — 적요잔액=여백, 계정잔액=금액
                        if (keys[i] == "Sjg") txt = "";
                        else if (keys[i] == "Tjg") txt = NumOrBlankFromRow(drv, "Tjg");
                        else if (keys[i] == "Jname") txt = drv["Jname"]?.ToString() ?? "";
                        else txt = drv[keys[i]]?.ToString() ?? "";
                    }
                    else
                    {
                        // 일반행 — 적요잔액=금액, 계정잔액=여백
                        if (keys[i] == "Tjg") txt = "";
                        else if (keys[i] == "Sjg") txt = NumOrBlankFromRow(drv, "Sjg");
                        else txt = drv[keys[i]]?.ToString() ?? "";
                    }

                    string align = colAln[i] == "right" ? "R" :
                                   colAln[i] == "center" ? "M" : "L";
                    PrintDraw.DrawText(bg, xCell + 1, yy + 1.2, txt, 8.5, align,
                        0, isSubtotal ? "B" : "", null, null, 0, colW[i] - 2);
                    xCell += colW[i];
                }

                rowIdx++;
            }

            // 36행 전체 격자 라인 — 셀 텍스트는 비움
            double[] rScale3 = { 2.0, 0.5, 1.0 };
            // The grid is drawn after the texts and always for RowsPerPage rows, so a short last
            // page still shows the full empty grid.
            PrintDraw.DrawBoxB(bg, 10, tableY, 6, RowsPerPage,
                rScale3, colW, new string[colW.Length], 8.5, "");

            // 페이지 최하단 — 다음페이지 안내
            y = tableY + RowsPerPage * rowH;
            // The note box sits just below the grid, from 257 to 263.
            if (!isLastPage)
            {
                double[] noteScale = { 3.0, 1.0, 1.0 };
                PrintDraw.DrawBoxB(bg, 10, y + 1, 6, 1, noteScale,
                    new double[] { 190 }, new[] { "※ 다 음 페 이 지 계 속 ※" }, 9, "");
            }

            // 인쇄일시 footer
            PrintDraw.DrawText(bg, 200, 294, "인쇄일: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                8, "R");

            return page;
        }

        /// <summary>DataRowView 에서 decimal 컬럼 읽어 NumOrBlank (0 → "", 음수 유지).</summary>
        private static string NumOrBlankFromRow(DataRowView drv, string col)
        {
            try
            {
                var val = drv[col];
                // Null, DBNull, a value that Convert.ToDecimal rejects, or a missing column all
                // give an empty cell instead of an exception.
                if (val == null || val is DBNull) return "";
                return PrintAmount.NumOrBlank(Convert.ToDecimal(val));
            }
            catch { return ""; }
        }
    }
}
