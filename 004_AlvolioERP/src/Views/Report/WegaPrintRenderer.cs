/*
 * Turns the rows of a sales data view into a printable A4 fixed document, one page for each row
 * slice that the paginator plans. Render picks landscape for the daily and per-customer ledgers
 * and portrait for the four summary reports. It copies the view into a list once and hands that
 * list to the matching layout path. Every path asks PrintPaginator.Plan for page slices, draws
 * each page on a Canvas through PrintDraw, wraps it in PageContent and appends it, so document
 * order follows plan order. Totals and rates are recomputed from the rows, and GetDec and GetLong
 * read missing or bad values as zero.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Alvolio.ERP.ViewModels.Report;
using Alvolio.ERP.ViewModels.Dialogs;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.Views.Report
{
    /// <summary>
    /// WEGA 원기 방식 Canvas 인쇄 렌더러.
    /// </summary>
    public static class WegaPrintRenderer
    {
        /// <summary>가로 A4 (ByDate/ByCustomer): 27행</summary>
        private const int RowsPerPageLandscape = 27;
        /// <summary>세로 A4 (그 외): 40행</summary>
        private const int RowsPerPagePortrait = 40;

        /// <summary>
        /// FixedDocument를 생성해 반환합니다.
        /// </summary>
        public static FixedDocument Render(
            System.Data.DataView rowsView,
            WegaReportType type,
            bool showBalance,
            string title,
            string periodText,
            WegaPrintOptionDialogViewModel opts)
        {
            var doc = new FixedDocument();

            // Only ByDate and ByCustomer are ledgers; every other report type gets portrait paper,
            // including any type that RenderPortrait then has no layout for.
            bool isLandscape = type == WegaReportType.ByDate || type == WegaReportType.ByCustomer;
            doc.DocumentPaginator.PageSize = isLandscape
                ? PrintMm.A4Landscape
                : PrintMm.A4Portrait;

            // The view is copied once, in its current sort and filter order. The same list is both
            // paginated and, when totals cover the whole report, summed again on the last page, so
            // both see exactly the same rows.
            var allRows = ExtractRows(rowsView);

            if (isLandscape)
                RenderLandscape(doc, allRows, type, showBalance, title, periodText, opts);
            else
                RenderPortrait(doc, allRows, type, title, periodText, opts);

            return doc;
        }

        /// <summary>
        /// Enumerating a DataView yields its DataRowView items in view order, so the list keeps the
        /// sort and row filter in force at print time; an empty view gives an empty list and no
        /// pages.
        /// </summary>
        private static List<DataRowView> ExtractRows(System.Data.DataView dataView)
        {
            var list = new List<DataRowView>();
            foreach (System.Data.DataRowView drv in dataView)
                list.Add(drv);
            return list;
        }

        // ══════════════════════════════════════════════════════════
        // 가로 A4 — ByDate / ByCustomer (일+거래처 합계 포함)
        // ══════════════════════════════════════════════════════════
        private static void RenderLandscape(FixedDocument doc, List<DataRowView> allRows,
            WegaReportType type, bool showBalance,
            string title, string periodText,
            WegaPrintOptionDialogViewModel opts)
        {
            // Plan is given the 27-row limit, which matches the fixed 27-row grid
            // BuildLandscapePage draws; each slice carries its page number and a last-page flag,
            // which drive the header, the sum row and the continuation marker.
            int maxRows = opts.SumPos == WegaPrintOptionDialogViewModel.SumPosition.EachPage ? RowsPerPageLandscape - 1 : RowsPerPageLandscape;
            var pages = PrintPaginator.Plan(allRows, maxRows);

            for (int pi = 0; pi < pages.Count; pi++)
            {
                var pg = pages[pi];
                // Each page receives both its own slice and the full list, because with the
                // last-page option the sum row totals every row of the report, not just that page.
                var fp = BuildLandscapePage(pg.Rows.ToList(), type, showBalance,
                    title, periodText, pg.PageNo, allRows, pg.IsLast, opts);
                // The FixedPage becomes the PageContent child through IAddChild, and pages are
                // appended in loop order, so printed order equals plan order.
                var pc = new PageContent();
                ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
                doc.Pages.Add(pc);
            }
        }

        private static FixedPage BuildLandscapePage(List<DataRowView> rows,
            WegaReportType type, bool showBalance,
            string title, string periodText, int pageNo, List<DataRowView> allRows, bool isLastPage,
            WegaPrintOptionDialogViewModel opts)
        {
            // Page and canvas share the landscape A4 size, so every coordinate drawn on the canvas
            // lands at the same place on the page.
            var fp = new FixedPage { Width = PrintMm.A4Landscape.Width, Height = PrintMm.A4Landscape.Height };
            var canvas = new Canvas { Width = PrintMm.A4Landscape.Width, Height = PrintMm.A4Landscape.Height };
            fp.Children.Add(canvas);

            // 컬럼 폭/정렬/헤더
            bool showDate = type == WegaReportType.ByDate; // ByDate면 일자 컬럼 표시

            double[] cw;
            string[] align, hdr;
            string[] fields;

            // The four parallel arrays must keep the same length and order: column ci uses width
            // cw[ci], alignment align[ci], heading hdr[ci] and value from fields[ci]. Widths add
            // up to 277 in both layouts (30+55+32+32+30+25+30+43 and 30+50+38+32+30+25+30+42), the
            // same width the title and continuation marker use.
            if (showBalance)
            {
                if (showDate)
                {
                    // ByDate + showBalance: 일자, 거래처명, 매출액, 원가, 손익, 할인, 입금, 현잔액
                    cw     = new[] { 30d, 55d, 32d, 32d, 30d, 25d, 30d, 43d };
                    align  = new[] { "left","left","right","right","right","right","right","right" };
                    hdr    = new[] { "일  자","거래처명","매출액","원  가","손  익","할  인","입  금","현잔액" };
                    // "_son" is not read from the row; it marks the profit column, computed per
                    // row as Stg minus Sig. All other codes are row columns.
                    fields = new[] { "mday","name","Stg","Sig","_son","dcg","ig","hms" };
                }
                else
                {
                    // ByCustomer + showBalance: 거래처명, 일자, 매출액, 원가, 손익, 할인, 입금, 현잔액
                    cw     = new[] { 30d, 55d, 32d, 32d, 30d, 25d, 30d, 43d };
                    align  = new[] { "left","left","right","right","right","right","right","right" };
                    hdr    = new[] { "거래처명","일  자","매출액","원  가","손  익","할  인","입  금","현잔액" };
                    fields = new[] { "name","mday","Stg","Sig","_son","dcg","ig","hms" };
                }
            }
            else
            {
                // showBalance=false 는 일자/거래처 모두 전화번호 별도
                cw     = new[] { 30d, 50d, 38d, 32d, 30d, 25d, 30d, 42d };
                // Without the balance column, the third column is the left-aligned tel text and
                // the last column is ig.
                align  = new[] { "left","left","left","right","right","right","right","right" };
                hdr    = showDate
                    ? new[] { "일  자","거래처명","전화번호","매출액","원  가","손  익","할  인","입  금" }
                    : new[] { "거래처명","일  자","전화번호","매출액","원  가","손  익","할  인","입  금" };
                fields = showDate
                    ? new[] { "mday","name","tel","Stg","Sig","_son","dcg","ig" }
                    : new[] { "name","mday","tel","Stg","Sig","_son","dcg","ig" };
            }

            // 헤더 (Page=NNNN 정렬)
            PrintDraw.DrawFormTitle(canvas, 10, 277, 9, title, 16, "B");
            PrintDraw.DrawDoubleLineColor(canvas, 110, 185, 16, 0.5, 3);
            PrintDraw.DrawText(canvas, 13, 29, "기 간 : " + periodText, 10);
            // The page number is right-aligned at 257, which is 30 short of the table's right edge
            // at 10 + 277; the portrait builder uses the same offset from its edge.
            PrintDraw.DrawText(canvas, 257, 29, "Page = " + pageNo, 10, "R", 0, "");

            // 표 헤더
            double y = 34;
            // The header is one boxed row of height 6 starting at y 34, so data begins at 40.
            PrintDraw.DrawBoxB(canvas, 10, y, 6, 1,
                new[] { 3.0, 1.0, 2.0 }, cw, hdr, 9, "");
            y += 6;

            // Row ri of the page is drawn at 40 + ri * 6; for example, the third row, ri 2, sits
            // at 52.
            double dataTop = y;
            int ri = 0;
            var colSumArr = new decimal[fields.Length];

            foreach (var drv in rows)
            {
                double rowY = dataTop + ri * 6;
                double x = 10;
                // One string per field, filled in column order, so the drawing loop below can pair
                // each value with its width and alignment.
                var cellVals = new string[fields.Length];
                for (int ci = 0; ci < fields.Length; ci++)
                {
                    string f = fields[ci];
                    // Profit is worked out per row: Stg 120000 and Sig 90000 print 30000.
                    if (f == "_son")
                    {
                        decimal sg = GetDec(drv, "Stg");
                        decimal si = GetDec(drv, "Sig");
                        decimal son = sg - si;
                        colSumArr[ci] += son;
                        cellVals[ci] = PrintAmount.NumOrBlank(son);
                    }
                    else if (f == "mday" || f == "name" || f == "tel")
                        cellVals[ci] = drv[f]?.ToString() ?? "";
                    else
                    {
                        // Every field that is not text is taken as an amount; a missing column,
                        // null, DBNull or unconvertible value counts as 0 through GetDec.
                        decimal v = GetDec(drv, f);
                        colSumArr[ci] += v;
                        cellVals[ci] = PrintAmount.NumOrBlank(v);
                    }
                }
                for (int ci = 0; ci < cellVals.Length; ci++)
                {
                    // "right" maps to R and "center" to M; anything else, including "left", is
                    // drawn as L.
                    string al = align[ci] == "right" ? "R" : align[ci] == "center" ? "M" : "L";
                    // Text starts 1 inside its cell and gets the cell width minus 2, leaving a
                    // margin of 1 on each side; 1.2 drops it into the 6-high row.
                    PrintDraw.DrawText(canvas, x + 1, rowY + 1.2, cellVals[ci], 8.5, al, 0, "", null, null, 0, cw[ci] - 2);
                    x += cw[ci];
                }
                ri++;
            }

            // 데이터 표 테두리
            var cs2 = new[] { 2.0, 0.50, 1.0 };
            // The grid is always drawn for the full 27 rows (26 with page sums), however many rows the page holds, so
            // every page has the same frame and the sum row has a fixed place at 40 + 27 * 6 =
            // 202.
            int gridRows = opts.SumPos == WegaPrintOptionDialogViewModel.SumPosition.EachPage ? RowsPerPageLandscape - 1 : RowsPerPageLandscape;
            PrintDraw.DrawBoxB(canvas, 10, dataTop, 6, gridRows, cs2, cw, new string[cw.Length], 8.5, "");

            // 합계행
            y = dataTop + gridRows * 6;
            // Each prints totals on every page; LastPage prints them only on the final page. Any
            // other setting prints no sum row, and the continuation marker then sits straight
            // under the grid.
            if (opts.SumPos == WegaPrintOptionDialogViewModel.SumPosition.EachPage
                || (opts.SumPos == WegaPrintOptionDialogViewModel.SumPosition.LastPage && isLastPage))
            {
                // Each totals just this page's slice, a page subtotal; LastPage totals the whole
                // list, giving grand totals for the report.
                var sumRows = opts.SumPos == WegaPrintOptionDialogViewModel.SumPosition.EachPage ? rows : allRows;
                var sumLabel = new string[cw.Length];
                sumLabel[0] = "◎ 합 계 ◎";
                // The sum row is drawn as a boxed row with only the label in the first cell; the
                // amounts are written over it afterwards.
                PrintDraw.DrawBoxB(canvas, 10, y, 6, 1, new[] { 3.0, 1.0, 1.0 }, cw, sumLabel, 10, "");
                var totals = new decimal[fields.Length];
                foreach (var drv in sumRows)
                    for (int ci = 0; ci < fields.Length; ci++)
                    {
                        string f = fields[ci];
                        // Totals follow the same rules as the cells: profit is Stg minus Sig per
                        // row, and text columns are skipped, so their totals stay 0.
                        if (f == "_son") totals[ci] += GetDec(drv, "Stg") - GetDec(drv, "Sig");
                        else if (f != "mday" && f != "name" && f != "tel") totals[ci] += GetDec(drv, f);
                    }
                // Column 0 holds the label, so amounts start at the second column. x advances by
                // every column width, whether or not a value is drawn, so each total stays under
                // its heading.
                double sx = 10.0 + cw[0];
                for (int ci = 1; ci < fields.Length; ci++)
                {
                    string f = fields[ci];
                    // Text columns such as name, mday and tel get no total and stay blank.
                    if (f != "mday" && f != "name" && f != "tel")
                        PrintDraw.DrawText(canvas, sx + 1, y + 1.2, PrintAmount.NumOrBlank(totals[ci]), 8.5, "R", 0, "B", boxW: cw[ci] - 2);
                    sx += cw[ci];
                }
                y += 6;
            }

            // 계속 행
            if (!isLastPage)
            {
                // The continuation marker is one cell 277 wide, the full table width, placed 1
                // below the sum row, or below the grid when there is no sum row.
                var widths2 = new[] { 277.0 };
                var cells2  = new[] { "※   다 음 페 이 지 계 속   ※" };
                PrintDraw.DrawBoxB(canvas, 10, y + 1, 6, 1, new[] { 3.0, 1.0, 1.0 }, widths2, cells2, 9, "");
            }

            // 인쇄일시
            PrintDraw.DrawText(canvas, 257, 9, "인쇄일: " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm"), 8, "R");

            return fp;
        }

        // ══════════════════════════════════════════════════════════
        // 세로 A4 — ByGroupProduct / ByProduct / ByCustomerSum / ByCustomerGroup
        // ══════════════════════════════════════════════════════════
        private static void RenderPortrait(FixedDocument doc, List<DataRowView> allRows,
            WegaReportType type, string title, string periodText,
            WegaPrintOptionDialogViewModel opts)
        {
            // Only the four summary types have a portrait layout; any other type reaching here
            // adds no pages, and Render returns an empty document.
            switch (type)
            {
                case WegaReportType.ByGroupProduct: RenderByGroupProduct(doc, allRows, title, periodText, opts); break;
                case WegaReportType.ByProduct:      RenderByProduct(doc, allRows, title, periodText, opts); break;
                case WegaReportType.ByCustomerSum:  RenderByCustomerSum(doc, allRows, title, periodText, opts); break;
                case WegaReportType.ByCustomerGroup:RenderByCustomerGroup(doc, allRows, title, periodText, opts); break;
            }
        }

        /// <summary>제품별·제품군 상품내역 — 제품군 섹션별 페이징</summary>
        private static void RenderByGroupProduct(FixedDocument doc, List<DataRowView> allRows,
            string title, string periodText, WegaPrintOptionDialogViewModel opts)
        {
            // Widths add up to 15+50+30+18+20+22+22+13 = 190, the table width passed as uw to
            // BuildPortraitPage.
            double[] cw = { 15, 50, 30, 18, 20, 22, 22, 13 };
            string[] al = { "left","left","left","left","right","right","right","right" };
            string[] hdr = { "구분","상품명","규격","단위","수량","매출가","원  가","손  익" };

            // 제품군별 그룹 (gcode 변경 시 섹션 분리)
            var groups = new List<(string gcode, string gname, List<DataRowView> rows)>();
            // A new section starts whenever gcode differs from the previous row's, so sections
            // follow view order; two runs of the same gcode with another code between them become
            // two sections.
            string curG = null;
            List<DataRowView> curList = null;
            string curGname = "";
            foreach (var drv in allRows)
            {
                string g = drv["gcode"]?.ToString() ?? "";
                // curG starts as null and g is never null, so the first row always opens a
                // section; the section name comes from that row's gname, or falls back to the
                // code.
                if (g != curG)
                {
                    // The count check skips the null list before the first row; an empty report
                    // yields no groups and so no pages.
                    if (curList != null && curList.Count > 0)
                        groups.Add((curG, curGname, curList));
                    curG = g;
                    curGname = drv["gname"]?.ToString() ?? g;
                    curList = new List<DataRowView>();
                }
                // curList is always set here, because the first row always takes the branch above.
                curList!.Add(drv);
            }
            // The last run is closed after the loop, since no later code change will close it.
            if (curList != null && curList.Count > 0)
                groups.Add((curG, curGname, curList));

            // Page numbers run on across sections, while pagination and the last-page flag restart
            // for each section.
            int globalPage = 1;
            foreach (var grp in groups)
            {
                // Each section is paginated on its own, so every section starts on a fresh page
                // with its own 40-row limit.
                var pages = PrintPaginator.Plan(grp.rows, RowsPerPagePortrait);
                for (int pi = 0; pi < pages.Count; pi++)
                {
                    var pg = pages[pi];
                    string grpTitle = $"{title}  [{grp.gcode}] {grp.gname}";
                    // On a section's last page the sum row covers the whole section and the
                    // continuation marker is left out, so each section ends like a report of its
                    // own. Columns 4 to 7 receive quantity, sales, cost and profit, in that order.
                    var fp = BuildPortraitPage(
                        pg.Rows.ToList(), grpTitle, periodText, globalPage++,
                        10, 190, cw, al, hdr,
                        drv => new[]
                        {
                            drv["gcode"]?.ToString() ?? "",
                            drv["sname"]?.ToString() ?? "",
                            drv["kug"]?.ToString() ?? "",
                            drv["unit"]?.ToString() ?? "",
                            PrintAmount.NumOrBlank(GetDec(drv, "Tsu")),
                            PrintAmount.NumOrBlank(GetDec(drv, "Stg")),
                            PrintAmount.NumOrBlank(GetDec(drv, "Sig")),
                            PrintAmount.NumOrBlank(GetDec(drv, "Stg") - GetDec(drv, "Sig")),
                        },
                        pg.IsLast ? grp.rows : null, // 그룹별 합계
                        new[] { 4, 5, 6, 7 },
                        sumRows => new[]
                        {
                            sumRows.Sum(r => GetDec(r, "Tsu")),
                            sumRows.Sum(r => GetDec(r, "Stg")),
                            sumRows.Sum(r => GetDec(r, "Sig")),
                            sumRows.Sum(r => GetDec(r, "Stg") - GetDec(r, "Sig")),
                        },
                        pg.IsLast);
                    var pc = new PageContent();
                    ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
                    doc.Pages.Add(pc);
                }
            }
        }

        /// <summary>제품별 상품내역 (그룹 합계 없음, 전부 페이징)</summary>
        private static void RenderByProduct(FixedDocument doc, List<DataRowView> allRows,
            string title, string periodText, WegaPrintOptionDialogViewModel opts)
        {
            // Widths add up to 12+45+25+15+18+22+22+18+13 = 190; the code column is right-aligned
            // because it is printed as a number.
            double[] cw = { 12, 45, 25, 15, 18, 22, 22, 18, 13 };
            string[] al = { "right","left","left","left","right","right","right","right","right" };
            string[] hdr = { "코드","상품명","규격","단위","수량","매출가","원  가","손  익","이익율" };

            // The whole list is paginated at 40 rows per page, with no sections, and the sum row
            // on the last page covers every row.
            var pages = PrintPaginator.Plan(allRows, RowsPerPagePortrait);
            int globalPage = 1;
            for (int pi = 0; pi < pages.Count; pi++)
            {
                var pg = pages[pi];
                var fp = BuildPortraitPage(
                    pg.Rows.ToList(), title, periodText, globalPage++,
                    10, 190, cw, al, hdr,
                    drv =>
                    {
                        decimal stg = GetDec(drv, "Stg");
                        decimal sig = GetDec(drv, "Sig");
                        decimal son = stg - sig;
                        // The profit rate is profit over sales times 100, shown with one decimal:
                        // Stg 200000 and Sig 150000 give profit 50000 and rate 25.0. Zero sales
                        // shows 0 instead of dividing by zero.
                        decimal rate = stg == 0 ? 0 : son / stg * 100;
                        // scode goes through GetLong, so a missing or non-numeric code prints as
                        // 0.
                        return new[]
                        {
                            GetLong(drv, "scode").ToString(),
                            drv["sname"]?.ToString() ?? "",
                            drv["kug"]?.ToString() ?? "",
                            drv["unit"]?.ToString() ?? "",
                            PrintAmount.NumOrBlank(GetDec(drv, "Tsu")),
                            PrintAmount.NumOrBlank(stg),
                            PrintAmount.NumOrBlank(sig),
                            PrintAmount.NumOrBlank(son),
                            rate.ToString("N1"),
                        };
                    },
                    pg.IsLast ? allRows : null, // 합계: 전체
                    new[] { 4, 5, 6, 7 }, // Tsu, Stg, Sig, 손익 합계
                    sumRows => new[]
                    {
                        sumRows.Sum(r => GetDec(r, "Tsu")),
                        sumRows.Sum(r => GetDec(r, "Stg")),
                        sumRows.Sum(r => GetDec(r, "Sig")),
                        sumRows.Sum(r => GetDec(r, "Stg") - GetDec(r, "Sig")),
                    },
                    pg.IsLast);
                var pc = new PageContent();
                ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
                doc.Pages.Add(pc);
            }
        }

        /// <summary>거래처별 구간집계</summary>
        private static void RenderByCustomerSum(FixedDocument doc, List<DataRowView> allRows,
            string title, string periodText, WegaPrintOptionDialogViewModel opts)
        {
            // Same columns as the customer-group report; the two rate columns, 5 and 7, get no
            // total.
            double[] cw  = { 12, 50, 32, 24, 24, 15, 24, 9 };
            string[] al  = { "right","left","left","right","right","right","right","right" };
            string[] hdr = { "코드","거래처명","전화번호","매출가","손  익","이익율","입금액","입금율" };

            var pages = PrintPaginator.Plan(allRows, RowsPerPagePortrait);
            int globalPage = 1;
            for (int pi = 0; pi < pages.Count; pi++)
            {
                var pg = pages[pi];
                var fp = BuildPortraitPage(
                    pg.Rows.ToList(), title, periodText, globalPage++,
                    10, 190, cw, al, hdr,
                    drv =>
                    {
                        decimal stg = GetDec(drv, "Stg");
                        decimal sig = GetDec(drv, "Sig");
                        decimal son = stg - sig;
                        // A rate of 0 is shown when sales are 0, as in the product report.
                        decimal sigu = stg == 0 ? 0 : son / stg * 100;
                        decimal migdcg = GetDec(drv, "mig") + GetDec(drv, "mdcg");
                        decimal msgvat = GetDec(drv, "mgs") + GetDec(drv, "mvat");
                        // The collection rate sets mig plus mdcg against mgs plus mvat: 100000 +
                        // 10000 over 100000 + 10000 gives 100.0. A zero denominator shows 0.
                        decimal collRate = msgvat == 0 ? 0 : migdcg / msgvat * 100;
                        return new[]
                        {
                            GetLong(drv, "code").ToString(),
                            drv["name"]?.ToString() ?? "",
                            drv["tel"]?.ToString() ?? "",
                            PrintAmount.NumOrBlank(stg),
                            PrintAmount.NumOrBlank(son),
                            sigu.ToString("N1"),
                            PrintAmount.NumOrBlank(migdcg),
                            collRate.ToString("N1"),
                        };
                    },
                    pg.IsLast ? allRows : null,
                    new[] { 3, 4, 6 }, // 매출가, 손익, 입금액 합계
                    sumRows =>
                    {
                        // The three totals line up, in order, with sum columns 3, 4 and 6: sales,
                        // sales minus cost, and mig plus mdcg.
                        decimal tStg = sumRows.Sum(r => GetDec(r, "Stg"));
                        decimal tSig = sumRows.Sum(r => GetDec(r, "Sig"));
                        decimal tMig = sumRows.Sum(r => GetDec(r, "mig") + GetDec(r, "mdcg"));
                        return new[] { tStg, tStg - tSig, tMig };
                    },
                    pg.IsLast);
                var pc = new PageContent();
                ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
                doc.Pages.Add(pc);
            }
        }

        /// <summary>거래처그룹별 구간집계</summary>
        private static void RenderByCustomerGroup(FixedDocument doc, List<DataRowView> allRows,
            string title, string periodText, WegaPrintOptionDialogViewModel opts)
        {
            // These columns repeat the customer summary layout exactly; a change to one report's
            // columns is not carried over to the other.
            double[] cw  = { 12, 50, 32, 24, 24, 15, 24, 9 };
            string[] al  = { "right","left","left","right","right","right","right","right" };
            string[] hdr = { "코드","거래처명","전화번호","매출가","손  익","이익율","입금액","입금율" };

            // gcode별 섹션 분리
            var groups = new List<(string gcode, string gname, List<DataRowView> rows)>();
            // Sections are split by gcode, exactly as in the product-group report, but the section
            // name is read from bgname.
            string curG = null;
            List<DataRowView> curList = null;
            string curGname = "";
            foreach (var drv in allRows)
            {
                string g = drv["gcode"]?.ToString() ?? "";
                if (g != curG)
                {
                    if (curList != null && curList.Count > 0)
                        groups.Add((curG, curGname, curList));
                    curG = g;
                    curGname = drv["bgname"]?.ToString() ?? g;
                    curList = new List<DataRowView>();
                }
                curList!.Add(drv);
            }
            if (curList != null && curList.Count > 0)
                groups.Add((curG, curGname, curList));

            // Page numbers continue across customer groups; each group is paginated and totalled
            // on its own.
            int globalPage = 1;
            foreach (var grp in groups)
            {
                var pages = PrintPaginator.Plan(grp.rows, RowsPerPagePortrait);
                for (int pi = 0; pi < pages.Count; pi++)
                {
                    var pg = pages[pi];
                    string grpTitle = $"{title}  [{grp.gcode}] {grp.gname}";
                    // On each group's last page, the totals cover only that group's rows.
                    var fp = BuildPortraitPage(
                        pg.Rows.ToList(), grpTitle, periodText, globalPage++,
                        10, 190, cw, al, hdr,
                        drv =>
                        {
                            decimal stg = GetDec(drv, "Stg");
                            decimal sig = GetDec(drv, "Sig");
                            decimal son = stg - sig;
                            decimal sigu = stg == 0 ? 0 : son / stg * 100;
                            decimal mig = GetDec(drv, "mig");
                            decimal mdcg = GetDec(drv, "mdcg");
                            decimal mgs = GetDec(drv, "mgs");
                            decimal mvat = GetDec(drv, "mvat");
                            // mt and msgt are computed the same way as migdcg and msgvat in the
                            // customer summary, so both reports print the same rates for the same
                            // row.
                            decimal mt = mig + mdcg;
                            decimal msgt = mgs + mvat;
                            decimal collRate = msgt == 0 ? 0 : mt / msgt * 100;
                            return new[]
                            {
                                GetLong(drv, "code").ToString(),
                                drv["name"]?.ToString() ?? "",
                                drv["tel"]?.ToString() ?? "",
                                PrintAmount.NumOrBlank(stg),
                                PrintAmount.NumOrBlank(son),
                                sigu.ToString("N1"),
                                PrintAmount.NumOrBlank(mt),
                                collRate.ToString("N1"),
                            };
                        },
                        pg.IsLast ? grp.rows : null,
                        new[] { 3, 4, 6 },
                        sumRows =>
                        {
                            decimal tStg = sumRows.Sum(r => GetDec(r, "Stg"));
                            decimal tSig = sumRows.Sum(r => GetDec(r, "Sig"));
                            decimal tMt = sumRows.Sum(r => GetDec(r, "mig") + GetDec(r, "mdcg"));
                            return new[] { tStg, tStg - tSig, tMt };
                        },
                        pg.IsLast);
                    var pc = new PageContent();
                    ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
                    doc.Pages.Add(pc);
                }
            }
        }

        // ══════════════════════════════════════════════════════════
        // 세로 A4 공통 페이지 빌더
        // ══════════════════════════════════════════════════════════
        private static FixedPage BuildPortraitPage(
            List<DataRowView> rows,
            string title,
            string periodText,
            int pageNo,
            double lx, double uw,
            double[] cw,
            string[] align,
            string[] hdr,
            Func<DataRowView, string[]> cellRenderer,
            List<DataRowView>? sumRows,
            int[] sumColIndices,
            Func<List<DataRowView>, decimal[]> sumCalc,
            bool isLastPage)
        {
            // Shared by all four portrait reports. The caller supplies the column layout and a
            // function that turns one row into its cell strings; on a last page it also passes the
            // rows to total and a function that returns those totals. cellRenderer must return no
            // more strings than there are widths.
            var fp = new FixedPage { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
            var canvas = new Canvas { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
            fp.Children.Add(canvas);

            // 헤더
            PrintDraw.DrawFormTitle(canvas, lx, uw, 9, title, 14, "B");
            PrintDraw.DrawDoubleLineColor(canvas, 75, 125, 16, 0.5, 3);
            PrintDraw.DrawText(canvas, 13, 29, "기 간 : " + periodText, 10);
            // With the usual lx 10 and uw 190 this is 170, which mirrors where the landscape page
            // number sits.
            PrintDraw.DrawText(canvas, lx + uw - 30, 29, "Page = " + pageNo, 10, "R", 0, "");

            // 표 헤더
            double y = 34;
            PrintDraw.DrawBoxB(canvas, lx, y, 6, 1,
                new[] { 3.0, 1.0, 2.0 }, cw, hdr, 9, "");
            y += 6;

            // 데이터 행
            double dataTop = y;
            int ri = 0;
            foreach (var drv in rows)
            {
                // Data rows start at 40, right under the header, and move down 6 per row, as on
                // the landscape page.
                double rowY = dataTop + ri * 6;
                double x = lx;
                string[] cells = cellRenderer(drv);
                for (int ci = 0; ci < cells.Length; ci++)
                {
                    string al = align[ci] == "right" ? "R" : align[ci] == "center" ? "M" : "L";
                    PrintDraw.DrawText(canvas, x + 1, rowY + 1.2, cells[ci], 8.5, al, 0, "", null, null, 0, cw[ci] - 2);
                    x += cw[ci];
                }
                ri++;
            }

            // 데이터 표 테두리
            var cs2 = new[] { 2.0, 0.50, 1.0 };
            // The grid always has 40 rows, so the sum row sits at a fixed 40 + 40 * 6 = 280 on
            // every page.
            PrintDraw.DrawBoxB(canvas, lx, dataTop, 6, RowsPerPagePortrait, cs2, cw,
                new string[cw.Length], 8.5, "");

            // 마지막 행: 합계
            y = dataTop + RowsPerPagePortrait * 6;
            // A null sumRows, passed on every page but the last, or an empty list skips the sum
            // row entirely.
            if (sumRows != null && sumRows.Count > 0)
            {
                var sums   = sumCalc(sumRows);
                var label  = new string[cw.Length];
                label[0] = "◎ 합 계 ◎";
                PrintDraw.DrawBoxB(canvas, lx, y, 6, 1, new[] { 3.0, 1.0, 1.0 }, cw, label, 10, "");
                // Totals are handed out in order: si moves on only at a column listed in
                // sumColIndices. With indices 3, 4 and 6, column 3 gets sums[0], column 4 gets
                // sums[1] and column 6 gets sums[2], while column 5 is passed over. Column 0 never
                // gets a total because it holds the label.
                double x = lx + cw[0];
                int si = 0;
                for (int ci = 1; ci < cw.Length; ci++)
                {
                    // The si < sums.Length check stops drawing when sumCalc returns fewer totals
                    // than listed columns.
                    if (sumColIndices.Contains(ci) && si < sums.Length)
                        PrintDraw.DrawText(canvas, x + 1, y + 1.2,
                            PrintAmount.NumOrBlank(sums[si++]), 8.5, "R", 0, "B", boxW: cw[ci] - 2);
                    x += cw[ci];
                }
                y += 6;
            }

            // 계속 행
            if (!isLastPage)
            {
                // The marker is one cell of width uw, spanning the table, placed 1 below the sum
                // row or the grid.
                var ws = new[] { uw };
                var cs = new[] { "※   다 음 페 이 지 계 속   ※" };
                PrintDraw.DrawBoxB(canvas, lx, y + 1, 6, 1, new[] { 3.0, 1.0, 1.0 }, ws, cs, 9, "");
            }

            // 인쇄일시
            PrintDraw.DrawText(canvas, lx + uw, 288, "인쇄일: " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm"), 8, "R");

            return fp;
        }

        /// <summary>
        /// Null, DBNull, a missing column and any value Convert.ToDecimal rejects all read as 0, so
        /// a bad cell prints as a zero amount and adds nothing to totals.
        /// </summary>
        private static decimal GetDec(DataRowView drv, string col)
        {
            try { object v = drv[col]; return v == null || v is DBNull ? 0m : System.Convert.ToDecimal(v); } catch { return 0m; }
        }
        /// <summary>
        /// Follows the same zero rules as GetDec; a fractional value is rounded by Convert.ToInt64
        /// rather than cut off.
        /// </summary>
        private static long GetLong(DataRowView drv, string col)
        {
            try { object v = drv[col]; return v == null || v is DBNull ? 0 : System.Convert.ToInt64(v); } catch { return 0; }
        }
    }
}
