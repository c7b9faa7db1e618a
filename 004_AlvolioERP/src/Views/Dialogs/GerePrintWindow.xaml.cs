/*
 * Loads the register's code bounds and category list when the window opens. On print or export it
 * runs one filtered, sorted query and renders the rows with one of three column sets. Printing
 * goes through FillByGroup, which turns a layout's columns into pixel widths and builds a header
 * drawing kept outside the table. It stores that drawing and its page offset in fields that
 * Print_Click then hands to the preview, so a layout must be built before those fields are read.
 * Export reuses the same query and passes matching column sets to ExcelExportService.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ClosedXML.Excel;
using Microsoft.Win32;
using Alvolio.ERP.Services;
using Alvolio.ERP.Views.Doc;

namespace Alvolio.ERP.Views.Dialogs;

/// <summary>
/// 거래처 등록대장 인쇄·엑셀출력 모달.
/// </summary>
public partial class GerePrintWindow : Window
{
    /// <summary>
    /// Category code/name pairs in gcode order. Entry i matches item i in both category combos, and
    /// QueryDataAsync relies on that to turn a selected index back into a code.
    /// </summary>
    private readonly List<(string Name, string Code)> _gegu = new();
    /// <summary>
    /// Set by the most recent FillByGroup call and read by Print_Click right after the layout is
    /// built; null until a layout has been built.
    /// </summary>
    private DrawingGroup? _repeatHeader;
    private Point _repeatHeaderOffset;

    public GerePrintWindow()
    {
        InitializeComponent();

        // LoadAsync catches its own query failures, so this fire-and-forget handler does not
        // surface them.
        Loaded += async (_, _) => await LoadAsync();
        PreviewKeyDown += (_, e) =>
        {
            // PreviewKeyDown runs before the focused control sees the key, so the shortcuts work
            // from inside the text boxes and combos; setting Handled stops the key from reaching
            // that control.
            if (e.Key == Key.F9) { Print_Click(this, new RoutedEventArgs()); e.Handled = true; }
            else if (e.Key == Key.F8) { Excel_Click(this, new RoutedEventArgs()); e.Handled = true; }
            else if (e.Key == Key.F12) { Close(); e.Handled = true; }
        };
    }

    /// <summary>초기 등록번호 min/max·구분명(gegu) 로드.</summary>
    private async System.Threading.Tasks.Task LoadAsync()
    {
        try
        {
            var dt = await CalrirenDB.DtAsync("SELECT MIN(code) AS mn, MAX(code) AS mx FROM gere");
            // Prefills the range with the lowest and highest existing codes, so the default range
            // covers the whole register.
            if (dt.Rows.Count > 0)
            {
                TxtCodeFrom.Text = Calriren.CalrirenNull(dt.Rows[0]["mn"]);
                TxtCodeTo.Text = Calriren.CalrirenNull(dt.Rows[0]["mx"]);
            }
        }
        catch { /* 대상 테이블 미존재 시 공백 유지 */ }

        try
        {
            var dt = await CalrirenDB.DtAsync("SELECT gcode, gname FROM gegu ORDER BY gcode");
            foreach (DataRow r in dt.Rows)
                _gegu.Add((Name: Calriren.CalrirenNull(r["gname"]), Code: Calriren.CalrirenNull(r["gcode"])));
            foreach (var g in _gegu)
            {
                CboGubunFrom.Items.Add(g.Name);
                CboGubunTo.Items.Add(g.Name);
            }
            // Defaults the category range from the first to the last loaded category, which covers
            // every category because the list is in gcode order.
            if (_gegu.Count > 0)
            {
                CboGubunFrom.SelectedIndex = 0;
                CboGubunTo.SelectedIndex = _gegu.Count - 1;
            }
        }
        catch { /* gegu 없을 시 빈 콤보 */ }
    }

    /// <summary>등록번호/구분 범위 조건으로 조회.</summary>
    private async System.Threading.Tasks.Task<DataTable> QueryDataAsync()
    {
        string where;
        (string, object)[] prms = Array.Empty<(string, object)>();
        // OptCode and OptGubun share a radio group, so the else branch is the category-range mode.
        if (OptCode.IsChecked == true)
        {
            long from = Calriren.CalrirenInt(TxtCodeFrom.Text);
            long to = Calriren.CalrirenInt(TxtCodeTo.Text);
            // When both bounds come out as zero, the upper bound is widened to long.MaxValue,
            // giving BETWEEN 0 AND 9223372036854775807.
            if (from == 0 && to == 0) to = long.MaxValue;
            where = $"WHERE G.code BETWEEN {from} AND {to}";
        }
        else
        {
            // A missing or out-of-range selection falls back to the literal "000" for the lower
            // bound and "999" for the upper bound.
            string gfrom = (CboGubunFrom.SelectedIndex >= 0 && CboGubunFrom.SelectedIndex < _gegu.Count)
                ? _gegu[CboGubunFrom.SelectedIndex].Code : "000";
            string gto = (CboGubunTo.SelectedIndex >= 0 && CboGubunTo.SelectedIndex < _gegu.Count)
                ? _gegu[CboGubunTo.SelectedIndex].Code : "999";
            where = "WHERE G.gcode BETWEEN @gfrom AND @gto";
            prms = new (string, object)[] { ("@gfrom", gfrom), ("@gto", gto) };
        }

        // Grouping puts gcode first so each category's rows are contiguous, which FillByGroup's
        // change detection needs. For example, grouping with name order gives "G.gcode, G.name";
        // no grouping with code order gives just "G.code".
        string order = (ChkGroupByGubun.IsChecked == true ? "G.gcode, " : "")
                       + (OrdName.IsChecked == true ? "G.name" : "G.code");

        // The LEFT JOIN keeps partners whose gcode has no gegu row; their gname is then null.
        return await CalrirenDB.DtAsync($"SELECT G.*, E.gname FROM gere AS G LEFT JOIN gegu AS E ON G.gcode = E.gcode {where} ORDER BY {order}", prms);
    }

    /// <summary>
    /// Query, then an empty check, then layout build, then preview. The layout must be built before
    /// the preview is constructed, because building it fills _repeatHeader and _repeatHeaderOffset.
    /// </summary>
    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        DataTable dt;
        try
        {
            dt = await QueryDataAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("자료 조회 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (dt.Rows.Count == 0)
        {
            MessageBox.Show("해당되는 자료가 없습니다.", "인쇄", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Any index other than 1 or 2, including -1 for no selection, falls back to layout A.
        FlowDocument doc = CboFormat.SelectedIndex switch
        {
            1 => BuildLayoutB(dt),
            2 => BuildLayoutC(dt),
            _ => BuildLayoutA(dt),
        };

        new PrintPreviewWindow(doc, "거래처 인쇄자료", null, $"총 {dt.Rows.Count}건", _repeatHeader, _repeatHeaderOffset) { Owner = this }.ShowDialog();
    }

    /// <summary>구분(gcode) 그룹핑 공용 골격. 반복 헤더 드로잉을 만들고 표 행을 채운다.</summary>
    private FlowDocument FillByGroup(FlowDocument doc, DataTable dt, bool landscape, string title, string leftSub, string rightSub,
                                     double baseFont, double minFont, ColDef[] cols)
    {
        // Splits the column definitions into parallel arrays indexed by column, the form the
        // ReportService helpers take.
        int nCols = cols.Length;
        double[] ratios = new double[nCols];
        string[] headers = new string[nCols];
        TextAlignment[] aligns = new TextAlignment[nCols];
        for (int ci = 0; ci < nCols; ci++) { ratios[ci] = cols[ci].Ratio; headers[ci] = cols[ci].Header; aligns[ci] = cols[ci].Align; }

        bool groupByGubun = ChkGroupByGubun.IsChecked == true;
        // Cell text is extracted up front in dt.Rows order, and the later loop walks the same
        // order with rowIdx to pick each row's cells.
        var sourceData = new List<string[]>(dt.Rows.Count);
        foreach (DataRow r in dt.Rows)
        {
            var arr = new string[nCols];
            for (int i = 0; i < nCols; i++) arr[i] = cols[i].Extractor(r) ?? "";
            sourceData.Add(arr);
        }

        // 페이지 폭 및 비율 기반 픽셀 폭 산출.
        double usableW = ReportService.UsableWidthPx(landscape, 10);
        double totalRatio = 0;
        foreach (var r in ratios) totalRatio += r;
        var widths = new double[nCols];
        // Each width is its share of the page width. Layout A's ratios sum to 97, so with 970 px
        // usable the 거래처명 column (23) gets 230 px. totalTableW then adds back up to the usable
        // width.
        for (int i = 0; i < nCols; i++) widths[i] = usableW * ratios[i] / totalRatio;
        double totalTableW = 0;
        foreach (var w in widths) totalTableW += w;

        // 반복 헤더 드로잉을 미리 계산한다.
        _repeatHeader = ReportService.BuildRepeatingHeaderDrawing(totalTableW, title, leftSub, rightSub,
                                           widths, headers, aligns, baseFont, minFont, out double headerHeightPx);
        // The offset is taken before the padding grows below, so the header sits at the original
        // top-left and the table starts headerHeightPx lower.
        _repeatHeaderOffset = new System.Windows.Point(doc.PagePadding.Left, doc.PagePadding.Top);
        // 헤더 높이만큼 상단 여백 확보.
        doc.PagePadding = new System.Windows.Thickness(doc.PagePadding.Left, doc.PagePadding.Top + headerHeightPx,
                                                        doc.PagePadding.Right, doc.PagePadding.Bottom);

        // The table gets no header row of its own, because the column headers are in the separate
        // drawing handed to the preview.
        var table = ReportService.BuildTablePxNoHeader(widths, baseFont);
        doc.Blocks.Add(table);

        // Starts as null so the first row always counts as a category change.
        string? prevGubun = null;
        int rowIdx = 0;
        foreach (DataRow r in dt.Rows)
        {
            string gubun = Calriren.CalrirenNull(r["gcode"]);
            // A header row is added only when gcode differs from the previous row's, so it relies
            // on the gcode-first ordering from QueryDataAsync. Without that ordering, one category
            // could get several headers.
            if (groupByGubun && gubun != prevGubun)
            {
                prevGubun = gubun;
                // Rows with an empty gcode still update prevGubun but get no header row.
                if (!string.IsNullOrEmpty(gubun))
                {
                    string gname = dt.Columns.Contains("gname") ? Calriren.CalrirenNull(r["gname"]) : "";
                    // For gcode K with name N the label is "▣ [K] N"; without a name it is "▣
                    // [K]".
                    string gr = string.IsNullOrEmpty(gname) ? $"▣ [{gubun}]" : $"▣ [{gubun}] {gname}";
                    ReportService.AddSpanRow(table, gr, baseFont, true);
                }
            }
            // Category rows do not advance rowIdx, so sourceData stays aligned with data rows
            // only. The layout's base and minimum font sizes are passed along.
            ReportService.AddRowAutoFit(table, sourceData[rowIdx], widths, aligns, baseFont, minFont);
            rowIdx++;
        }

        ReportService.FinalizeTableOuter(table);
        return doc;
    }

    /// <summary>열 정의 (헤더/비율/정렬/추출 함수/확장 허용).</summary>
    private record ColDef(string Header, double Ratio, TextAlignment Align,
                          Func<DataRow, string> Extractor, bool AllowExpand = false);

    /// <summary>A. 1줄 간단: 코드/거래처명/전화번호/핸드폰/주소/구분.</summary>
    private FlowDocument BuildLayoutA(DataTable dt)
    {
        // Portrait, and FillByGroup below is also told portrait, so the computed usable width
        // matches this page.
        var doc = ReportService.NewDoc(false, 12);
        return FillByGroup(doc, dt, false, "거 래 처 등 록 대 장", $"{DateTime.Now:yyyy-MM-dd}  출력", $"총 {dt.Rows.Count}건", 11, 7,
            new[]
            {
                new ColDef("코드", 7, TextAlignment.Right, r => Calriren.CalrirenNull(r["code"])),
                new ColDef("거래처명", 23, TextAlignment.Left,   r => Calriren.CalrirenNull(r["name"]), AllowExpand: true),
                new ColDef("전화번호", 16, TextAlignment.Center, r => Calriren.CalrirenNull(r["tel"])),
                new ColDef("핸드폰", 16, TextAlignment.Center, r => Calriren.CalrirenNull(r["htel"])),
                new ColDef("주  소", 28, TextAlignment.Left,   r => Calriren.CalrirenNull(r["juso"]), AllowExpand: true),
                new ColDef("구분", 7, TextAlignment.Center, r => Calriren.CalrirenNull(r["gcode"])),
            });
    }

    /// <summary>B. 가로 상세: 코드/구분/거래처명/전화/핸드폰/FAX/주소/사업자/대표자/업태/업종/사업장.</summary>
    private FlowDocument BuildLayoutB(DataTable dt)
    {
        // Landscape in both NewDoc and FillByGroup, to fit twelve columns whose ratios sum to 278.
        var doc = ReportService.NewDoc(true, 9);
        return FillByGroup(doc, dt, true, "거 래 처 등 록 대 장", $"{DateTime.Now:yyyy-MM-dd}  출력", $"총 {dt.Rows.Count}건", 9, 6,
            new[]
            {
                new ColDef("코드", 7, TextAlignment.Right, r => Calriren.CalrirenNull(r["code"])),
                new ColDef("구분", 8, TextAlignment.Center, r => Calriren.CalrirenNull(r["gcode"])),
                new ColDef("거래처명", 34, TextAlignment.Left,   r => Calriren.CalrirenNull(r["name"]), AllowExpand: true),
                new ColDef("전화", 22, TextAlignment.Center, r => Calriren.CalrirenNull(r["tel"])),
                new ColDef("핸드폰", 22, TextAlignment.Center, r => Calriren.CalrirenNull(r["htel"])),
                new ColDef("FAX", 22, TextAlignment.Center, r => Calriren.CalrirenNull(r["fax"])),
                new ColDef("주  소", 47, TextAlignment.Left,   r => Calriren.CalrirenNull(r["juso"]), AllowExpand: true),
                new ColDef("사업자", 25, TextAlignment.Center, r => Calriren.CalrirenNull(r["bsaup"])),
                new ColDef("대표자", 14, TextAlignment.Center, r => Calriren.CalrirenNull(r["bdepo"])),
                new ColDef("업태", 18, TextAlignment.Left,   r => Calriren.CalrirenNull(r["but"])),
                new ColDef("업종", 26, TextAlignment.Left,   r => Calriren.CalrirenNull(r["buj"])),
                new ColDef("사업장", 33, TextAlignment.Left,   r => Calriren.CalrirenNull(r["bjuso"]), AllowExpand: true),
            });
    }

    /// <summary>C. 1줄 연락처: 거래처명/전화번호/핸드폰/주소.</summary>
    private FlowDocument BuildLayoutC(DataTable dt)
    {
        // Same page and font settings as layout A, with four contact columns whose ratios sum to
        // 110.
        var doc = ReportService.NewDoc(false, 12);
        return FillByGroup(doc, dt, false, "거 래 처 등 록 대 장", $"{DateTime.Now:yyyy-MM-dd}  출력", $"총 {dt.Rows.Count}건", 11, 7,
            new[]
            {
                new ColDef("거래처명", 27, TextAlignment.Left,   r => Calriren.CalrirenNull(r["name"]), AllowExpand: true),
                new ColDef("전화번호", 20, TextAlignment.Center, r => Calriren.CalrirenNull(r["tel"])),
                new ColDef("핸드폰", 20, TextAlignment.Center, r => Calriren.CalrirenNull(r["htel"])),
                new ColDef("주  소", 43, TextAlignment.Left,   r => Calriren.CalrirenNull(r["juso"]), AllowExpand: true),
            });
    }

    /// <summary>엑셀 출력.</summary>
    private async void Excel_Click(object sender, RoutedEventArgs e)
    {
        DataTable dt;
        try
        {
            dt = await QueryDataAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("자료 조회 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (dt.Rows.Count == 0)
        {
            MessageBox.Show("해당되는 자료가 없습니다.", "엑셀 출력", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Uses the same index-to-layout mapping as Print_Click, so the export columns follow the
        // chosen form.
        var cols = CboFormat.SelectedIndex switch
        {
            1 => ExcelColsB(),
            2 => ExcelColsC(),
            _ => ExcelColsA(),
        };

        var dlg = new SaveFileDialog
        {
            Title = "엑셀 파일로 저장",
            Filter = "Excel 통합 문서 (*.xlsx)|*.xlsx",
            FileName = $"거래처등록대장_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
        };
        // Cancelling the save dialog exits with nothing written, after the query has already run.
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            // Grouping is passed as the checkbox state, matching the gcode-first ordering the
            // query applied.
            ExcelExportService.Export(dlg.FileName, "거 래 처 등 록 대 장",
                $"{DateTime.Now:yyyy-MM-dd}  출력", $"총 {dt.Rows.Count}건",
                dt, cols, ChkGroupByGubun.IsChecked == true, 120, "Sheet1");
            // The file opens only on Yes; a failure while opening is caught below together with
            // export failures.
            if (MessageBox.Show("저장 완료:\n" + dlg.FileName + "\n\n지금 열까요?", "엑셀 출력",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                ExcelExportService.OpenFile(dlg.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show("엑셀 저장 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>양식별 엑셀 열 정의.</summary>
    private static ExcelExportService.XlCol[] ExcelColsA() => new[]
    {
        new ExcelExportService.XlCol("코드", 7, XLAlignmentHorizontalValues.Right, r => Calriren.CalrirenNull(r["code"])),
        new ExcelExportService.XlCol("거래처명", 23, XLAlignmentHorizontalValues.Left,   r => Calriren.CalrirenNull(r["name"])),
        new ExcelExportService.XlCol("전화번호", 16, XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["tel"])),
        new ExcelExportService.XlCol("핸드폰", 16, XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["htel"])),
        new ExcelExportService.XlCol("주  소", 28, XLAlignmentHorizontalValues.Left,   r => Calriren.CalrirenNull(r["juso"])),
        new ExcelExportService.XlCol("구분", 7, XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["gcode"])),
    };

    /// <summary>
    /// Same columns, headers and ratios as layout B, so the sheet mirrors the landscape print.
    /// </summary>
    private static ExcelExportService.XlCol[] ExcelColsB() => new[]
    {
        new ExcelExportService.XlCol("코드", 7, XLAlignmentHorizontalValues.Right, r => Calriren.CalrirenNull(r["code"])),
        new ExcelExportService.XlCol("구분", 8, XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["gcode"])),
        new ExcelExportService.XlCol("거래처명", 34, XLAlignmentHorizontalValues.Left,   r => Calriren.CalrirenNull(r["name"])),
        new ExcelExportService.XlCol("전화", 22, XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["tel"])),
        new ExcelExportService.XlCol("핸드폰", 22, XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["htel"])),
        new ExcelExportService.XlCol("FAX", 22, XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["fax"])),
        new ExcelExportService.XlCol("주  소", 47, XLAlignmentHorizontalValues.Left,   r => Calriren.CalrirenNull(r["juso"])),
        new ExcelExportService.XlCol("사업자", 25, XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["bsaup"])),
        new ExcelExportService.XlCol("대표자", 14, XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["bdepo"])),
        new ExcelExportService.XlCol("업태", 18, XLAlignmentHorizontalValues.Left,   r => Calriren.CalrirenNull(r["but"])),
        new ExcelExportService.XlCol("업종", 26, XLAlignmentHorizontalValues.Left,   r => Calriren.CalrirenNull(r["buj"])),
        new ExcelExportService.XlCol("사업장", 33, XLAlignmentHorizontalValues.Left,   r => Calriren.CalrirenNull(r["bjuso"])),
    };

    /// <summary>
    /// Mirrors layout C; there are no code or category columns.
    /// </summary>
    private static ExcelExportService.XlCol[] ExcelColsC() => new[]
    {
        new ExcelExportService.XlCol("거래처명", 27, XLAlignmentHorizontalValues.Left,   r => Calriren.CalrirenNull(r["name"])),
        new ExcelExportService.XlCol("전화번호", 20, XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["tel"])),
        new ExcelExportService.XlCol("핸드폰", 20, XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["htel"])),
        new ExcelExportService.XlCol("주  소", 43, XLAlignmentHorizontalValues.Left,   r => Calriren.CalrirenNull(r["juso"])),
    };

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
