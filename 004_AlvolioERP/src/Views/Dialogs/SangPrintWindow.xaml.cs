/*
 * Shows a product-register dialog that turns the user's range, sort and grouping choices into one
 * SQL query over the product table, then either lays the result out as a paged print preview or
 * writes it to an .xlsx file. On load it fills the code range with the lowest and highest product
 * codes and fills each category combo pair from its table. Print_Click and Excel_Click both call
 * QueryDataAsync. Print_Click then builds one of three layouts through FillByGroup, which stores a
 * repeating page header in two fields. Print_Click reads those fields back when it opens the
 * preview, so the layout must be built before the preview window is created.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Alvolio.ERP.Services;
using Alvolio.ERP.Views.Doc;

namespace Alvolio.ERP.Views.Dialogs;

/// <summary>
/// 상품 인쇄자료.
/// 자료: sang
///   선택: CODE / 품종(sagu) / 유동구분(sag1~3)
///   출력: 인쇄 미리보기(레이아웃 A/B/C) 또는 엑셀
/// </summary>
public partial class SangPrintWindow : Window
{
    /// <summary>
    /// Storage number taken from the application state; QueryDataAsync uses it to pick the sangc
    /// row with the matching cno for each product.
    /// </summary>
    private readonly int _storageNo;
    /// <summary>
    /// Set by FillByGroup on every layout build and handed to the preview window, so it always
    /// holds the header of the most recent build and is null until the first print.
    /// </summary>
    private DrawingGroup? _repeatHeader;
    private Point _repeatHeaderOffset;

    /// <summary>
    /// Each list holds (name, code) pairs in the same order as the items of its From/To combo
    /// boxes, so RangeFrom can map a combo SelectedIndex straight to a code.
    /// </summary>
    private readonly List<(string Name, string Code)> _sagu = new();
    private readonly List<(string Name, string Code)> _sag1 = new();
    private readonly List<(string Name, string Code)> _sag2 = new();
    private readonly List<(string Name, string Code)> _sag3 = new();

    public SangPrintWindow()
    {
        InitializeComponent();
        // Converted once here, so a storage change made while the dialog is open is not seen by
        // its queries.
        _storageNo = Calriren.CalrirenInt(App.GetService<AppState>().StorageNo);

        // Loading runs after the window is shown, so the range boxes and combos fill in a moment
        // after the dialog appears.
        Loaded += async (_, _) => await LoadAsync();
        // The function keys call the same handlers as the buttons whose captions name them, and
        // mark the key handled so it does not also reach the focused control.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F9) { Print_Click(this, new RoutedEventArgs()); e.Handled = true; }
            else if (e.Key == Key.F8) { Excel_Click(this, new RoutedEventArgs()); e.Handled = true; }
            else if (e.Key == Key.F12) { Close(); e.Handled = true; }
        };
    }

    private async Task LoadAsync()
    {
        try
        {
            // Defaults the code range to the whole table; on an empty table MIN and MAX come back
            // NULL and the boxes get whatever CalrirenNull returns for that.
            var r = await CalrirenDB.DtAsync("SELECT MIN(scode) AS mn, MAX(scode) AS mx FROM sang");
            if (r.Rows.Count > 0)
            {
                TxtCodeFrom.Text = Calriren.CalrirenNull(r.Rows[0]["mn"]);
                TxtCodeTo.Text = Calriren.CalrirenNull(r.Rows[0]["mx"]);
            }
        }
        catch { }

        // The four tables are loaded one after another, each into its own list and combo pair.
        await LoadGubunAsync("sagu", _sagu, OptGubun, CboGubunFrom, CboGubunTo);
        await LoadGubunAsync("sag1", _sag1, OptG1, CboG1From, CboG1To);
        await LoadGubunAsync("sag2", _sag2, OptG2, CboG2From, CboG2To);
        await LoadGubunAsync("sag3", _sag3, OptG3, CboG3From, CboG3To);
    }

    private static async Task LoadGubunAsync(
        string table,
        List<(string Name, string Code)> list,
        RadioButton opt,
        ComboBox cboFrom,
        ComboBox cboTo)
    {
        try
        {
            // Sorting by gcode makes the combo order follow the codes, so the default
            // first-to-last selection covers every code in the table.
            var dt = await CalrirenDB.DtAsync($"SELECT gcode, gname FROM {table} ORDER BY gcode");
            foreach (DataRow r in dt.Rows)
                list.Add((Calriren.CalrirenNull(r["gname"]), Calriren.CalrirenNull(r["gcode"])));
        }
        catch { }

        // When the table is empty or the query fails, the radio button and both combos are
        // disabled, which keeps that criterion from being chosen with nothing to range over.
        if (list.Count == 0)
        {
            opt.IsEnabled = false;
            cboFrom.IsEnabled = false;
            cboTo.IsEnabled = false;
            return;
        }

        foreach (var t in list)
        {
            var nm = t.Name;
            cboFrom.Items.Add(nm);
            cboTo.Items.Add(nm);
        }

        cboFrom.SelectedIndex = 0;
        // From defaults to the first entry and To to the last. For a table with codes 01, 02 and
        // 03, the default range is 01 to 03.
        cboTo.SelectedIndex = list.Count - 1;
    }

    /// <summary>
    /// 정렬: 코드순 / 상품명+규격순 (품종별 그룹이면 품종 우선).
    /// 선택: CODE 범위, 품종 범위, 유동구분1, 유동구분2, 유동구분3
    /// </summary>
    private async Task<DataTable> QueryDataAsync()
    {
        // 1. 선택 기준 → WHERE 필터
        string filter;
        string groupKey; // 선택 기준 컬럼
        // Exactly one radio of the OptGs group is expected to be checked; the final else covers
        // OptG3 and also any state where none of the first four is checked.
        if (OptCode.IsChecked == true)
        {
            long fr = Calriren.CalrirenInt(TxtCodeFrom.Text), to = Calriren.CalrirenInt(TxtCodeTo.Text);
            // When both boxes come back as 0, the upper bound becomes long.MaxValue, so every code
            // from 0 upward is selected. For example, 0 and 0 becomes BETWEEN 0 AND
            // 9223372036854775807.
            if (fr == 0 && to == 0) to = long.MaxValue;
            filter = $"WHERE S.scode BETWEEN {fr} AND {to}";
            // Code selection still groups by the product category column, like the 품종 option.
            groupKey = "S.gcode";
        }
        else if (OptGubun.IsChecked == true)
        {
            // If the From entry comes after the To entry, BETWEEN matches nothing and the caller
            // reports that there is no data.
            var (f, t) = RangeFrom(_sagu, CboGubunFrom, CboGubunTo);
            filter = $"WHERE S.gcode BETWEEN {Calriren.CalrirenStr(f)} AND {Calriren.CalrirenStr(t)}";
            groupKey = "S.gcode";
        }
        else if (OptG1.IsChecked == true)
        {
            var (f, t) = RangeFrom(_sag1, CboG1From, CboG1To);
            filter = $"WHERE S.gc1 BETWEEN {Calriren.CalrirenStr(f)} AND {Calriren.CalrirenStr(t)}";
            groupKey = "S.gc1";
        }
        else if (OptG2.IsChecked == true)
        {
            var (f, t) = RangeFrom(_sag2, CboG2From, CboG2To);
            filter = $"WHERE S.gc2 BETWEEN {Calriren.CalrirenStr(f)} AND {Calriren.CalrirenStr(t)}";
            groupKey = "S.gc2";
        }
        else
        {
            var (f, t) = RangeFrom(_sag3, CboG3From, CboG3To);
            filter = $"WHERE S.gc3 BETWEEN {Calriren.CalrirenStr(f)} AND {Calriren.CalrirenStr(t)}";
            groupKey = "S.gc3";
        }

        // 2. 품종별 그룹핑 → ORDER BY 앞에 그룹 컬럼 삽입 (ORDER BY U.gcode, ...)
        string grpSort = ChkGroupByGubun.IsChecked == true ? "U.gcode, " : "";
        // Putting U.gcode first keeps all rows of one category next to each other. FillByGroup
        // depends on this, because it only inserts a group row when gcode differs from the
        // previous row's.
        string ordSort = grpSort +
            (OrdName.IsChecked == true ? "S.sname, S.kug" : "S.scode");

        // 3. 선택한 `유동구분` 명칭 JOIN
        string gg = groupKey switch
        {
            "S.gc1" => "LEFT JOIN sag1 AS GG ON S.gc1   = GG.gcode",
            "S.gc2" => "LEFT JOIN sag2 AS GG ON S.gc2   = GG.gcode",
            "S.gc3" => "LEFT JOIN sag3 AS GG ON S.gc3   = GG.gcode",
            _ => "LEFT JOIN sagu AS GG ON S.gcode = GG.gcode",
        };

        // g_key = 선택 기준 컬럼값
        string sql =
            $"SELECT S.*, U.gname AS gname,        {groupKey} AS g_key, GG.gname AS g_gname, " +
            $"        C.cjj AS c_jeg, C.cgem AS c_jjg, C.cbo AS c_bo " +
            $"FROM sang AS S " +
            $"LEFT JOIN sagu AS U ON S.gcode = U.gcode " +
            $"{gg} " +
            $"LEFT JOIN sangc AS C ON C.scode = S.scode AND C.cno = {_storageNo} " +
            $"{filter} " +
            $"ORDER BY {ordSort}";

        // S.* supplies the product columns the layouts and the Excel export read. The LEFT JOIN to
        // sangc keeps products that have no row for this storage, with c_jeg, c_jjg and c_bo left
        // NULL.
        return await CalrirenDB.DtAsync(sql);
    }

    /// <summary>
    /// Turns the selected combo positions into codes, using the parallel list. A position outside
    /// the list falls back to "000" for the lower bound and "999" for the upper.
    /// </summary>
    private static (string From, string To) RangeFrom(
        List<(string Name, string Code)> list,
        ComboBox cf,
        ComboBox ct)
    {
        string f = cf.SelectedIndex >= 0 && cf.SelectedIndex < list.Count
            ? list[cf.SelectedIndex].Code : "000";
        string t = ct.SelectedIndex >= 0 && ct.SelectedIndex < list.Count
            ? list[ct.SelectedIndex].Code : "999";
        return (f, t);
    }

    /// <summary>
    /// async void, because this is an event handler. Query errors are caught here and shown, so
    /// they never escape to the dispatcher.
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
            MessageBox.Show("자료 조회 실패: " + ex.Message, "오류",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (dt.Rows.Count == 0)
        {
            MessageBox.Show("해당되는 자료가 없습니다.", "인쇄",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Any index other than 1 or 2, including -1 for no selection, falls back to layout A.
        FlowDocument doc = CboFormat.SelectedIndex switch
        {
            1 => BuildLayoutB(dt),  // 가로 + 단가1~7
            2 => BuildLayoutC(dt),  // 세로 + 매출가만
            _ => BuildLayoutA(dt),  // 세로 기본
        };

        // _repeatHeader and _repeatHeaderOffset were just set by the layout builder above.
        // The column header row is drawn as part of that repeating header.
        var win = new PrintPreviewWindow(
            doc,
            "상품 인쇄자료",
            jobName: null,
            info: $"총 {dt.Rows.Count}건",
            repeatHeader: _repeatHeader,
            repeatHeaderOffset: _repeatHeaderOffset)
        { Owner = this };
        win.ShowDialog();
    }

    // ── 레이아웃 A — 세로, 기본 열 (매입가 선택) ────────────
    private FlowDocument BuildLayoutA(DataTable dt)
    {
        // The numeric argument is passed through to ReportService.NewDoc, which builds the page;
        // layout B passes 9 and the portrait layouts pass 12.
        var doc = ReportService.NewDoc(landscape: false, 12);
        bool hasIg = ChkIgInclude.IsChecked == true;

        List<ColDef> cols =
        [
            new("코드",    8,  TextAlignment.Right,  r => Calriren.CalrirenNull(r["scode"])),
            new("구분",    6,  TextAlignment.Center, r => Calriren.CalrirenNull(r["gcode"])),
            new("상품명", 32,  TextAlignment.Left,   r => Calriren.CalrirenNull(r["sname"]),
                AllowExpand: true),   // 상품명 최장 → 넘칠 때 단계축소 대신 여러 줄
            new("규격", 22,   TextAlignment.Left,   r => Calriren.CalrirenNull(r["kug"]),
                AllowExpand: true),
            new("단위",  8,  TextAlignment.Center, r => Calriren.CalrirenNull(r["unit"])),
        ];
        // The purchase-price column appears only when its checkbox is ticked; ratios are
        // normalised later, so adding it narrows every other column.
        if (hasIg)
            cols.Add(new("매입가", 14, TextAlignment.Right, r => FmtMoney(r["ig"])));
        cols.Add(new("매출가", 14, TextAlignment.Right, r => FmtMoney(r["tg"])));

        // Without the purchase price the ratios sum to 90, so the product-name column gets 32/90
        // of the usable width; with it they sum to 104 and the name column gets 32/104.
        return FillByGroup(doc, dt, landscape: false,
            title: "상 품 등 록 대 장",
            leftSub: $"{DateTime.Now:yyyy-MM-dd}  출력",
            rightSub: $"총 {dt.Rows.Count}건",
            baseFont: 11, minFont: 7,
            cols: cols.ToArray());
    }

    // ── 레이아웃 B — 가로(A4 landscape), 매입가·매출가 + 단가1~7 ──
    private FlowDocument BuildLayoutB(DataTable dt)
    {
        // Landscape with a smaller base font, so fourteen columns (ratio sum 153) fit across the
        // page.
        var doc = ReportService.NewDoc(landscape: true, 9);
        return FillByGroup(doc, dt, landscape: true,
            title: "상 품 등 록 대 장",
            leftSub: $"{DateTime.Now:yyyy-MM-dd}  출력",
            rightSub: $"총 {dt.Rows.Count}건",
            baseFont: 9, minFont: 6,
            cols:
            [
                new("코드",    6,  TextAlignment.Right,  r => Calriren.CalrirenNull(r["scode"])),
                new("구분",    5,  TextAlignment.Center, r => Calriren.CalrirenNull(r["gcode"])),
                new("상품명", 26,  TextAlignment.Left,   r => Calriren.CalrirenNull(r["sname"]),
                    AllowExpand: true),
                new("규격", 18,   TextAlignment.Left,   r => Calriren.CalrirenNull(r["kug"]),
                    AllowExpand: true),
                new("단위",  6,  TextAlignment.Center, r => Calriren.CalrirenNull(r["unit"])),
                new("매입가", 11, TextAlignment.Right, r => FmtMoney(r["ig"])),
                new("매출가", 11, TextAlignment.Right, r => FmtMoney(r["tg"])),
                new("단가1", 10,  TextAlignment.Right, r => FmtMoney(r["gem1"])),
                new("단가2", 10,  TextAlignment.Right, r => FmtMoney(r["gem2"])),
                new("단가3", 10,  TextAlignment.Right, r => FmtMoney(r["gem3"])),
                new("단가4", 10,  TextAlignment.Right, r => FmtMoney(r["gem4"])),
                new("단가5", 10,  TextAlignment.Right, r => FmtMoney(r["gem5"])),
                new("단가6", 10,  TextAlignment.Right, r => FmtMoney(r["gem6"])),
                new("단가7", 10,  TextAlignment.Right, r => FmtMoney(r["gem7"])),
            ]);
    }

    // ── 레이아웃 C — 세로, 최소 열(상품명 + 매출가) ────────────
    private FlowDocument BuildLayoutC(DataTable dt)
    {
        // Only four columns (ratio sum 92), so the name column gets about 41 percent of the width.
        var doc = ReportService.NewDoc(landscape: false, 12);
        return FillByGroup(doc, dt, landscape: false,
            title: "상 품 등 록 대 장",
            leftSub: $"{DateTime.Now:yyyy-MM-dd}  출력",
            rightSub: $"총 {dt.Rows.Count}건",
            baseFont: 11, minFont: 7,
            cols:
            [
                new("상품명", 38,  TextAlignment.Left,   r => Calriren.CalrirenNull(r["sname"]),
                    AllowExpand: true),
                new("규격", 28,   TextAlignment.Left,   r => Calriren.CalrirenNull(r["kug"]),
                    AllowExpand: true),
                new("단위",  10, TextAlignment.Center, r => Calriren.CalrirenNull(r["unit"])),
                new("매출가", 16, TextAlignment.Right, r => FmtMoney(r["tg"])),
            ]);
    }

    // ── 공통 유틸 ────────────────────────────────────────────────
    /// <summary>금액 변환: 숫자 → "99,000" / 0 이면 공백.</summary>
    private static string FmtMoney(object? v)
    {
        // Empty values and zero both print blank, which also blanks zero stock quantities in the
        // Excel export. 99000 becomes "99,000", and 1234.4 becomes "1,234" because "#,0" shows no
        // decimals.
        decimal d = Calriren.CalrirenDec(v);
        return d == 0 ? "" : d.ToString("#,0");
    }

    /// <summary>
    /// 품종(그룹) 헤더 + colDefs를 쓰는 Table 작성 (A/B/C 레이아웃 공용).
    ///   ❶ 열 폭 = cols 비율
    ///   ❷ 제목/부제/머리줄을 반복 머리말 DrawingGroup로 만들어 페이지마다 그림
    ///   ❸ PagePadding.Top += 머리말 높이 → 본문 시작점
    ///   ❹ 품종(그룹) 변경 시 SpanRow("▣ [코드] 품종명") 삽입
    ///   ❺ 데이터 행 추가 (넘치면 글자 축소)
    ///   ❻ 표 마감
    /// </summary>
    private FlowDocument FillByGroup(
        FlowDocument doc,
        DataTable dt,
        bool landscape,
        string title,
        string? leftSub,
        string? rightSub,
        double baseFont,
        double minFont,
        ColDef[] cols)
    {
        // Splits the column definitions into parallel arrays, because the ReportService calls take
        // widths, headers and alignments as separate arrays indexed by column.
        int n = cols.Length;
        var ratios = new double[n];
        var hdrs = new string[n];
        var aligns = new TextAlignment[n];
        for (int i = 0; i < n; i++)
        {
            ratios[i] = cols[i].Ratio;
            hdrs[i] = cols[i].Header;
            aligns[i] = cols[i].Align;
        }

        bool grp = ChkGroupByGubun.IsChecked == true;

        // 값을 미리 추출(한 번만) — 본문 루프에서 AddRowAutoFit 반복 호출 대비.
        var allVals = new List<string[]>(dt.Rows.Count);
        // Every extractor runs once per row here. The row loop below then uses allVals by
        // position, so allVals must stay in the same order as dt.Rows.
        foreach (DataRow r in dt.Rows)
        {
            var vals = new string[n];
            for (int i = 0; i < n; i++)
                vals[i] = cols[i].Extractor(r) ?? "";
            allVals.Add(vals);
        }

        // ❶ 열 폭 확정
        double usableW = ReportService.UsableWidthPx(landscape, paddingMm: 10);
        double ratioSum = 0; foreach (var r in ratios) ratioSum += r;
        var widths = new double[n];
        // Ratios are relative weights, not percentages. If usableW were 720 and the ratios were
        // 8,6,32,22,8,14 (sum 90), the widths would be 64, 48, 256, 176, 64 and 112.
        for (int i = 0; i < n; i++) widths[i] = usableW * ratios[i] / ratioSum;
        // The sum equals usableW except for floating-point rounding; it sets the width of the
        // drawn header so the header lines up with the table.
        double actualTableW = 0; foreach (var w in widths) actualTableW += w;

        // ❷ 반복 머리말
        var repeatingHeader = ReportService.BuildRepeatingHeaderDrawing(
            actualTableW, title, leftSub, rightSub, widths, hdrs, aligns,
            baseFont, minFont,
            out double hdrContentH);
        _repeatHeader = repeatingHeader;
        // The offset is taken from the original padding before the top is raised below, so the
        // header is drawn at the top margin and the table body starts just under it.
        _repeatHeaderOffset = new Point(doc.PagePadding.Left, doc.PagePadding.Top);

        // ❸ 머리말 높이만큼 본문 시작점을 내림
        doc.PagePadding = new Thickness(
            doc.PagePadding.Left,
            doc.PagePadding.Top + hdrContentH,
            doc.PagePadding.Right,
            doc.PagePadding.Bottom);

        // The table has no header row of its own; column headers exist only in the repeating
        // drawing, so they appear on every page.
        var tbl = ReportService.BuildTablePxNoHeader(widths, baseFont);
        doc.Blocks.Add(tbl);

        // ❹  ❺ 행 반복 + 품종(그룹) 삽입
        string? curCode = null;
        // Advances in step with the foreach over dt.Rows and indexes the values extracted for the
        // same row.
        int rowIdx = 0;
        foreach (DataRow r in dt.Rows)
        {
            string gc = Calriren.CalrirenNull(r["gcode"]);

            // curCode starts as null, so the first row always opens a group when grouping is on. A
            // row with an empty gcode still updates curCode but adds no group row.
            if (grp && gc != curCode)
            {
                curCode = gc;
                if (!string.IsNullOrEmpty(gc))
                {
                    var nm = dt.Columns.Contains("gname") ? Calriren.CalrirenNull(r["gname"]) : "";
                    // 선택 구분명이 품종명과 다르면 덧붙임
                    var sub = dt.Columns.Contains("g_gname") ? Calriren.CalrirenNull(r["g_gname"]) : "";
                    // The name of the chosen criterion is appended only when it differs from the
                    // category name. For code or 품종 selection, g_gname is read from sagu again, so
                    // it matches and nothing is added. For gname A and g_gname B the text becomes
                    // "A <<-- B".
                    nm = nm + (string.IsNullOrEmpty(sub) || sub == nm ? "" : " <<-- "+sub);
                    var gtxt = string.IsNullOrEmpty(nm) ? $"▣ [{gc}]" : $"▣ [{gc}] {nm}";
                    ReportService.AddSpanRow(tbl, gtxt, baseFont, bold: true);
                }
            }

            // Each data row is added with the base and minimum font sizes, and
            // ReportService.AddRowAutoFit shrinks the text toward minFont when it does not fit.
            ReportService.AddRowAutoFit(tbl, allVals[rowIdx++], widths, aligns, baseFont, minFont);
        }

        // ❻ 표 마감
        ReportService.FinalizeTableOuter(tbl);

        return doc;
    }

    /// <summary>열 정의 — 머리글, 폭 비율, 정렬, 값 추출.</summary>
    /// <param name="AllowExpand">true → 이 열은 단계 축소 대신 셀 안에서 줄바꿈해 표 폭에 맞춤.
    /// 상품명·규격처럼 길이 편차가 큰 텍스트 열에만 켜세요 (코드/수치는 기본 false 유지).</param>
    private record ColDef(string Header, double Ratio, TextAlignment Align,
        Func<DataRow, string> Extractor, bool AllowExpand = false);

    /// <summary>
    /// Runs the same query as printing, so the range, sort and grouping options apply, but the
    /// format choice and the purchase-price checkbox are ignored.
    /// </summary>
    private async void Excel_Click(object sender, RoutedEventArgs e)
    {
        DataTable dt;
        try { dt = await QueryDataAsync(); }
        catch (Exception ex)
        {
            MessageBox.Show("자료 조회 실패: " + ex.Message, "오류",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (dt.Rows.Count == 0)
        {
            MessageBox.Show("해당되는 자료가 없습니다.", "엑셀 출력",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Every name the extractors read must be a column of QueryDataAsync's result, either from
        // S.* or from the c_ aliases on sangc.
        var cols = ExcelColsFull();

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "엑셀 파일로 저장",
            Filter = "Excel 통합 문서 (*.xlsx)|*.xlsx",
            FileName = $"상품등록대장_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
        };
        // Cancelling the save dialog ends the export without writing anything.
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            ExcelExportService.Export(
                dlg.FileName,
                title: "상 품 등 록 대 장",
                subLeft: $"{DateTime.Now:yyyy-MM-dd}  출력",
                subRight: $"총 {dt.Rows.Count}건",
                dt: dt,
                cols: cols,
                groupByGubun: ChkGroupByGubun.IsChecked == true,
                baseTotalWidth: 120,
                sheetName: "Sheet1");

            // The file is opened only if the user answers Yes; either way the dialog stays open.
            if (MessageBox.Show($"저장 완료:\n{dlg.FileName}\n\n지금 열까요?",
                    "엑셀 출력", MessageBoxButton.YesNo, MessageBoxImage.Information)
                == MessageBoxResult.Yes)
                ExcelExportService.OpenFile(dlg.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show("엑셀 저장 실패: " + ex.Message, "오류",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>엑셀 출력 열 전체.</summary>
    private static ExcelExportService.XlCol[] ExcelColsFull()
    {
        // Always the full column set, including the purchase price and the per-storage stock and
        // location. Stock quantities are formatted with FmtMoney, so a stock of 0 shows blank.
        return
        [
            new("코드",   8,  ClosedXML.Excel.XLAlignmentHorizontalValues.Right, r => Calriren.CalrirenNull(r["scode"])),
            new("상품명", 30, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,  r => Calriren.CalrirenNull(r["sname"])),
            new("규격",   22, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,  r => Calriren.CalrirenNull(r["kug"])),
            new("단위",   8,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["unit"])),
            new("매입가", 12, ClosedXML.Excel.XLAlignmentHorizontalValues.Right, r => FmtMoney(r["ig"])),
            new("매출가", 12, ClosedXML.Excel.XLAlignmentHorizontalValues.Right, r => FmtMoney(r["tg"])),
            new("단가1",  10, ClosedXML.Excel.XLAlignmentHorizontalValues.Right, r => FmtMoney(r["gem1"])),
            new("단가2",  10, ClosedXML.Excel.XLAlignmentHorizontalValues.Right, r => FmtMoney(r["gem2"])),
            new("단가3",  10, ClosedXML.Excel.XLAlignmentHorizontalValues.Right, r => FmtMoney(r["gem3"])),
            new("단가4",  10, ClosedXML.Excel.XLAlignmentHorizontalValues.Right, r => FmtMoney(r["gem4"])),
            new("단가5",  10, ClosedXML.Excel.XLAlignmentHorizontalValues.Right, r => FmtMoney(r["gem5"])),
            new("단가6",  10, ClosedXML.Excel.XLAlignmentHorizontalValues.Right, r => FmtMoney(r["gem6"])),
            new("단가7",  10, ClosedXML.Excel.XLAlignmentHorizontalValues.Right, r => FmtMoney(r["gem7"])),
            new("구분",   6,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["gcode"])),
            new("구분명", 16, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,  r => Calriren.CalrirenNull(r["gname"])),
            new("비고",   22, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,  r => Calriren.CalrirenNull(r["bigo"])),
            new("재고",   10, ClosedXML.Excel.XLAlignmentHorizontalValues.Right, r => FmtMoney(r["c_jeg"])),
            new("적정재고", 10, ClosedXML.Excel.XLAlignmentHorizontalValues.Right, r => FmtMoney(r["c_jjg"])),
            new("주문코드", 14, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,  r => Calriren.CalrirenNull(r["jum"])),
            new("바코드", 16, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,  r => Calriren.CalrirenNull(r["bar"])),
            new("보관위치", 14, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,  r => Calriren.CalrirenNull(r["c_bo"])),
            new("구분1", 6,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["gc1"])),
            new("구분2", 6,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["gc2"])),
            new("구분3", 6,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["gc3"])),
        ];
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
