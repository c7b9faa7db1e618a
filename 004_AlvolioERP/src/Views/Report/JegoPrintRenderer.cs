/*
 * Renders a stock ledger held in a DataView as a fixed document in one of two layouts, chosen by
 * the view model's print type. One is a landscape A4 table of quantity, purchase price and stock
 * value, or storage location, per item. The other is a portrait A4 list packed into three
 * side-by-side columns. Each layout copies the rows once, lets PrintPaginator plan pages of a
 * fixed row count, and draws one FixedPage per planned page on a canvas positioned in millimetres.
 * Cell values are read by column name, and missing or unconvertible values become zero or an empty
 * string.
 */
using Alvolio.ERP.ViewModels.Report;
using Alvolio.Windows.WPF.Print;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Alvolio.ERP.Views.Report;

public static class JegoPrintRenderer
{
    /// <summary>
    /// RowsPerPage both plans the landscape pages and sizes the ruled body grid, so every page
    /// shows 30 rows even when fewer items remain.
    /// </summary>
    private const int RowsPerPage   = 30;
    private const int RowsPerColumn = 55;

    public static FixedDocument Render(System.Data.DataView rowsView, JegoReportViewModel vm)
    {
        if (vm.PrintType == Alvolio.ERP.ViewModels.Report.JegoPrint.Shrink)
            return RenderShrink(rowsView, vm);
        return RenderStockAmount(rowsView, vm);
    }

    private static FixedDocument RenderStockAmount(System.Data.DataView rowsView, JegoReportViewModel vm)
    {
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = PrintMm.A4Landscape;

        var rows = ExtractRows(rowsView);
        // In location order the value columns give way to storage location, so both totals stay
        // zero and are never printed. Totals cover all rows, not just one page's.
        bool isLocation = vm.SortType == JegoSort.Location;
        decimal totalHjg  = isLocation ? 0 : rows.Sum(r => GetDec(r, "hjg"));
        decimal totalJgem = isLocation ? 0 : rows.Sum(r => GetDec(r, "jgem"));

        // Each planned page supplies its rows, its page number and whether it is the last one.
        var pages = PrintPaginator.Plan(rows, RowsPerPage);
        for (int i = 0; i < pages.Count; i++)
        {
            var p = pages[i];
            var page = BuildStockAmountPage(p.Rows.ToList(), vm, isLocation, p.PageNo, p.IsLast, totalHjg, totalJgem);
            var pc = new PageContent();
            ((System.Windows.Markup.IAddChild)pc).AddChild(page);
            doc.Pages.Add(pc);
        }
        return doc;
    }

