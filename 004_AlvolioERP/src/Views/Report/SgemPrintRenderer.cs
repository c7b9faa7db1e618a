/*
 * Builds an A4 portrait FixedDocument of per-item monthly quantity and amount for sales or
 * purchases. Render splits the summary row (the one with no scode) from the item rows and sorts
 * the items. It then either prints the last three months once, or prints each quarter in turn with
 * the full item list paginated again from the first row. Both page builders draw the same title, a
 * nine-column grid of 38 row slots, a totals band and a continuation notice; they differ only in
 * which month columns they read and which totals they show. Every cell value goes through GetDec
 * or GetLong, so missing or unconvertible data reads as zero instead of throwing.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Alvolio.ERP.ViewModels.Dialogs;
using Alvolio.Windows.WPF.Print;
using static Alvolio.Windows.WPF.Print.PrintPaginator;

namespace Alvolio.ERP.Views.Report;

/// <summary>
/// 상품실적 FixedDocument 렌더러.
/// v1.4.2 Q2: "각각 출력" 옵션 — 1,2,3 / 4,5,6 / 7,8,9 / 10,11,12 분기별 출력.
/// </summary>
public static class SgemPrintRenderer
{
    /// <summary>
    /// Column widths for code, name, unit and three quantity/amount month pairs: 12 + 38 + 8 = 58
    /// plus 6 × 22 = 132 gives 190, the same width the totals band and continuation box span from x
    /// = 10.
    /// </summary>
    private static readonly double[]  Cw    = [12, 38, 8, 22, 22, 22, 22, 22, 22];
    /// <summary>
    /// Same order as Cw; each builder maps these words to the drawing codes R, M and L.
    /// </summary>
    private static readonly string[]  Align = ["right","left","center","right","right","right","right","right","right"];
    /// <summary>
    /// Sets both pagination and the drawn grid height, so the totals band always sits below all 38
    /// slots at 44 + 38 × 6 = 272, even on a short final page.
    /// </summary>
    private const int RowsPerPage = 38;

    public static FixedDocument Render(
        DataView rowsView, string[] monthHeaders,
        bool isPurchase,
        SgemPrintOptionDialogViewModel options,
        DateTime baseDate)
    {
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;

        // Item rows and the summary row come from the same view, but only the last-three-months
        // layout uses the summary row.
        var allRows  = ExtractAndSortRows(rowsView, options.Sort);
        var sumDrv   = ExtractSumRow(rowsView);

        // The quarter option prints four separate sections; any other period prints only the last
        // three months.
        if (options.Period == SgemPrintOptionDialogViewModel.PeriodOption.Quarter4)
        {
            // v1.4.2 Q2: 4 분기 각각 개별 출력
            RenderQuarter4(doc, allRows, monthHeaders, isPurchase, baseDate);
        }
        else
        {
            // 최근 3개월(10,11,12) 1회 출력
            RenderRecent3(doc, allRows, sumDrv, monthHeaders, isPurchase, options, baseDate);
        }

        return doc;
    }

    /// <summary>rowsView에서 합계 행(scode=NULL)을 제외하고 목록을 반환/정렬한다.</summary>
    private static List<DataRowView> ExtractAndSortRows(DataView rowsView, SgemPrintOptionDialogViewModel.SortOrder sort)
    {
        var list = new List<DataRowView>();
        foreach (DataRowView drv in rowsView)
        {
            // A row with null or DBNull scode is the summary row, so it is kept out of the item
            // list and the sort.
            if (drv["scode"] == null || drv["scode"] is DBNull) continue;
            list.Add(drv);
        }
        // Name sorts by sname text, AmountDesc by the gg column descending, and anything else by
        // numeric scode. Ties keep their order in the view because OrderBy is stable.
        return sort switch
        {
            SgemPrintOptionDialogViewModel.SortOrder.Name =>
                list.OrderBy(r => r["sname"]?.ToString() ?? "").ToList(),
            SgemPrintOptionDialogViewModel.SortOrder.AmountDesc =>
                list.OrderByDescending(r => GetDec(r, "gg")).ToList(),
            _ => list.OrderBy(r => GetLong(r, "scode")).ToList()
        };
    }

    /// <summary>합계 행(scode=NULL)을 찾아 반환한다.</summary>
    private static DataRowView? ExtractSumRow(DataView rowsView)
    {
        foreach (DataRowView drv in rowsView)
            if (drv["scode"] == null || drv["scode"] is DBNull) return drv;
        return null;
    }

    /// <summary>
    /// 기본 옵션(recent3) 출력.
    /// </summary>
    private static void RenderRecent3(
        FixedDocument doc,
        List<DataRowView> allRows,
        DataRowView? sumDrv,
        string[] monthHeaders,
        bool isPurchase,
        SgemPrintOptionDialogViewModel options,
        DateTime baseDate)
    {
        // Headers 9 to 11 are the last three of a twelve-entry list. A shorter array leaves them
        // empty, and the range text then reads " ~ ".
        string m1 = monthHeaders.Length > 9  ? monthHeaders[9]  : "";
        string m2 = monthHeaders.Length > 10 ? monthHeaders[10] : "";
        string m3 = monthHeaders.Length > 11 ? monthHeaders[11] : "";
        string rangeText = m1 + " ~ " + m3;

        // Plan supplies, for each page, its rows, page number, page count and last-page flag,
        // which drive the totals and continuation logic below.
        var pages = Plan(allRows, RowsPerPage);
        for (int i = 0; i < pages.Count; i++)
        {
            var page = pages[i];
            var page2 = BuildPage(page.Rows.ToList(), isPurchase,
                m1, m2, m3, rangeText,
                baseDate, page.PageNo, page.TotalPages,
                options.SumPos, sumDrv,
                isLastPage: page.IsLast);

            var pc = new PageContent();
            ((System.Windows.Markup.IAddChild)pc).AddChild(page2);
            doc.Pages.Add(pc);
        }
    }

    /// <summary>
    /// v1.4.2 Q2: 분기별 개별 출력. 1-3월/4-6월/7-9월/10-12월 각각.
    /// "N월~M월", 분기 합계 표시.
    /// </summary>
    private static void RenderQuarter4(
        FixedDocument doc,
        List<DataRowView> allRows,
        string[] monthHeaders,
        bool isPurchase,
        DateTime baseDate)
    {
        // Month numbers map both to header indexes (month minus one) and to column suffixes, e.g.
        // month 4 reads monthHeaders[3], s4 and g4.
        var quarters = new (int Q, int[] Months)[]
        {
            (1, [1, 2, 3]),
            (2, [4, 5, 6]),
            (3, [7, 8, 9]),
            (4, [10, 11, 12])
        };

        foreach (var (q, months) in quarters)
        {
            string m1 = monthHeaders.Length > months[0] - 1 ? monthHeaders[months[0] - 1] : "";
            string m2 = monthHeaders.Length > months[1] - 1 ? monthHeaders[months[1] - 1] : "";
            string m3 = monthHeaders.Length > months[2] - 1 ? monthHeaders[months[2] - 1] : "";
            // For example, quarter 3 gives headers 6 to 8 and a range such as "m7 ~ m9 (Q3)".
            string rangeText = m1 + " ~ " + m3 + " (Q" + q + ")";

            // Totals are computed once per quarter over every item row, not per page, so they
            // cover rows printed on earlier pages too.
            decimal[] quarterSum = CalcQuarterSum(allRows, months);

            // The same rows are paginated again for each quarter, so every quarter repeats the
            // whole item list with page numbers starting over.
            var pages = Plan(allRows, RowsPerPage);
            for (int i = 0; i < pages.Count; i++)
            {
                var page = pages[i];
                bool isQuarterLastPage = page.IsLast;

                var page2 = BuildQuarterPage(page.Rows.ToList(), isPurchase,
                    m1, m2, m3, rangeText,
                    baseDate, page.PageNo, page.TotalPages,
                    months, quarterSum,
                    isQuarterLastPage, q);

                var pc = new PageContent();
                ((System.Windows.Markup.IAddChild)pc).AddChild(page2);
                doc.Pages.Add(pc);
            }
        }
    }

    /// <summary>기본 옵션 페이지 생성.</summary>
    private static FixedPage BuildPage(
        List<DataRowView> rows,
        bool isPurchase, string m1, string m2, string m3, string rangeText,
        DateTime baseDate, int pageNo, int totalPages,
        SgemPrintOptionDialogViewModel.SumPosition sumPos,
        DataRowView? sumDrv,
        bool isLastPage)
    {
        var fp = new FixedPage
        {
            Width   = PrintMm.A4Portrait.Width,
            Height  = PrintMm.A4Portrait.Height
        };

        var cv = new Canvas { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
        fp.Children.Add(cv);

        string printKindText = isPurchase ? "매입" : "매출";

        // 제목
        PrintDraw.DrawFormTitle(cv, 10, 190, 9, "상  품  실  적", 15, "B");
        // This and the text below use fixed coordinates that assume the A4 page size set in
        // Render.
        PrintDraw.DrawDoubleLineColor(cv, 75, 135, 16, 0.5, 3);
        PrintDraw.DrawText(cv, 13,  29, "기간 : " + rangeText + "  [" + printKindText + "]", 10, "L");
        // Only the page number is printed here; the quarter layout also shows the page count.
        PrintDraw.DrawText(cv, 170, 29, "Page = " + pageNo, 10, "R");

        double y = 34;

        // 테이블 머리글
        var cw     = new double[] { 5, 5, 6 };
        // Header geometry for DrawBoxBB: merge keeps the three fixed columns single and makes each
        // month group span two columns, and names lists each month label before its quantity and
        // amount labels.
        var header = new double[] { 3, 1, 2, 1, 1 };
        var merge  = new[] { 1, 1, 1, 2, 2, 2 };
        var names  = new[] { "코드", "품명(규격)", "단위", m1, "수량", "금액", m2, "수량", "금액", m3, "수량", "금액" };
        var hw     = new double[] { 9, 9, 9 };
        PrintDraw.DrawBoxBB(cv, 10, y, cw, RowsPerPage, header, merge, Cw, names, hw);

        // The body starts below the two header bands: 34 + 5 + 5 = 44.
        y += cw[0] + cw[1];

        // 본문 행 (data 행만, 합계 행 제외)
        double rt = y;
        int rowIdx = 0;
        foreach (var drv in rows)
        {
            // Each row is 6 high, so row index 2 is drawn at 44 + 12 = 56.
            double ry = rt + rowIdx * 6;
            double rx = 10;
            // A code of zero, which is also what a missing or unreadable scode becomes, prints as
            // an empty cell.
            long sc = GetLong(drv, "scode");

            string[] cells =
            {
                sc > 0 ? sc.ToString() : "",
                GetSnameKug(drv),
                drv["unit"]?.ToString() ?? "",
                PrintAmount.NumOrBlank(GetDec(drv, "s10")),
                PrintAmount.NumOrBlank(GetDec(drv, "g10")),
                PrintAmount.NumOrBlank(GetDec(drv, "s11")),
                PrintAmount.NumOrBlank(GetDec(drv, "g11")),
                PrintAmount.NumOrBlank(GetDec(drv, "s12")),
                PrintAmount.NumOrBlank(GetDec(drv, "g12")),
            };
            for (int ci = 0; ci < cells.Length; ci++)
            {
                var ha = Align[ci] == "right" ? "R" : (Align[ci] == "center" ? "M" : "L");
                // Text is inset 1 from the cell's left edge and 1.2 from its top, with the column
                // width minus 2 passed as the width limit.
                PrintDraw.DrawText(cv, rx + 1, ry + 1.2, cells[ci], 8.5, ha, 0, "", null, null, 0, Cw[ci] - 2);
                rx += Cw[ci];
            }
            rowIdx++;
        }

        // The totals position does not depend on how many rows the page has.
        y = rt + RowsPerPage * 6;

        // 합계 행 — 모든 페이지: 페이지 합계 / 마지막 페이지: scode=NULL 합계 행
        if (sumPos == SgemPrintOptionDialogViewModel.SumPosition.EachPage ||
            (sumPos == SgemPrintOptionDialogViewModel.SumPosition.LastPage && isLastPage))
        {
            decimal[] sums;
            // AllPages prints a subtotal of this page's rows only, e.g. s10 values 3 and 5 give 8.
            // LastPage prints the summary row from the data, or six zeros when it is absent.
            if (sumPos == SgemPrintOptionDialogViewModel.SumPosition.EachPage)
            {
                sums = new[]
                {
                    rows.Sum(r => GetDec(r, "s10")), rows.Sum(r => GetDec(r, "g10")),
                    rows.Sum(r => GetDec(r, "s11")), rows.Sum(r => GetDec(r, "g11")),
                    rows.Sum(r => GetDec(r, "s12")), rows.Sum(r => GetDec(r, "g12")),
                };
            }
            else
            {
                sums = sumDrv != null
                    ? [GetDec(sumDrv, "s10"), GetDec(sumDrv, "g10"), GetDec(sumDrv, "s11"), GetDec(sumDrv, "g11"), GetDec(sumDrv, "s12"), GetDec(sumDrv, "g12")]
                    : new decimal[6];
            }

            // The first cell spans the code, name and unit columns (58), and the six 22-wide cells
            // line up with the month columns.
            var wsum  = new double[] { 58, 22, 22, 22, 22, 22, 22 };
            var wd    = new[] { 3.0, 1, 1 };
            var names2 = new[] { "[합 계]", "", "", "", "", "", "" };
            PrintDraw.DrawBoxB(cv, 10, y, 6, 1, wd, wsum, names2, 10);

            // The values start at 10 + 58 = 68, the left edge of the first quantity column.
            double sx = 68;
            foreach (var v in sums)
            {
                PrintDraw.DrawText(cv, sx + 1, y + 1.2, PrintAmount.NumOrBlank(v), 8.5, "R", 0, "B");
                sx += 22;
            }
            y += 6;
        }

        // 다음 페이지 계속 표시
        if (!isLastPage)
        {
            // The notice is drawn 1 below the current y. On pages with a subtotal y has already
            // moved down by 6, so the notice sits under the band.
            var wsum  = new double[] { 190.0 };
            var wd    = new[] { 3.0, 1, 1 };
            var names2 = new[] { "※   다 음 페 이 지 계 속   ※" };
            PrintDraw.DrawBoxB(cv, 10, y + 1, 6, 1, wd, wsum, names2, 9);
        }

        // 인쇄일시
        PrintDraw.DrawText(cv, 200, 288, "인쇄일: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"), 8, "R", 0, "");

        return fp;
    }

    /// <summary>분기 옵션 페이지 생성 — 특정 3개월 컬럼만 표시.</summary>
    private static FixedPage BuildQuarterPage(
        List<DataRowView> rows,
        bool isPurchase, string m1, string m2, string m3, string rangeText,
        DateTime baseDate, int pageNo, int totalPages,
        int[] monthIndices,
        decimal[] quarterSum,
        bool isQuarterLastPage, int qNum)
    {
        var fp = new FixedPage
        {
            Width   = PrintMm.A4Portrait.Width,
            Height  = PrintMm.A4Portrait.Height
        };

        var cv = new Canvas { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
        fp.Children.Add(cv);

        string printKindText = isPurchase ? "매입" : "매출";

        // 제목
        PrintDraw.DrawFormTitle(cv, 10, 190, 9, "상  품  실  적", 15, "B");
        PrintDraw.DrawDoubleLineColor(cv, 75, 135, 16, 0.5, 3);
        PrintDraw.DrawText(cv, 13, 29, "기간 : " + rangeText + "  [" + printKindText + "]", 10, "L");
        // The page number, page count and quarter are all shown here; the count comes from this
        // quarter's pagination only.
        PrintDraw.DrawText(cv, 150, 29, "Page = " + pageNo + " / " + totalPages + " (Q" + qNum + ")", 10, "R");

        double y = 34;

        // 3개월 × 3열 고정
        var cw     = new double[] { 5, 5, 6 };
        var header = new double[] { 3, 1, 2, 1, 1 };
        var merge  = new[] { 1, 1, 1, 2, 2, 2 };
        var names  = new[] { "코드", "품명(규격)", "단위", m1, "수량", "금액", m2, "수량", "금액", m3, "수량", "금액" };
        var hw     = new double[] { 9, 9, 9 };
        PrintDraw.DrawBoxBB(cv, 10, y, cw, RowsPerPage, header, merge, Cw, names, hw);

        y += cw[0] + cw[1];

        // 본문 행
        double rt = y;
        int rowIdx = 0;
        foreach (var drv in rows)
        {
            double ry = rt + rowIdx * 6;
            double rx = 10;
            long sc = GetLong(drv, "scode");

            // Column names are built from the month number, e.g. month 11 reads s11 and g11.
            string[] cells =
            {
                sc > 0 ? sc.ToString() : "",
                GetSnameKug(drv),
                drv["unit"]?.ToString() ?? "",
                PrintAmount.NumOrBlank(GetDec(drv, "s" + monthIndices[0])),
                PrintAmount.NumOrBlank(GetDec(drv, "g" + monthIndices[0])),
                PrintAmount.NumOrBlank(GetDec(drv, "s" + monthIndices[1])),
                PrintAmount.NumOrBlank(GetDec(drv, "g" + monthIndices[1])),
                PrintAmount.NumOrBlank(GetDec(drv, "s" + monthIndices[2])),
                PrintAmount.NumOrBlank(GetDec(drv, "g" + monthIndices[2])),
            };
            for (int ci = 0; ci < cells.Length; ci++)
            {
                var ha = Align[ci] == "right" ? "R" : (Align[ci] == "center" ? "M" : "L");
                PrintDraw.DrawText(cv, rx + 1, ry + 1.2, cells[ci], 8.5, ha, 0, "", null, null, 0, Cw[ci] - 2);
                rx += Cw[ci];
            }
            rowIdx++;
        }

        y = rt + RowsPerPage * 6;

        // 분기 합계 행
        if (isQuarterLastPage && quarterSum != null)
        {
            // Quarter totals appear only on the quarter's final page and cover all its rows;
            // earlier pages show the continuation notice instead.
            var wsum  = new double[] { 58, 22, 22, 22, 22, 22, 22 };
            var wd    = new[] { 3.0, 1, 1 };
            var names2 = new[] { "[Q" + qNum + " 합계]", "", "", "", "", "", "" };
            PrintDraw.DrawBoxB(cv, 10, y, 6, 1, wd, wsum, names2, 10);

            double sx = 68;
            foreach (var v in quarterSum)
            {
                PrintDraw.DrawText(cv, sx + 1, y + 1.2, PrintAmount.NumOrBlank(v), 8.5, "R", 0, "B");
                sx += 22;
            }
            y += 6;
        }

        // 다음 페이지 계속
        if (!isQuarterLastPage)
        {
            // This test uses the same flag as the totals band, so every page gets exactly one of
            // the two.
            var wsum  = new double[] { 190.0 };
            var wd    = new[] { 3.0, 1, 1 };
            var names2 = new[] { "※   다 음 페 이 지 계 속   ※" };
            PrintDraw.DrawBoxB(cv, 10, y + 1, 6, 1, wd, wsum, names2, 9);
        }

        // The timestamp comes from DateTime.Now while the page is built, not from baseDate.
        PrintDraw.DrawText(cv, 200, 288, "인쇄일: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"), 8, "R", 0, "");

        return fp;
    }

    /// <summary>분기 합계 (s/g 각 3열씩 = 6열).</summary>
    private static decimal[] CalcQuarterSum(List<DataRowView> allRows, int[] monthIndices)
    {
        // The order matches the totals band: a quantity and amount pair for each of the three
        // months.
        return
        [
            allRows.Sum(r => GetDec(r, "s" + monthIndices[0])), allRows.Sum(r => GetDec(r, "g" + monthIndices[0])),
            allRows.Sum(r => GetDec(r, "s" + monthIndices[1])), allRows.Sum(r => GetDec(r, "g" + monthIndices[1])),
            allRows.Sum(r => GetDec(r, "s" + monthIndices[2])), allRows.Sum(r => GetDec(r, "g" + monthIndices[2])),
        ];
    }

    private static string GetSnameKug(DataRowView drv)
    {
        string sname = drv["sname"]?.ToString() ?? "";
        string kug   = drv["kug"]?.ToString() ?? "";
        // The spec is added in parentheses only when it is not empty, e.g. "Bolt (M6)"; otherwise
        // the bare name is used.
        if (!string.IsNullOrEmpty(kug)) return sname + " (" + kug + ")";
        return sname;
    }

    private static decimal GetDec(DataRowView drv, string col)
    {
        // Null, DBNull, a missing column (the indexer throws) and an unconvertible value such as
        // "abc" all become 0.
        try { var v = drv[col]; return v == null || v is DBNull ? 0m : Convert.ToDecimal(v); }
        catch { return 0m; }
    }
    private static long GetLong(DataRowView drv, string col)
    {
        // Same rules as GetDec, but converted to Int64; a value that cannot convert also becomes
        // 0.
        try { var v = drv[col]; return v == null || v is DBNull ? 0L : Convert.ToInt64(v); }
        catch { return 0L; }
    }
}
