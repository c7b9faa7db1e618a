/*
 * Builds a WPF FixedDocument of A4 portrait pages, drawing with PrintDraw onto one Canvas per page
 * at positions given in millimetres. Render keeps only non-empty item rows. It then either puts
 * production, consumption, the difference and the remarks on a single page, or hands off to
 * BuildMultiPage. BuildMultiPage splits the production table across pages, adds consumption where
 * room remains and opens continuation pages as needed. Every page comes from NewPage and is filled
 * by helpers that each take a y position and return the next one. A page joins the document only
 * when CommitPage adds it, so pages appear in commit order.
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

namespace Alvolio.ERP.Views.Doc
{
    /// <summary>
    /// 생산소모내역서 양식 전용. A4 세로 인쇄물.
    /// </summary>
    public static class MssgPrintRenderer
    {
        /// <summary>
        /// Stroke thicknesses passed to PrintDraw: STR_THIN is used for the continuation rule and
        /// the remarks box, and STR_BOLD for the first-page separator.
        /// </summary>
        private const double STR_THIN  = 1.3;
        private const double STR_BOX   = 1.6;
        private const double STR_BOLD  = 2.6;
        /// <summary>
        /// Page and layout sizes in millimetres: 210×297 is A4 portrait, and BodyW 194 equals PageW
        /// minus both 8 mm margins, so every table runs from x = 8 to x = 202.
        /// </summary>
        private const double PageW     = 210;
        private const double PageH     = 297;
        private const double Mx        = 8;
        private const double My        = 8;
        private const double BodyW     = 194;
        /// <summary>
        /// RH is the height of one table row and HeaderH the height of the column-title band above
        /// the rows; DrawSection sizes every grid from these two.
        /// </summary>
        private const double RH        = 6;
        private const double HeaderH   = 6.5;
        private const double HTitle    = 12;
        private const double HHeader   = 14;
        private const double HSepLine  = 2;
        private const double HSecTitle = 7;
        private const double HTotal    = 6;
        private const double HGap      = 4;
        private const double HDiff     = 9.5;
        private const double HBigo     = 20;
        private const double HContHdr  = 8;
        // 행 높이 6mm. 여러 페이지일 때 첫 페이지=35행, 후속=40행.
        private const int Page1MaxRows = 35;
        private const int PageNMaxRows = 40;

        /// <summary>
        /// Lays out the whole statement and returns the finished document. showPrice switches
        /// between a seven-column table with unit price and amount and a five-column table without
        /// them, and it also hides the section amount totals.
        /// </summary>
        public static FixedDocument Render(MssgViewModel vm, bool showPrice = true)
        {
            var doc = new FixedDocument();
            var pageSize = new Size(
                PrintMm.Dip(PageW),
                PrintMm.Dip(PageH));
            // Setting the paginator page size makes the document itself report A4, in addition to
            // the size given to each FixedPage.
            doc.DocumentPaginator.PageSize = pageSize;

            // A row is printed only if it has a positive Scode, a non-blank Sname or a positive
            // Su; rows with none of these are dropped before numbering, so row numbers count only
            // the kept rows.
            var prodLines = vm.ProductionItems.Where(it => it.Scode > 0 || !string.IsNullOrWhiteSpace(it.Sname) || it.Su > 0).ToList();
            var consLines = vm.ConsumptionItems.Where(it => it.Scode > 0 || !string.IsNullOrWhiteSpace(it.Sname) || it.Su > 0).ToList();

            // 한 장 인쇄 판단: 본체 가용 = 281 − 104.5 = 176.5mm → floor(176.5/6) = 29행.
            double availH   = 281;
            double footerH  = 104.5;
            // 29 is only the threshold for putting everything on one page. Once it is exceeded,
            // BuildMultiPage uses its own caps of 35 rows on page one and 40 on later pages.
            // Example: 20 production plus 9 consumption rows (29) fit one page, but 30 do not.
            int page1MaxRows = (int)((availH - footerH) / RH);        // 29

            if (Math.Max(prodLines.Count, 5) + Math.Max(consLines.Count, 5) <= page1MaxRows)
            {
                AddPage(doc, pageSize, vm, prodLines, consLines, showPrice, true);
            }
            else
            {
                BuildMultiPage(doc, pageSize, vm, prodLines, consLines, showPrice,
                               page1MaxRows);
            }

            return doc;
        }

        // -----------------------------------------------------------------------
        // AddPage : 한 장에 모두 인쇄 (생산+소모 합계 ≤ 29행)
        // -----------------------------------------------------------------------
        private static void AddPage(FixedDocument doc, Size pageSize,
            MssgViewModel vm,
            System.Collections.Generic.List<MssgItem> prodLines,
            System.Collections.Generic.List<MssgItem> consLines,
            bool showPrice,
            bool isFirst)
        {
            // Render always passes isFirst as true, so this page gets the full header. Both
            // sections get an unlimited row budget because Render has already checked that the
            // combined row count fits; each section still pads to five rows and adds its total
            // row.
            var (fp, c) = NewPage(pageSize, vm);

            double y = My;
            if (isFirst)
                y = DrawFirstHeader(c, vm, y);
            else
                y = DrawContinueHeader(c, vm, y);

            // 생산 내역
            var (prodEnd, prodCount) = DrawSection(c, y, "생  산  내  역", prodLines, vm.Gss, showPrice, 0, int.MaxValue, showTitle: true);
            // A fixed 4 mm gap, the same value as HGap, separates the production total from the
            // consumption title.
            y = prodEnd + 4;

            // 소모 내역
            var (consEnd, consCount) = DrawSection(c, y, "소  모  내  역", consLines, vm.Gsy, showPrice, 0, int.MaxValue, showTitle: true);
            y = consEnd + 4;

            // The difference and the remarks follow directly below the consumption total on this
            // same page.
            DrawDiffAndBigo(c, vm, y);
            CommitPage(doc, fp);
        }

        // -----------------------------------------------------------------------
        // BuildMultiPage : 페이지 경계 처리
        // -----------------------------------------------------------------------
        private static void BuildMultiPage(FixedDocument doc, Size pageSize,
            MssgViewModel vm,
            System.Collections.Generic.List<MssgItem> prodLines,
            System.Collections.Generic.List<MssgItem> consLines,
            bool showPrice,
            int page1Cap)
        {
            // Counts of rows already placed from each list; they are passed to DrawSection as
            // start indices, which is how row numbering continues across pages.
            int prodRendered = 0;
            int consRendered = 0;
            bool isFirst = true;

            // After the loop these still describe the last production page, which stays
            // uncommitted. prodLeft holds how many production rows that page carries, and the
            // consumption code below keeps drawing on it.
            int maxRows;
            FixedPage fp;
            Canvas c;
            double y;
            int prodLeft;

            // Example with 50 production and 10 consumption rows: page one (cap 35) draws rows
            // 1–35 and is committed. Page two (cap 40) draws rows 36–50 with the total, so
            // prodLeft is 15 and the loop breaks with page two still open. Consumption then gets
            // max(1, 40 − 15 − 4) = 21 rows, all 10 fit, and 15 + 10 + 4 ≤ 37, so the difference and
            // remarks close page two.
            while (true)
            {
                maxRows = isFirst ? Page1MaxRows : PageNMaxRows;
                (fp, c) = NewPage(pageSize, vm);

                y = My;

                y = isFirst ? DrawFirstHeader(c, vm, y) : DrawContinueHeader(c, vm, y);
                // Only the first page carries the full title block; every later page uses the
                // short continuation header.
                isFirst = false;

                prodLeft = 0;
                if (prodRendered < prodLines.Count)
                {
                    int prodBudget = Math.Min(prodLines.Count - prodRendered, maxRows);
                    var (prodEnd, n) = DrawSection(c, y, "생  산  내  역", prodLines, vm.Gss, showPrice, prodRendered, prodBudget, showTitle: true);
                    prodRendered += n;
                    prodLeft = n;
                    y = prodEnd + HGap;
                }

                // 이 페이지에 생산이 잔여 행을 다 소화했으면 종료
                if (prodRendered >= prodLines.Count) break;

                // This is reached only while production rows remain, so every page committed here
                // is filled completely with production rows.
                CommitPage(doc, fp);
            }

            // 생산 표 나머지 + 소모 표를 같은 페이지에 이어붙임 (소모가 아직 남아 있을 때만)
            int consLeft = consLines.Count - consRendered;
            // Consumption joins the last production page only when that page holds at most maxRows
            // − 9 production rows, for example at most 31 on a 40-row page. Otherwise the code
            // goes straight to the continuation pages below.
            if (consLeft > 0 && prodLeft <= maxRows - 9)
            {
                // 생산 행과 합계·여백(4행)을 뺀 나머지 → 소모 배치 가능 행 수
                // A production table on this page is drawn at least five rows high.
                int prodRows = prodLeft > 0 ? Math.Max(prodLeft, 5) : 0;
                int consBudget = Math.Max(1, maxRows - prodRows - 4);
                // Example: with 15 production rows on a 40-row page the budget is 21, so 30
                // remaining consumption rows place 21 here and leave 9 for a continuation page.
                int consRowsAdded = Math.Min(consLeft, consBudget);
                var (consEnd, n) = DrawSection(c, y, "소  모  내  역", consLines, vm.Gsy, showPrice, consRendered, consRowsAdded, showTitle: true);
                consRendered += n;
                int consFooter = prodRows + Math.Max(n, 5) + 4; // 합계 + 여백
                y = consEnd + HGap;
                if (consRendered >= consLines.Count)
                {
                    // The difference and remarks stay on this page when consFooter ≤ maxRows − 3.
                    // That allows at most 33 production and consumption rows together here on a
                    // 40-row page, or 28 on the first page.
                    if (consFooter <= maxRows - 3)
                    {
                        // 소모도 마저 넣고 차이+비고까지 같은 페이지
                        DrawDiffAndBigo(c, vm, y);
                        CommitPage(doc, fp);
                    }
                    else
                    {
                        // 꼬리가 공간 초과 → 차이/비고만 추가 페이지
                        CommitPage(doc, fp);
                        AddFinalPage(doc, pageSize, vm);
                    }
                    // Returning here skips the final block, which would otherwise draw the
                    // difference and commit this same page a second time.
                    return;
                }
            }

            // Reached when consumption did not fit on the last production page, either because the
            // joining condition failed or because its budget ran out. The open page is committed
            // first, so each continuation page starts fresh.
            if (consRendered < consLines.Count)
            {
                // 소모 내역이 남은 구간: 넘치는 만큼 추가 이어쓰기 페이지
                CommitPage(doc, fp);
                while (consRendered < consLines.Count)
                {
                    // Every further consumption page uses the 40-row cap below a continuation
                    // header, which ends at y = 16 mm.
                    int cap = PageNMaxRows;

                    var (fp2, c2) = NewPage(pageSize, vm);
                    double y2 = My;
                    y2 = DrawContinueHeader(c2, vm, y2);
                    int rowsAdded = Math.Min(consLines.Count - consRendered, cap);
                    var (consEnd2, nn) = DrawSection(c2, y2, "소  모  내  역", consLines, vm.Gsy, showPrice, consRendered, rowsAdded, showTitle: true);
                    consRendered += nn;
                    int consFooter = nn + 4;
                    y2 = consEnd2 + HGap;
                    if (consRendered >= consLines.Count)
                    {
                        // 꼬리가 공간 부족 → 차이/비고만 추가 페이지
                        if (consFooter > cap - 3)
                        {
                            // This applies the same rule as above: more than 33 consumption rows
                            // on this page push the difference and remarks onto a page of their
                            // own.
                            CommitPage(doc, fp2);
                            AddFinalPage(doc, pageSize, vm);
                            return;
                        }
                        DrawDiffAndBigo(c2, vm, y2);
                        CommitPage(doc, fp2);
                        break;
                    }
                    else
                    {
                        // Rows still remain, so this page is full and the loop opens another.
                        CommitPage(doc, fp2);
                    }
                }
            }
            else
            {
                // 소모가 모두 끝났으면 현재 페이지에 차이/비고
                if (prodLeft + 4 <= maxRows - 3)
                {
                    DrawDiffAndBigo(c, vm, y);
                    // This branch is also taken when there were no consumption rows at all, since
                    // consLeft is then 0 and the joining block is skipped.
                    CommitPage(doc, fp);
                }
                else
                {
                    CommitPage(doc, fp);
                    AddFinalPage(doc, pageSize, vm);
                }
            }
        }

        /// <summary>
        /// Holds only the continuation header and the difference/remarks block, for when the last
        /// table page has no room for them. The block starts at y = 16 mm, so the remarks box gets
        /// its full 30 mm height.
        /// </summary>
        private static void AddFinalPage(FixedDocument doc, Size pageSize, MssgViewModel vm)
        {
            var (fp, c) = NewPage(pageSize, vm);
            double y = DrawContinueHeader(c, vm, My);
            DrawDiffAndBigo(c, vm, y);
            CommitPage(doc, fp);
        }

        // -----------------------------------------------------------------------
        // 첫 페이지 헤더 (제목 + 정보 + 구분선)
        // -----------------------------------------------------------------------
        private static double DrawFirstHeader(Canvas canvas, MssgViewModel vm, double y)
        {
            // 제목
            PrintDraw.DrawText(canvas, 105, y, "생  산  소  모  내  역  서", 18, "M", fontBIU: "B");
            // The title is centred on x = 105, half the page width. Starting from My = 8, the
            // header returns y = 8 + 12 + 6 + 8 + 2 = 36 mm, where the first table begins.
            y += HTitle;

            // 일자 / 번호 / 회사 / 창고
            string company = vm.SelectedCompany?.Cname ?? "";
            // A missing company or warehouse prints as an empty value after its label instead of
            // failing.
            string wh = vm.SelectedWarehouse?.Cname ?? "";
            PrintDraw.DrawText(canvas, 8, y, $"일  자: {vm.Mday:yyyy-MM-dd}", 10, "L");
            PrintDraw.DrawText(canvas, 58,  y, $"번  호: {vm.No1}", 10, "L");
            PrintDraw.DrawText(canvas, 103, y, "회  사: " + company, 10, "L");
            y += 6;
            PrintDraw.DrawText(canvas, 8, y, "창  고: " + wh, 10, "L");
            // The title line is printed only when Jna has visible text.
            if (!string.IsNullOrWhiteSpace(vm.Jna))
                PrintDraw.DrawText(canvas, 58, y, "제  목: " + vm.Jna, 10, "L");
            y += 6 + 2; // 본문 표까지 간격

            // 굵은 구분선
            PrintDraw.DrawLine(canvas, 8, y, 202.0, y, STR_BOLD);
            y += 2;

            return y;
        }

        // -----------------------------------------------------------------------
        // 연속 페이지 헤더 (간소)
        // -----------------------------------------------------------------------
        private static double DrawContinueHeader(Canvas canvas, MssgViewModel vm, double y)
        {
            // Continuation pages repeat the date, number and company right-aligned at x = 202, and
            // the header returns y = 8 + 6 + 2 = 16 mm.
            string company = vm.SelectedCompany?.Cname ?? "";
            PrintDraw.DrawText(canvas, 202, y,
                $"{vm.Mday:yyyy-MM-dd}  번호: {vm.No1}  회사: {company}  (계속)",
                9, "R");
            y += 6;
            PrintDraw.DrawLine(canvas, 8, y, 202.0, y, STR_THIN);
            y += 2;
            return y;
        }

        // -----------------------------------------------------------------------
        // 차이 + 비고
        // -----------------------------------------------------------------------
        private static void DrawDiffAndBigo(Canvas canvas, MssgViewModel vm, double y)
        {
            // The difference line sits 1.5 mm below a rule drawn at y, and the remarks box starts
            // 9.5 mm below y.
            double mSide          = Mx;
            double bodyRight      = mSide + BodyW;

            // 얇은 구분선
            PrintDraw.DrawLine(canvas, mSide, y, bodyRight, y, STR_THIN);
            y += 1.5;

            // 차이 수치 (우측정렬)
            PrintDraw.DrawText(canvas, bodyRight, y,
                $"차  이  (생산 − 소모) : {vm.Gck:#,0}",
                10, "R", fontBIU: "B");

            // 비고 박스
            y += 8; // 차이 수치에서 비고 박스 시작까지
            double bigoY = y;
            // 289 equals PageH − My, the bottom of the printable area. With less than 15 mm of
            // room the remarks box is dropped entirely; otherwise it is capped at 30 mm and kept 2
            // mm above that edge. Example: bigoY = 270 gives bigoH = 19 and a 17 mm box, while
            // bigoY = 200 gives 30 mm.
            double bigoH = 289 - bigoY;
            if (bigoH >= 15)
            {
                double boxH = Math.Min(bigoH - 2, 30);
                PrintDraw.DrawRect(canvas, mSide, bigoY, BodyW, boxH, STR_THIN);
                // 비고 라벨 구분선 x=18mm
                PrintDraw.DrawLine(canvas, mSide + 10, bigoY, mSide + 10, bigoY + boxH, STR_THIN);
                // 비고 라벨 (2줄)
                PrintDraw.DrawText(canvas, mSide + 5.5, bigoY + 4, "비\r\n고",
                    10, "M", fontBIU: "B");
                // 비고 내용
                if (!string.IsNullOrWhiteSpace(vm.Bigo))
                {
                    // The remarks text begins 14 mm from the left margin, 4 mm past the label
                    // divider.
                    PrintDraw.DrawText(canvas, mSide + 14, bigoY + 2, vm.Bigo, 9, "L");
                }
            }
        }

        // -----------------------------------------------------------------------
        // 표(섹션) 그리기
        // -----------------------------------------------------------------------
        private static (double yEnd, int rowsDrawn) DrawSection(
            Canvas c, double y,
            string sectionTitle,
            System.Collections.Generic.List<MssgItem> lines,
            decimal total,
            bool showPrice,
            int startIndex = 0,
            int maxRows = int.MaxValue,
            bool showTitle = true)
        {
            // Draws one section's table with up to maxRows items starting at startIndex. It
            // returns the y below the table and the number of items drawn, and callers advance
            // their counters by that number.
            if (showTitle)
            {
                PrintDraw.DrawText(c, 9, y, "[ " + sectionTitle + " ]", 10, "L", fontBIU: "B");
                y += 7;
            }

            // Each tuple holds the header text, the width in mm and the alignment; both layouts
            // add up to 194 mm, the full BodyW.
            var cols = showPrice
                ? new[] { ("No", 10.0, "center"), ("품   명", 60.0, "left"),  ("규  격", 34.0, "left"),
                          ("단위", 12.0, "center"), ("수량", 16.0, "right"), ("단  가", 28.0, "right"),
                          ("금  액", 34.0, "right") }
                : new[] { ("No", 10.0, "center"), ("품   명", 82.0, "left"),  ("규  격", 42.0, "left"),
                          ("단위", 16.0, "center"), ("수량", 44.0, "right") };

            double colTotalW = cols.Sum(col => col.Item2);
            double bodyR = Mx + BodyW;
            double fullBodyW = BodyW;
            double slack  = fullBodyW - colTotalW;
            var col_arr = cols.ToList();
            // Any width left over below BodyW goes to the last column, so the grid always ends at
            // x = 202; with the current widths the slack is 0 and nothing changes.
            if (slack > 0.05)
                col_arr[col_arr.Count - 1] = (col_arr[col_arr.Count - 1].Item1, col_arr[col_arr.Count - 1].Item2 + slack, col_arr[col_arr.Count - 1].Item3);

            // drawCount never goes negative, even when startIndex is past the end. The grid always
            // has at least five rows, padded with empty ones: two items still give a grid 6.5 + 5
            // × 6 = 36.5 mm high.
            int drawCount = Math.Max(Math.Min(maxRows, lines.Count - startIndex), 0);
            int minRows   = Math.Max(drawCount, 5);

            double ry = HeaderH;
            double gridH = HeaderH + RH * minRows;

            PrintDraw.DrawRect(c, 8, y, fullBodyW, gridH, STR_THIN);
            PrintDraw.DrawLine(c, 8, y + HeaderH, 202, y + HeaderH, STR_THIN);

            double lx = 8;
            foreach (var col in col_arr)
            {
                PrintDraw.DrawText(c, lx + col.Item2 / 2, y + 1, col.Item1, 9.5, "M", fontBIU: "B");
                lx += col.Item2;
                // The divider at x = 202 is skipped because the outer rectangle already draws that
                // edge; the 0.01 tolerance absorbs rounding in the summed widths.
                if (lx < 202 - 0.01)
                    PrintDraw.DrawLine(c, lx, y, lx, y + gridH, STR_THIN);
            }

            for (int i = 0; i < minRows; i++)
            {
                double py = y + ry + RH * i;

                // The last row needs no separator, since the rectangle's bottom edge closes it.
                if (i < minRows - 1)
                    PrintDraw.DrawLine(c, 8, py + RH, 202, py + RH, STR_THIN);

                int dataIdx = startIndex + i;
                if (dataIdx < lines.Count)
                {
                    var it = lines[dataIdx];
                    double cx = 8;
                    foreach (var col in col_arr)
                    {
                        string cellVal;
                        // Cells are matched by the header text itself. A header renamed in cols
                        // must be renamed here as well, or its cells print empty.
                        switch (col.Item1)
                        {
                            // Numbers come from the list index, so a table continued on a later
                            // page keeps counting, for example row 36 after row 35 on page one.
                            case "No":     cellVal = (dataIdx + 1).ToString(); break;
                            case "품   명":   cellVal = it.Sname; break;
                            case "규  격":   cellVal = it.Kug; break;
                            case "단위":    cellVal = it.Unit; break;
                            // Zero values print as blank cells. Quantity keeps up to three
                            // decimals (1234.5 → 1,234.5), while unit price and amount show whole
                            // numbers.
                            case "수량":    cellVal = it.Su == 0 ? "" : it.Su.ToString("#,0.###"); break;
                            case "단  가":   cellVal = it.Tg == 0 ? "" : it.Tg.ToString("#,0"); break;
                            case "금  액":   cellVal = it.Tgem == 0 ? "" : it.Tgem.ToString("#,0"); break;
                            default:        cellVal = ""; break;
                        }

                        if (col.Item3 == "right")
                        {
                            // Right-aligned text is anchored 1 mm inside the column's right edge
                            // and centred text on the column middle. Left-aligned text starts 1 mm
                            // inside, with its width limited to the column width minus 2 mm.
                            PrintDraw.DrawText(c, cx + col.Item2 - 1, py + 0.8, cellVal,
                                9.0, "R", boxW: 0);
                        }
                        else if (col.Item3 == "center")
                        {
                            PrintDraw.DrawText(c, cx + col.Item2 / 2, py + 0.8, cellVal,
                                9.0, "M", boxW: 0);
                        }
                        else
                        {
                            PrintDraw.DrawText(c, cx + 1, py + 0.8, cellVal,
                                9.0, "L", boxW: col.Item2 - 2);
                        }

                        cx += col.Item2;
                    }
                }
            }

            y += gridH;

            // The total row appears only under the chunk that reaches the end of the list, so a
            // table split over pages shows its total once, on its last page; the row adds 6 mm to
            // the returned y.
            bool isLastPage = (startIndex + drawCount >= lines.Count);
            if (isLastPage)
            {
                PrintDraw.DrawRect(c, 8, y, fullBodyW, 6, STR_THIN);
                // 합계 라벨 "합  계"를 x=165mm 위치
                PrintDraw.DrawText(c, 165, y + 0.8, "합  계",
                    9.5, "R", fontBIU: "B");
                // Without prices the total row shows only its label.
                if (showPrice)
                    PrintDraw.DrawText(c, bodyR - 3, y + 0.8, total.ToString("#,0"),
                        9.5, "R", fontBIU: "B");
                y += 6;
            }

            return (y, drawCount);
        }

        // -----------------------------------------------------------------------
        // NewPage / CommitPage
        // -----------------------------------------------------------------------
        private static (FixedPage, Canvas) NewPage(Size pageSize, MssgViewModel vm)
        {
            // The Canvas is as large as the page. Nonzero margins shift everything on it by the
            // entered millimetres, converted the same way as the page size; negative values shift
            // it up or left.
            var fp = new FixedPage { Width = pageSize.Width, Height = pageSize.Height };
            var c = new Canvas { Width = pageSize.Width, Height = pageSize.Height };
            if (vm.PrintMarginLeft != 0 || vm.PrintMarginTop != 0)
            {
                c.RenderTransform = new TranslateTransform(
                    PrintMm.Dip(vm.PrintMarginLeft),
                    PrintMm.Dip(vm.PrintMarginTop));
            }
            fp.Children.Add(c);
            return (fp, c);
        }

        private static void CommitPage(FixedDocument doc, FixedPage fp)
        {
            // The FixedPage is attached through IAddChild, which is how a PageContent takes its
            // child in code; pages appear in the document in the order they are committed.
            var pc = new PageContent();
            ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
            doc.Pages.Add(pc);
        }
    }
}
