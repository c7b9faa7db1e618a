/*
 * Prints a stock-count list from a DataView as a landscape A4 FixedDocument. Render copies and
 * sorts the rows in the chosen order, has PrintPaginator.Plan split them into pages, and calls
 * BuildPage once per planned page. Each call gets that page's rows, its number, whether it is
 * last, and the full sorted list. BuildPage draws the title, period, header, the data rows over a
 * fixed grid, an optional totals row, and a continue banner on every page but the last.
 */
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
    /// 재고조사표 인쇄 렌더러
    /// </summary>
    public static class BsuPrintRenderer
    {
        /// <summary>
        /// This is also the grid height drawn on every page: 27 rows of 6 mm, 162 mm in all.
        /// </summary>
        private const int RowsPerPage = 27;

        public static FixedDocument Render(
            DataView rowsView,
            BsuPrintOptionDialogViewModel options,
            string reportTitle,
            string qtyColName,
            string sumColName,
            string periodText)
        {
            var doc = new FixedDocument();
            doc.DocumentPaginator.PageSize = PrintMm.A4Landscape;

            var sortedRows = ExtractAndSortRows(rowsView, options.Sort);
            var pages = PrintPaginator.Plan(sortedRows, options.SumPos == BsuPrintOptionDialogViewModel.SumPosition.EachPage ? RowsPerPage - 1 : RowsPerPage);

            for (int p = 0; p < pages.Count; p++)
            {
                var pageInfo = pages[p];
                // The full sorted list is passed with each page so that a last-page total can
                // cover every row, not just that page's rows.
                var fp = BuildPage(pageInfo.Rows.ToList(), reportTitle, qtyColName, sumColName, periodText,
                    pageInfo.PageNo, options.SumPos, sortedRows,
                    pageInfo.IsLast);
                var pageContent = new PageContent();
                ((System.Windows.Markup.IAddChild)pageContent).AddChild(fp);
                doc.Pages.Add(pageContent);
            }
            return doc;
        }

        private static List<DataRowView> ExtractAndSortRows(DataView rowsView, BsuPrintOptionDialogViewModel.SortOrder sort)
        {
            var all = new List<DataRowView>();
            // Rows are copied in the DataView's current order. OrderBy is stable, so rows with
            // equal keys keep that order.
            foreach (DataRowView r in rowsView) all.Add(r);

            switch (sort)
            {
                case BsuPrintOptionDialogViewModel.SortOrder.Qty:
                    // Quantity and amount sort largest first; missing or unreadable values count
                    // as 0 through GetDec.
                    return all.OrderByDescending(r => GetDec(r, "tsu")).ToList();
                case BsuPrintOptionDialogViewModel.SortOrder.Sum:
                    return all.OrderByDescending(r => GetDec(r, "tgem")).ToList();
                default:
                    // Any other sort value falls back to ascending product name, with a null name
                    // compared as an empty string.
                    return all.OrderBy(r => r["sname"]?.ToString() ?? "").ToList();
            }
        }

        private static FixedPage BuildPage(
            List<DataRowView> rows,
            string reportTitle,
            string qtyColName,
            string sumColName,
            string periodText,
            int pageNo,
            BsuPrintOptionDialogViewModel.SumPosition sumPos,
            List<DataRowView> allRows,
            bool isLastPage)
        {
            var fp = new FixedPage { Width = PrintMm.A4Landscape.Width, Height = PrintMm.A4Landscape.Height };
            var c = new Canvas { Width = PrintMm.A4Landscape.Width, Height = PrintMm.A4Landscape.Height };
            fp.Children.Add(c);

            // 컬럼 정의: 상품명/규격/단위/수량/금액/평단가/비고
            double[] colW = { 70, 40, 18, 30, 35, 35, 49 };
            // The widths above add up to 277 mm, the same span the title uses from x = 10, so the
            // table runs from 10 to 287 mm across the landscape page.
            string[] aligns = { "left", "left", "left", "right", "right", "right", "right" };

            // 컬럼 이름 (수량/금액은 호출자가 지정)
            string[] headers = { "상  품  명", "규    격", "단위", qtyColName, sumColName, "평 균 단 가", "비   고" };

            // 타이틀 (보고서 제목 동적)
            PrintDraw.DrawFormTitle(c, 10, 277, 9, reportTitle, 16, "B");
            PrintDraw.DrawDoubleLineColor(c, 110, 110 + 75, 16);

            // 기간 + 페이지
            PrintDraw.DrawText(c, 13, 29, "기 간 : " + periodText, 10, "L");
            PrintDraw.DrawText(c, 257, 29, "Page = " + pageNo.ToString(), 10, "R");

            // 헤더
            double y = 34;
            double[] hw = { 3, 1, 2 };
            PrintDraw.DrawBoxB(c, 10, y, 6, 1, hw, colW, headers, 9);
            y += 6;

            // 데이터 행
            double dy = y;
            int i = 0;
            foreach (var r in rows)
            {
                decimal tsu = GetDec(r, "tsu");   // 수량
                decimal tgem = GetDec(r, "tgem"); // 금액 (재고금액)
                // The average unit price is amount over quantity, e.g. 15000 / 4 = 3750. A zero
                // quantity leaves the cell blank instead of dividing by zero.
                string avgP = tsu != 0 ? PrintAmount.NumOrBlank(tgem / tsu) : "";

                double ry = dy + i * 6;
                double cx = 10;
                string[] row = {
                    r["sname"]?.ToString() ?? "",
                    r["kug"]?.ToString() ?? "",
                    r["unit"]?.ToString() ?? "",
                    PrintAmount.NumOrBlank(tsu),
                    PrintAmount.NumOrBlank(tgem),
                    avgP,
                    ""  // 비고
                };
                for (int k = 0; k < row.Length; k++)
                {
                    // Cells are laid left to right by adding each column width to cx. The align
                    // word maps to the one-letter code DrawText takes, and any unknown word gives
                    // left.
                    string w = aligns[k] == "right" ? "R" : aligns[k] == "center" ? "M" : "L";
                    PrintDraw.DrawText(c, cx + 1, ry + 1.2, row[k], 8.5, w, boxW: colW[k] - 2);
                    cx += colW[k];
                }
                i++;
            }

            // 테두리/구분선
            double[] rw = { 2, 0.5, 1 };
            // The grid is always RowsPerPage rows (one fewer with page sums), so a short last page
            // still shows empty bordered rows.
            int gridRows = sumPos == BsuPrintOptionDialogViewModel.SumPosition.EachPage ? RowsPerPage - 1 : RowsPerPage;
            PrintDraw.DrawBoxB(c, 10, dy, 6, gridRows, rw, colW, new string[colW.Length], 8.5);

            // 합계/페이지계속
            y = dy + gridRows * 6;

            // Totals print on every page for EveryPage, only on the last page for LastPage, and
            // never for any other option. The totals row sits right below the grid at y = 40 + 162
            // = 202, or at 196 with EveryPage's one row shorter grid.
            bool showSum = sumPos == BsuPrintOptionDialogViewModel.SumPosition.EachPage
                         || (sumPos == BsuPrintOptionDialogViewModel.SumPosition.LastPage && isLastPage);

            if (showSum)
            {
                // 합계 = 현재 페이지(EveryPage) 또는 전체(LastPage)
                decimal sumAll = sumPos == BsuPrintOptionDialogViewModel.SumPosition.EachPage
                    ? rows.Sum(r => GetDec(r, "tsu"))
                    : allRows.Sum(r => GetDec(r, "tsu"));
                // EveryPage sums only this page's rows, while LastPage sums allRows, so a
                // three-page LastPage report shows one grand total on page 3.
                decimal sumAmt = sumPos == BsuPrintOptionDialogViewModel.SumPosition.EachPage
                    ? rows.Sum(r => GetDec(r, "tgem"))
                    : allRows.Sum(r => GetDec(r, "tgem"));

                double[] colWs = { 70, 40, 18, 30, 35, 35, 49 };
                string[] sumCells = { "◎ 합 계 ◎", "", "", "", "", "", "" };
                PrintDraw.DrawBoxB(c, 10, y, 6, 1, new double[] { 3, 1, 1 }, colWs, sumCells, 10);

                // 138 = 10 + 70 + 40 + 18 is the left edge of the quantity column, and adding 30
                // gives 168 for the amount column, matching the data rows.
                double accX = 10 + colWs[0] + colWs[1] + colWs[2];
                PrintDraw.DrawText(c, accX + 1, y + 1.2, PrintAmount.NumOrBlank(sumAll),
                    8.5, "R", fontBIU: "B", boxW: colWs[3] - 2);
                accX += colWs[3];
                PrintDraw.DrawText(c, accX + 1, y + 1.2, PrintAmount.NumOrBlank(sumAmt),
                    8.5, "R", fontBIU: "B", boxW: colWs[4] - 2);

                y += 6;
            }

            // Every page but the last ends with a full-width 277 mm banner. It sits 1 mm below the
            // totals row when one is drawn, and 1 mm below the grid otherwise.
            if (!isLastPage)
            {
                // 다음페이지 계속
                double[] colWx = { 277 };
                string[] cs = { "※   다 음 페 이 지 계 속   ※" };
                PrintDraw.DrawBoxB(c, 10, y + 1, 6, 1, new double[] { 3, 1, 1 }, colWx, cs, 9);
            }

            PrintDraw.DrawText(c, 257, 9, "인쇄일: " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm"), 8, "R");

            return fp;
        }

        private static decimal GetDec(DataRowView drv, string col)
        {
            // Null, DBNull, a missing column or a value that Convert.ToDecimal rejects all yield
            // 0, so one bad cell counts as 0 instead of stopping the print.
            try { var v = drv[col]; return v == null || v is System.DBNull ? 0m : System.Convert.ToDecimal(v); }
            catch { return 0m; }
        }
    }
}
