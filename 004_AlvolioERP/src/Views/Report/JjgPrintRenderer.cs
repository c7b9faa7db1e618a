/*
 * Prints the stock-adequacy report as a FixedDocument, picking either a portrait basic layout or a
 * landscape layout with supplier columns from the view model's print type. Both paths copy the
 * DataView rows into a list once, sum the positive shortages over all rows, and split the rows
 * into pages through PrintPaginator.Plan. They then build one FixedPage per page, drawing on a
 * Canvas in millimetre coordinates through PrintDraw. Each page repeats the title, the warehouse
 * and date header, the page number, the column header and a fixed grid of row boxes. The last page
 * adds the total line and every other page adds a continuation box. Cell values come from GetStr
 * and GetDec, which turn absent or unreadable values into an empty string or zero.
 */
using Alvolio.ERP.ViewModels.Report;
using Alvolio.Windows.WPF.Print;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Alvolio.ERP.Views.Report;

public static class JjgPrintRenderer
{
    /// <summary>
    /// 40 rows of 5.5 mm make a 220 mm grid, and BuildBasicPage hard-codes that 220 as the total
    /// line's offset, so changing this constant means changing that offset too.
    /// </summary>
    private const int RowsPerPageBasic        = 40;

    /// <summary>
    /// 27 rows of 5.5 mm make 148.5 mm, which BuildMainSupplierPage hard-codes as its total line
    /// offset.
    /// </summary>
    private const int RowsPerPageMainSupplier = 27;

    public static FixedDocument Render(DataView rowsView, JjgReportViewModel vm)
    {
        // Every print type other than MainSupplier falls through to the basic portrait layout.
        return vm.PrintType == JjgPrint.MainSupplier
            ? RenderMainSupplier(rowsView, vm)
            : RenderBasic(rowsView, vm);
    }

    // ── 기본형 출력 ─────────────────────────────────────────────────────────
    private static FixedDocument RenderBasic(DataView rowsView, JjgReportViewModel vm)
    {
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;

        // The rows are taken once so that the total and the pagination both see the same snapshot
        // of the view.
        var rows = ExtractRows(rowsView);
        decimal totalShortage = 0; // 부족수량 합계 — 0 초과만
        // The total covers all rows before pagination, so the last page shows the grand total and
        // not a page subtotal; negative shortages (surplus stock) are left out, e.g. shortages 5,
        // -3 and 2 give 7.
        foreach (var drv in rows)
        {
            decimal s = GetDec(drv, "shortage");
            if (s > 0) totalShortage += s;
        }

        // Each planned page supplies its own Rows, PageNo and IsLast, which are passed straight to
        // the page builder.
        var pages = PrintPaginator.Plan(rows, RowsPerPageBasic);
        for (int p = 0; p < pages.Count; p++)
        {
            var pp = pages[p];
            var fp = BuildBasicPage(pp.Rows, vm, pp.PageNo, pp.IsLast, totalShortage);
            // A FixedPage is attached to its PageContent through IAddChild, which is how code
            // builds a fixed document page by page.
            var pageContent = new PageContent();
            ((System.Windows.Markup.IAddChild)pageContent).AddChild(fp);
            doc.Pages.Add(pageContent);
        }
        return doc;
    }

