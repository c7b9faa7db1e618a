/*
 * Renders the income statement held by PnlReportViewModel as an A4 portrait FixedDocument.
 * BuildLines flattens the section totals and the detail rows into one ordered list. Render splits
 * that list into pages of at most LiMax lines, and BuildPage draws each page on a canvas sized to
 * PrintMm.A4Portrait. Column positions come from the constants below, so ColW and the X offsets
 * must change together.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Alvolio.ERP.ViewModels.Report;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.Views.Report;

/// <summary>
/// 손익계산서 인쇄 페이지를 <see cref="FixedDocument"/>로 렌더.
/// 세로(A4 Portrait) 1단 × 13항목 표.
/// </summary>
public static class PnlPrintRenderer
{
    /// <summary>
    /// Row height; with LiMax rows the body runs from y 38 to 38 + 35 × 6 = 248.
    /// </summary>
    private const double Rh = 6;
    private const int LiMax = 35; // 페이지당 행수
    /// <summary>
    /// The widths sum to 170, so the table spans from Lx = 10 to 180.
    /// </summary>
    private static readonly double[] ColW = { 50, 30, 30, 30, 30 }; // 과목+당기금액+소계+전기금액+소계 = 170

    private const double Lx = 10;
    private const double Uw = 190;

    // 컬럼 x시작
    private const double XDg = 60;
    /// <summary>
    /// Each X start is Lx plus the widths before it: 10 + 50 = 60 for the current amount, 90 for
    /// its subtotal, and 120 and 150 for the prior term.
    /// </summary>
    private const double XDs = 90;
    private const double XJg = 120;
    private const double XJs = 150;

    /// <summary>손익계산서용 행 1개를 페이지 배분용으로 래핑.</summary>
    private record PnlLine(string Name, decimal DgAmt, decimal JgAmt, bool IsTotal);

    /// <summary>
    /// The list order is the print order: one total row per section, with the account rows of Ⅳ, Ⅵ
    /// and Ⅶ inserted after their heading and indented two spaces. The 13 total rows are always
    /// present, so the list is never empty.
    /// </summary>
    private static List<PnlLine> BuildLines(PnlReportViewModel vm)
    {
        var lines = new List<PnlLine>();

        void add(string name, decimal dg, decimal jg, bool isTotal = true)
            => lines.Add(new PnlLine(name, dg, jg, isTotal));
        void addDetail(string name, decimal dg, decimal jg)
            => lines.Add(new PnlLine(name, dg, jg, false));

        add("Ⅰ. 매 출 액", vm.Dg1, vm.Jg1);
        add("Ⅱ. 매 출 원 가", vm.Dg2, vm.Jg2);
        add("Ⅲ. 매 출 총 이 익", vm.Dg3, vm.Jg3);
        add("Ⅳ. 일 반 관 리 비", vm.Dg4, vm.Jg4);
        foreach (var a in vm.AdminRows)
            addDetail("  " + a.Name, a.DgAmt, a.JgAmt);
        add("Ⅴ. 영 업 이 익", vm.Dg5, vm.Jg5);
        add("Ⅵ. 영 업 외 수 익", vm.Dg6, vm.Jg6);
        foreach (var a in vm.NonOpIncRows)
            addDetail("  " + a.Name, a.DgAmt, a.JgAmt);
        add("Ⅶ. 영 업 외 비 용", vm.Dg7, vm.Jg7);
        foreach (var a in vm.NonOpExpRows)
            addDetail("  " + a.Name, a.DgAmt, a.JgAmt);
        add("Ⅷ. 경 상 손 익", vm.Dg8, vm.Jg8);
        add("Ⅸ. 특 별 이 익", vm.Dg9, vm.Jg9);
        add("Ⅹ. 특 별 손 실", vm.Dg10, vm.Jg10);
        add("ⅩⅠ. 법인세차감전순이익", vm.Dg11, vm.Jg11);
        add("ⅩⅡ. 법 인 세 비 용", vm.Dg12, vm.Jg12);
        add("ⅩⅢ. 당 기 순 이 익", vm.Dg13, vm.Jg13);

        return lines;
    }

    public static FixedDocument Render(PnlReportViewModel vm)
    {
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;

        var lines = BuildLines(vm);
        // 페이지별 라인 목록
        var pages = new List<List<PnlLine>>();
        var cur = new List<PnlLine>();
        int cnt = 0;

        foreach (var ln in lines)
        {
            // The break is checked before adding, so a page holds at most LiMax lines and none is
            // empty; for example, 40 lines give pages of 35 and 5, and exactly 35 lines give one
            // page.
            if (cnt >= LiMax)
            {
                pages.Add(cur);
                cur = new List<PnlLine>();
                cnt = 0;
            }
            cur.Add(ln);
            cnt++;
        }
        pages.Add(cur); // 마지막 페이지

        int total = pages.Count;
        for (int p = 0; p < total; p++)
        {
            var page = BuildPage(vm, pages[p], p + 1, total);
            // In code, a FixedPage is attached to PageContent through IAddChild before the content
            // is added to the document.
            var pc = new PageContent();
            ((System.Windows.Markup.IAddChild)pc).AddChild(page);
            doc.Pages.Add(pc);
        }

        return doc;
    }

    private static FixedPage BuildPage(PnlReportViewModel vm, List<PnlLine> lines, int pageNo, int totalPages)
    {
        var page = new FixedPage { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
        var canvas = new Canvas { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
        page.Children.Add(canvas);

        // 제목: 손익계산서
        PrintDraw.DrawFormTitle(canvas, Lx, Uw, 9, "손  익  계  산  서", 16, "B");

        // 당기/전기 기간
        string curPeriod = $"{vm.CurStart:yyyy-MM-dd} ~ {vm.CurEnd:yyyy-MM-dd}";
        string prvPeriod = $"{vm.PrevStart:yyyy-MM-dd} ~ {vm.PrevEnd:yyyy-MM-dd}";
        PrintDraw.DrawText(canvas, Lx, 21, $"당기(제{vm.CurTerm}기): {curPeriod}", 9, "L");
        PrintDraw.DrawText(canvas, 105, 21, $"전기(제{vm.PrevTerm}기): {prvPeriod}", 9, "L");

        // 오른쪽 Page 번호
        PrintDraw.DrawText(canvas, 170, 27, $"Page {pageNo} / {totalPages}", 9, "R");

        // 표 헤더 y시작=32
        double hy = 32;
        // The headers name both terms by number; for example, a CurTerm of 5 gives 제5기(당기).
        var hdrLabels = new[] { "과 목", $"제{vm.CurTerm}기(당기) 금액", "소 계", $"제{vm.PrevTerm}기(전기) 금액", "소 계" };
        var hdrWidths = new double[] { 3, 1, 2 };
        PrintDraw.DrawBoxB(canvas, Lx, hy, Rh, 1, hdrWidths, ColW, hdrLabels, 9);

        // 본문
        hy += Rh;
        double y0 = hy;
        int li = 0;
        foreach (var ln in lines)
        {
            // Each line sits one row height below the previous one, with text inset 1.2 from the
            // row top and 1 from the column's left edge, and given the column width minus 2.
            double ry = y0 + li * Rh;
            // Total rows are bold and show their amount in both the amount and subtotal columns
            // with #,##0, so zero prints as 0; detail rows fill only the amount column, via
            // PrintAmount.NumOrBlank.
            string bold = ln.IsTotal ? "B" : "";

            // 과목명
            PrintDraw.DrawText(canvas, Lx + 1, ry + 1.2, ln.Name, 9, "L", 0, bold, null, null, 0, ColW[0] - 2);

            // 당기 금액
            string dgPrint = ln.IsTotal ? ln.DgAmt.ToString("#,##0")
                : PrintAmount.NumOrBlank(ln.DgAmt);
            PrintDraw.DrawText(canvas, XDg + 1, ry + 1.2, dgPrint, 9, "R", 0, bold, null, null, 0, ColW[1] - 2);
            // 당기 소계
            if (ln.IsTotal)
                PrintDraw.DrawText(canvas, XDs + 1, ry + 1.2, ln.DgAmt.ToString("#,##0"), 9, "R", 0, bold, null, null, 0, ColW[2] - 2);

            // 전기 금액
            string jgPrint = ln.IsTotal ? ln.JgAmt.ToString("#,##0")
                : PrintAmount.NumOrBlank(ln.JgAmt);
            PrintDraw.DrawText(canvas, XJg + 1, ry + 1.2, jgPrint, 9, "R", 0, bold, null, null, 0, ColW[3] - 2);
            // 전기 소계
            if (ln.IsTotal)
                PrintDraw.DrawText(canvas, XJs + 1, ry + 1.2, ln.JgAmt.ToString("#,##0"), 9, "R", 0, bold, null, null, 0, ColW[4] - 2);

            li++;
        }

        // 본문 박스 그리기 (LiMax 행수까지)
        double[] bodyWidths = { 2, 0.5, 1 };
        // The unlabelled body grid is always drawn for LiMax rows, so a short last page still
        // shows 35 ruled rows.
        PrintDraw.DrawBoxB(canvas, Lx, y0, Rh, LiMax, bodyWidths, ColW,
            new string[ColW.Length], 9);

        // 인쇄일시 footer
        PrintDraw.DrawText(canvas, Lx, 292, "인쇄일: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"), 8, "L");

        return page;
    }
}
