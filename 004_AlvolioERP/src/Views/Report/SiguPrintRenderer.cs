/*
 * Builds a printable FixedDocument of category profit-and-loss rows on A4 portrait pages. Render
 * copies the DataView into a list, sums the Sgem column over every row, then has
 * PrintPaginator.Plan split the list and calls BuildPage once per planned page. Each page draws a
 * title, the period, the page number, a header row and one 6 mm row per record on a canvas
 * measured in millimetres. Every page except the last ends with a continuation band, and the last
 * page ends with the grand total of Sgem.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.Views.Report;

/// <summary>
/// 상품구분손익 인쇄 렌더러 — PrintPaginator 패턴 적용 (40행/페이지).
/// </summary>
public static class SiguPrintRenderer
{
    /// <summary>
    /// Passed to PrintPaginator.Plan as the page size, so it sets how many rows each BuildPage call
    /// receives; rows are drawn 6 mm apart below a header that ends at 29 mm.
    /// </summary>
    private const int RowsPerPage = 40;   // A4 Portrait 페이지당 40행
    
    private const double STR_THIN = 1.3;
    private const double STR_BOX = 1.6;

    // 컬럼 폭 (mm) : 코드 | 상품 구분 명 | 매출합계 | 기초재고 | 매입합계 | 매출원가 | 기말재고 | 손익금액
    private static readonly double[] Cw =
    {
        12, 40, 23, 23, 23, 23, 23, 23
    };

    /// <summary>
    /// Paired index by index with Cw and Aligns: DrawHeaderRow walks them by the length of Cw, so
    /// all three must keep the same length and order, and Cw's 12 + 40 + 6 × 23 = 190 mm spans the
    /// 10–200 mm table.
    /// </summary>
    private static readonly string[] Headers =
    {
        "코 드", "상 품 구 분 명", "매출합계", "기초재고", "매입합계", "매출원가", "기말재고", "손익금액"
    };

    /// <summary>
    /// DrawHeaderRow matches only "center" and "right"; any other word, including "left", draws
    /// left-aligned 1 mm inside the cell.
    /// </summary>
    private static readonly string[] Aligns =
    {
        "center", "left", "right", "right", "right", "right", "right", "right"
    };


    // ──────────────────────────────────────────────────────────────────────────
    //  진입점
    // ──────────────────────────────────────────────────────────────────────────

    /// <param name="rowsView">인쇄 대상 행 (체크된 행 또는 전체)</param>
    /// <param name="startDate">시작일 (기간 표시용)</param>
    /// <param name="endDate">종료일 (기간 표시용)</param>
    public static FixedDocument Render(DataView rowsView, DateTime startDate, DateTime endDate)
    {
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;

        // 행을 List로 변환
        var rows = ExtractRows(rowsView);
        // With no rows the document is returned with zero pages.
        if (rows.Count == 0) return doc;

        // 전체 손익금액 합계 (합계행 표시용)
        decimal sgemTotal = 0;
        // The total is taken over all rows before pagination, so the last page shows the sum for
        // the whole document rather than for its own rows; values 1,000 and -3,000 give -2,000,
        // which prints in red.
        foreach (var drv in rows)
            sgemTotal += GetDec(drv, "Sgem");

        var pages = PrintPaginator.Plan(rows, RowsPerPage);
        for (int i = 0; i < pages.Count; i++)
        {
            var pg = pages[i];
            // Each planned page supplies its own row slice, its number and whether it is last; the
            // last flag chooses between the continuation band and the total row.
            var fp = BuildPage(pg.Rows, startDate, endDate, pg.PageNo, pg.IsLast, sgemTotal);
            // The FixedPage becomes the PageContent's child, and pages are added in plan order so
            // document order matches page numbers.
            var pc = new PageContent();
            ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
            doc.Pages.Add(pc);
        }

        return doc;
    }

    // ──────────────────────────────────────────────────────────────────────────
    //  페이지 빌더 (PrintPaginator 패턴)
    // ──────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// 한 페이지를 빌드한다.
    /// </summary>
    /// <param name="rows">페이지에 표시할 행</param>
    /// <param name="startDate">시작일 (기간 표시용)</param>
    /// <param name="endDate">종료일 (기간 표시용)</param>
    /// <param name="pageNo">페이지 번호</param>
    /// <param name="isLastPage">마지막 페이지 여부</param>
    /// <param name="sgemTotal">손익금액 전체 합계 (합계행 표시용)</param>
    private static FixedPage BuildPage(
        IEnumerable<DataRowView> rows,
        DateTime startDate,
        DateTime endDate,
        int pageNo,
        bool isLastPage,
        decimal sgemTotal)
    {
        // The FixedPage and Canvas share the A4 portrait size, so the millimetre coordinates used
        // below cover the whole page.
        var fp = new FixedPage
        {
            Width = PrintMm.A4Portrait.Width,
            Height = PrintMm.A4Portrait.Height
        };

        var cvs = new Canvas
        {
            Width = PrintMm.A4Portrait.Width,
            Height = PrintMm.A4Portrait.Height
        };
        fp.Children.Add(cvs);

        // ── 제목 (양식 제목) ──
        PrintDraw.DrawFormTitle(cvs, 10, 190, 9, "상 품 구 분 손 익", 15, "B");

        // ── 기간 + 페이지 번호 표시 ──
        PrintDraw.DrawText(cvs, 10, 16,
            $"기간 : {startDate:yyyy-MM-dd} ~ {endDate:yyyy-MM-dd}", 9, "L");
        PrintDraw.DrawText(cvs, 200, 16,
            $"Page = {pageNo}", 9, "R");

        // ── 컬럼 헤더 행 (단일 행) ──
        double hy = 22d;
        // The header spans 22 to 29 mm; data starts directly below it at 29 mm.
        DrawHeaderRow(cvs, 10d, hy, 7d, Cw, Headers, Aligns);
        double y = hy + 7d;

        // ── 데이터 행 ──
        foreach (var drv in rows)
        {
            // Columns are looked up by name on each row; a missing column or a non-numeric value
            // reads as 0 through GetDec and then prints as a blank cell.
            decimal Tgem = GetDec(drv, "Tgem");
            decimal Fsum = GetDec(drv, "Fsum");
            decimal igem = GetDec(drv, "igem");
            decimal Wgem = GetDec(drv, "Wgem");
            decimal Lsum = GetDec(drv, "Lsum");
            decimal Sgem = GetDec(drv, "Sgem");
            string gcode = GetStr(drv, "gcode");
            string gname = GetStr(drv, "gName");
            // A negative profit gets a dark red brush; zero or positive keeps the default colour.
            Brush? sgemBrush = Sgem < 0 ? new SolidColorBrush(Color.FromRgb(192, 0, 0)) : null;

            double lx = 10d;

            // 코드
            PrintDraw.DrawRect(cvs, lx, y, Cw[0], 6d, STR_BOX);
            // The code is centred at the cell midpoint, 10 + 12 / 2 = 16 mm on the first column,
            // and the name below is limited to the cell width less 2 mm.
            PrintDraw.DrawText(cvs, lx + Cw[0] / 2, y + 1.2, gcode, 8.5, "M");
            lx += Cw[0];

            // 상품 구분 명
            PrintDraw.DrawRect(cvs, lx, y, Cw[1], 6d, STR_BOX);
            PrintDraw.DrawText(cvs, lx + 1, y + 1.2, gname, 8.5, "L", boxW: Cw[1] - 2);
            lx += Cw[1];

            // 매출합계 / 기초재고 / 매입합계 / 매출원가 / 기말재고 / 손익금액
            decimal[] vals = { Tgem, Fsum, igem, Wgem, Lsum, Sgem };
            // Uses Cw[2 + i] so the six amounts line up with their headers; only i == 5, the Sgem
            // column, takes the red brush, and each value is right-aligned 1 mm inside the cell's
            // right edge.
            for (int i = 0; i < 6; i++)
            {
                PrintDraw.DrawRect(cvs, lx, y, Cw[2 + i], 6d, STR_BOX);
                Brush? vb = (i == 5) ? sgemBrush : null;
                // Fmt prints zero as an empty cell and other values with thousands separators and
                // no decimals, so 1234567.6 becomes "1,234,568" and -1500 becomes "-1,500".
                PrintDraw.DrawText(cvs, lx + Cw[2 + i] - 1, y + 1.2, Fmt(vals[i]), 8.5, "R", color: vb);
                lx += Cw[2 + i];
            }
            y += 6d;
        }

        // ── 합계행 또는 페이지 계속 표시 ──
        if (!isLastPage)
        {
            // Pages other than the last close with a full 190 mm band whose text is centred at 105
            // mm, the middle of the table.
            PrintDraw.DrawRect(cvs, 10d, y, 190, 6d, STR_BOX);
            PrintDraw.DrawText(cvs, 105, y + 1.2, "※  다 음 페 이 지 계 속  ※", 8.5, "M", fontBIU: "B");
        }
        else
        {
            PrintDraw.DrawRect(cvs, 10, y, 190, 6d, STR_BOX);
            // The label is centred over the width left of the last column, 10 + (190 - 23) / 2 =
            // 93.5 mm; the total then gets its own 23 mm box from 177 to 200 mm.
            PrintDraw.DrawText(cvs, 10 + (190 - Cw[7]) / 2, y + 1.2, "※  합  계  ※", 8.5, "M", fontBIU: "B");
            double lx = 200 - Cw[7];
            PrintDraw.DrawRect(cvs, lx, y, Cw[7], 6d, STR_BOX);
            Brush? sgemBrush = sgemTotal < 0
                ? new SolidColorBrush(Color.FromRgb(192, 0, 0))
                : null;
            PrintDraw.DrawText(cvs, lx + Cw[7] - 1, y + 1.2,
                Fmt(sgemTotal), 8.5, "R", fontBIU: "B", color: sgemBrush);
        }

        // ── 하단 인쇄일 ──
        PrintDraw.DrawText(cvs, 200, 287,
            "인쇄일: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            8, "R");

        return fp;
    }

    // ──────────────────────────────────────────────────────────────────────────
    //  인쇄 헬퍼
    // ──────────────────────────────────────────────────────────────────────────

    /// <summary>컬럼 헤더 행 (PrintDraw 기반).</summary>
    private static void DrawHeaderRow(Canvas cvs, double lx, double y, double h,
        double[] cw, string[] hdrs, string[] aligns)
    {
        double x = lx;
        // Reads hdrs and aligns at the same index as cw, so both arrays must be at least as long
        // as cw.
        for (int i = 0; i < cw.Length; i++)
        {
            PrintDraw.DrawRect(cvs, x, y, cw[i], h, STR_BOX);
            string a = aligns[i];
            if (a == "center")
                PrintDraw.DrawText(cvs, x + cw[i] / 2, y + 1.2, hdrs[i], 8.5, "M", fontBIU: "B");
            else if (a == "right")
                PrintDraw.DrawText(cvs, x + cw[i] - 1, y + 1.2, hdrs[i], 8.5, "R", fontBIU: "B");
            else
                PrintDraw.DrawText(cvs, x + 1, y + 1.2, hdrs[i], 8.5, "L", fontBIU: "B");
            x += cw[i];
        }
    }

    // ──────────────────────────────────────────────────────────────────────────
    //  데이터 헬퍼
    // ──────────────────────────────────────────────────────────────────────────

    /// <summary>DataView에서 DataRowView 목록을 추출한다.</summary>
    private static List<DataRowView> ExtractRows(DataView rowsView)
    {
        var rows = new List<DataRowView>();
        // Copies the view in the order it enumerates, so any sort or row filter on the DataView
        // carries into the printout.
        foreach (DataRowView drv in rowsView)
            rows.Add(drv);
        return rows;
    }

    /// <summary>DataRowView에서 decimal 컬럼값을 안전하게 꺼낸다.</summary>
    private static decimal GetDec(DataRowView drv, string col)
    {
        try
        {
            var v = drv[col];
            // Null and DBNull become 0, and any exception, such as a missing column or a value
            // Convert.ToDecimal cannot read, is caught and also gives 0, so one bad cell does not
            // stop the print.
            return (v is null || v is DBNull) ? 0m : Convert.ToDecimal(v);
        }
        catch { return 0m; }
    }

    /// <summary>DataRowView에서 string 컬럼값을 안전하게 꺼낸다.</summary>
    private static string GetStr(DataRowView drv, string col)
    {
        // A missing column or a null value yields an empty string instead of an exception.
        try { return drv[col]?.ToString() ?? ""; }
        catch { return ""; }
    }

    /// <summary>숫자를 #,##0 형식으로 포맷하고 0이면 빈 문자열로 반환</summary>
    private static string Fmt(decimal v)
        => v == 0m ? "" : v.ToString("#,##0");
}
