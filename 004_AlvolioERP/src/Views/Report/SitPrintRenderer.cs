/*
 * Renders daily purchase or sales sums as a FixedDocument on A4 landscape pages. Render sorts the
 * rows by mday as the print options ask, splits them with PrintPaginator.Plan and builds each
 * page, passing both that page's rows and the full sorted list. BuildPage picks a column set by
 * report type and draws the title, period, header and up to 27 data rows inside a fixed-height
 * grid box. It then adds a total row, either a page sum or a grand sum as SumPos decides, and a
 * continuation band on every page except the last.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Alvolio.ERP.ViewModels.Dialogs;
using Alvolio.ERP.ViewModels.Report;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.Views.Report;

/// <summary>
/// 일자별 매입·일자별 매출 인쇄 렌더러 — PrintPaginator 패턴 적용 (27행/페이지).
/// </summary>
public static class SitPrintRenderer
{
    /// <summary>
    /// 페이지당 행 수.
    /// </summary>
    private const int RowsPerPage = 27;

    /// <summary>일자별 매입·일자별 매출 인쇄 렌더링.</summary>
    /// <param name="rowsView">인쇄 대상 행 (체크된 행 또는 전체)</param>
    /// <param name="options">인쇄 옵션 (정렬, 합계 위치)</param>
    /// <param name="reportType">보고서 유형 (매입/매출)</param>
    /// <param name="periodType">기간 유형</param>
    /// <param name="reportTitle">보고서 제목</param>
    /// <param name="periodText">기간 표시 텍스트</param>
    public static FixedDocument Render(
        DataView rowsView,
        SitPrintOptionDialogViewModel options,
        SitReportType reportType,
        SitPeriodType periodType,
        string reportTitle,
        string periodText)
    {
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = PrintMm.A4Landscape;

        // 행을 List로 변환 및 정렬
        var rows = ExtractRows(rowsView, options.Sort);
        // Sorting happens before pagination, so page breaks follow the chosen date order.
        var pages = PrintPaginator.Plan(rows, options.SumPos == SitPrintOptionDialogViewModel.SumPosition.EachPage ? RowsPerPage - 1 : RowsPerPage);

        for (int i = 0; i < pages.Count; i++)
        {
            var pg = pages[i];
            // The full sorted list is passed as allRows, so a last-page total covers every printed
            // row and not only that page's slice.
            var fp = BuildPage(pg.Rows.ToList(), reportType, reportTitle, periodText,
                               pg.PageNo, options.SumPos, rows, pg.IsLast);
            var pc = new PageContent();
            ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
            doc.Pages.Add(pc);
        }
        return doc;
    }

    // ──────────────────────────────────────────────────────────────────────────
    //  페이지 빌더 (PrintPaginator 패턴)
    // ──────────────────────────────────────────────────────────────────────────

    /// <summary>한 페이지를 빌드한다.</summary>
    private static FixedPage BuildPage(
        List<DataRowView> rows,
        SitReportType reportType,
        string reportTitle,
        string periodText,
        int pageNo,
        SitPrintOptionDialogViewModel.SumPosition sumPos,
        List<DataRowView> allRows,
        bool isLastPage)
    {
        var fp = new FixedPage
        {
            Width = PrintMm.A4Landscape.Width,
            Height = PrintMm.A4Landscape.Height
        };
        var cvs = new Canvas
        {
            Width = PrintMm.A4Landscape.Width,
            Height = PrintMm.A4Landscape.Height
        };
        fp.Children.Add(cvs);

        // 그룹 컬럼 폭 / 헤더 / DB 필드 매핑
        double[] colW;
        string[] aligns;
        string[] headers;
        string[] aliases;
        // Sum uses nine columns, four purchase amounts then four sales amounts; every other type
        // uses twelve columns split by payment kind. colW, aligns, headers and aliases must stay
        // equal in length because the loops below index them together.
        if (reportType == SitReportType.Sum)
        {
            colW = new[] { 30d, 27, 27, 27, 27, 27, 27, 27, 28 };
            aligns = new[] { "left", "right", "right", "right", "right", "right", "right", "right", "right" };
            headers = new[] { "일  자", "매입액", "부가세", "지급액", "할인액", "매출액", "부가세", "입금액", "할인액" };
            aliases = new[] { "mday", "igs", "ivat", "iig", "idcg", "tgs", "tvat", "tig", "tdcg" };
        }
        else
        {
            colW = new[] { 26d, 22, 22, 22, 22, 22, 18, 18, 18, 18, 18, 31 };
            aligns = new[] { "left", "right", "right", "right", "right", "right", "right", "right", "right", "right", "right", "right" };
            // Only the header text changes: Purchase shows 지급액 and any other non-Sales type shows
            // 입금액, while the field alias stays sig in both cases.
            string moneyLabel = reportType == SitReportType.Purchase ? "지급액" : "입금액";
            headers = new[] { "일  자", "매입액", "부가세", "합계금액", moneyLabel, "할인액", "현  금", "은  행", "어  음", "카  드", "기  타", "상품권" };
            aliases = new[] { "mday", "sgs", "svat", "stgs", "sig", "sdcg", "ig0", "ig1", "ig2", "ig3", "ig4", "ig5" };
        }

        // ── 제목 (양식 제목: 굵은 16pt, 중앙) ──
        PrintDraw.DrawFormTitle(cvs, 10, 277, 9, reportTitle, 16, "B");

        // ── 제목 아래 이중선 ──
        PrintDraw.DrawDoubleLineColor(cvs, 110, 185, 16, 0.5, 3);

        // ── 기간 + 페이지 번호 (10pt) ──
        PrintDraw.DrawText(cvs, 13, 29, "기 간 : " + periodText, 10, "L");
        PrintDraw.DrawText(cvs, 257, 29, "Page = " + pageNo, 10, "R");

        // ── 컬럼 헤더 (1행, 9pt) ──
        double y = 34;
        double[] headerRows = [3, 1, 2];
        PrintDraw.DrawBoxB(cvs, 10d, y, 6, 1, headerRows, colW, headers, 9);
        // The header occupies 34 to 40 mm, so data rows start at y = 40.
        y += 6;  // 헤더 1행 (6mm)

        // ── 데이터 행 ──
        double dataY = y;
        int rowIdx = 0;
        foreach (var drv in rows)
        {
            // Row n's top is 40 + n × 6 mm, so the 27th row starts at 196 mm.
            double ly = dataY + rowIdx * 6;
            double lx = 10d;
            var vals = new string[aliases.Length];
            // mday prints as raw text; every other column is read through GetDec, where missing or
            // unreadable amounts become 0, and is then formatted by PrintAmount.NumOrBlank.
            vals[0] = drv["mday"]?.ToString() ?? "";  // 일자
            for (int i = 1; i < aliases.Length; i++)
            {
                decimal v = GetDec(drv, aliases[i]);
                vals[i] = PrintAmount.NumOrBlank(v);
            }
            for (int i = 0; i < vals.Length; i++)
            {
                // Converts the alignment words to the single-letter codes passed to DrawText; any
                // word other than "right" or "center" becomes "L".
                string a = aligns[i] == "right" ? "R" : (aligns[i] == "center" ? "M" : "L");
                PrintDraw.DrawText(cvs, lx + 1, ly + 1.2, vals[i], 8.5, a, boxW: colW[i] - 2);
                lx += colW[i];
            }
            rowIdx++;
        }

        // 데이터 영역 사각 박스 — 고정 RowsPerPage(27) 기준, 페이지 합계 시 26행
        int gridRows = sumPos == SitPrintOptionDialogViewModel.SumPosition.EachPage ? RowsPerPage - 1 : RowsPerPage;
        double lastDataBottomY = dataY + gridRows * 6;   // 마지막 열 하단선 y좌표
        double schedRow = 0.5;
        double schedSide = 1.0;
        // The grid box is always 27 rows tall (26 with page sums), even on a shorter last page, so
        // the total row sits at the same height on every page: 40 + 27 × 6 = 202 mm, or 196 mm with page sums.
        PrintDraw.DrawBoxB(cvs, 10d, dataY, 6, gridRows,
                           new[] { 2d, schedRow, schedSide }, colW, new string[colW.Length], 8.5);
        // 합계행은 데이터 영역 박스 바로 아래 6mm에 인쇄한다.
        double sumY = lastDataBottomY;

        // ── 합계행 또는 페이지 계속 표시 ──
        if (sumPos == SitPrintOptionDialogViewModel.SumPosition.EachPage ||
            (sumPos == SitPrintOptionDialogViewModel.SumPosition.LastPage && isLastPage))
        {
            // EachPage sums only this page's rows, so each page total stands alone and is not a
            // running total; LastPage sums allRows and prints once, on the last page; any other
            // SumPos prints no total row.
            var sumRows = (sumPos == SitPrintOptionDialogViewModel.SumPosition.EachPage) ? rows : allRows;
            var sumVals = new string[colW.Length];
            sumVals[0] = "◎ 합 계 ◎";
            // 합계행 단독 박스 (10pt)
            PrintDraw.DrawBoxB(cvs, 10d, sumY, 6, 1,
                               new[] { 3d, 1, 1 }, colW, sumVals, 10);
            // The sums start after the date column; sumVals leaves those cells empty, so the box
            // supplies the lines and each sum is drawn over it.
            double lx = 10d + colW[0];
            for (int i = 1; i < aliases.Length; i++)
            {
                // Each column's sum is recomputed through GetDec, so a missing value adds 0; rows
                // holding 1,000, blank and 2,500 give 3,500.
                decimal s = sumRows.Sum(r => GetDec(r, aliases[i]));
                PrintDraw.DrawText(cvs, lx + 1, sumY + 1.2, PrintAmount.NumOrBlank(s), 8.5, "R", fontBIU: "B", boxW: colW[i] - 2);
                lx += colW[i];
            }
            // Moving down by the total row's 6 mm keeps the continuation band clear of it: the
            // band sits at 203 mm, below a page sum that starts at 196 mm.
            sumY += 6;
        }
        // 연속 표시
        if (!isLastPage)
        {
            // Drawn as a single 277 mm cell, one box for the whole band.
            var contVals = new[] { "※   다 음 페 이 지 계 속   ※" };
            PrintDraw.DrawBoxB(cvs, 10d, sumY + 1, 6, 1,
                               new[] { 3d, 1, 1 },
                               new[] { 277d }, contVals, 9);
        }

        // ── 상단 인쇄일 (8pt) ──
        PrintDraw.DrawText(cvs, 257, 9,
            "인쇄일: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            8, "R");

        return fp;
    }

    // ──────────────────────────────────────────────────────────────────────────
    //  데이터 헬퍼
    // ──────────────────────────────────────────────────────────────────────────

    /// <summary>DataView에서 DataRowView 목록을 추출하고 정렬한다.</summary>
    private static List<DataRowView> ExtractRows(DataView rowsView, SitPrintOptionDialogViewModel.SortOrder sort)
    {
        var rows = new List<DataRowView>();
        foreach (DataRowView drv in rowsView)
            rows.Add(drv);

        // 정렬 (일자 기준)
        if (sort == SitPrintOptionDialogViewModel.SortOrder.DateDesc)
            return rows.OrderByDescending(r => r["mday"]?.ToString() ?? "").ToList();
        // Dates are compared as text with the default string comparer, so the order is
        // chronological only when mday's text sorts that way; DateDesc reverses the order, and
        // every other option sorts ascending.
        return rows.OrderBy(r => r["mday"]?.ToString() ?? "").ToList();
    }

    /// <summary>DataRowView에서 decimal 컬럼값을 안전하게 꺼낸다.</summary>
    private static decimal GetDec(DataRowView drv, string col)
    {
        try
        {
            var v = drv[col];
            // Null and DBNull become 0, and any failure, including a missing alias column, is
            // caught as 0, so every data cell and column sum can still be printed.
            return (v is null || v is DBNull) ? 0m : Convert.ToDecimal(v);
        }
        catch { return 0m; }
    }
}
