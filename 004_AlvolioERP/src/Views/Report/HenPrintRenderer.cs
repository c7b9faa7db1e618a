/*
 * Lays out a cash receipts-and-payments voucher as a FixedDocument of A4 pages. Render sums income
 * and expense over every item once and derives the closing balance. It asks PrintPaginator to
 * split the items into pages of 26 rows for the first page and 28 for the rest, then calls
 * BuildPage for each page with the grand totals. BuildPage draws everything on one canvas at fixed
 * positions. The first page spends one table line on the previous balance, only the last page
 * carries the totals row, and GetGlobalBase keeps row numbers running across pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using Alvolio.ERP.Infrastructure;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.Views.Report
{
    // ================================================================
    //  HenPrintRenderer — 현금출납전표 인쇄 렌더링
    // ================================================================
    public sealed class HenPrintRenderer
    {
        /// <summary>
        /// The first page holds two fewer rows than later pages. Plan, the box heights in BuildPage
        /// and GetGlobalBase all use these constants, so they must stay in step.
        /// </summary>
        private const int FirstPageRows = 26;
        private const int OtherPageRows = 28;
        /// <summary>
        /// Height of one table line. The literal 8 used in the box and summary positions assumes
        /// this same value.
        /// </summary>
        private const double RowHeightMm = 8.0;

        private readonly System.DateTime _jdate;
        private readonly HenPrintSettings _settings;
        private readonly IReadOnlyList<HenPrintItem> _items;
        private readonly decimal _prevBalance;

        private static System.Windows.Size A4P => Alvolio.Windows.WPF.Print.PrintMm.A4Portrait;

        public HenPrintRenderer(
            System.DateTime jdate,
            HenPrintSettings settings,
            IReadOnlyList<HenPrintItem> items,
            decimal prevBalance)
        {
            _jdate = jdate;
            _settings = settings;
            _items = items;
            _prevBalance = prevBalance;
        }

        public FixedDocument Render()
        {
            // 전체 합계
            decimal totalIg = 0, totalTg = 0;
            foreach (var it in _items)
            {
                totalIg += it.Ig;
                totalTg += it.Tg;
            }
            // Example: a previous balance of 100,000 with income of 50,000 and expense of 30,000
            // gives a closing balance of 120,000.
            decimal balance = _prevBalance + totalIg - totalTg;

            var pages = PrintPaginator.Plan<HenPrintItem>(
                _items, FirstPageRows, OtherPageRows);

            var doc = new FixedDocument();
            // Every page gets the grand totals, but only the page flagged IsLast prints them.
            doc.DocumentPaginator.PageSize = A4P;

            for (int pi = 0; pi < pages.Count; pi++)
            {
                var pg = pages[pi];
                var fp = BuildPage(
                    pg.Rows.ToList(),
                    pg.PageNo, pg.TotalPages,
                    pg.IsFirst, pg.IsLast,
                    totalIg, totalTg, balance);

                // A FixedPage enters the document only when wrapped in PageContent, which is added
                // through IAddChild.
                var content = new PageContent();
                ((IAddChild)content).AddChild(fp);
                doc.Pages.Add(content);
            }
            return doc;
        }

        /// <summary>1페이지 렌더링</summary>
        private FixedPage BuildPage(
            List<HenPrintItem> rows,
            int pageNum, int totalPages,
            bool isFirst, bool isLast,
            decimal totalIg, decimal totalTg, decimal balance)
        {
            var page = new FixedPage { Width = A4P.Width, Height = A4P.Height };
            var canvas = new Canvas { Width = A4P.Width, Height = A4P.Height };
            page.Children.Add(canvas);

            // ── 제목 ──
            PrintDraw.DrawText(canvas, 80, 20,
                "현  금  출  납  전  표", 18, "M", 0);

            // ── 날짜 ──
            string[] dayNames = { "일", "월", "화", "수", "목", "금", "토" };
            // DayOfWeek counts from Sunday as 0, so the array starts with Sunday's name.
            string dayName = dayNames[(int)_jdate.DayOfWeek];
            string strDate = _jdate.ToString("yyyy.MM.dd") + $" ({dayName})";
            PrintDraw.DrawText(canvas, 18, 38, "일자 :  " + strDate, 12, "L", 0);

            // ── 결재 박스 ──
            Alvolio.Windows.WPF.Print.PrintDraw.CalrirenBoxK(canvas,
                123, 22, 8, 12, 6, 14, "결재",
                new[] { _settings.Title1, _settings.Title2, _settings.Title3, _settings.Title4, _settings.Title5 },
                11);

            // ── 테이블 구성 ──
            double tableY = 43;
            double contentStartY = tableY + 8; // 기본 51
            int rowCount = isFirst ? FirstPageRows : OtherPageRows;

            double[] colWidths = { 13, 105, 30, 30 };  // 순서(13) + 적요(105) + 수입(30) + 지출(30) = 178mm
            string[] headers = { "순  서", "적  요", "수  입", "지  출" };

            // The header line plus the data rows, plus one extra line on the first page for the
            // previous balance. That gives 28 lines on page one and 29 on later pages.
            int boxH = (isFirst ? rowCount + 2 : rowCount + 1);

            PrintDraw.DrawBoxB(canvas, 13, tableY, 8, boxH,
                new double[] { 5, 1, 3 }, colWidths, headers);

            double y = contentStartY;

            // ── 전일잔액 ──
            if (isFirst)
            {
                PrintDraw.DrawText(canvas, 126, y, "전 일 잔 액", 11, "R", 8);
                // The x is the right edge of the income column (13+13+105+30=161) less 2, so the
                // previous balance right-aligns under income.
                PrintDraw.DrawText(canvas, 13 + colWidths[0] + colWidths[1] + colWidths[2] - 2, y,
                    _prevBalance.ToString("#,0"), 11, "R", 8);
                // On the first page the data rows therefore start one line lower, at 59 instead of
                // 51.
                y += RowHeightMm;
            }

            // 누적 실제 행번호
            int pageNoBase = GetGlobalBase(pageNum);

            // ── 데이터 행 ──
            for (int i = 0; i < rows.Count; i++)
            {
                // Numbers continue across pages. For example, the third row on page 2 prints
                // 26+2+1=29.
                double rowY = y + i * RowHeightMm;
                var it = rows[i];

                // 순서
                PrintDraw.DrawText(canvas, 13 + colWidths[0] / 2, rowY,
                    (pageNoBase + i + 1).ToString(), 11, "M", 8);

                // 코드 + Id (trim)
                string codeId = (it.Code.Trim() + it.Id.Trim()).Trim();
                // Code and Id are joined without a separator at the left of the description
                // column. The description text itself starts 10 units further right.
                PrintDraw.DrawText(canvas, 13 + colWidths[0] + 2, rowY, codeId, 9, "L", 8);

                // 적요(Jname)
                string jname = BuildJname(it);
                PrintDraw.DrawTextW(canvas, 13 + colWidths[0] + 12, rowY, jname,
                    9, 90, 8, 5, "", "L");

                // 수입(Ig)
                if (it.Ig != 0)
                    PrintDraw.DrawText(canvas,
                        13 + colWidths[0] + colWidths[1] + colWidths[2] - 2, rowY,
                        it.Ig.ToString("#,0"), 11, "R", 8);

                // 지출(Tg)
                if (it.Tg != 0)
                    PrintDraw.DrawText(canvas,
                        13 + colWidths[0] + colWidths[1] + colWidths[2] + colWidths[3] - 2, rowY,
                        it.Tg.ToString("#,0"), 11, "R", 8);
            }

            // 데이터 부족 시 "이 하 여 백"
            if (isLast && rows.Count < rowCount)
            {
                // The marker sits on the line just after the last data row, and only on the last
                // page when it has spare lines.
                double wY = y + rows.Count * RowHeightMm;
                PrintDraw.DrawText(canvas, 76, wY, "--- 이 하 여 백 ---", 11, "M", 8);
            }

            // ── 잔액/합계 행 ──
            int totalRowLines = (isFirst ? rowCount + 2 : rowCount + 1);
            // Places the bottom row directly under the table: 43+8×28=267 on page one and
            // 43+8×29=275 on later pages.
            double summaryY = tableY + 8 * totalRowLines;

            if (isLast)
            {
                // The widths 118+30+30 add up to the table's 178. The 118 spans the number and
                // description columns, so the totals fall under income and expense.
                PrintDraw.DrawBoxB(canvas, 13, summaryY, 8, 1,
                    new double[] { 5, 1, 3 }, new double[] { 118, 30, 30 },
                            new[] { "", "", "",  });
                PrintDraw.DrawText(canvas, 72, summaryY,
                    $"금 일 잔 액 :  {balance:#,0}", 12, "M", 8);
                PrintDraw.DrawText(canvas, 13 + 118 + 30 - 2, summaryY,
                    totalIg.ToString("#,0"), 12, "R", 8);
                PrintDraw.DrawText(canvas, 13 + 118 + 30 + 30 - 2, summaryY,
                    totalTg.ToString("#,0"), 12, "R", 8);
            }
            else
            {
                PrintDraw.DrawBoxB(canvas, 13, summaryY, 8, 1,
                    new double[] { 5, 1, 3 }, new double[] { 178 },
                    new[] { "※   다 음 페 이 지 계 속   ※" }, 10);
            }

            // ── 페이지 번호 ──
            double pageNumY = summaryY + RowHeightMm + 2;
            // The page number sits one line plus 2 below the bottom row, so its position also
            // differs between the first page and later pages.
            PrintDraw.DrawText(canvas, 100, pageNumY, "-  " + pageNum + "  -", 10, "M", 0);

            return page;
        }

        /// <summary>적요 결정 — 입금/지급 구분(No2 &lt; 10)이면 거래처명,
        /// 그 외에는 Jname 우선, 없으면 Kname</summary>
        private static string BuildJname(HenPrintItem it)
        {
            // Gu "1" or "2" with No2 below 10 uses the counterparty name. Any other Gu, or No2 of
            // 10 or more, falls through to Jname, and then to Kname when Jname is null or empty.
            if (it.Gu == "1" && it.No2 < 10)
                return "입금-" + it.GereName;
            if (it.Gu == "2" && it.No2 < 10)
                return "지급-" + it.GereName;
            if (string.IsNullOrEmpty(it.Jname))
                return it.Kname;
            return it.Jname;
        }

        /// <summary>전체 페이지 누적 시작 행번호</summary>
        private int GetGlobalBase(int pageNum)
        {
            // Page 1 starts at 0, page 2 at 26 and page 3 at 26+28=54. This assumes every earlier
            // page was full.
            if (pageNum == 1) return 0;
            return FirstPageRows + (pageNum - 2) * OtherPageRows;
        }
    }

    /// <summary>
    /// One voucher line. Render adds Ig and Tg into the totals, and BuildPage prints each of them
    /// only when it is non-zero.
    /// </summary>
    public record HenPrintItem(
        string Code,
        string Id,
        string Gu,
        int No2,
        string GereName,
        string Jname,
        string Kname,
        decimal Ig,
        decimal Tg);
}
