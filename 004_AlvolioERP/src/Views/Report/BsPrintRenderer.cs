/*
 * Turns a BsReportViewModel into a paged A4 portrait FixedDocument for the balance sheet.
 * BuildLines flattens the view model's section totals and detail rows into one ordered list of
 * BsLine. Render cuts that list into chunks of LiMax lines, and BuildPage draws each chunk onto
 * its own canvas with title, period text, column header and grid. The page count is fixed before
 * any page is drawn, because every page prints "Page n / total".
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Alvolio.ERP.ViewModels.Report;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.Views.Report
{
    /// <summary>
    /// 대차대조표 인쇄 렌더러
    /// </summary>
    public static class BsPrintRenderer
    {
        private const double Rh = 6d;          // 행 높이 (mm)
        /// <summary>
        /// This is also the number of grid rows BuildPage always draws, so every page has the same
        /// height however few lines it holds.
        /// </summary>
        private const int LiMax = 35;          // 페이지당 행 수
        private const double Lx = 10d;         // 왼쪽 여백
        private const double Uw = 190d;        // 유효 폭

        // 컬럼 x 좌표
        private const double XDg = 60d;        // 당기 금액
        private const double XDs = 90d;        // 당기 (합계)
        private const double XJg = 120d;       // 전기 금액
        private const double XJs = 150d;       // 전기 (합계)
        /// <summary>
        /// The X constants above are Lx plus the running sum of these widths, e.g. 10 + 50 = 60 for
        /// XDg and 60 + 30 = 90 for XDs, so each amount starts at the left edge of its cell.
        /// </summary>
        private static readonly double[] ColW = { 50d, 30d, 30d, 30d, 30d };

        /// <summary>
        /// One printed row; IsTotal makes it bold and repeats its amounts in the XDs and XJs
        /// columns.
        /// </summary>
        private record BsLine(string Name, decimal DgAmt, decimal JgAmt, bool IsTotal);

        // ── 메인 진입점 ──
        public static FixedDocument Render(BsReportViewModel vm)
        {
            var doc = new FixedDocument();
            doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;

            var lines = BuildLines(vm);

            // 페이지 분리
            var pages = new List<List<BsLine>>();
            var cur = new List<BsLine>();
            int lineNo = 0;
            foreach (var ln in lines)
            {
                // A chunk that already holds LiMax lines is closed before the next line is added,
                // so 80 lines give pages of 35, 35 and 10.
                if (lineNo >= LiMax) { pages.Add(cur); cur = new(); lineNo = 0; }
                cur.Add(ln); lineNo++;
            }
            // The last chunk is always added, so even an empty line list still yields one page.
            pages.Add(cur);

            int totalPages = pages.Count;
            for (int p = 0; p < totalPages; p++)
            {
                // p + 1 makes page numbers 1-based for the "Page n / total" text.
                var fp = BuildPage(vm, pages[p], p + 1, totalPages);
                var pageContent = new PageContent();
                ((System.Windows.Markup.IAddChild)pageContent).AddChild(fp);
                // Pages print in the order they are added here.
                doc.Pages.Add(pageContent);
            }
            return doc;
        }

        // ── 라인 빌드 ──
        private static List<BsLine> BuildLines(BsReportViewModel vm)
        {
            var lines = new List<BsLine>();

            // Ⅰ. 유동자산
            Add(lines, "Ⅰ. 유 동 자 산", vm.Dg11, vm.Jg11, true);
            // Each section adds its bold total line before its detail rows, so the total heads the
            // accounts under it, and the two-space prefix indents the detail names.
            foreach (var r in vm.DetailRows11) AddDetail(lines, "  " + r.Name1, r.DgAmt, r.JgAmt);

            // Ⅱ. 투자와기타자산
            Add(lines, "Ⅱ. 투자와기타자산", vm.Dg12, vm.Jg12, true);
            foreach (var r in vm.DetailRows12) AddDetail(lines, "  " + r.Name1, r.DgAmt, r.JgAmt);

            // Ⅲ. 고정자산
            Add(lines, "Ⅲ. 고 정 자 산", vm.Dg13, vm.Jg13, true);
            foreach (var r in vm.DetailRows13) AddDetail(lines, "  " + r.Name1, r.DgAmt, r.JgAmt);

            // Ⅳ. 이연자산
            Add(lines, "Ⅳ. 이 연 자 산", vm.Dg14, vm.Jg14, true);
            foreach (var r in vm.DetailRows14) AddDetail(lines, "  " + r.Name1, r.DgAmt, r.JgAmt);

            Add(lines, "자 산 총 계", vm.Dg5, vm.Jg5, true);

            // 부채
            Add(lines, "Ⅰ. 유 동 부 채", vm.Dg21, vm.Jg21, true);
            foreach (var r in vm.DetailRows21) AddDetail(lines, "  " + r.Name1, r.DgAmt, r.JgAmt);

            Add(lines, "Ⅱ. 고 정 부 채", vm.Dg22, vm.Jg22, true);
            foreach (var r in vm.DetailRows22) AddDetail(lines, "  " + r.Name1, r.DgAmt, r.JgAmt);

            Add(lines, "Ⅲ. 이 연 부 채", vm.Dg23, vm.Jg23, true);
            foreach (var r in vm.DetailRows23) AddDetail(lines, "  " + r.Name1, r.DgAmt, r.JgAmt);

            Add(lines, "부 채 총 계", vm.Dg9, vm.Jg9, true);

            // 자본
            Add(lines, "Ⅰ. 자 본 금", vm.Dg31, vm.Jg31, true);
            foreach (var r in vm.DetailRows31) AddDetail(lines, "  " + r.Name1, r.DgAmt, r.JgAmt);

            Add(lines, "Ⅱ. 자 본 잉 여 금", vm.Dg32, vm.Jg32, true);
            foreach (var r in vm.DetailRows32) AddDetail(lines, "  " + r.Name1, r.DgAmt, r.JgAmt);

            // This section takes its totals from Dg17/Jg17 and its details from DetailRows33.
            Add(lines, "Ⅲ. 이익잉여금합계", vm.Dg17, vm.Jg17, true);
            foreach (var r in vm.DetailRows33) AddDetail(lines, "  " + r.Name1, r.DgAmt, r.JgAmt);

            Add(lines, "자 본 총 계", vm.Dg18, vm.Jg18, true);
            // The sheet ends with the liabilities-and-equity line, placed after the equity total.
            Add(lines, "부채와자본총계", vm.Dg19, vm.Jg19, true);

            return lines;
        }

        private static void Add(List<BsLine> list, string name, decimal dg, decimal jg, bool isTotal)
            => list.Add(new BsLine(name, dg, jg, isTotal));

        private static void AddDetail(List<BsLine> list, string name, decimal dg, decimal jg)
            => list.Add(new BsLine(name, dg, jg, false));

        // ── 페이지 빌드 ──
        private static FixedPage BuildPage(BsReportViewModel vm,
            List<BsLine> lines, int pageNo, int totalPages)
        {
            var fp = new FixedPage { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
            var c = new Canvas { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
            fp.Children.Add(c);

            // 타이틀
            PrintDraw.DrawFormTitle(c, Lx, Uw, 9, "대  차  대  조  표", 16, "B");

            // 기간 + 페이지
            var period = $"제{vm.CurTerm}기 {vm.CurDate:yyyy-MM-dd} 현재";
            var prev = $"제{vm.PrevTerm}기 {vm.PrevDate:yyyy-MM-dd} 현재";
            PrintDraw.DrawText(c, Lx, 21, period, 9, "L");
            PrintDraw.DrawText(c, 105, 21, prev, 9, "L");
            PrintDraw.DrawText(c, 170, 27, $"Page {pageNo} / {totalPages}", 9, "R");

            // 컬럼 헤더
            double y = 32;
            string[] headers = { "과 목",
                $"제{vm.CurTerm}기(당기)", "금 액",
                $"제{vm.PrevTerm}기(전기)", "금 액" };
            double[] hw = { 3, 1, 2 };
            PrintDraw.DrawBoxB(c, Lx, y, Rh, 1, hw, ColW, headers, 9, "");
            y += Rh;

            // 데이터 행
            double dy = y;
            int i = 0;
            foreach (var ln in lines)
            {
                // Rows start at dy = 38 (header at 32 plus Rh) and step by Rh, so line i sits at
                // 38 + 6i mm and the 35th line at 242. Text is set 1.2 mm down inside its cell.
                double ry = dy + i * Rh;
                string fw = ln.IsTotal ? "B" : "";

                // 과목
                PrintDraw.DrawText(c, Lx + 1, ry + 1.2, ln.Name, 9, "L", 0, fw,
                    boxW: ColW[0] - 2);

                // 당기 금액
                string dgLbl = ln.IsTotal
                    ? ln.DgAmt.ToString("#,##0")
                    : PrintAmount.NumOrBlank(ln.DgAmt);
                // Totals are always formatted with #,##0, so a zero total prints as 0. Detail
                // amounts go through PrintAmount.NumOrBlank. maxWidth keeps the text 2 mm narrower
                // than its 30 mm cell.
                PrintDraw.DrawText(c, XDg + 1, ry + 1.2, dgLbl, 9, "R", 0, fw,
                    boxW: ColW[1] - 2);
                // Only total lines repeat the amount in the XDs column, so detail lines show a
                // single figure.
                if (ln.IsTotal)
                    PrintDraw.DrawText(c, XDs + 1, ry + 1.2, ln.DgAmt.ToString("#,##0"), 9, "R", 0, fw,
                        boxW: ColW[2] - 2);

                // 전기 금액
                string jgLbl = ln.IsTotal
                    ? ln.JgAmt.ToString("#,##0")
                    : PrintAmount.NumOrBlank(ln.JgAmt);
                PrintDraw.DrawText(c, XJg + 1, ry + 1.2, jgLbl, 9, "R", 0, fw,
                    boxW: ColW[3] - 2);
                // The prior-period amounts follow the same rule at XJg and, for totals, XJs.
                if (ln.IsTotal)
                    PrintDraw.DrawText(c, XJs + 1, ry + 1.2, ln.JgAmt.ToString("#,##0"), 9, "R", 0, fw,
                        boxW: ColW[4] - 2);

                i++;
            }

            // 테두리 그리기 (행)
            double[] rw = { 2, 0.5, 1 };
            // The grid is always LiMax rows tall, so the last page keeps empty bordered rows below
            // its final line.
            PrintDraw.DrawBoxB(c, Lx, dy, Rh, LiMax, rw, ColW, new string[ColW.Length], 9, "");

            // 인쇄일
            PrintDraw.DrawText(c, Lx + Uw, 292, "인쇄일: " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm"), 8, "R");

            return fp;
        }
    }
}
