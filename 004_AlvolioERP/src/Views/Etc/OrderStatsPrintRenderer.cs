/*
 * Turns a list of per-staff order statistics rows into an A4 portrait FixedDocument for printing.
 * Render sets the summary row aside, sorts the remaining rows by the chosen option and splits them
 * into pages of at most 38 rows. It also builds a subtitle from the date range and any shop or
 * status filter. BuildPage then draws each page onto a Canvas inside a FixedPage at fixed
 * millimetre positions: the title, the header box, the data rows, an optional totals row, a
 * continuation box and a footer with the print time.
 */
using Alvolio.ERP.ViewModels.Dialogs;
using Alvolio.ERP.ViewModels.Etc;
using Alvolio.Windows.WPF.Print;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Media;

namespace Alvolio.ERP.Views.Etc;

/// <summary>
/// 주문배송집계 인쇄용 `FixedDocument` 생성.
/// 컬럼 8개, 상세 RowH=6mm, 최대 38행/페이지.
/// </summary>
public static class OrderStatsPrintRenderer
{
    /// <summary>
    /// Column widths in mm total 190, so the table spans x = 10 to x = 200. Align and Hdrs are
    /// indexed in step with this array, and the row loop advances x by these widths, so all three
    /// arrays must keep eight entries in the same order.
    /// </summary>
    private static readonly double[] Cw = { 12, 40, 15, 28, 24, 23, 15, 33 };
    private static readonly string[] Align = { "right", "left", "right", "right", "right", "right", "right", "right" };
    private static readonly string[] Hdrs = { "코드", "담당자", "건수", "상품금액", "배송금액", "추가금액", "상품수", "수량" };

    /// <summary>
    /// Used both to split rows into pages and to place the totals row at a fixed height, so the
    /// totals line sits in the same spot however few rows a page holds.
    /// </summary>
    private const int RowsPerPage = 38;

    public static FixedDocument Render(
        IReadOnlyList<OrderStatsRow> allRows,
        string ownerKindLabel,
        System.DateTime startDate,
        System.DateTime endDate,
        OrderStatsPrintOptionViewModel options,
        string? shopFilter = null,
        string? statusFilter = null)
    {
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;

        // The summary row is read only for LastPage totals; when there is none, those totals fall
        // back to 0.
        var sumRow = allRows.FirstOrDefault(r => r.IsSummary);
        // Sorting and paging act only on non-summary rows. Any Sort value other than Name,
        // CountDesc or SaleDesc orders them by ascending Code, and sorting happens before paging,
        // so the order runs across pages.
        var dataRows = allRows.Where(r => !r.IsSummary).ToList();

        // 정렬 옵션 적용.
        dataRows = options.Sort switch
        {
            OrderStatsPrintOptionViewModel.SortOrder.Name      => dataRows.OrderBy(r => r.Name).ToList(),
            OrderStatsPrintOptionViewModel.SortOrder.CountDesc => dataRows.OrderByDescending(r => r.Cn).ToList(),
            OrderStatsPrintOptionViewModel.SortOrder.SaleDesc  => dataRows.OrderByDescending(r => r.Tsg).ToList(),
            _                                                  => dataRows.OrderBy(r => r.Code).ToList()
        };

        // Each planned page carries its rows, its page number, the page count and whether it is
        // last; BuildPage uses the last flag to choose between the totals row and the continuation
        // box.
        var pages = PrintPaginator.Plan(dataRows, RowsPerPage);
        string subTitle = $"담당자: {ownerKindLabel} | 기간: {startDate:yyyy-MM-dd} ~ {endDate:yyyy-MM-dd}";
        if (!string.IsNullOrEmpty(shopFilter)) subTitle += $" | 거래처: {shopFilter}";
        if (!string.IsNullOrEmpty(statusFilter)) subTitle += $" | 상태: {statusFilter}";

        for (int i = 0; i < pages.Count; i++)
        {
            var pg = pages[i];
            var fp = BuildPage(pg.Rows.ToList(), subTitle, pg.PageNo, pg.TotalPages, options.SumPos, sumRow, pg.IsLast);
            var pageContent = new PageContent();
            ((System.Windows.Markup.IAddChild)pageContent).AddChild(fp);
            doc.Pages.Add(pageContent);
        }

        return doc;
    }