    private static FixedPage BuildStockAmountPage(
        List<DataRowView> rows, JegoReportViewModel vm, bool isLocation,
        int pageNo, bool isLastPage, decimal totalHjg, decimal totalJgem)
    {
        var page = new FixedPage { Width = PrintMm.A4Landscape.Width, Height = PrintMm.A4Landscape.Height };
        Canvas canvas = new() { Width = PrintMm.A4Landscape.Width, Height = PrintMm.A4Landscape.Height };
        page.Children.Add(canvas);

        // 컬럼 너비 (mm, 합계 277mm)
        double[] cols;
        string[] headers;
        string[] aligns;
        // Both column sets span x 10 to 287, the same span as the title's double line. The header
        // and alignment arrays are index-matched to the widths.
        if (!isLocation)
        {
            // 코드|상품명|규격|단위|재고|매입가|재고금액
            cols    = new[] { 22.0, 85, 40, 15, 30, 30, 55 };
            headers = new[] { "코  드", "상  품  명", "규    격", "단위", "재  고", "매 입 가", "재 고 금 액" };
            aligns  = new[] { "right", "left", "left", "left", "right", "right", "right" };
        }
        else
        {
            // 코드|상품명|규격|단위|재고|보관위치|비고
            cols    = new[] { 22.0, 85, 40, 15, 30, 40, 45 };
            headers = new[] { "코  드", "상  품  명", "규    격", "단위", "재  고", "보 관 위 치", "비   고" };
            aligns  = new[] { "right", "left", "left", "left", "right", "left", "left" };
        }

        // 양식 타이틀
        PrintDraw.DrawFormTitle(canvas, 10, 277, 9, "상  품  재  고  대  장", 16, "B");
        PrintDraw.DrawDoubleLineColor(canvas, 10, 287, 17, 0.6, 3);

        // 창고/일자/Page
        string wareLabel = vm.SelectedStorageName ?? $"{vm.SelectedStorage:00}창고";
        PrintDraw.DrawText(canvas, 13, 20, $"창고 : [{vm.SelectedStorage:00}] {wareLabel}", 10, "L");
        PrintDraw.DrawText(canvas, 13, 25, $"{vm.BaseDate:yyyy년 MM월 dd일}  현재", 10, "L");
        PrintDraw.DrawText(canvas, 257, 25, $"Page : {pageNo}", 10, "R");

        // 컬럼 헤더
        var borders = new[] { 3.0, 1, 2 };
        PrintDraw.DrawBoxB(canvas, 10, 30, 6, 1, borders, cols, headers, 9);

        // 본문 (30행)
        double yStart = 36;
        const double rowH = 5.5;
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            // Rows stack 5.5 mm apart below the 6 mm header that ends at y 36, so the last row,
            // index 29, starts at 36 + 29 × 5.5 = 195.5.
            double rowY = yStart + i * rowH;
            double x = 10;

            // The stock value is cast to long, which drops any fraction, and a zero value prints
            // blank.
            string[] cells = isLocation
                ? new[]
                {
                    GetStr(r, "scode"), GetStr(r, "sname"), GetStr(r, "kug"),
                    GetStr(r, "unit"), PrintAmount.NumOrBlank(GetDec(r, "hjg")),
                    GetStr(r, "cbo"), ""
                }
                : new[]
                {
                    GetStr(r, "scode"), GetStr(r, "sname"), GetStr(r, "kug"),
                    GetStr(r, "unit"), PrintAmount.NumOrBlank(GetDec(r, "hjg")),
                    PrintAmount.NumOrBlank(GetDec(r, "ig")),
                    GetDec(r, "jgem") != 0 ? $"{(long)GetDec(r, "jgem"):#,##0}" : ""
                };

            for (int c = 0; c < cells.Length; c++)
            {
                // Each alignment word maps to DrawText's letter code. Text is inset 1 mm and
                // clipped 2 mm short of the column width.
                var al = aligns[c] == "right" ? "R" : aligns[c] == "center" ? "M" : "L";
                PrintDraw.DrawText(canvas, x + 1, rowY + 1.2, cells[c], 8.5, al, boxW: cols[c] - 2);
                x += cols[c];
            }
        }

        // 본문 박스
        var borders2 = new[] { 2.0, 0.5, 1 };
        PrintDraw.DrawBoxB(canvas, 10, yStart, rowH, RowsPerPage, borders2, cols, new string[cols.Length], 8.5);

        // 합계
        double yTotal = yStart + RowsPerPage * rowH;
        if (isLastPage && !isLocation)
        {
            var totalCols = new[] { "◎  합  계  ◎", "", "", "", "", "", "" };
            var totalBorders = new[] { 3.0, 1, 1 };
            PrintDraw.DrawBoxB(canvas, 10, yTotal, 6, 1, totalBorders, cols, totalCols, 10);

            // 재고/재고금액 컬럼만 숫자
            double tx = 10 + cols[0] + cols[1] + cols[2] + cols[3];
            PrintDraw.DrawText(canvas, tx + 1, yTotal + 1.2, PrintAmount.NumOrBlank(totalHjg), 8.5, "R", 0, "B", boxW: cols[4] - 2);
            tx += cols[4];
            tx += cols[5];
            PrintDraw.DrawText(canvas, tx + 1, yTotal + 1.2,
                totalJgem != 0 ? $"{(long)totalJgem:#,##0}" : "", 8.5, "R", 0, "B", boxW: cols[6] - 2);

            yTotal += 6;
        }

        // [다음 페이지 계속]
        if (!isLastPage)
        {
            var nextCols   = new[] { 277.0 };
            var nextBorder = new[] { 3.0, 1, 1 };
            var nextCaption = new[] { "※   다 음 페 이 지 계 속   ※" };
            PrintDraw.DrawBoxB(canvas, 10, yTotal + 1, 6, 1, nextBorder, nextCols, nextCaption, 9);
        }

