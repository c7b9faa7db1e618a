/*
 * Builds a printable WPF FixedDocument from a DataView of trading-partner rows. Render copies the
 * view into a list, re-sorts it by the chosen key, totals the hms column once over every row, and
 * then hands off to the landscape or portrait path. Each path asks PrintPaginator.Plan to group
 * the rows by its own per-page count and builds one FixedPage per group. Every page receives the
 * same totals, but only the page flagged last prints them. All drawing goes through PrintDraw onto
 * a page-sized Canvas, and cells are read through helpers that turn missing, null or unconvertible
 * values into 0 or an empty string.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Alvolio.ERP.ViewModels.Dialogs;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.Views.Report;

/// <summary>
/// [공용거래처미수금출력] PrintGemiXXX — A4 횡/종 FixedDocument 렌더러.
///
/// rows : DataView(ROW.code, ROW.name, ROW.tel, ROW.htel, ROW.hms, ROW.imday,
///                ROW.mday, ROW.bigo, ROW.gbigo)
/// </summary>
public static class GemiPrintRenderer
{
    // 횡 27줄, 종 39줄
    private const int LandRowsPerPage = 27;
    private const int PortRowsPerPage = 39;

    /// <summary>
    /// Expression-bodied, so PrintMm is read again on every access rather than cached here.
    /// </summary>
    private static Size A4L => PrintMm.A4Landscape;
    private static Size A4P => PrintMm.A4Portrait;

    public static FixedDocument Render(DataView rowsView, GemiPrintOptionViewModel opts)
    {
        // The DataView is enumerated into a list so it can be re-sorted here, independent of any
        // sort already set on the view.
        var allRows = new List<DataRowView>();
        foreach (DataRowView r in rowsView) allRows.Add(r);

        // 정렬
        allRows = opts.Sort switch
        {
            GemiPrintOptionViewModel.SortOrder.Code    => allRows.OrderBy(r => GetLong(r, "code")).ToList(),
            GemiPrintOptionViewModel.SortOrder.Balance => allRows.OrderByDescending(r => GetDec(r, "hms")).ToList(),
            _                                          => allRows.OrderBy(r => GetStr(r, "name")).ToList(),
        };

        // The totals cover every row before pagination, so they are complete even though only the
        // last page shows them. For balances 100, -30 and 0, sum is 70, sum1 is 100 and sum2 is
        // -30; zero falls into sum2 but adds nothing.
        decimal sum = 0, sum1 = 0, sum2 = 0;
        foreach (DataRowView r in allRows)
        {
            var bal = GetDec(r, "hms");
            sum += bal;
            if (bal > 0) sum1 += bal; else sum2 += bal;
        }

        // Any orientation value other than Portrait renders landscape.
        if (opts.Orientation == GemiPrintOptionViewModel.PrintOrientation.Portrait)
            return RenderPortrait(allRows, opts, sum, sum1, sum2);

        return RenderLandscape(allRows, opts, sum, sum1, sum2);
    }

    // ================================================================
    // 횡(Landscape)
    // ================================================================
    private static FixedDocument RenderLandscape(
        List<DataRowView> allRows, GemiPrintOptionViewModel opts,
        decimal sum, decimal sum1, decimal sum2)
    {
        var doc = new FixedDocument();
        // Setting the paginator's PageSize makes the document report the same A4 size as the pages
        // it holds.
        doc.DocumentPaginator.PageSize = A4L;
        var pages = PrintPaginator.Plan(allRows, LandRowsPerPage);
        for (int p = 0; p < pages.Count; p++)
        {
            var pg = pages[p];
            var fp = BuildPageLandscape(pg.Rows.ToList(), pg.PageNo, opts, pg.IsLast, sum, sum1, sum2);
            // A FixedPage must be wrapped in a PageContent before it can join FixedDocument.Pages,
            // and IAddChild is how the page is attached in code.
            var page = new PageContent();
            ((System.Windows.Markup.IAddChild)page).AddChild(fp);
            doc.Pages.Add(page);
        }
        return doc;
    }

    private static FixedPage BuildPageLandscape(
        List<DataRowView> rows, int pageNum, GemiPrintOptionViewModel opts,
        bool isLastPage, decimal sum, decimal sum1, decimal sum2)
    {
        var fp = new FixedPage { Width = A4L.Width, Height = A4L.Height };
        var canvas = new Canvas { Width = A4L.Width, Height = A4L.Height };
        fp.Children.Add(canvas);

        // IsPurchase switches both the title and the date column label between its two wordings.
        bool isPur = opts.IsPurchase;
        string title = isPur ? "거 래 처 미 지 급 금 대 장" : "거 래 처 미 수 금 대 장";

        PrintDraw.DrawFormTitle(canvas, 120, 70, 15, title, 16);
        // 제목 아래 라인
        PrintDraw.DrawLine(canvas, 120, 20.5, 190, 20.5, 1);    // B=얇은선
        PrintDraw.DrawLine(canvas, 120, 21, 190, 21, 2);
        // 날짜/페이지
        PrintDraw.DrawText(canvas, 35, 24, opts.BaseDate.ToString("yyyy년 MM월 dd일") + "  현재",
            fontSize: 11);
        // This is left-aligned at x 255, unlike the right-aligned page number in the portrait
        // layout.
        PrintDraw.DrawText(canvas, 255, 24, "Page :  " + pageNum,
            fontSize: 11, align: "L");

        // 헤더 컬럼 라벨
        PrintDraw.DrawLine(canvas, 30, 29, 285, 29, 5);  // 헤더 위선
        PrintDraw.DrawText(canvas, 45, 30, "코  드", fontSize: 12, align: "R");
        PrintDraw.DrawText(canvas,  50, 30, "거     래     처     명", fontSize: 12);
        PrintDraw.DrawText(canvas, 135, 30, "전  화  번  호", fontSize: 12, align: "R");
        PrintDraw.DrawText(canvas, 165, 30, "현 잔 액", fontSize: 12, align: "R");
        PrintDraw.DrawText(canvas, 185, 30, isPur ? "지 급 일 자" : "입 금 일 자", fontSize: 12, align: "M");
        PrintDraw.DrawText(canvas, 210, 30, "거 래 일 자", fontSize: 12, align: "M");
        PrintDraw.DrawText(canvas, 230, 30, "비           고", fontSize: 12);
        PrintDraw.DrawLine(canvas, 30, 35, 285, 35, 5);  // 헤더 아래선

        // 거래처 행
        for (int i = 0; i < rows.Count; i++)
        {
            // Rows sit 6 apart starting just under the header bottom line at 35. Row 0 is at 36,
            // and row 26 (the 27th, a full page) is at 192.
            double ry   = 36 + i * 6;
            var r       = rows[i];

            // Row 0 gets no separator because the header bottom line at 35 already sits directly
            // above it.
            if (i > 0)
                PrintDraw.DrawLine(canvas, 30, ry - 1, 285, ry - 1, 1);

            PrintDraw.DrawText(canvas,  45, ry, GetStr(r, "code"),   fontSize: 11, align: "R");
            PrintDraw.DrawText(canvas,  50, ry, GetStr(r, "name"),   fontSize: 11);
            // When ShowHtelInPhone is set, htel replaces tel in the phone column.
            string tel = opts.ShowHtelInPhone ? GetStr(r, "htel") : GetStr(r, "tel");
            PrintDraw.DrawText(canvas,  135, ry, tel,                fontSize: 11, align: "R");
            PrintDraw.DrawText(canvas,  165, ry, GetDec(r, "hms").ToString("#,0"), fontSize: 11, align: "R");
            PrintDraw.DrawText(canvas,  185, ry, FmtDate(GetStr(r, "imday")), fontSize: 11, align: "M");
            PrintDraw.DrawText(canvas,  210, ry, FmtDate(GetStr(r, "mday")),  fontSize: 11, align: "M");

            // 비고 출력 분기
            if (opts.ShowHtelInBigo)
                PrintDraw.DrawText(canvas, 230, ry, GetStr(r, "htel"),  fontSize: 11);
            else if (opts.ShowGereBigoInBigo)
            {
                // gbigo 줄바꿈 처리
                string gb = GetStr(r, "gbigo");
                // The split is capped at 2 parts, so the text is cut at the first line break only.
                // "a\nb\nc" gives "a" and "b\nc", and the second line keeps any later breaks.
                var parts = gb.Split(["\r\n", "\n"], 2, System.StringSplitOptions.None);
                // Text such as "a\n" yields an empty second part, which falls through to drawing
                // the whole unsplit text on one line.
                if (parts.Length >= 2 && !string.IsNullOrEmpty(parts[1]))
                {
                    // The two size-8 lines are nudged above and below the row's baseline y so both
                    // fit inside the 6-unit row height.
                    PrintDraw.DrawText(canvas, 230, ry - 0.7, parts[0], fontSize: 8);
                    PrintDraw.DrawText(canvas, 230, ry + 2.2, parts[1], fontSize: 8);
                }
                else
                    PrintDraw.DrawText(canvas, 230, ry, gb,             fontSize: 8);
            }
            else
                PrintDraw.DrawText(canvas, 230, ry, GetStr(r, "bigo"),  fontSize: 10);
        }

        // 하단 합계
        double footerY = 35 + rows.Count * 6;
        // footerY is the slot right after the last row: 35 + 27 × 6 = 197 on a full page. The
        // totals and the continuation notice both hang off it.
        if (isLastPage)
        {
            PrintDraw.DrawLine(canvas, 30, footerY, 285, footerY, 5);
            PrintDraw.DrawText(canvas,  45, footerY + 1,
                "합 계 :  " + PrintAmount.NumOrBlank(sum), fontSize: 11, align: "L");
            PrintDraw.DrawText(canvas,  95, footerY + 1,
                "미수금 : " + PrintAmount.NumOrBlank(sum1), fontSize: 11, align: "L");
            PrintDraw.DrawText(canvas, 145, footerY + 1,
                "선수금 : " + PrintAmount.NumOrBlank(sum2), fontSize: 11, align: "L");
            PrintDraw.DrawLine(canvas, 30, footerY + 6, 285, footerY + 6, 5);
        }
        else
        {
            PrintDraw.DrawLine(canvas, 30, footerY, 285, footerY, 5);
            PrintDraw.DrawText(canvas, 155, footerY + 1, "※ 다음 페이지에 계속 ※", fontSize: 11, align: "M");
        }
        return fp;
    }

    // ================================================================
    // 종(Portrait)
    // ================================================================
    private static FixedDocument RenderPortrait(
        List<DataRowView> allRows, GemiPrintOptionViewModel opts,
        decimal sum, decimal sum1, decimal sum2)
    {
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = A4P;
        var pages = PrintPaginator.Plan(allRows, PortRowsPerPage);
        for (int p = 0; p < pages.Count; p++)
        {
            var pg = pages[p];
            var fp = BuildPagePortrait(pg.Rows.ToList(), pg.PageNo, opts, pg.IsLast, sum, sum1, sum2);
            var page = new PageContent();
            ((System.Windows.Markup.IAddChild)page).AddChild(fp);
            doc.Pages.Add(page);
        }
        return doc;
    }

    private static FixedPage BuildPagePortrait(
        List<DataRowView> rows, int pageNum, GemiPrintOptionViewModel opts,
        bool isLastPage, decimal sum, decimal sum1, decimal sum2)
    {
        var fp = new FixedPage { Width = A4P.Width, Height = A4P.Height };
        var canvas = new Canvas { Width = A4P.Width, Height = A4P.Height };
        fp.Children.Add(canvas);

        bool isPur = opts.IsPurchase;
        string title = isPur ? "거래처미지급대장" : "거래처미수금대장";

        // The portrait title uses a shorter label without letter spacing and a smaller size than
        // the landscape one.
        PrintDraw.DrawFormTitle(canvas, 75, 60, 15, title, 15);

        // 제목 아래 라인
        PrintDraw.DrawLine(canvas, 75, 21.5, 135, 21.5, 1);
        PrintDraw.DrawLine(canvas, 75, 22, 135, 22, 3);
        PrintDraw.DrawText(canvas, 13, 29, opts.BaseDate.ToString("yyyy년 MM월 dd일") + "  현재",
            fontSize: 10);
        PrintDraw.DrawText(canvas, 197, 29, "Page = " + pageNum,
            fontSize: 10, align: "R");

        // 헤더
        double[] cols    = { 16, 40, 34, 20, 20, 20, 40 };
        // The two header sets differ only in the fifth label, which follows IsPurchase just as the
        // landscape header does.
        string[] headers = isPur
            ? new[] { "코드", "거래처명", "전화번호", "현잔액", "지급일자", "거래일자", "비    고" }
            : new[] { "코드", "거래처명", "전화번호", "현잔액", "입금일자", "거래일자", "비    고" };

        for (int i = 0; i < rows.Count; i++)
        {
            // Portrait rows also step by 6, starting at 40, so the 39th row of a full page lands
            // at 268.
            double ry = 40 + i * 6;
            var r     = rows[i];
            PrintDraw.DrawText(canvas,  18, ry, GetStr(r, "code"),   fontSize: 9, align: "M", boxH: 6);
            // DrawTextW takes a width and row height, which the name, phone and remark columns use
            // to fit longer text into their cells.
            PrintDraw.DrawTextW(canvas, 27, ry, GetStr(r, "name"),   fontSize: 9, boxW: 38, boxH: 6);
            string tel = opts.ShowHtelInPhone ? GetStr(r, "htel") : GetStr(r, "tel");
            PrintDraw.DrawTextW(canvas, 67, ry, tel,                 fontSize: 9, boxW: 32, boxH: 6);
            PrintDraw.DrawText(canvas, 119, ry, GetDec(r, "hms").ToString("#,0"),
                fontSize: 9, align: "R", boxH: 6);
            PrintDraw.DrawText(canvas, 130, ry, FmtDate(GetStr(r, "imday")), fontSize: 9, align: "M", boxH: 6);
            PrintDraw.DrawText(canvas, 150, ry, FmtDate(GetStr(r, "mday")),  fontSize: 9, align: "M", boxH: 6);

            // ShowHtelInBigo wins if both remark flags are set. Unlike the landscape layout, gbigo
            // is passed whole here, with no line splitting or font change.
            string bigo = opts.ShowHtelInBigo ? GetStr(r, "htel")
                        : opts.ShowGereBigoInBigo ? GetStr(r, "gbigo")
                        : GetStr(r, "bigo");
            PrintDraw.DrawTextW(canvas, 161, ry, bigo, fontSize: 9, boxW: 38, boxH: 6);
        }

        // 표 그리드
        PrintDraw.DrawBoxB(canvas, 10, 34, 6, 40,
            new[] { 3.0, 1.0, 1.0 },
            cols, headers,
            10);

        // 하단 합계
        if (!isLastPage)
        {
            PrintDraw.DrawBoxB(canvas, 10, 275, 6, 1,
                new[] { 3.0, 1.0, 1.0 },
                new[] { 190.0 },
                new[] { "※   다 음 페 이 지 계 속   ※" },
                fontSize: 9);
        }
        else
        {
            // The footer cell widths alternate label and blank cells. Their right edges fall at 10
            // + 26 + 24 = 60, 110 and 160, and the amounts below are right-aligned at 59, 109 and
            // 159, just inside the blank cells.
            PrintDraw.DrawBoxB(canvas, 10, 275, 6, 1,
                new[] { 3.0, 1.0, 1.0 },
                new[] { 26.0, 24.0, 26.0, 24.0, 26.0, 24.0, 40.0 },
                new[] { "합   계", "", "미수금", "", "선수금", "", "" },
                10, "B");
            // These amounts use plain "#,0", so zero prints as "0". The landscape footer instead
            // passes its sums through PrintAmount.NumOrBlank.
            PrintDraw.DrawText(canvas,  59, 275, sum.ToString("#,0"),  9, "R", 6, "B");
            PrintDraw.DrawText(canvas, 109, 275, sum1.ToString("#,0"), 9, "R", 6, "B");
            PrintDraw.DrawText(canvas, 159, 275, sum2.ToString("#,0"), 9, "R", 6, "B");
        }

        return fp;
    }

    // ================================================================
    // 헬퍼
    // ================================================================
    private static decimal GetDec(DataRowView drv, string col)
    {
        // This returns 0 for null or DBNull. The catch also maps a missing column or a value
        // Convert cannot turn into a decimal to 0, so a bad cell never stops rendering.
        try { var v = drv[col]; return v == null || v is System.DBNull ? 0 : System.Convert.ToDecimal(v); }
        catch { return 0; }
    }
    private static string GetStr(DataRowView drv, string col)
    {
        // This returns "" for null or DBNull, and the catch maps a missing column to "" as well.
        try { var v = drv[col]; return v == null || v is System.DBNull ? "" : v.ToString() ?? ""; }
        catch { return ""; }
    }
    private static long GetLong(DataRowView drv, string col)
    {
        // Code sorting goes through this, so codes order numerically ("9" before "10"). Codes that
        // cannot convert become 0 and sort ahead of every positive code.
        try { var v = drv[col]; return v == null || v is System.DBNull ? 0 : System.Convert.ToInt64(v); }
        catch { return 0; }
    }
    /// <summary>
    /// Empty input stays empty.
    /// </summary>
    private static string FmtDate(string dateStr)
    {
        if (string.IsNullOrEmpty(dateStr)) return "";
        // TryParse follows the current culture; text it accepts is reprinted as a two-digit year,
        // month and day.
        if (System.DateTime.TryParse(dateStr, out var dt))
            return dt.ToString("yy-MM-dd");
        // Text that does not parse as a date is printed exactly as stored.
        return dateStr;
    }
}
