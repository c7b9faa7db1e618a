/*
 * Turns the daily report view model into a one-page A4 FixedDocument by drawing lines, boxes and
 * text onto a single canvas through PrintDraw calls. Render wraps the page that BuildPage
 * produces. BuildPage lays out the sections from top to bottom and passes a running y coordinate
 * from one grid helper to the next, so each section starts where the previous one ended. The two
 * summary boxes sit side by side at fixed positions. The three transaction grids grow with their
 * row counts up to a cap, and the balance lines and approval box follow below them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Alvolio.ERP.ViewModels.Report;
using Alvolio.Windows.WPF.Print;
using WDrawing = System.Drawing;
using WMedia = System.Windows.Media;

namespace Alvolio.ERP.Views.Report
{
    /// <summary>
    /// 영업 일보현황 인쇄 렌더러 — 매입/매출 요약 박스, 거래처 그리드(공급가/부가세 등),
    /// 현금출납 내역, 잔액 요약, 결재란을 A4 한 장에 PrintDraw 프리미티브로 그린다.
    /// </summary>
    public static class IboPrintRenderer
    {
        private static Size A4P => PrintMm.A4Portrait;

        // 문서 굵기 프리셋 — 박스/선 계열
        private const double STR_THIN = 1.3; // 내부 선
        private const double STR_BOX  = 1.6; // 외곽 박스

        public static FixedDocument Render(IboReportViewModel vm)
        {
            // The A4 size is set on the document's paginator as well as on the page, so the
            // document as a whole reports the A4 size.
            var doc = new FixedDocument { DocumentPaginator = { PageSize = A4P } };
            var page = BuildPage(vm);
            // A FixedPage joins the document only through a PageContent, and IAddChild is how the
            // page becomes that content's child.
            var pageContent = new PageContent();
            ((System.Windows.Markup.IAddChild)pageContent).AddChild(page);
            doc.Pages.Add(pageContent);
            return doc;
        }

        private static FixedPage BuildPage(IboReportViewModel vm)
        {
            var page = new FixedPage { Width = A4P.Width, Height = A4P.Height };
            // Everything is drawn onto one full-page Canvas, so every PrintDraw coordinate is an
            // absolute page position.
            var bg = new Canvas { Width = A4P.Width, Height = A4P.Height };
            page.Children.Add(bg);

            // ── 제목 ──
            PrintDraw.DrawFormTitle(bg, 10, 190, 8, "영  업  일  보  현  황", 20, "B");
            // The (ddd) part prints the abbreviated weekday name of the current culture.
            PrintDraw.DrawFormTitle(bg, 10, 190, 19,
                $"{vm.TargetDate:yyyy년 MM월 dd일 (ddd)}  일일합계", 11);

            // ── 구분선 ──
            PrintDraw.DrawLine(bg, 10, 25, 200, 25, STR_THIN);

            // ── 매입현황 / 매출현황 요약 박스 ──
            DrawSummaryBox(bg, 10, 27, 92, vm.BuyDay, vm.BuyMonth, "■ 매입현황", false);
            // Both boxes are 92 wide. The first spans 10 to 102 and, after a 6 gap, the second
            // spans 108 to 200, so together they fill the same 190 width as the grids below.
            DrawSummaryBox(bg, 108, 27, 92, vm.SelDay, vm.SelMonth, "■ 매출현황", true);

            // ── 매입처 현황 (당일) ──
            double y = 27 + 50 + 2; // 박스 하단 + 여백
            // y starts at 79 because the boxes begin at 27 and DrawSummaryBox always draws them 50
            // high; if that height changes, the constant above must change with it.
            PrintDraw.DrawText(bg, 10, y, "▶ 매입처 현황 (당일)", 10, "L", 0, "B");
            y += 7;
            // Each grid returns its bottom edge, which becomes the next section's start. With 6
            // buy rows the table is 6.5 + 6×5.5 = 39.5 high and ends at 86 + 39.5 = 125.5. Rows
            // past maxRows are not printed.
            y = DrawTxGrid(bg, 10, y, 190, vm.BuyRows.ToList(), isBuy: true, maxRows: 6);

            // ── 매출처 현황 (당일) ──
            y += 2;
            PrintDraw.DrawText(bg, 10, y, "▶ 매출처 현황 (당일)", 10, "L", 0, "B");
            y += 7;
            y = DrawTxGrid(bg, 10, y, 190, vm.SelRows.ToList(), isBuy: false, maxRows: 6);

            // ── 현금출납 내역 ──
            y += 2;
            PrintDraw.DrawText(bg, 10, y, "▶ 현금출납 내역 (당일)", 10, "L", 0, "B");
            y += 7;
            // With full grids, sales ends at 174 and cash at 217. That puts the balance lines at
            // 220 to 231 and the 18-high approval box at 234 to 252.
            y = DrawHenGrid(bg, 10, y, 190, vm.HenRows.ToList(), maxRows: 5);

            // ── 잔액 요약 ──
            y += 3;
            PrintDraw.DrawLine(bg, 10, y, 200, y, STR_THIN);
            y += 2;
            // The second balance column starts 95 to the right, at x=105.
            double col2 = 95;
            // The ,15 left-pads each N0 amount to 15 characters, so shorter amounts are pushed
            // toward the right.
            PrintDraw.DrawText(bg, 10,     y, $"미수금액 :  {vm.MisuGem,15:N0} 원", 10);
            PrintDraw.DrawText(bg, 10 + col2, y, $"미지급금 :  {vm.MijiGem,15:N0} 원", 10);
            y += 6;
            PrintDraw.DrawText(bg, 10,     y, $"전일잔액 :  {vm.PrevBalance,15:N0} 원", 10);
            PrintDraw.DrawText(bg, 10 + col2, y, $"금일잔액 :  {vm.TodayBalance,15:N0} 원", 10, "L", 0, "B");
            y += 3;
            PrintDraw.DrawLine(bg, 10, y, 200, y, STR_THIN);

            // ── 결재란 ──
            DrawApprovalBox(bg, 10, y + 3, 190);

            return page;
        }

        // ───── 요약 박스 (매입 / 매출) ─────
        private static void DrawSummaryBox(Canvas c, double x, double y, double w,
            IboSummary day, IboSummary month, string title, bool isBS)
        {
            // A 22-wide label column is followed by equal day and month columns. For w=92 each is
            // (92−22)/2 = 35, so the dividers fall at x+22 and x+57.
            double hW = (w - 22) / 2.0; // 일계/월계 컬럼폭
            // The height of 50 is 8 for the title, 7 for the header and 5 rows × 7, and BuildPage
            // assumes this height.
            PrintDraw.DrawRect(c, x, y, w, 50, STR_BOX);
            PrintDraw.DrawText(c, x + w / 2, y + 1.5, title, 10, "M", 0, "B");
            // 제목 아래 경계선
            PrintDraw.DrawLine(c, x, y + 8, x + w, y + 8, STR_THIN);
            // 수직 구분선
            PrintDraw.DrawLine(c, x + 22,         y, x + 22,         y + 42 + 8, STR_THIN);
            PrintDraw.DrawLine(c, x + 22 + hW,    y, x + 22 + hW,    y + 42 + 8, STR_THIN);
            // 일계/월계 헤더
            PrintDraw.DrawText(c, x + 22 + hW / 2, y + 8 + 1.5, "일계", 9, "M", 0, "B");
            PrintDraw.DrawText(c, x + 22 + hW + hW / 2, y + 8 + 1.5, "월계", 9, "M", 0, "B");
            PrintDraw.DrawLine(c, x, y + 8 + 7, x + w, y + 8 + 7, STR_THIN);

            // The payment row label depends on isBS: true (the sales box) shows 입금액 and false
            // shows 지급액. DrawTxGrid uses the opposite flag sense, where isBuy true gives 지급액.
            string igLabel = isBS ? "입금액" : "지급액";
            // Each tuple is a label, a day value and a month value. Cnt is cast to decimal so all
            // five rows share one type and one N0 format.
            var rowDefs = new[]
            {
                ("건  수",    (decimal)day.Cnt,      (decimal)month.Cnt),
                ("공급가",    day.Gs,                month.Gs),
                ("부가세",    day.Vat,               month.Vat),
                (igLabel,     day.Ig,                month.Ig),
                ("할인액",    day.Dcg,               month.Dcg),
            };

            for (int i = 0; i < rowDefs.Length; i++)
            {
                // Row 0 starts at y+15 and row 4 at y+43, ending at y+50 where the box closes. Row
                // 0 needs no divider because the header underline already sits there.
                double ry = y + 8 + 7 + 7.0 * i;
                if (i > 0) PrintDraw.DrawLine(c, x, ry, x + w, ry, STR_THIN);
                var (label, dv, mv) = rowDefs[i];
                PrintDraw.DrawText(c, x + 1, ry + 1.5, label, 9.5, "L");
                // Values are right-aligned 2 short of each column's right edge, at x+55 for the
                // day and x+90 for the month when w=92.
                PrintDraw.DrawText(c, x + 22 + hW - 2, ry + 1.5, dv.ToString("N0"), 9.5, "R");
                PrintDraw.DrawText(c, x + 22 + 2 * hW - 2, ry + 1.5, mv.ToString("N0"), 9.5, "R");
            }
        }

        // ───── 거래처 그리드 (매입/매출 공통) ─────
        private static double DrawTxGrid(Canvas c, double x, double y, double uw,
            List<IboTxRow> rows, bool isBuy, int maxRows)
        {
            string igLabel = isBuy ? "지급액" : "입금액";
            // 컬럼폭은 자연 폭 합계 기준 비례 축소. mm 단위.
            var colDefs = new[]
            {
                ("거래처명",  76.0, "left"),
                ("공  급  가", 30.0, "right"),
                ("부 가 세",  25.0, "right"),
                (igLabel,     30.0, "right"),
                ("할 인 액",  25.0, "right"),
            };
            // Widths are scaled to fill uw exactly. The natural widths sum to 186, so for uw=190
            // every column grows by 190/186 ≈ 1.0215, and the name column becomes about 77.6.
            double natural = colDefs.Sum(a => a.Item2);
            double scale = uw / natural;
            var colW = colDefs.Select(c2 => c2.Item2 * scale).ToArray();
            // The table is sized for at least one row, so an empty list still gets a box with room
            // for the no-data note. For example, 3 rows give 6.5 + 3×5.5 = 23, and 0 rows give 12.
            int shown = System.Math.Min(rows.Count, maxRows);
            double hH = 6.5, rowH = 5.5;
            double tblH = hH + rowH * System.Math.Max(shown, 1);

            PrintDraw.DrawRect(c, x, y, uw, tblH, STR_BOX);

            // 헤더행
            PrintDraw.DrawLine(c, x, y + hH, x + uw, y + hH, STR_THIN);
            double cx = x;
            for (int ci = 0; ci < colDefs.Length; ci++)
            {
                PrintDraw.DrawText(c, cx + colW[ci] / 2, y + 1.5, colDefs[ci].Item1,
                    9, "M", 0, "B");
                // The last column needs no divider because the outer box already draws its right
                // edge.
                if (ci < colDefs.Length - 1)
                    PrintDraw.DrawLine(c, cx + colW[ci], y, cx + colW[ci], y + tblH, STR_THIN);
                cx += colW[ci];
            }

            // 데이터 행 (maxRows만큼; 빈 행은 그리지 않음)
            for (int r = 0; r < shown; r++)
            {
                double ry = y + hH + rowH * r;
                // Each data row draws its own top line. Row 0's line coincides with the header
                // underline, and the outer box closes the last row.
                PrintDraw.DrawLine(c, x, ry, x + uw, ry, STR_THIN);
                var row = rows[r];
                // 정렬 규칙: 텍스트=left, 숫자=right, 적요/이름=left
                // colDefs[0].Item3 = "left", [1..4].Item3 = "right"
                string[] vals = { row.Name, row.Gs.ToString("N0"), row.Vat.ToString("N0"),
                                  row.Ig.ToString("N0"), row.Dcg.ToString("N0") };
                cx = x;
                for (int vi = 0; vi < colDefs.Length; vi++)
                {
                    // Only "right" is tested, so any other value falls through to the left branch.
                    // That branch passes the column width less 2 as its final argument, matching
                    // the 1-unit left inset.
                    string aln = colDefs[vi].Item3;
                    if (aln == "right")
                        PrintDraw.DrawText(c, cx + colW[vi] - 1, ry + 1.2, vals[vi], 9, "R");
                    else
                        PrintDraw.DrawText(c, cx + 1, ry + 1.2, vals[vi], 9, "L", 0, "", null, null, 0, colW[vi] - 2);
                    cx += colW[vi];
                }
            }

            // The note is drawn only when there are no rows, inside the single blank row reserved
            // by Math.Max(shown, 1).
            if (shown == 0)
                PrintDraw.DrawText(c, x, y + hH + 1.5, "  ※  해당 내역 없음", 9, "L");

            return y + tblH;
        }

        // ───── 현금출납 그리드 ─────
        private static double DrawHenGrid(Canvas c, double x, double y, double uw,
            List<IboHenRow> rows, int maxRows)
        {
            // This uses the same layout rules as DrawTxGrid, but with four columns and a centre
            // alignment. These widths already sum to 190, so the scale is exactly 1.
            var colDefs = new[]
            {
                ("계  정", 28.0, "center"),
                ("적  요", 100.0, "left"),
                ("입  금", 31.0, "right"),
                ("출  금", 31.0, "right"),
            };
            double natural = colDefs.Sum(a => a.Item2);
            double scale = uw / natural;
            var colW = colDefs.Select(c2 => c2.Item2 * scale).ToArray();
            // BuildPage passes maxRows 5, so a full table is 6.5 + 5×5.5 = 34 high.
            int shown = System.Math.Min(rows.Count, maxRows);
            double hH = 6.5, rowH = 5.5;
            double tblH = hH + rowH * System.Math.Max(shown, 1);

            PrintDraw.DrawRect(c, x, y, uw, tblH, STR_BOX);
            PrintDraw.DrawLine(c, x, y + hH, x + uw, y + hH, STR_THIN);
            double cx = x;
            for (int ci = 0; ci < colDefs.Length; ci++)
            {
                PrintDraw.DrawText(c, cx + colW[ci] / 2, y + 1.5, colDefs[ci].Item1,
                    9, "M", 0, "B");
                if (ci < colDefs.Length - 1)
                    PrintDraw.DrawLine(c, cx + colW[ci], y, cx + colW[ci], y + tblH, STR_THIN);
                cx += colW[ci];
            }

            for (int r = 0; r < shown; r++)
            {
                double ry = y + hH + rowH * r;
                PrintDraw.DrawLine(c, x, ry, x + uw, ry, STR_THIN);
                var row = rows[r];
                string[] vals = { row.CodeId, row.Jname, row.Ig.ToString("N0"), row.Tg.ToString("N0") };
                cx = x;
                for (int vi = 0; vi < colDefs.Length; vi++)
                {
                    string aln = colDefs[vi].Item3;
                    // The Ig and Tg amounts are right-aligned, CodeId is centred, and Jname is
                    // left-aligned with a width bound.
                    if (aln == "right")
                        PrintDraw.DrawText(c, cx + colW[vi] - 1, ry + 1.2, vals[vi], 9, "R");
                    else if (aln == "center")
                        PrintDraw.DrawText(c, cx + colW[vi] / 2, ry + 1.2, vals[vi], 9, "M");
                    else
                        PrintDraw.DrawText(c, cx + 1, ry + 1.2, vals[vi], 9, "L", 0, "", null, null, 0, colW[vi] - 2);
                    cx += colW[vi];
                }
            }

            if (shown == 0)
                PrintDraw.DrawText(c, x, y + hH + 1.5, "  ※  해당 내역 없음", 9, "L");

            return y + tblH;
        }

        // ───── 결재란 ─────
        private static void DrawApprovalBox(Canvas c, double x, double y, double uw)
        {
            var labels = new[] { "담  당", "주  임", "과  장", "부  장", "사  장" };
            // The box has five equal cells, each 190/5 = 38 wide. The labels occupy the top 5 of
            // the 18 height, leaving 13 blank below.
            double w = uw / labels.Length;
            PrintDraw.DrawRect(c, x, y, uw, 18, STR_BOX);
            for (int i = 0; i < labels.Length; i++)
            {
                double cx = x + w * i;
                PrintDraw.DrawLine(c, cx, y + 5, cx + w, y + 5, STR_THIN);
                PrintDraw.DrawText(c, cx + w / 2, y + 0.8, labels[i], 9, "M", 0, "B");
                // The outer rectangle supplies the last cell's right edge.
                if (i < labels.Length - 1)
                    PrintDraw.DrawLine(c, cx + w, y, cx + w, y + 18, STR_THIN);
            }
        }
    }
}