    private static FixedPage BuildBasicPage(IEnumerable<DataRowView> rows, JjgReportViewModel vm,
        int pageNo, bool isLastPage, decimal totalShortage)
    {
        var fp = new FixedPage
        {
            Width  = PrintMm.A4Portrait.Width,
            Height = PrintMm.A4Portrait.Height
        };
        var canvas = new Canvas { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
        fp.Children.Add(canvas);

        // The three arrays are parallel by column index and must stay the same length; the widths
        // sum to 190 mm from x=10.
        double[] colWidths = { 12, 48, 48, 10, 24, 16, 16, 16 };
        string[] labels    = { "코  드", "상  품  명", "규    격", "단위", "보관위치", "적정재고", "현  재  고", "부족수량" };
        string[] aligns    = { "right","left","left","left","left","right","right","right" };

        // ① 폼 타이틀
        PrintDraw.DrawFormTitle(canvas, 10, 192, 9, "상  품  적  정  재  고", 14, "B");

        // 타이틀 아래 이중선
        PrintDraw.DrawDoubleLineColor(canvas, 10, 202, 17, 0.6, 3);

        // ② 창고 정보
        string strName = vm.SelectedStorageName ?? $"{vm.SelectedStorage:00}창고";
        // When SelectedStorageName is null the name falls back to the storage number padded to two
        // digits, e.g. 3 becomes "03창고".
        PrintDraw.DrawText(canvas, 13,  20, $"창고 : [{vm.SelectedStorage:00}] {strName}", 10, "L");
        PrintDraw.DrawText(canvas, 13,  25, $"{vm.BaseDate:yyyy년 MM월 dd일} 현재", 10, "L");
        PrintDraw.DrawText(canvas, 172, 25, $"Page : {pageNo}", 10, "R");

        // ③ 열 헤더박스
        double[] lw = { 3, 1, 2 };
        PrintDraw.DrawBoxB(canvas, 10, 30, 6, 1, lw, colWidths, labels, 9);

        // ④ 데이터 박스
        double baseY = 36;         // Y=36
        var rowList = new List<DataRowView>(rows);

        for (int r = 0; r < rowList.Count; r++)
        {
            var drv = rowList[r];
            // Row r starts at 36 + r × 5.5 mm, e.g. the third row (r=2) starts at 47 mm.
            double y = baseY + r * 5.5;
            double x = 10;

            string strScode = GetStr(drv, "scode");
            string strSname = GetStr(drv, "sname");
            string strKug   = GetStr(drv, "kug");
            string strUnit  = GetStr(drv, "unit");
            string strCbo   = GetStr(drv, "cbo");
            decimal dcCjj   = GetDec(drv, "cjj");
            decimal dcCjg   = GetDec(drv, "cjg");
            decimal dcShortage = GetDec(drv, "shortage");
            // A negative shortage means current stock is above target; it is shown by its
            // magnitude with a "+" prefix so that surplus reads apart from shortage.
            string strShortage = dcShortage >= 0
                ? PrintAmount.NumOrBlank(dcShortage)
                : "+" + PrintAmount.NumOrBlank(-dcShortage);

            string[] cells = {
                strScode, strSname, strKug, strUnit, strCbo,
                PrintAmount.NumOrBlank(dcCjj), PrintAmount.NumOrBlank(dcCjg), strShortage
            };

            for (int col = 0; col < cells.Length; col++)
            {
                // Only "right" occurs in aligns, so every other column is drawn left-aligned.
                string align = aligns[col] == "right" ? "R" : aligns[col] == "center" ? "M" : "L";
                // Text is inset 1 mm right and 1.2 mm down inside the cell, and the width passed
                // is the column width less 2 mm, matching a 1 mm margin on each side.
                PrintDraw.DrawText(canvas, x + 1, y + 1.2, cells[col],
                    8.5, align, 0, "", null, null, 0d, colWidths[col] - 2);
                // Advancing x by the column width puts the next cell at the next column's left
                // edge.
                x += colWidths[col];
            }
        }

        // 데이터 테두리 박스 (40줄)
        double[] dlw = { 2, 0.5, 1 };
        // These widths must match colWidths or the grid lines would not meet the header columns.
        double[] dcw = { 12, 48, 48, 10, 24, 16, 16, 16 };
        // The grid always has RowsPerPageBasic rows however many data rows the page holds, so a
        // short last page still shows the full empty grid.
        PrintDraw.DrawBoxB(canvas, 10, baseY,
            5.5, RowsPerPageBasic, dlw, dcw,
            new string[dcw.Length], 8.5);

        // ⑤ 합계줄
        double sumY = baseY + 220;  // 40줄 × 5.5mm = 220
        // The total box sits directly under the grid at 36 + 220 = 256 mm, and only on the last
        // page.
        if (isLastPage)
        {
            string[] sumLbls   = { "◎  합  계  ◎", "", "", "", "", "", "", "" };
            double[] sumColW   = { 12, 48, 48, 10, 24, 16, 16, 16 };
            double[] sumLineW  = { 3, 1, 1 };
            PrintDraw.DrawBoxB(canvas, 10, sumY, 6, 1, sumLineW, sumColW, sumLbls, 10);
            // The first seven widths sum to 174 mm, so the total starts at 184 mm, the left edge
            // of the shortage column.
            double sumX = 10; for (int i = 0; i < 7; i++) sumX += sumColW[i];
            PrintDraw.DrawText(canvas, sumX + 1, sumY + 1.2, PrintAmount.NumOrBlank(totalShortage), 8.5, "R", 0, "B", null, null, 0d, sumColW[7] - 2);
            sumY += 6;
        }

        // ⑥ 다음 페이지 유도선
        if (!isLastPage)
        {
            double[] contW = { 192 };
            string[] contL = { "※   다 음 페 이 지 계 속   ※" };
            // On other pages the continuation notice takes the total line's place, 1 mm lower at
            // 257 mm.
            PrintDraw.DrawBoxB(canvas, 10, sumY + 1, 6, 1, new double[] { 3, 1, 1 }, contW, contL, 9);
        }

        // ⑦ 작업 일시
        PrintDraw.DrawText(canvas, 202, 293, "인쇄일: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"), 8, "R");
        return fp;
    }

