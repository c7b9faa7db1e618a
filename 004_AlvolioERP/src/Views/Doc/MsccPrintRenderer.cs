/*
 * Builds a fixed A4 document for a stock-transfer statement from the view model. Render drops
 * empty item rows and asks PrintPaginator.Plan to split the rest, with at most 35 rows on the
 * first page and 40 on each later page. It then calls AddPage once per page, passing a running row
 * offset so item numbers continue across pages. AddPage draws onto one canvas per page: the title
 * block on the first page or a one-line continuation header on the others, then the item table,
 * and on the last page the total row and the notes box. All drawing coordinates are in the same
 * millimetre units as the page constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.Views.Doc;

/// <summary>
/// 창고이동내역서 리포트 렌더러.
/// 품목 N행을 페이지에 나눠 계속쪽(본문 계속) 이 잘리지 않도록 전체 행을 렌더.
/// </summary>
public static class MsccPrintRenderer
{
    /// <summary>
    /// Line thicknesses: STR_THIN for table and box borders, STR_BOLD for the rule that closes the
    /// first-page title block.
    /// </summary>
    private const double STR_THIN = 1.3;
    private const double STR_BOX = 1.6;
    private const double STR_BOLD = 2.6;

    private const double PageW = 210, PageH = 297;
    private const double Mx = 8, My = 8;
    private const double BodyW = PageW - Mx * 2; // 194
    /// <summary>
    /// Height of one item row; the table height is HeaderH plus RH for each drawn row.
    /// </summary>
    private const double RH = 6.0;

    private const double HeaderH = RH + 0.5; // 헤더 높이 6.5
    /// <summary>
    /// With these caps a full page still leaves room below the table: a full first page ends its
    /// table at 42 + 6.5 + 35 × 6 = 258.5, and a full continuation page at 16 + 6.5 + 40 × 6 =
    /// 262.5.
    /// </summary>
    private const int Page1MaxRows = 35;
    private const int PageNMaxRows = 40;

    public static FixedDocument Render(MsccViewModel vm, bool showPrice = true)
    {
        var doc = new FixedDocument();
        var pageSize = new Size(PrintMm.Dip(PageW), PrintMm.Dip(PageH));
        doc.DocumentPaginator.PageSize = pageSize;

        // A row is kept if it has a positive code, a non-blank name or a positive quantity, so
        // grid rows where all three are empty are not printed.
        var lines = vm.Items.Where(it => it.Scode > 0 || !string.IsNullOrWhiteSpace(it.Sname) || it.Su > 0).ToList();
        var pages = PrintPaginator.Plan(lines, Page1MaxRows, PageNMaxRows);
        // offset counts the rows already placed, so numbering on page two starts right after the
        // last row of page one.
        int offset = 0;
        for (int i = 0; i < pages.Count; i++)
        {
            var p = pages[i];
            AddPage(doc, pageSize, vm, p.Rows.ToList(), offset, p.Rows.Count, p.IsFirst, p.IsLast, showPrice);
            offset += p.Rows.Count;
        }
        return doc;
    }

    private static void AddPage(FixedDocument doc, Size pageSize, MsccViewModel vm,
        List<MsccItem> lines, int globalOffset, int count, bool isFirst, bool isLast, bool showPrice)
    {
        var page = new FixedPage { Width = pageSize.Width, Height = pageSize.Height };

        var layer = new Canvas { Width = pageSize.Width, Height = pageSize.Height };
        // User margins shift the whole drawing layer rather than changing the layout; when both
        // are zero, no transform is set.
        if (vm.PrintMarginLeft != 0 || vm.PrintMarginTop != 0)
            layer.RenderTransform = new TranslateTransform(
                PrintMm.Dip(vm.PrintMarginLeft), PrintMm.Dip(vm.PrintMarginTop));
        page.Children.Add(layer);

        double x0 = Mx;
        double y = My;

        // ── 제목·출발/도착 (1페이지만) ──
        if (isFirst)
        {
            PrintDraw.DrawText(layer, PageW / 2, y, "창  고  이  동  내  역  서",
                18, "M", 0, "B");
            y += 12;

            string fromCo = vm.FromCompany?.Cname ?? "";
            string fromWh = vm.FromWarehouse?.Cname ?? "";
            string toCo = vm.ToCompany?.Cname ?? "";
            string toWh = vm.ToWarehouse?.Cname ?? "";

            PrintDraw.DrawText(layer, x0, y, $"일  자: {vm.Mday:yyyy-MM-dd}", 10);
            PrintDraw.DrawText(layer, 63, y, $"번  호: {vm.No1}", 10);
            y += 6;

            PrintDraw.DrawText(layer, x0, y, $"출발: {fromCo} / {fromWh}", 10);
            PrintDraw.DrawText(layer, 98, y, $"→  도착: {toCo} / {toWh}", 10);
            y += 6;

            // The description line is optional and pushes the table down by 6 when present, so the
            // first-page table starts at 42, or at 48 with a description.
            if (!string.IsNullOrWhiteSpace(vm.Cna))
            {
                PrintDraw.DrawText(layer, x0 + 1, y, $"이동내용: {vm.Cna}", 10);
                y += 6;
            }

            y += 2;
            PrintDraw.DrawLine(layer, x0, y, x0 + BodyW, y, STR_BOLD);
            y += 2;
        }
        else
        {
            // 계속 페이지 헤더
            string fromWh = vm.FromWarehouse?.Cname ?? "";
            string toWh = vm.ToWarehouse?.Cname ?? "";
            // Continuation pages repeat the date, number and route right-aligned on one line, so
            // their table starts at 8 + 6 + 2 = 16.
            PrintDraw.DrawText(layer, x0 + BodyW, y, $"{vm.Mday:yyyy-MM-dd}  번호:{vm.No1}  {fromWh} → {toWh}  (계속)", 9, "R");
            y += 6;
            PrintDraw.DrawLine(layer, x0, y, x0 + BodyW, y, STR_THIN);
            y += 2;
        }

        // ── 품목표 ──
        var cols = showPrice
            ? new (string t, double w, string al)[] // 단가·금액 열
            {
                ("No",       10,  "center"),
                ("품   명",  60,  "left"),
                ("규  격",   34,  "left"),
                ("단위",     12,  "center"),
                ("수량",     16,  "right"),
                ("단  가",   28,  "right"),
                ("금  액",   34,  "right"),
            }
            : // 단가·금액 숨김: 품명·규격·수량 열을 넓힌다
            new (string t, double w, string al)[]
            {
                ("No",       10,  "center"),
                ("품   명",  82,  "left"),
                ("규  격",   42,  "left"),
                ("단위",     16,  "center"),
                ("수량",     44,  "right"),
            };
        // Both column sets add up to exactly 194, so remainW is 0 and nothing is widened; if the
        // widths are edited, any leftover goes to the last column so the table still fills the
        // body width.
        double sumW = cols.Sum(col => col.w);
        double remainW = BodyW - sumW;
        var drawCols = cols.ToList();
        if (remainW > 0.05)
        {
            var last = drawCols[^1];
            drawCols[^1] = (last.t, last.w + remainW, last.al);
        }

        // At least five rows are always drawn, so a page with two items still shows three blank
        // ruled rows.
        int totalRows = Math.Max(count, 5);
        double tableH = HeaderH + RH * totalRows;

        PrintDraw.DrawRect(layer, x0, y, BodyW, tableH, STR_THIN, null, false);
        PrintDraw.DrawLine(layer, x0, y + HeaderH, x0 + BodyW, y + HeaderH, STR_THIN);

        double cx = x0;
        foreach (var col in drawCols)
        {
            PrintDraw.DrawText(layer, cx + col.w / 2, y + 1, col.t, 9.5, "M", 0, "B");
            cx += col.w;
            // No divider is drawn after the last column, because its right edge is the outer
            // rectangle; the 0.01 absorbs floating-point error in the summed widths.
            if (cx < x0 + BodyW - 0.01)
                PrintDraw.DrawLine(layer, cx, y, cx, y + tableH, STR_THIN);
        }

        for (int rowIdx = 0; rowIdx < totalRows; rowIdx++)
        {
            double ry = y + HeaderH + RH * rowIdx;

            // The bottom line of the last row comes from the outer rectangle.
            if (rowIdx < totalRows - 1)
                PrintDraw.DrawLine(layer, x0, ry + RH, x0 + BodyW, ry + RH, STR_THIN);

            // lineIdx is the row's position in the whole document and gives the 1-based No value.
            int lineIdx = globalOffset + rowIdx;
            if (rowIdx < lines.Count)
            {
                var item = lines[rowIdx];
                double ccx = x0;
                foreach (var col in drawCols)
                {
                    // Cells are matched by header text, so each key here must equal its column
                    // title character for character, spaces included, or the cell prints empty;
                    // zero quantities, prices and amounts also print blank.
                    string val = col.t switch
                    {
                        "No" => (lineIdx + 1).ToString(),
                        "품   명" => item.Sname,
                        "규  격" => item.Kug,
                        "단위" => item.Unit,
                        "수량" => item.Su != 0 ? item.Su.ToString("#,0.###") : "",
                        "단  가" => item.Tg != 0 ? item.Tg.ToString("#,0") : "",
                        "금  액" => item.Tgem != 0 ? item.Tgem.ToString("#,0") : "",
                        _ => ""
                    };

                    // 우측 여백 1mm
                    if (col.al == "right")
                        PrintDraw.DrawText(layer, ccx + col.w - 1, ry + 0.8, val, 9.0, "R");
                    else if (col.al == "center")
                        PrintDraw.DrawText(layer, ccx + col.w / 2, ry + 0.8, val, 9.0, "M");
                    else // left — 셀 폭에 맞춰 잘라 넘침 방지
                        PrintDraw.DrawText(layer, ccx + 1, ry + 0.8, val, 9.0, "L", 0, "",
                            null, null, 0, col.w - 2);

                    ccx += col.w;
                }
            }
        }

        y += tableH;

        // 합계 (마지막 페이지) — 금액 우측
        if (isLast)
        {
            PrintDraw.DrawRect(layer, x0, y, BodyW, RH, STR_THIN, null, false);
            // The label is right-aligned 3 left of where the amount column begins (194 − 34 =
            // 160), and the total shown is vm.TotalAmount rather than a sum of the printed rows.
            PrintDraw.DrawText(layer, x0 + BodyW - 37, y + 0.8, "합  계", 9.5, "R", 0, "B");
            if (showPrice)
                PrintDraw.DrawText(layer, x0 + BodyW - 3, y + 0.8, vm.TotalAmount.ToString("#,0"), 9.5, "R", 0, "B");
            y += 10;

            // 비고
            const double noteGap = 2;
            // The notes box is drawn only if at least 15 remains above the bottom margin, and its
            // height is capped at 20. For a full first page the total row ends at 268.5, so
            // noteAvail = 297 − 8 − 268.5 = 20.5 and noteH = min(18.5, 20) = 18.5; a full
            // continuation page leaves 16.5 and gets a box of 14.5.
            double noteAvail = PageH - My - y;
            if (noteAvail >= 15)
            {
                double noteH = Math.Min(noteAvail - noteGap, 20);
                PrintDraw.DrawRect(layer, x0, y, BodyW, noteH, STR_THIN, null, false);
                PrintDraw.DrawLine(layer, x0 + 10, y, x0 + 10, y + noteH, STR_THIN);
                PrintDraw.DrawText(layer, x0 + 5.5, y + 4, "비\r\n고", 10, "M", 0, "B");
                if (!string.IsNullOrWhiteSpace(vm.Bigo))
                    PrintDraw.DrawText(layer, x0 + 14, y + 2, vm.Bigo, 9, "L");
            }
        }

        var pc = new PageContent();
        pc.Child = page;
        doc.Pages.Add(pc);
    }
}
