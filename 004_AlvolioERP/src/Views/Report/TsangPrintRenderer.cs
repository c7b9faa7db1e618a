/*
 * Builds a printable fixed document from a data view of counterparty rows. Rows with a code are
 * counterparties, and a row without one holds the view's totals. Render separates those rows and
 * sorts the counterparties. It then lays out either one three-month report (months 10 to 12) or
 * four quarter reports one after another, each cut into pages of up to RowsPerPage rows. Every
 * page is drawn onto a canvas at fixed coordinates, and every amount is read through GetDec, so
 * missing or unconvertible values count as zero. Carry-over and ending balances are worked back
 * from the current balance hms.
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

using AppDraw = Alvolio.Windows.WPF.Print.PrintDraw;
using AppAmt  = Alvolio.Windows.WPF.Print.PrintAmount;

namespace Alvolio.ERP.Views.Report;

/// <summary>
/// 거래처실적 인쇄 렌더러 .. Canvas 직접 그리기
/// </summary>
public static class TsangPrintRenderer
{
    /// <summary>
    /// Row slots per page. BuildPage and BuildQuarterPage also use the literal 38 to place the
    /// totals, so both must change together.
    /// </summary>
    private const int RowsPerPage = 38;

    /// <summary>
    /// 인쇄 문서 생성
    /// </summary>
    public static FixedDocument Render(
        DataView rowsView,
        string[] monthHeaders,
        bool isPurchase,
        TsangPrintOptionDialogViewModel options,
        DateTime baseDate)
    {
        var doc = new FixedDocument();
        // The paginator's page size matches the width and height given to every FixedPage.
        doc.DocumentPaginator.PageSize = new Size(PrintMm.A4Portrait.Width, PrintMm.A4Portrait.Height);

        // Sorting happens once here, so both period layouts print counterparties in the same
        // order.
        var allRows = ExtractAndSortRows(rowsView, options.Sort);

        // Null when every row has a code; the three-month layout then prints no totals at all.
        DataRowView sumRow = ExtractSumRow(rowsView);

        // The quarter layout takes neither the sum row nor the totals position option and computes
        // its own totals for each quarter.
        if (options.Period == TsangPrintOptionDialogViewModel.PeriodOption.Quarter4)
        {
            RenderQuarter4(doc, allRows, monthHeaders, isPurchase, baseDate);
        }
        else
        {
            RenderRecent3(doc, allRows, sumRow, monthHeaders, isPurchase, options, baseDate);
        }

        return doc;
    }

    /// <summary>
    /// Keeps only rows whose code is present, in view order, then sorts them. Name sorts by name
    /// text, with a null name treated as empty. Balance sorts by hms, highest first. Anything else
    /// sorts by numeric code, where a code that cannot convert sorts as 0. LINQ ordering is stable,
    /// so ties keep view order.
    /// </summary>
    private static List<DataRowView> ExtractAndSortRows(DataView rowsView, TsangPrintOptionDialogViewModel.SortOrder sort)
    {
        var rows = new List<DataRowView>();
        foreach (DataRowView drv in rowsView)
        {
            if (drv["code"] != null && drv["code"] is not System.DBNull)
            {
                rows.Add(drv);
            }
        }

        switch (sort)
        {
            case TsangPrintOptionDialogViewModel.SortOrder.Name:
                return rows.OrderBy(r => r["name"] != null ? r["name"].ToString() : "").ToList();
            case TsangPrintOptionDialogViewModel.SortOrder.Balance:
                return rows.OrderByDescending(r => GetDec(r, "hms")).ToList();
            default:
                return rows.OrderBy(r => GetLong(r, "code")).ToList();
        }
    }

    /// <summary>
    /// Returns the first row whose code is null or DBNull, the same test ExtractAndSortRows uses to
    /// exclude it, or null if there is none.
    /// </summary>
    private static DataRowView ExtractSumRow(DataView rowsView)
    {
        foreach (DataRowView drv in rowsView)
        {
            if (drv["code"] == null || drv["code"] is System.DBNull)
            {
                return drv;
            }
        }
        return null;
    }

    /// <summary>
    /// Covers months 10, 11 and 12 only, matching the gs10 to ig12 columns read in BuildPage and
    /// CalcCarryOver.
    /// </summary>
    private static void RenderRecent3(FixedDocument doc, List<DataRowView> allRows, DataRowView sumDrv,
        string[] monthHeaders, bool isPurchase, TsangPrintOptionDialogViewModel options, DateTime baseDate)
    {
        // Labels switch between purchase and sales wording by isPurchase; the second label names
        // the payment direction.
        string mgu = isPurchase ? "매입" : "매출";
        string ig  = isPurchase ? "지급" : "입금";

        // monthHeaders is indexed by month minus one, so indexes 9 to 11 are months 10 to 12. A
        // shorter array leaves the header blank rather than throwing.
        string m1 = monthHeaders.Length > 9 ? monthHeaders[9] : "";
        string m2 = monthHeaders.Length > 10 ? monthHeaders[10] : "";
        string m3 = monthHeaders.Length > 11 ? monthHeaders[11] : "";

        string range = m1 + " ~ " + m3;

        // The counterparty list is paged once, and each planned page carries its rows, page
        // number, page count and whether it is the last.
        var pages = PrintPaginator.Plan<DataRowView>(allRows, RowsPerPage);

        for (int pi = 0; pi < pages.Count; pi++)
        {
            var page = pages[pi];
            FixedPage fp = BuildPage(page.Rows.ToList(), mgu, ig, m1, m2, m3, range,
                baseDate, pageNo: page.PageNo, page.TotalPages, options.SumPos, sumDrv, page.IsLast);

            // Each FixedPage becomes the child of a PageContent, which is what the document's page
            // list holds.
            PageContent pc = new PageContent();
            ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
            doc.Pages.Add(pc);
        }
    }

    private static void RenderQuarter4(FixedDocument doc, List<DataRowView> allRows, string[] monthHeaders,
        bool isPurchase, DateTime baseDate)
    {
        string mgu = isPurchase ? "매입" : "매출";
        string ig  = isPurchase ? "지급" : "입금";

        // Each quarter lists its three month numbers, which pick header indexes (month minus one)
        // and column names such as gs4 or ig6.
        var quarters = new (int Q, int[] Months)[]
        {
            (1, new[] { 1, 2, 3 }),
            (2, new[] { 4, 5, 6 }),
            (3, new[] { 7, 8, 9 }),
            (4, new[] { 10, 11, 12 }),
        };

        // Every quarter pages the full counterparty list again, so each counterparty appears once
        // per quarter.
        foreach (var qInfo in quarters)
        {
            string qm1 = monthHeaders.Length > (qInfo.Months[0] - 1) ? monthHeaders[qInfo.Months[0] - 1] : "";
            string qm2 = monthHeaders.Length > (qInfo.Months[1] - 1) ? monthHeaders[qInfo.Months[1] - 1] : "";
            string qm3 = monthHeaders.Length > (qInfo.Months[2] - 1) ? monthHeaders[qInfo.Months[2] - 1] : "";
            string qRange = qm1 + " ~ " + qm3 + " (Q" + qInfo.Q + ")";

            // Totals are taken over all rows before paging, because they print only on each
            // quarter's last page.
            decimal[] qSum = CalcQuarterSum(allRows, qInfo.Months);

            var pages = PrintPaginator.Plan<DataRowView>(allRows, RowsPerPage);

            for (int pi = 0; pi < pages.Count; pi++)
            {
                var page = pages[pi];
                FixedPage fp = BuildQuarterPage(
                    page.Rows.ToList(), mgu, ig, qm1, qm2, qm3, qRange,
                    baseDate, pageNo: page.PageNo, page.TotalPages,
                    qInfo.Months, qSum, isQuarterLastPage: page.IsLast, qNum: qInfo.Q);

                PageContent pc = new PageContent();
                ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
                doc.Pages.Add(pc);
            }
        }
    }

    /// <summary>
    /// Draws one three-month page: title, period and page number, header grid, up to RowsPerPage
    /// rows, optional totals, a continuation note on every page but the last, and the print time.
    /// </summary>
    private static FixedPage BuildPage(List<DataRowView> rows, string mguLabel, string igLabel,
        string m1, string m2, string m3, string rangeText,
        DateTime baseDate, int pageNo, int totalPages,
        TsangPrintOptionDialogViewModel.SumPosition sumPos, DataRowView sumDrv, bool isLastPage)
    {
        FixedPage fp = new FixedPage
        {
            Width = PrintMm.A4Portrait.Width,
            Height = PrintMm.A4Portrait.Height,
        };

        var canvas = new Canvas { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
        fp.Children.Add(canvas);

        // The ten widths sum to 190 across the page from x = 10. colH is mapped to the R, M or L
        // alignment codes that DrawText takes.
        double[] colW = { 12, 34, 18, 18, 18, 18, 18, 18, 18, 18 };
        string[] colH = { "right", "left", "right", "right", "right", "right", "right", "right", "right", "right" };

        AppDraw.DrawFormTitle(canvas, 10, 190, 9, "거  래  처  실  적", 15, "B");
        AppDraw.DrawDoubleLineColor(canvas, 75, 135, 16, 0.5, 3);
        AppDraw.DrawText(canvas, 13, 29, "기간 : " + rangeText, 10, "L");
        AppDraw.DrawText(canvas, 170, 29, "Page = " + pageNo.ToString(), 10, "R");

        double headerY = 34;
        double[] boxH = { 5, 5, 6 };
        double[] boxW = { 3, 1, 2, 1, 1 };
        int[] boxDiv = { 1, 1, 1, 2, 2, 2, 1 };
        // There are thirteen labels for ten columns because each month label precedes the two
        // amount labels under it. boxDiv's 2 entries mark those three month groups.
        string[] headers = {
            "코드", "거래처명", "이월금액",
            m1, mguLabel + "액", igLabel + "액",
            m2, mguLabel + "액", igLabel + "액",
            m3, mguLabel + "액", igLabel + "액", "현잔액"
        };
        double[] colWDiv = { 9, 9, 9 };

        AppDraw.DrawBoxBB(canvas, 10, headerY, boxH, RowsPerPage, boxW, boxDiv, colW, headers, colWDiv);

        // Data rows start under the two header bands at y = 34 + 5 + 5 = 44. Each row is 6 high,
        // so the third row (index 2) is drawn at 56.
        double startY = headerY + boxH[0] + boxH[1];
        double ry = startY;
        for (int i = 0; i < rows.Count; i++)
        {
            var drv = rows[i];
            double y = ry + i * 6;
            double x = 10;

            // Value order must match colW and the headers: code, name, carry-over, then purchase
            // and payment for months 10, 11 and 12, then current balance hms.
            string[] vals = {
                GetLong(drv, "code").ToString(),
                drv["name"]?.ToString() ?? "",
                AppAmt.NumOrBlank(CalcCarryOver(drv)),
                AppAmt.NumOrBlank(GetDec(drv, "gs10")),
                AppAmt.NumOrBlank(GetDec(drv, "ig10")),
                AppAmt.NumOrBlank(GetDec(drv, "gs11")),
                AppAmt.NumOrBlank(GetDec(drv, "ig11")),
                AppAmt.NumOrBlank(GetDec(drv, "gs12")),
                AppAmt.NumOrBlank(GetDec(drv, "ig12")),
                AppAmt.NumOrBlank(GetDec(drv, "hms")),
            };

            for (int j = 0; j < vals.Length; j++)
            {
                string align = colH[j] == "right" ? "R" : colH[j] == "center" ? "M" : "L";
                // Text is inset 1 from the cell edge and given the column width minus 2.
                AppDraw.DrawText(canvas, x + 1, y + 1.2, vals[j], 8.5, align, 0, "", null, null, 0, colW[j] - 2);
                x += colW[j];
            }
        }

        // Totals go below all 38 row slots rather than below the last drawn row, so a short last
        // page keeps them at 44 + 228 = 272.
        double currentY = startY + 38 * 6;

        // EachPage draws totals on every page and LastPage only on the final one. Nothing is drawn
        // when the view had no sum row.
        if (sumPos == TsangPrintOptionDialogViewModel.SumPosition.EachPage
            || (sumPos == TsangPrintOptionDialogViewModel.SumPosition.LastPage && isLastPage))
        {
            if (sumDrv != null)
            {
                decimal[] sumVals;
                // Page totals add up only this page's rows, while last-page totals read the view's
                // own sum row.
                if (sumPos == TsangPrintOptionDialogViewModel.SumPosition.EachPage)
                {
                    sumVals = new decimal[]
                    {
                        rows.Sum(r => CalcCarryOver(r)),
                        rows.Sum(r => GetDec(r, "gs10")),
                        rows.Sum(r => GetDec(r, "ig10")),
                        rows.Sum(r => GetDec(r, "gs11")),
                        rows.Sum(r => GetDec(r, "ig11")),
                        rows.Sum(r => GetDec(r, "gs12")),
                        rows.Sum(r => GetDec(r, "ig12")),
                        rows.Sum(r => GetDec(r, "hms")),
                    };
                }
                else
                {
                    sumVals = new decimal[]
                    {
                        CalcCarryOver(sumDrv),
                        GetDec(sumDrv, "gs10"),
                        GetDec(sumDrv, "ig10"),
                        GetDec(sumDrv, "gs11"),
                        GetDec(sumDrv, "ig11"),
                        GetDec(sumDrv, "gs12"),
                        GetDec(sumDrv, "ig12"),
                        GetDec(sumDrv, "hms"),
                    };
                }

                // The first sum cell spans the code and name columns (12 + 34 = 46), and the eight
                // 18-wide cells line up with the amount columns.
                double[] sumW = { 46, 18, 18, 18, 18, 18, 18, 18, 18 };
                string[] sumHeaders = { "[합 계]", "", "", "", "", "", "", "", "" };
                AppDraw.DrawBoxB(canvas, 10, currentY, 6, 1,
                    new double[] { 3, 1, 1 }, sumW, sumHeaders, 10, "");

                double sx = 10 + 46;
                for (int i = 0; i < sumVals.Length; i++)
                {
                    AppDraw.DrawText(canvas, sx + 1, currentY + 1.2, AppAmt.NumOrBlank(sumVals[i]), 8.5,
                        "R", 0, "B", null, null, 0, 16);
                    sx += 18;
                }
                // Moves down one row so the continuation note lands under the totals instead of
                // over them.
                currentY += 6;
            }
        }

        // Shown only on pages that have a following page, 1 below the totals or the grid.
        if (!isLastPage)
        {
            double[] contW = { 190 };
            string[] contH = { "※   다 음 페 이 지 계 속   ※" };
            AppDraw.DrawBoxB(canvas, 10, currentY + 1, 6, 1,
                new double[] { 3, 1, 1 }, contW, contH, 9, "");
        }

        // The print time is read from the clock as each page is drawn.
        AppDraw.DrawText(canvas, 200, 288, "인쇄일: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"), 8, "R");

        return fp;
    }

    /// <summary>
    /// Uses the same layout as BuildPage, but amounts and balances come from the quarter's own
    /// months. The page label adds the page count and quarter, and the precomputed quarterSum
    /// appears only on a quarter's last page.
    /// </summary>
    private static FixedPage BuildQuarterPage(List<DataRowView> rows, string mguLabel, string igLabel,
        string m1, string m2, string m3, string rangeText,
        DateTime baseDate, int pageNo, int totalPages,
        int[] monthIndices, decimal[] quarterSum, bool isQuarterLastPage, int qNum)
    {
        FixedPage fp = new FixedPage
        {
            Width = PrintMm.A4Portrait.Width,
            Height = PrintMm.A4Portrait.Height,
        };

        var canvas = new Canvas { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
        fp.Children.Add(canvas);

        double[] colW = { 12, 34, 18, 18, 18, 18, 18, 18, 18, 18 };
        string[] colH = { "right", "left", "right", "right", "right", "right", "right", "right", "right", "right" };

        AppDraw.DrawFormTitle(canvas, 10, 190, 9, "거  래  처  실  적", 15, "B");
        AppDraw.DrawDoubleLineColor(canvas, 75, 135, 16, 0.5, 3);
        AppDraw.DrawText(canvas, 13, 29, "기간 : " + rangeText, 10, "L");
        AppDraw.DrawText(canvas, 150, 29, "Page = " + pageNo.ToString() + " / " + totalPages.ToString() + " (Q" + qNum.ToString() + ")", 10, "R");

        double headerY = 34;
        double[] boxH = { 5, 5, 6 };
        double[] boxW = { 3, 1, 2, 1, 1 };
        int[] boxDiv = { 1, 1, 1, 2, 2, 2, 1 };
        string[] headers = {
            "코드", "거래처명", "이월금액",
            m1, mguLabel + "액", igLabel + "액",
            m2, mguLabel + "액", igLabel + "액",
            m3, mguLabel + "액", igLabel + "액", "현잔액"
        };
        double[] colWDiv = { 9, 9, 9 };

        AppDraw.DrawBoxBB(canvas, 10, headerY, boxH, RowsPerPage, boxW, boxDiv, colW, headers, colWDiv);

        double startY = headerY + boxH[0] + boxH[1];
        double ry = startY;
        for (int i = 0; i < rows.Count; i++)
        {
            var drv = rows[i];
            double y = ry + i * 6;
            double x = 10;

            // Example for Q2 (months 4, 5, 6): the row shows the carry-over before month 4, gs4 to
            // ig6, and the balance after month 6.
            string[] vals = {
                GetLong(drv, "code").ToString(),
                drv["name"]?.ToString() ?? "",
                AppAmt.NumOrBlank(CalcQuarterCarryOver(drv, monthIndices[0])),
                AppAmt.NumOrBlank(GetDec(drv, "gs" + monthIndices[0])),
                AppAmt.NumOrBlank(GetDec(drv, "ig" + monthIndices[0])),
                AppAmt.NumOrBlank(GetDec(drv, "gs" + monthIndices[1])),
                AppAmt.NumOrBlank(GetDec(drv, "ig" + monthIndices[1])),
                AppAmt.NumOrBlank(GetDec(drv, "gs" + monthIndices[2])),
                AppAmt.NumOrBlank(GetDec(drv, "ig" + monthIndices[2])),
                AppAmt.NumOrBlank(CalcQuarterBalance(drv, monthIndices[2])),
            };

            for (int j = 0; j < vals.Length; j++)
            {
                string align = colH[j] == "right" ? "R" : colH[j] == "center" ? "M" : "L";
                AppDraw.DrawText(canvas, x + 1, y + 1.2, vals[j], 8.5, align, 0, "", null, null, 0, colW[j] - 2);
                x += colW[j];
            }
        }

        double currentY = startY + 38 * 6;

        if (isQuarterLastPage && quarterSum != null)
        {
            double[] sumW = { 46, 18, 18, 18, 18, 18, 18, 18, 18 };
            string[] sumHeaders = { "[Q" + qNum.ToString() + " 합계]", "", "", "", "", "", "", "", "" };
            AppDraw.DrawBoxB(canvas, 10, currentY, 6, 1,
                new double[] { 3, 1, 1 }, sumW, sumHeaders, 10, "");

            double sx = 10 + 46;
            for (int i = 0; i < quarterSum.Length; i++)
            {
                AppDraw.DrawText(canvas, sx + 1, currentY + 1.2, AppAmt.NumOrBlank(quarterSum[i]), 8.5,
                    "R", 0, "B", null, null, 0, 16);
                sx += 18;
            }
            currentY += 6;
        }

        if (!isQuarterLastPage)
        {
            double[] contW = { 190 };
            string[] contH = { "※   다 음 페 이 지 계 속   ※" };
            AppDraw.DrawBoxB(canvas, 10, currentY + 1, 6, 1,
                new double[] { 3, 1, 1 }, contW, contH, 9, "");
        }

        AppDraw.DrawText(canvas, 200, 288, "인쇄일: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"), 8, "R");

        return fp;
    }

    /// <summary>
    /// Works back from the current balance hms by removing purchases from startMonth through 12 and
    /// adding back payments. Example: hms 1000, purchases 700 and payments 500 over those months
    /// give 1000 - 700 + 500 = 800 before startMonth.
    /// </summary>
    private static decimal CalcQuarterCarryOver(DataRowView drv, int startMonth)
    {
        decimal hms = GetDec(drv, "hms");
        decimal totalGs = 0, totalIg = 0;
        for (int m = startMonth; m <= 12; m++)
        {
            totalGs += GetDec(drv, "gs" + m);
            totalIg += GetDec(drv, "ig" + m);
        }
        return hms - totalGs + totalIg;
    }

    /// <summary>
    /// Gives the balance at the end of endMonth by undoing only the months after it. For endMonth
    /// 12 nothing follows, so hms is returned as is. Example for endMonth 9: hms 1000, gs10 to gs12
    /// totaling 300 and ig10 to ig12 totaling 100 give 800.
    /// </summary>
    private static decimal CalcQuarterBalance(DataRowView drv, int endMonth)
    {
        if (endMonth >= 12)
        {
            return GetDec(drv, "hms");
        }
        decimal hms = GetDec(drv, "hms");
        decimal remGs = 0, remIg = 0;
        for (int m = endMonth + 1; m <= 12; m++)
        {
            remGs += GetDec(drv, "gs" + m);
            remIg += GetDec(drv, "ig" + m);
        }
        return hms - remGs + remIg;
    }

    /// <summary>
    /// Returns eight totals in sum-cell order: carry-over, purchase and payment for each of the
    /// three months, then ending balance. They are summed over every row, not one page.
    /// </summary>
    private static decimal[] CalcQuarterSum(List<DataRowView> allRows, int[] monthIndices)
    {
        return new decimal[]
        {
            allRows.Sum(r => CalcQuarterCarryOver(r, monthIndices[0])),
            allRows.Sum(r => GetDec(r, "gs" + monthIndices[0])),
            allRows.Sum(r => GetDec(r, "ig" + monthIndices[0])),
            allRows.Sum(r => GetDec(r, "gs" + monthIndices[1])),
            allRows.Sum(r => GetDec(r, "ig" + monthIndices[1])),
            allRows.Sum(r => GetDec(r, "gs" + monthIndices[2])),
            allRows.Sum(r => GetDec(r, "ig" + monthIndices[2])),
            allRows.Sum(r => CalcQuarterBalance(r, monthIndices[2])),
        };
    }

    /// <summary>
    /// Balance before month 10, the same result as CalcQuarterCarryOver with startMonth 10.
    /// </summary>
    private static decimal CalcCarryOver(DataRowView drv)
    {
        decimal hms = GetDec(drv, "hms");
        decimal recentGs = GetDec(drv, "gs10") + GetDec(drv, "gs11") + GetDec(drv, "gs12");
        decimal recentIg = GetDec(drv, "ig10") + GetDec(drv, "ig11") + GetDec(drv, "ig12");
        return hms - recentGs + recentIg;
    }

    /// <summary>
    /// Null, DBNull, a column the view lacks, or a value that cannot convert all yield 0, so sums
    /// and balances treat bad data as zero instead of failing.
    /// </summary>
    private static decimal GetDec(DataRowView drv, string col)
    {
        try
        {
            var v = drv[col];
            return v == null || v is System.DBNull ? 0m : System.Convert.ToDecimal(v);
        }
        catch { return 0m; }
    }

    /// <summary>
    /// Same rule as GetDec, so any missing or unconvertible code becomes 0 in both the code sort
    /// and the printed code column.
    /// </summary>
    private static long GetLong(DataRowView drv, string col)
    {
        try
        {
            var v = drv[col];
            return v == null || v is System.DBNull ? 0L : System.Convert.ToInt64(v);
        }
        catch { return 0L; }
    }
}