        // 인쇄일 우측 하단
        PrintDraw.DrawText(canvas, 287, 207,
            "인쇄일: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"), 8, "R");

        return page;
    }

    private static FixedDocument RenderShrink(System.Data.DataView rowsView, JegoReportViewModel vm)
    {
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;

        var rows = ExtractRows(rowsView);
        // 165 equals the 55 rows times three columns that BuildShrinkPage fills, so its loop bound
        // never drops a planned row.
        const int rowsPerPage = 3 * 55; // 3컬럼 × 55행 = 165

        var pages = PrintPaginator.Plan(rows, rowsPerPage);
        for (int i = 0; i < pages.Count; i++)
        {
            var p = pages[i];
            var page = BuildShrinkPage(p.Rows.ToList(), vm, p.PageNo, p.IsLast);
            var pc = new PageContent();
            ((System.Windows.Markup.IAddChild)pc).AddChild(page);
            doc.Pages.Add(pc);
        }
        return doc;
    }

    private static FixedPage BuildShrinkPage(
        List<DataRowView> rows, JegoReportViewModel vm, int pageNo, bool isLastPage)
    {
        var page = new FixedPage { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
        Canvas canvas = new() { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
        page.Children.Add(canvas);

        // 3컬럼 x 65mm 간격, 본문 행높이 4mm
        double[] colOffsets = { 9, 74, 139 }; // 좌/중/우 컬럼 시작 X
        double[] cols = { 11, 27, 17, 8 };        // 각 컬럼 내부 폭
        string[] headers = { "코드", "품  명", "규  격", "재고" };
        string[] aligns = { "right", "left", "left", "right" };

        // 양식 타이틀
        PrintDraw.DrawFormTitle(canvas, 9, 193, 7, "상  품  재  고  대  장", 13, "B");

        // 창고/일자/Page
        string wareLabel = vm.SelectedStorageName ?? $"{vm.SelectedStorage:00}창고";
        PrintDraw.DrawText(canvas, 10, 12, $"창고 : [{vm.SelectedStorage:00}] {wareLabel}", 7.5, "L");
        PrintDraw.DrawText(canvas, 10, 16, $"{vm.BaseDate:yyyy년 MM월 dd일}  현재", 7.5, "L");
        PrintDraw.DrawText(canvas, 180 - 10, 16, $"Page : {pageNo}", 7.5, "R");

        // 컬럼 헤더
        var borders = new[] { 3.0, 1, 2 };
        foreach (var xOff in colOffsets)
            PrintDraw.DrawBoxB(canvas, xOff, 20, 5, 1, borders, cols, headers, 7.5);

        // 본문 (55/column)
        var colBorders = new[] { 2.0, 0, 1 };
        // Each grid of 55 rows at 4 mm runs from y 25 to 245 and is drawn in full even on a short
        // last page.
        foreach (var xOff in colOffsets)
            PrintDraw.DrawBoxB(canvas, xOff, 25, 4, RowsPerColumn, colBorders, cols, new string[cols.Length], 7);

        // Rows fill the left column before moving right. For example, index 60 lands in column 60
        // / 55 = 1 at x 74, and in row 60 % 55 = 5 at y 25 + 5 × 4 = 45.
        for (int i = 0; i < rows.Count && i < RowsPerColumn * colOffsets.Length; i++)
        {
            int colIdx = i / RowsPerColumn;
            int rowInCol = i % RowsPerColumn;
            double xOff = colOffsets[colIdx];
            double yOff = 25 + rowInCol * 4;

            var r = rows[i];
            string[] cells = {
                GetStr(r, "scode"), GetStr(r, "sname"), GetStr(r, "kug"),
                PrintAmount.NumOrBlank(GetDec(r, "hjg"))
            };

            double innerX = xOff;
            for (int c = 0; c < cells.Length; c++)
            {
                var al = aligns[c] == "right" ? "R" : aligns[c] == "center" ? "M" : "L";
                PrintDraw.DrawText(canvas, innerX + 0.5, yOff + 0.8, cells[c], 7, al, boxW: cols[c] - 1);
                innerX += cols[c];
            }
        }

        // 인쇄일 우측 하단
        PrintDraw.DrawText(canvas, 202, 293,
            "인쇄일: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"), 7, "R");

        return page;
    }

    /// <summary>
    /// Copies the view's rows in its current sort and filter order, so they can be summed and split
    /// into pages.
    /// </summary>
    private static List<DataRowView> ExtractRows(DataView rowsView)
    {
        var list = new List<DataRowView>();
        foreach (DataRowView drv in rowsView)
            list.Add(drv);
        return list;
    }

    /// <summary>
    /// A missing column or a non-numeric value throws, and is caught as 0, the same as null and
    /// DBNull, so totals treat such cells as zero.
    /// </summary>
    private static decimal GetDec(DataRowView drv, string col)
    {
        try
        {
            var val = drv[col];
            return val is null or DBNull ? 0 : Convert.ToDecimal(val);
        }
        catch { return 0; }
    }

    /// <summary>
    /// A missing column yields an empty string, and DBNull also prints as an empty string through
    /// ToString.
    /// </summary>
    private static string GetStr(DataRowView drv, string col)
    {
        try { return drv[col]?.ToString() ?? ""; }
        catch { return ""; }
    }
}
