/*
 * Lays out a per-staff packing summary as a fixed A4 portrait document. Render takes the stored
 * summary row out of the data rows, sorts the rest by the chosen order, splits them into pages
 * with the shared paginator, and has BuildPage draw one FixedPage for each page. Every page gets
 * the same title, filter subtitle and table box. Totals appear on every page or only on the last,
 * depending on the options, and every page except the last ends with a continuation notice.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Alvolio.ERP.ViewModels.Dialogs;
using Alvolio.ERP.ViewModels.Etc;
using Alvolio.Windows.WPF.Print;
using static Alvolio.Windows.WPF.Print.PrintDraw;
using static Alvolio.Windows.WPF.Print.PrintPaginator;

namespace Alvolio.ERP.Views.Etc;

/// <summary>포장상품집계 A4 세로(210×297mm) 렌더링.</summary>
public static class PackStatsPrintRenderer
{
    /// <summary>
    /// Page capacity used by Plan, and also passed to DrawBoxBB when the table box is drawn.
    /// </summary>
    private const int RowsPerPage = 38;
    /// <summary>
    /// Column widths in mm: starting at x=10 they end at x=200. BuildPage moves each cell's x along
    /// by these widths.
    /// </summary>
    private static readonly double[] Cw   = [12, 50, 28, 28, 28, 44]; // 합=190
    /// <summary>
    /// Mapped to DrawText's R/M/L codes in BuildPage. Align, Cw and Hdrs must stay the same length
    /// and in the same column order.
    /// </summary>
    private static readonly string[] Align = ["right", "left", "right", "right", "right", "right"];
    private static readonly string[] Hdrs  = ["코드", "담당자", "주문건수", "상품건수", "포장건수", "포장수량"];

    public static FixedDocument Render(
        IReadOnlyList<PackStatsRow> allRows,
        string packOwnerKindLabel,
        DateTime startDate,
        DateTime endDate,
        PackStatsPrintOptionViewModel options,
        string? sagFilter = null,
        string? statusFilter = null)
    {
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;

        // Kept out of sorting and paging. It only supplies totals for the last-page option, and
        // when it is null those totals are 0.
        var sumRow   = allRows.FirstOrDefault(r => r.IsSummary); // 저장된 합계행
        // These rows are then sorted by name ascending, or by pack count or pack quantity
        // descending. Any other sort choice falls back to ascending Code.
        var dataRows = allRows.Where(r => !r.IsSummary).ToList();

        // 정렬
        dataRows = options.Sort switch
        {
            PackStatsPrintOptionViewModel.SortOrder.Name         => dataRows.OrderBy(r => r.Name).ToList(),
            PackStatsPrintOptionViewModel.SortOrder.PackCountDesc => dataRows.OrderByDescending(r => r.Pcn).ToList(),
            PackStatsPrintOptionViewModel.SortOrder.PackSuDesc   => dataRows.OrderByDescending(r => r.Psu).ToList(),
            _                                                    => dataRows.OrderBy(r => r.Code).ToList(),
        };

        // Each planned page carries its rows, its page number, the total page count and a
        // last-page flag, all of which BuildPage uses.
        var pages    = Plan(dataRows, RowsPerPage);
        // Built once and shared by all pages. The product-type and status parts are appended only
        // when their filters are non-empty.
        string subTitle = $"담당자: {packOwnerKindLabel} | 기간: {startDate:yyyy-MM-dd} ~ {endDate:yyyy-MM-dd}";
        if (!string.IsNullOrEmpty(sagFilter))    subTitle += $" | 상품구분: {sagFilter}";
        if (!string.IsNullOrEmpty(statusFilter)) subTitle += $" | 상태: {statusFilter}";

        for (int pageIdx = 0; pageIdx < pages.Count; pageIdx++)
        {
            var page   = pages[pageIdx];
            var fp     = BuildPage(page.Rows.ToList(), subTitle, page.PageNo, page.TotalPages,
                                   options.SumPos, sumRow, page.IsLast);
            var pc     = new PageContent();
            ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
            doc.Pages.Add(pc);
        }

        return doc;
    }

    private static FixedPage BuildPage(
        List<PackStatsRow> rows,
        string subTitle,
        int pageNo,
        int totalPages,
        PackStatsPrintOptionViewModel.SumPosition sumPos,
        PackStatsRow? sumRow,
        bool isLastPage)
    {
        var fp     = new FixedPage { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
        var canvas = new Canvas { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
        fp.Children.Add(canvas);

        DrawFormTitle(canvas, 10, 190, 9, "포장상품집계", 15, "B");
        DrawDoubleLineColor(canvas, 70, 140, 16, 0.5, 3);
        DrawText(canvas, 13, 29, subTitle, 9.5, "L");
        DrawText(canvas, 170, 29, "Page = " + pageNo, 10, "R");

        // The table box starts at y=34. Top then advances past the header (6+0), so the first data
        // row sits at y=40.
        double top = 34;
        double[] heights = [6, 0, 6];
        double[] bw      = [3, 1, 2, 1, 1];
        int[]    bc      = [1, 1, 1, 1, 1, 1];
        double[] hh      = [9, 9, 9];

        DrawBoxBB(canvas, 10, top, heights, RowsPerPage, bw, bc, Cw, Hdrs, hh);
        top += heights[0] + heights[1];

        double dStart = top;
        for (int i = 0; i < rows.Count; i++)
        {
            var r    = rows[i];
            // Rows are 6 apart, so row i=2 sits at y=52. Text is inset 1 to the right and 1.2 down
            // inside its cell.
            double y = dStart + i * 6;
            double x = 10;
            // A code of 0 or below prints blank. Negative amounts print red, while the code and
            // name columns never do.
            string[] values = [
                r.Code > 0 ? r.Code.ToString() : "",
                r.Name,
                PrintAmount.NumOrBlank(r.Cn),
                PrintAmount.NumOrBlank(r.Scn),
                PrintAmount.NumOrBlank(r.Pcn),
                PrintAmount.NumOrBlank(r.Psu)
            ];
            bool[] neg = [false, false, r.Cn < 0, r.Scn < 0, r.Pcn < 0, r.Psu < 0];

            for (int c = 0; c < values.Length; c++)
            {
                var align = Align[c] == "right" ? "R" : Align[c] == "center" ? "M" : "L";
                DrawText(canvas, x + 1, y + 1.2, values[c], 8.5, align,
                         color: neg[c] ? Brushes.Red : null);
                x += Cw[c];
            }
        }
        // Moves below the full 38-row body (40+228=268) however many rows this page holds, so
        // totals and notices sit at the same height on every page.
        top = dStart + 38 * 6;

        // 합계행
        if (sumPos == PackStatsPrintOptionViewModel.SumPosition.EachPage ||
            (sumPos == PackStatsPrintOptionViewModel.SumPosition.LastPage && isLastPage))
        {
            // The first cell spans code plus name (12+50=62) and the rest match Cw, so each total
            // lines up under its column.
            double[] sumW  = [62, 28, 28, 28, 44];
            string[] sumH  = ["[합 계]", "", "", "", ""];
            var sumHeight  = 6.0;
            DrawBoxB(canvas, 10, top, sumHeight, 1, [3, 1, 1], sumW, sumH, 10);

            // With Every, each page sums only its own rows, giving a per-page subtotal. With
            // LastPage, the stored summary row is used instead, or 0 if there is none.
            decimal totalOrd = sumPos == PackStatsPrintOptionViewModel.SumPosition.EachPage
                             ? rows.Sum(r => r.Cn)
                             : sumRow?.Cn ?? 0;
            decimal totalSku = sumPos == PackStatsPrintOptionViewModel.SumPosition.EachPage
                             ? rows.Sum(r => r.Scn)
                             : sumRow?.Scn ?? 0;
            decimal totalPk  = sumPos == PackStatsPrintOptionViewModel.SumPosition.EachPage
                             ? rows.Sum(r => r.Pcn)
                             : sumRow?.Pcn ?? 0;
            decimal totalPu  = sumPos == PackStatsPrintOptionViewModel.SumPosition.EachPage
                             ? rows.Sum(r => r.Psu)
                             : sumRow?.Psu ?? 0;

            decimal[] sv = [totalOrd, totalSku, totalPk, totalPu];
            // Value cells start at 10+62=72. Each total is drawn in the cell at tx2, and tx2 then
            // moves on by that cell's width.
            double   tx2 = 72;
            for (int c = 0; c < sv.Length; c++)
            {
                DrawText(canvas, tx2 + 1, top + 1.2, PrintAmount.NumOrBlank(sv[c]), 8.5, "R", 0, "B",
                         color: sv[c] < 0 ? Brushes.Red : null);
                tx2 += sumW[c + 1];
            }

            top += sumHeight;
        }

        // 하단 "다음 페이지 계속"
        if (!isLastPage)
        {
            // A single full-width cell, 1 below the body or totals, shows that more pages follow.
            double[] bH = [190];
            string[] bl = ["※   다 음 페 이 지 계 속   ※"];
            DrawBoxB(canvas, 10, top + 1, 6, 1, [3, 1, 1], bH, bl, 9);
        }

        // The print time is read separately for each page as it is built.
        DrawText(canvas, 10, 288, "인쇄일: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"), 8, "R");

        return fp;
    }
}