    /// <summary>
    /// Draws one page. The rows are this page's share of the sorted data, and sumRow is read only
    /// when sumPos is LastPage and this is the last page.
    /// </summary>
    private static FixedPage BuildPage(
        List<OrderStatsRow> rows,
        string subTitle,
        int pageNo,
        int totalPages,
        OrderStatsPrintOptionViewModel.SumPosition sumPos,
        OrderStatsRow? sumRow,
        bool isLastPage)
    {
        var page = new FixedPage { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
        var cw = new System.Windows.Controls.Canvas { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
        page.Children.Add(cw);
        var cv = cw;

        PrintDraw.DrawFormTitle(cv, 10, 190, 9, "주문배송집계", 15, "B");
        PrintDraw.DrawDoubleLineColor(cv, 70, 140, 16, stroke: 0.5, gapMm: 3);
        PrintDraw.DrawText(cv, 13, 29, subTitle, 9.5, "L");
        PrintDraw.DrawText(cv, 170, 29, $"Page = {pageNo}", 10, "R");

        double tableY = 34;
        double[] cellHeights = { 6, 0, 6 };
        double[] colWidths = { 3, 1, 2, 1, 1 };
        int[] borderCols = { 1, 1, 1, 1, 1, 1, 1, 1 };
        double[] headerRowH = { 9, 9, 9 };
        PrintDraw.DrawBoxBB(cv, 10, tableY, cellHeights, 38, colWidths, borderCols, Cw, Hdrs, headerRowH);

        // Data rows start right under the header box at 34 + 6 + 0 = 40 mm, and each row is 6 mm
        // high, so 38 rows end at 268 mm, where the totals row is placed.
        double dataY = tableY + cellHeights[0] + cellHeights[1];

        // 데이터 행 — 모든 행 6mm 동일.
        double innerY = dataY;
        foreach (var r in rows)
        {
            // 코드(col 0)는 양수일 때만 표시.
            string[] values = { r.Code > 0 ? r.Code.ToString() : "", r.Name,
                PrintAmount.NumOrBlank(r.Cn), PrintAmount.NumOrBlank(r.Tsg), PrintAmount.NumOrBlank(r.Tbg1),
                PrintAmount.NumOrBlank(r.Tbg2), PrintAmount.NumOrBlank(r.Scn), PrintAmount.NumOrBlank(r.Tsu) };
            // 컬럼별 음수(에러) 값은 빨강.
            bool[] colError = { false, false, r.Cn < 0, r.Tsg < 0, r.Tbg1 < 0, r.Tbg2 < 0, r.Scn < 0, r.Tsu < 0 };
            // x restarts at the table's left edge for every row, and each value is drawn 1 mm
            // right of its column's left edge.
            double x = 10;
            for (int i = 0; i < values.Length; i++)
            {
                // Maps the Align words to PrintDraw codes: "right" to R, "center" to M, and
                // anything else to L.
                var al = Align[i] == "right" ? "R" : (Align[i] == "center" ? "M" : "L");
                var brush = colError[i] ? System.Windows.Media.Brushes.Red : null;
                PrintDraw.DrawText(cv, x + 1, innerY + 1.2, values[i], 8.5, al, 0, color: brush);
                x += Cw[i];
            }
            innerY += 6;
        }

        // 합계 행 (모든 페이지 또는 마지막 페이지만).
        double sumY = dataY + RowsPerPage * 6;
        // With All, totals print on every page; with LastPage, only on the last one. Any other
        // SumPos draws no totals, and sumY then stays at 268 mm for the continuation box.
        if (sumPos == OrderStatsPrintOptionViewModel.SumPosition.EachPage
            || (sumPos == OrderStatsPrintOptionViewModel.SumPosition.LastPage && isLastPage))
        {
            // The first two data columns (12 + 40 mm) merge into one 52 mm label cell, so the six
            // totals line up under columns 2 to 7.
            double[] sumCw = { 52, 15, 28, 24, 23, 15, 33 };
            string[] sumLabels = { "[합 계]", "", "", "", "", "", "" };
            PrintDraw.DrawBoxB(cv, 10, sumY, 6, 1, new double[] { 3, 1, 1 },
                               sumCw, sumLabels, 10, "");

            // 데이터에서 합계 계산 또는 Sum 행 사용
            decimal Sn = sumPos == OrderStatsPrintOptionViewModel.SumPosition.EachPage
                ? rows.Sum(r => r.Cn)
                : (sumRow?.Cn ?? 0m);
            // With All, each figure is a subtotal of this page's rows only: a page whose rows have
            // Tsg 1,000 and 2,500 prints 3,500. With LastPage, each figure comes from the summary
            // row.
            decimal Stsg = sumPos == OrderStatsPrintOptionViewModel.SumPosition.EachPage
                ? rows.Sum(r => r.Tsg)
                : (sumRow?.Tsg ?? 0m);
            decimal Stbg1 = sumPos == OrderStatsPrintOptionViewModel.SumPosition.EachPage
                ? rows.Sum(r => r.Tbg1)
                : (sumRow?.Tbg1 ?? 0m);
            decimal Stbg2 = sumPos == OrderStatsPrintOptionViewModel.SumPosition.EachPage
                ? rows.Sum(r => r.Tbg2)
                : (sumRow?.Tbg2 ?? 0m);
            decimal Sscn = sumPos == OrderStatsPrintOptionViewModel.SumPosition.EachPage
                ? rows.Sum(r => r.Scn)
                : (sumRow?.Scn ?? 0m);
            decimal Stsu = sumPos == OrderStatsPrintOptionViewModel.SumPosition.EachPage
                ? rows.Sum(r => r.Tsu)
                : (sumRow?.Tsu ?? 0m);

            decimal[] sumValues = { Sn, Stsg, Stbg1, Stbg2, Sscn, Stsu };
            // 62 = 10 + 52 is the left edge of the first value column. Adding sumCw[i + 1] after
            // each value skips the merged label width held in sumCw[0].
            double sumValX = 62;
            for (int i = 0; i < sumValues.Length; i++)
            {
                PrintDraw.DrawText(cv, sumValX + 1, sumY + 1.2, PrintAmount.NumOrBlank(sumValues[i]), 8.5, "R", 0,
                    fontBIU: "B",
                    // 합계 행도 음수(에러)는 빨강.
                    color: sumValues[i] < 0 ? System.Windows.Media.Brushes.Red : null);
                sumValX += sumCw[i + 1];
            }
            // Moving down 6 mm puts the continuation box below the totals row, so the box lands at
            // 275 mm when totals are drawn and at 269 mm when they are not.
            sumY += 6;
        }

        // 다음페이지 계속 표시 (페이지 분할 시)
        if (!isLastPage)
        {
            // One cell as wide as the whole table.
            double[] nextCw = { 190 };
            string[] nextVals = { "※   다 음 페 이 지 계 속   ※" };
            PrintDraw.DrawBoxB(cv, 10, sumY + 1, 6, 1, new double[] { 3, 1, 1 },
                               nextCw, nextVals, 9, "");
        }

        // 인쇄일 푸터
        PrintDraw.DrawText(cv, 200, 288, "인쇄일: " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm"), 8, "R");

        return page;
    }
}
