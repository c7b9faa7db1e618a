/*
 * Runs the income/expense report page and renders its rows as A4 portrait pages. Print copies the
 * view's rows, PlanGroupPages splits them into pages, and BuildPage draws each page onto a fixed
 * grid of RowsPerPage lines. Render numbers pages from 1 and marks the last page, so every earlier
 * page carries a continuation box. Rows must carry GroupKey, IsSubtotal, Jdate, Jeok, Ig, Tg and
 * Bigo columns, which both the planner and the page builder read by name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Report;
using Alvolio.ERP.Views.Common;
using Alvolio.ERP.Views.Doc;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.Views.Report;

//=======================================================================
// 수입/지출 보고서 화면 코드비하인드 — 버튼 핸들러
//=======================================================================
public partial class GejungReportPage : UserControl
{
    public GejungReportPage()
    {
        InitializeComponent();
        // Besides print and close, F8 is bound here and routes to Excel_Click, which only shows an
        // information message.
        PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.F9: Print_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                case Key.F8: Excel_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                case Key.F12: CloseBtn_Click(this, new RoutedEventArgs()); e.Handled = true; break;
            }
        };
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not GejungReportViewModel vm) return;
        if (vm.RowsView == null || vm.RowsView.Count == 0)
        {
            MessageBox.Show("먼저 조회를 실행하세요.", "인쇄", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        string rangeText = $"{vm.StartDate:yyyy-MM-dd} ~ {vm.EndDate:yyyy-MM-dd}";
        // Goes straight to a preview window; this page has no print option dialog.
        var doc = GejungPrintRenderer.Render(vm.RowsView, vm.ReportTitle, rangeText);
        var win = new PrintPreviewWindow(doc, vm.ReportTitle, null, null, null)
        { Owner = Window.GetWindow(this) };
        win.Show();
    }

    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("엑셀 저장은 다음 단계에서 제공됩니다.", "Excel", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        var mainVm = (Window.GetWindow(this) as FrameworkElement)?.DataContext as MainViewModel;
        var tab    = mainVm?.SelectedTab;
        if (tab != null && mainVm != null)
            mainVm.CloseTabCommand.Execute(tab);
    }
}

//=======================================================================
// 수입/지출 보고서 인쇄 Renderer — 그룹 단위 페이지 분할
//=======================================================================
public static class GejungPrintRenderer
{
    // 페이지당 고정 행 수
    private const int RowsPerPage = 36;

    public static FixedDocument Render(DataView rowsView, string reportTitle, string rangeText)
    {
        var doc = new FixedDocument();
        // The paginator's page size matches the size each FixedPage gets in BuildPage; both use
        // PrintMm.A4Portrait.
        doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;

        // Copied into a list because the planner needs Count and sublists; enumerating the
        // DataView follows its current sort and filter.
        var all = new List<DataRowView>();
        foreach (DataRowView drv in rowsView)
            all.Add(drv);

        var groups = PlanGroupPages(all);

        for (int pageIdx = 0; pageIdx < groups.Count; pageIdx++)
        {
            var rows = groups[pageIdx];
            // Controls the continuation box; a single-page report counts as last and gets none.
            bool isLast = (pageIdx == groups.Count - 1);
            var page = BuildPage(rows, reportTitle, rangeText, pageIdx + 1, isLast);
            var pc = new PageContent();
            ((System.Windows.Markup.IAddChild)pc).AddChild(page);
            doc.Pages.Add(pc);
        }
        return doc;
    }

    // 그룹 우선 배치, 초과 시 중간분할
    private static List<List<DataRowView>> PlanGroupPages(List<DataRowView> all)
    {
        var pages = new List<List<DataRowView>>();
        // An empty view yields no pages, so Render returns a document with zero pages.
        if (all.Count == 0) return pages;

        var current = new List<DataRowView>();
        string lastGroup = "";
        pages.Add(current);

        foreach (var drv in all)
        {
            // A null GroupKey becomes an empty string; IsSubtotal counts only when it is a boolean
            // true, so DBNull reads as a normal row.
            string gk = drv["GroupKey"]?.ToString() ?? "";
            bool isSub = drv["IsSubtotal"] is bool b && b;

            // A detail row whose key differs from the previous detail row's starts a new page, but
            // the very first row never does because lastGroup is still unset; subtotals never
            // break, e.g. A, A, subtotal, B puts the first three on page 1 and starts page 2 at B.
            if (!isSub && gk != lastGroup && lastGroup != "" && current.Count > 0)
            {
                current = new List<DataRowView>();
                pages.Add(current);
            }

            current.Add(drv);

            // Caps each page at RowsPerPage, so a group of 50 detail rows fills 36 on one page and
            // continues with 14 on the next.
            if (current.Count >= RowsPerPage)
            {
                current = new List<DataRowView>();
                pages.Add(current);
            }

            // Subtotals leave lastGroup unchanged, so the row after a subtotal is compared with
            // the group that subtotal closed.
            if (!isSub)
                lastGroup = gk;
        }

        // Removes the empty page left when the final row filled a page exactly, so 36 rows give
        // one page, not two.
        if (pages.Count > 0 && pages[pages.Count - 1].Count == 0)
            pages.RemoveAt(pages.Count - 1);

        return pages;
    }

    private static FixedPage BuildPage(List<DataRowView> rows, string reportTitle,
        string rangeText, int pageNo, bool isLastPage)
    {
        var page = new FixedPage
        {
            Width  = PrintMm.A4Portrait.Width,
            Height = PrintMm.A4Portrait.Height,
        };
        // Everything is drawn on one canvas of page size in PrintDraw's units, with a left margin
        // of 10 and a content width of 190 that equals the sum of the column widths.
        var cv = new Canvas { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
        page.Children.Add(cv);

        // 출력 컬럼: 일자/적요/수입/지출/비고
        double[] colWidths = { 24, 70, 32, 32, 32 };
        // The four arrays are parallel by index (widths, alignment, header text, source column),
        // so changing one column means changing all four.
        string[] align = { "left", "left", "right", "right", "left" };
        string[] headers = { "일  자", "적  요", "수  입", "지  출", "비  고" };
        string[] fieldMap = { "Jdate", "Jeok", "Ig", "Tg", "Bigo" };

        PrintDraw.DrawFormTitle(cv, 10, 190, 9, reportTitle, 16, "B");
        PrintDraw.DrawText(cv, 10, 29, rangeText, 10, "L");
        PrintDraw.DrawText(cv, 170, 29, $"Page = {pageNo}", 10, "R");

        // 표 헤더
        double top = 34;
        double[] headerH = { 3, 1, 2 };
        // The header is a single row 6 high at top 34, so data rows start at 40.
        PrintDraw.DrawBoxB(cv, 10, top, 6, 1, headerH, colWidths, headers, 9);
        top += 6;

        double rowsTop = top;
        const double rowH = 6;
        int rowIdx = 0;

        foreach (var row in rows)
        {
            bool isSub = row["IsSubtotal"] is bool b && b;
            // Rows stack 6 apart from rowsTop, e.g. the 36th row (index 35) sits at 40 + 35 × 6 =
            // 250 and ends at 256.
            double y = rowsTop + rowIdx * rowH;

            double x = 10;
            for (int i = 0; i < fieldMap.Length; i++)
            {
                string val = "";
                var raw = row[fieldMap[i]];
                // Null and DBNull values print as blank.
                if (raw != null && raw != DBNull.Value)
                {
                    // Only decimal values in Ig and Tg go through the amount formatter, and a zero
                    // amount prints blank; every other value falls back to ToString.
                    if ((fieldMap[i] == "Ig" || fieldMap[i] == "Tg") && raw is decimal dec)
                        val = dec != 0 ? PrintAmount.NumOrBlank(dec) : "";
                    else
                        val = raw.ToString() ?? "";
                }

                // Maps the alignment words to PrintDraw's R/M/L codes; center maps to M, though no
                // column uses it here.
                string al = align[i] == "right" ? "R" : align[i] == "center" ? "M" : "L";
                // Text is inset by 1 and limited to the column width minus 2 so it stays inside
                // the cell lines; subtotal rows print bold.
                PrintDraw.DrawText(cv, x + 1, y + 1.2, val, 8.5, al, fontBIU: isSub ? "B" : "", boxW: colWidths[i] - 2);
                x += colWidths[i];
            }
            rowIdx++;
        }

        // 고정 RowsPerPage행 그리드 — 부족한 줄은 빈 행으로
        var emptyCells = new string[colWidths.Length];
        // The ruled grid is drawn after the text and always for RowsPerPage rows, so a short page
        // still shows empty lines down to the same bottom edge.
        PrintDraw.DrawBoxB(cv, 10, rowsTop, 6, RowsPerPage, new[] { 2d, 0.5d, 1d }, colWidths, emptyCells, 8.5);

        // 그룹 중간분할 시 '다음 페이지 계속' 안내 (마지막 페이지 제외)
        if (!isLastPage)
        {
            // 216 equals RowsPerPage × rowH (36 × 6), so the box sits one unit below the grid at
            // 257; changing either value requires changing this constant too.
            double boxTop = rowsTop + 216 + 1;
            PrintDraw.DrawBoxB(cv, 10, boxTop, 6, 1, new[] { 3d, 1d, 1d }, new[] { 190d }, new[] { "※ 다 음 페 이 지 계 속 ※" }, 9);
        }

        // Stamps the time the document was rendered, not the time it is sent to a printer.
        PrintDraw.DrawText(cv, 200, 294, $"인쇄일: {DateTime.Now:yyyy-MM-dd HH:mm}", 8, "R");
        return page;
    }
}