    // ── 매입처 포함 출력 ────────────────────────────────────────────────────
    private static FixedDocument RenderMainSupplier(DataView rowsView, JjgReportViewModel vm)
    {
        var doc = new FixedDocument();
        // The supplier layout needs the wider landscape page for its three extra columns.
        doc.DocumentPaginator.PageSize = PrintMm.A4Landscape;

        var rows = ExtractRows(rowsView);
        decimal totalShortage = 0; // 부족수량 합계 — 0 초과만
        foreach (var drv in rows)
        {
            decimal s = GetDec(drv, "shortage");
            if (s > 0) totalShortage += s;
        }

        // The smaller page height of landscape allows only 27 rows, so the same rows span more
        // pages than in the basic layout.
        var pages = PrintPaginator.Plan(rows, RowsPerPageMainSupplier);
        for (int p = 0; p < pages.Count; p++)
        {
            var pp = pages[p];
            var fp = BuildMainSupplierPage(pp.Rows, vm, pp.PageNo, pp.IsLast, totalShortage);
            var pageContent = new PageContent();
            ((System.Windows.Markup.IAddChild)pageContent).AddChild(fp);
            doc.Pages.Add(pageContent);
        }
        return doc;
    }

    private static FixedPage BuildMainSupplierPage(IEnumerable<DataRowView> rows, JjgReportViewModel vm,
        int pageNo, bool isLastPage, decimal totalShortage)
    {
        string[] labels = { "코  드", "상  품  명", "규    격", "단위", "보관위치", "적정재고", "현  재  고", "부족수량", "율(%)", "매입처", "주매입처명" };
        // These widths sum to 276 mm, the same width as the title line and the continuation box on
        // this page.
        double[] colWidths = { 12, 48, 48, 10, 24, 16, 16, 16, 14, 12, 60 };

        var canvas = new Canvas { Width = PrintMm.A4Landscape.Width, Height = PrintMm.A4Landscape.Height };
        var fp = new FixedPage { Width = PrintMm.A4Landscape.Width, Height = PrintMm.A4Landscape.Height };
        fp.Children.Add(canvas);

        PrintDraw.DrawFormTitle(canvas, 10, 276, 9, "상  품  적  정  재  고", 14, "B");
        PrintDraw.DrawDoubleLineColor(canvas, 10, 286, 17, 0.6, 3);

        // ② 창고 정보
        string strName = vm.SelectedStorageName ?? $"{vm.SelectedStorage:00}창고";
        PrintDraw.DrawText(canvas, 13,  20, $"창고 : [{vm.SelectedStorage:00}] {strName}", 10, "L");
        PrintDraw.DrawText(canvas, 13,  25, $"{vm.BaseDate:yyyy년 MM월 dd일} 현재", 10, "L");
        PrintDraw.DrawText(canvas, 256, 25, $"Page : {pageNo}", 10, "R");

        // ③ 열 헤더박스
        PrintDraw.DrawBoxB(canvas, 10, 30, 6, 1, new double[] { 3, 1, 2 }, colWidths, labels, 9);

        // ④ 데이터 박스
        const double rowH = 5.5;
        double baseY = 36;
        var rowList = new List<DataRowView>(rows);
        // The red colour object is made once; a brush is then created per row only when that row
        // is highlighted.
        var red = Color.FromRgb(192, 0, 0);

        for (int r = 0; r < rowList.Count; r++)
        {
            var drv = rowList[r];
            double dy = baseY + r * rowH;
            double x = 10;

            string strScode = GetStr(drv, "scode");
            string strSname = GetStr(drv, "sname");
            string strKug   = GetStr(drv, "kug");
            string strUnit  = GetStr(drv, "unit");
            string strCbo   = GetStr(drv, "cbo");
            decimal dcCjj   = GetDec(drv, "cjj");
            decimal dcCjg   = GetDec(drv, "cjg");
            decimal dcShortage = GetDec(drv, "shortage");
            string strIcode = GetStr(drv, "icode");
            string strIname = GetStr(drv, "iname");
            // The rate is the gap as a percentage of target stock, with a zero target giving 0
            // instead of dividing by zero, e.g. target 50 and current 30 give 20 × 100 / 50 = 40,
            // so that row's target, current and shortage cells get the red brush; any rate below
            // 30, including negative ones from surplus, passes a null brush.
            decimal dcRate  = dcCjj == 0 ? 0 : (dcCjj - dcCjg) * 100 / dcCjj;

            // 율(%) >= 30이면 적정재고/현재고/부족수량 텍스트 red
            Brush red_brush = dcRate >= 30m ? new SolidColorBrush(red) : null;

            // decimal → string 변환: NumOrBlank 사용
            string sShortage = dcShortage >= 0
                ? PrintAmount.NumOrBlank(dcShortage)
                : "+" + PrintAmount.NumOrBlank(-dcShortage);
            // The rate is always printed with two decimals, e.g. 40.00, and as 0.00 when the
            // target is zero.
            string sRate     = dcRate.ToString("0.00");

            // The cells are drawn one by one, not in a loop, so that only the target, current and
            // shortage columns take red_brush.
            PrintDraw.DrawText(canvas, x+1, dy+1.2, strScode,    8.5, "R", 0, "", null, null, 0d, colWidths[0]-2); x += colWidths[0];
            PrintDraw.DrawText(canvas, x+1, dy+1.2, strSname,    8.5, "L", 0, "", null, null, 0d, colWidths[1]-2); x += colWidths[1];
            PrintDraw.DrawText(canvas, x+1, dy+1.2, strKug,      8.5, "L", 0, "", null, null, 0d, colWidths[2]-2); x += colWidths[2];
            PrintDraw.DrawText(canvas, x+1, dy+1.2, strUnit,     8.5, "L", 0, "", null, null, 0d, colWidths[3]-2); x += colWidths[3];
            PrintDraw.DrawText(canvas, x+1, dy+1.2, strCbo,      8.5, "L", 0, "", null, null, 0d, colWidths[4]-2); x += colWidths[4];
            PrintDraw.DrawText(canvas, x+1, dy+1.2, PrintAmount.NumOrBlank(dcCjj), 8.5, "R", 0, "", red_brush, null, 0d, colWidths[5]-2); x += colWidths[5];
            PrintDraw.DrawText(canvas, x+1, dy+1.2, PrintAmount.NumOrBlank(dcCjg), 8.5, "R", 0, "", red_brush, null, 0d, colWidths[6]-2); x += colWidths[6];
            PrintDraw.DrawText(canvas, x+1, dy+1.2, sShortage, 8.5, "R", 0, "", red_brush, null, 0d, colWidths[7]-2); x += colWidths[7];
            PrintDraw.DrawText(canvas, x+1, dy+1.2, sRate, 8.5, "R", 0, "", null, null, 0d, colWidths[8]-2); x += colWidths[8];
            // 매입처코드/주매입처명 — red 대상 아님
            PrintDraw.DrawText(canvas, x+1, dy+1.2, strIcode,  8.5, "R", 0, "", null, null, 0d, colWidths[9]-2); x += colWidths[9];
            PrintDraw.DrawText(canvas, x+1, dy+1.2, strIname,  8.5, "L", 0, "", null, null, 0d, colWidths[10]-2);
        }

        // 데이터 테두리 박스 (27줄)
        double[] lineW_bot = { 2, 0.5, 1 };
        // The grid needs one label per column, so an array of nulls as long as colWidths is
        // passed.
        var dummyCols = new string[colWidths.Length];
        // As in the basic layout, the grid is always the full RowsPerPageMainSupplier rows deep.
        PrintDraw.DrawBoxB(canvas, 10, baseY, rowH, RowsPerPageMainSupplier, lineW_bot, colWidths, dummyCols, 8.5);

        // ⑤ 합계줄
        double sumY = baseY + 148.5;  // 27줄 × 5.5 = 148.5
        // The total box starts at 36 + 148.5 = 184.5 mm, directly under the 27-row grid.
        if (isLastPage)
        {
            string[] sumLabels = { "◎  합  계  ◎", "", "", "", "", "", "", "", "", "", "" };
            double[] sumLineW  = { 3, 1, 1 };
            double[] sumColW   = { 12, 48, 48, 10, 24, 16, 16, 16, 14, 12, 60 };
            PrintDraw.DrawBoxB(canvas, 10, sumY, 6, 1, sumLineW, sumColW, sumLabels, 10);
            // 부족수량 합계 — 8번째 열 위치
            double sumX = 10;
            // The same 174 mm sum puts the total in the shortage column, since the supplier
            // columns come after it.
            for (int i = 0; i < 7; i++) sumX += sumColW[i];
            PrintDraw.DrawText(canvas, sumX + 1, sumY + 1.2, PrintAmount.NumOrBlank(totalShortage), 8.5, "R", 0, "B", null, null, 0d, sumColW[7] - 2);
            sumY += 6;
        }

        // ⑥ 다음 페이지 유도선
        if (!isLastPage)
        {
            double[] contW  = { 276 };
            string[] contL  = { "※   다 음 페 이 지 계 속   ※" };
            // The notice box spans all 276 mm of columns, one mm below where the total line would
            // be.
            PrintDraw.DrawBoxB(canvas, 10, sumY + 1, 6, 1, new double[] { 3, 1, 1 }, contW, contL, 9);
        }

        // ⑦ 작업 일시
        PrintDraw.DrawText(canvas, 286, 207, "인쇄일: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"), 8, "R");
        return fp;
    }

    // ── 내부 헬퍼 ────────────────────────────────────────────────────────────
    private static List<DataRowView> ExtractRows(DataView view)
    {
        var list = new List<DataRowView>();
        // Enumerating the DataView yields its rows in the view's current sort and filter order,
        // which becomes the print order.
        foreach (DataRowView drv in view) list.Add(drv);
        return list;
    }

    private static decimal GetDec(DataRowView drv, string col)
    {
        try
        {
            object val = drv[col];
            // A null or DBNull value reads as 0; the catch also yields 0 when the column is absent
            // or the value cannot convert, e.g. text such as "abc".
            return val is null or DBNull ? 0 : Convert.ToDecimal(val);
        }
        catch { return 0; }
    }

    private static string GetStr(DataRowView drv, string col)
    {
        // A null value or an absent column gives an empty string, so cells print blank instead of
        // failing.
        try { return drv[col]?.ToString() ?? ""; }
        catch { return ""; }
    }
}
