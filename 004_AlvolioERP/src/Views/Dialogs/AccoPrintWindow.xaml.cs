/*
 * Queries ledger accounts, optionally joined with their memo rows, and turns the result into
 * either a paginated print preview or an xlsx workbook. Both buttons and the F9/F8 keys go through
 * QueryDataAsync, which builds the SQL from the current format, grouping and sort choices and adds
 * the gcode and gname display columns. The print path then picks one of two layouts, and each
 * layout calls BuildHeaderAndTable to size the columns and draw the repeating header before it
 * fills the table rows. BuildHeaderAndTable stores that header drawing and its offset in fields,
 * so the document must be built before PrintPreviewWindow is created, because the preview reads
 * them. Format index 1 selects the account-only list, and any other index selects the
 * account-and-memo list.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;
using Alvolio.ERP.Services;
using Alvolio.ERP.Views.Doc;

namespace Alvolio.ERP.Views.Dialogs;

/// <summary>
/// 계정·적요 인쇄자료.
/// 적요 테이블(acco ⨝ jeak) 또는 계정 테이블(acco) 인쇄/엑셀 출력.
/// </summary>
public partial class AccoPrintWindow : Window
{
    /// <summary>
    /// Header drawing from the most recent BuildHeaderAndTable call, handed to the preview; it is
    /// null until a document has been built, and each build overwrites it.
    /// </summary>
    private System.Windows.Media.DrawingGroup? _repeatHeader;
    /// <summary>
    /// Top-left corner for the header drawing: the page padding as it was before
    /// BuildHeaderAndTable pushed the top padding down by the header height.
    /// </summary>
    private System.Windows.Point _repeatHeaderOffset;

    // 대분류 코드 → 명칭
    private static readonly Dictionary<string, string> GubuNames = new()
    {
        ["1"] = "자산", ["2"] = "부채", ["3"] = "자본", ["4"] = "수익", ["5"] = "비용"
    };

    // 중분류 코드 → 명칭 (gubu 앞자리 + 해당 1자리 번호)
    private static string Gubu1Name(string g1)
    {
        // Needs a major digit plus at least one more character, so empty input or "1" alone yields
        // no name.
        if (string.IsNullOrEmpty(g1) || g1.Length < 2) return "";
        string g = g1.Substring(0, 1);
        // Everything after the first character is read as a 1-based sub-number, so "12" gives the
        // second asset entry, while "123" parses as 23 and falls outside the table.
        string n = g1.Substring(1);
        string[] names = g switch
        {
            "1" => new[] { "유동자산", "투자와기타자산", "고정자산", "이연자산" },
            "2" => new[] { "유동부채", "고정부채", "이연부채" },
            "3" => new[] { "자본금", "자본잉여금", "이익잉여금" },
            "4" => new[] { "영업", "영업외수익" },
            "5" => new[] { "매출원가", "일반관리비", "영업외비용" },
            _ => Array.Empty<string>()
        };
        // A non-numeric, zero or past-the-end number gives an empty string instead of throwing,
        // and so does an unknown major digit, whose table is empty. For example, "19" parses 9,
        // which is greater than 4, so it returns "".
        return int.TryParse(n, out int i) && i >= 1 && i <= names.Length ? names[i - 1] : "";
    }

    // 차・대변 구분 (gubu2)
    private static string Gubu2Name(string g2) => g2 == "1" ? "차변" : g2 == "2" ? "대변" : "";

    public AccoPrintWindow()
    {
        InitializeComponent();
        // PreviewKeyDown tunnels, so these shortcuts run before the focused control sees the key;
        // the keys match the button captions.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F9)
            {
                // The click handlers are called directly with a fresh RoutedEventArgs, so keyboard
                // and mouse share the same query and error handling.
                Print_Click(this, new RoutedEventArgs());
                // Marking the key handled stops it from reaching the focused control.
                e.Handled = true;
            }
            else if (e.Key == Key.F8)
            {
                Excel_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (e.Key == Key.F12)
            {
                Close();
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Returns rows for the current dialog choices plus the computed gcode and gname columns used
    /// for group headings. Query exceptions propagate to the caller, which reports them.
    /// </summary>
    private async Task<DataTable> QueryDataAsync()
    {
        int fmt = CboFormat.SelectedIndex;
        bool byGroup = ChkGroupByGubun.IsChecked == true;
        // BINARY makes MySQL compare names byte by byte instead of by the column collation, so
        // name order is byte order.
        string nameOrder = OrdName.IsChecked == true ? "BINARY A.name" : "A.code";

        string sql;
        if (fmt == 1)
        {
            // When grouping is on, gubu1 sorts first so each sub-category is contiguous. The fill
            // methods emit a heading only when gcode changes, so without this prefix the same
            // heading would appear repeatedly.
            string ob = (byGroup ? "A.gubu1, " : "") + nameOrder;
            sql = "SELECT A.code, A.name, A.name1, A.gubu, A.gubu1, A.gubu2 " +
                  "FROM acco AS A ORDER BY " + ob;
        }
        else
        {
            // LEFT JOIN keeps accounts that have no memo rows, and each memo adds one more row for
            // its account. J.id last orders those memo rows after the account sort key.
            string ob = (byGroup ? "A.gubu1, " : "") + nameOrder + ", A.code, J.id";
            sql = "SELECT A.code, A.name, A.name1, A.gubu, A.gubu1, A.gubu2, " +
                  "       J.id AS jid, J.jname " +
                  "FROM acco AS A LEFT JOIN jeak AS J ON A.code = J.code " +
                  "ORDER BY " + ob;
        }
        var dt = await CalrirenDB.DtAsync(sql);

        // 표시용 필드 추가
        if (!dt.Columns.Contains("gcode")) dt.Columns.Add("gcode", typeof(string));
        if (!dt.Columns.Contains("gname")) dt.Columns.Add("gname", typeof(string));
        // gname joins the major and sub names: for example, gubu1 "21" gives "부채 · 유동부채". A known
        // major digit with an unknown sub-number gives only the major name, and an unknown major
        // digit gives an empty string, because Gubu1Name finds no table either.
        foreach (DataRow r in dt.Rows)
        {
            string g1 = Calriren.CalrirenNull(r["gubu1"]);
            r["gcode"] = g1;
            string g = g1.Length >= 1 ? g1.Substring(0, 1) : "";
            string gShort = GubuNames.TryGetValue(g, out string? gn) ? gn : "";
            string g1Name = Gubu1Name(g1);
            r["gname"] = string.IsNullOrEmpty(gShort) ? g1Name : (string.IsNullOrEmpty(g1Name) ? gShort : gShort + " · " + g1Name);
        }
        return dt;
    }

    /// <summary>
    /// Query failures are shown to the user and end the handler, and an empty result shows a notice
    /// instead of an empty preview.
    /// </summary>
    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        System.Data.DataTable dt;
        try { dt = await QueryDataAsync(); }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("자료 조회 실패: " + ex.Message, "오류",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }
        if (dt.Rows.Count == 0)
        {
            System.Windows.MessageBox.Show("해당되는 자료가 없습니다.", "인쇄",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        // The document must be built first, because the layout methods set _repeatHeader and
        // _repeatHeaderOffset, which the preview constructor reads next.
        var doc = CboFormat.SelectedIndex == 1 ? BuildLayoutB(dt) : BuildLayoutA(dt);
        var preview = new PrintPreviewWindow(doc, "계정·적요 인쇄자료", null, $"총 {dt.Rows.Count}건", _repeatHeader, _repeatHeaderOffset) { Owner = this };
        preview.ShowDialog();
    }

    /// <summary>
    /// Account-and-memo layout: six columns whose ratios sum to 100, filled by FillCollapsedCode.
    /// </summary>
    private FlowDocument BuildLayoutA(System.Data.DataTable dt)
    {
        var doc = ReportService.NewDoc(false, 11);
        return FillCollapsedCode(doc, dt, false, "계 정 · 적 요 대 장", $"{DateTime.Now:yyyy-MM-dd}  출력", $"총 {dt.Rows.Count}건", 10.5, 7, new[]
        {
            new ColDef("코  드",  8, System.Windows.TextAlignment.Center, r => Calriren.CalrirenNull(r["code"])),
            new ColDef("계 정 명", 24, System.Windows.TextAlignment.Left,   r => Calriren.CalrirenNull(r["name1"]), true),
            new ColDef("id",      6, System.Windows.TextAlignment.Center, r => Calriren.CalrirenNull(r["jid"])),
            new ColDef("적  요  명", 30, System.Windows.TextAlignment.Left, r => Calriren.CalrirenNull(r["jname"]), true),
            new ColDef("대분류",  14, System.Windows.TextAlignment.Center, r =>
            {
                // gubu is looked up whole, so only the exact keys "1" to "5" get a name. For
                // example, "2" prints "2.부채", an unmatched value prints with a bare trailing dot,
                // and an empty value prints nothing.
                string g1 = Calriren.CalrirenNull(r["gubu"]);
                string g = GubuNames.TryGetValue(g1, out string? gn) ? gn : "";
                return !string.IsNullOrEmpty(g1) ? g1 + "." + g : "";
            }),
            new ColDef("중분류", 18, System.Windows.TextAlignment.Center, r =>
            {
                // Falls back to the raw gubu1 code when Gubu1Name finds no name for it.
                string g2 = Calriren.CalrirenNull(r["gubu1"]);
                string n2 = Gubu1Name(g2);
                return !string.IsNullOrEmpty(g2)
                    ? (!string.IsNullOrEmpty(n2) ? n2 : g2)
                    : "";
            }),
        });
    }

    /// <summary>
    /// Account-only layout filled by FillByGroup, so every row prints its code and names in full.
    /// </summary>
    private FlowDocument BuildLayoutB(System.Data.DataTable dt)
    {
        var doc = ReportService.NewDoc(false, 11);
        return FillByGroup(doc, dt, false, "계 정 과 목 대 장", $"{DateTime.Now:yyyy-MM-dd}  출력", $"총 {dt.Rows.Count}건", 11, 7, new[]
        {
            new ColDef("코  드", 8, System.Windows.TextAlignment.Center, r => Calriren.CalrirenNull(r["code"])),
            new ColDef("계 정 명", 30, System.Windows.TextAlignment.Left, r => Calriren.CalrirenNull(r["name"]), true),
            new ColDef("인 쇄 명", 30, System.Windows.TextAlignment.Left, r => Calriren.CalrirenNull(r["name1"]), true),
            new ColDef("대분류", 14, System.Windows.TextAlignment.Center, r =>
            {
                string g1 = Calriren.CalrirenNull(r["gubu"]);
                string g = GubuNames.TryGetValue(g1, out string? gn) ? gn : "";
                return !string.IsNullOrEmpty(g1) ? g1 + "." + g : "";
            }),
            new ColDef("차/대변", 10, System.Windows.TextAlignment.Center, r => Gubu2Name(Calriren.CalrirenNull(r["gubu2"]))),
        });
    }

    // 반복 머리글과 본문 표 생성
    private void BuildHeaderAndTable(FlowDocument doc, bool landscape, string title, string? leftSub, string? rightSub, double baseFont, double minFont, ColDef[] cols, out double[] colPx, out System.Windows.TextAlignment[] aligns, out System.Windows.Documents.Table tbl)
    {
        int n = cols.Length;
        var ratios = new double[n];
        var headers = new string[n];
        aligns = new System.Windows.TextAlignment[n];
        for (int i = 0; i < n; i++) { ratios[i] = cols[i].Ratio; headers[i] = cols[i].Header; aligns[i] = cols[i].Align; }

        // Widths are the ratios scaled to the printable width. For example, with ratios 8, 24, 6,
        // 30, 14, 18 (sum 100) and a 700 px width, the code column gets 56 px, so totalW equals
        // the usable width apart from rounding.
        double usable = ReportService.UsableWidthPx(landscape);
        double sum = 0; foreach (var r in ratios) sum += r;
        colPx = new double[n];
        for (int i = 0; i < n; i++) colPx[i] = usable * ratios[i] / sum;
        double totalW = 0; foreach (var w in colPx) totalW += w;

        var headerDg = ReportService.BuildRepeatingHeaderDrawing(totalW, title, leftSub, rightSub, colPx, headers, aligns, baseFont, minFont, out double headerH);
        _repeatHeader = headerDg;
        // The offset is captured before the padding changes, so the header is drawn where the body
        // would otherwise begin.
        _repeatHeaderOffset = new System.Windows.Point(doc.PagePadding.Left, doc.PagePadding.Top);
        // Grows the top padding by headerH so the body on every page starts below the header
        // drawing. Each call adds the height again, so this must run once per document; both
        // layouts pass a new NewDoc.
        doc.PagePadding = new Thickness(doc.PagePadding.Left, doc.PagePadding.Top + headerH, doc.PagePadding.Right, doc.PagePadding.Bottom);

        // The table gets no header row because the column titles are part of the repeating
        // drawing.
        tbl = ReportService.BuildTablePxNoHeader(colPx, baseFont);
        doc.Blocks.Add(tbl);
    }

    /// <summary>
    /// Adds one table row per data row and, when grouping is on, inserts a bold spanning heading
    /// whenever gcode changes.
    /// </summary>
    private FlowDocument FillByGroup(FlowDocument doc, System.Data.DataTable dt, bool landscape, string title, string? leftSub, string? rightSub, double baseFont, double minFont, ColDef[] cols)
    {
        BuildHeaderAndTable(doc, landscape, title, leftSub, rightSub, baseFont, minFont, cols, out var colPx, out var aligns, out var tbl);

        bool byGroup = ChkGroupByGubun.IsChecked == true;
        // prevGcode starts null, so the first row always counts as a change, even when its gcode
        // is empty.
        string? prevGcode = null;
        int n = cols.Length;

        foreach (System.Data.DataRow r in dt.Rows)
        {
            string gcode = Calriren.CalrirenNull(r["gcode"]);
            if (byGroup && gcode != prevGcode)
            {
                prevGcode = gcode;
                // A row with an empty gcode still updates prevGcode but gets no heading.
                if (!string.IsNullOrEmpty(gcode))
                {
                    string gname = Calriren.CalrirenNull(r["gname"]);
                    string gh = string.IsNullOrEmpty(gname) ? $"▣ [{gcode}]" : $"▣ [{gcode}] {gname}";
                    ReportService.AddSpanRow(tbl, gh, baseFont, bold: true);
                }
            }

            var row = new string[n];
            // The ?? "" fallback keeps the row array free of nulls if an extractor returns null.
            for (int i = 0; i < n; i++) row[i] = cols[i].Extractor(r) ?? "";
            ReportService.AddRowAutoFit(tbl, row, colPx, aligns, baseFont, minFont);
        }
        ReportService.FinalizeTableOuter(tbl);

        return doc;
    }

    // 계정코드 접기 (동일 코드 반복 시 코드·명칭은 공란 표시)
    private FlowDocument FillCollapsedCode(FlowDocument doc, System.Data.DataTable dt, bool landscape, string title, string? leftSub, string? rightSub, double baseFont, double minFont, ColDef[] cols)
    {
        BuildHeaderAndTable(doc, landscape, title, leftSub, rightSub, baseFont, minFont, cols, out var colPx, out var aligns, out var tbl);

        bool byGroup = ChkGroupByGubun.IsChecked == true;
        string? prevGcode = null;
        // Reset at every group heading, so the first row of each group always shows its code.
        string? prevColCode = null;
        int n = cols.Length;

        foreach (System.Data.DataRow r in dt.Rows)
        {
            string gcode = Calriren.CalrirenNull(r["gcode"]);
            if (byGroup && gcode != prevGcode)
            {
                prevGcode = gcode;
                prevColCode = null;
                if (!string.IsNullOrEmpty(gcode))
                {
                    string gname = Calriren.CalrirenNull(r["gname"]);
                    string gh = string.IsNullOrEmpty(gname) ? $"▣ [{gcode}]" : $"▣ [{gcode}] {gname}";
                    ReportService.AddSpanRow(tbl, gh, baseFont, bold: true);
                }
            }

            string colCode = Calriren.CalrirenNull(r["code"]);
            // The null check means the first row, and the first row after a heading, is never
            // blanked.
            bool sameCode = prevColCode != null && prevColCode == colCode;

            var row = new string[n];
            for (int i = 0; i < n; i++) row[i] = cols[i].Extractor(r) ?? "";
            // These indices follow BuildLayoutA's column order: 0 is code, 1 is account name, 4 is
            // major category and 5 is sub-category; the memo id and memo name always print. For
            // example, an account with three memos prints one full row and then two rows showing
            // only memo id and name. Reordering those columns requires changing these indices.
            if (sameCode)
            {
                row[0] = ""; row[1] = ""; // "코  드", "계 정 명" (accocode)
                row[4] = ""; row[5] = ""; // gubuname
            }
            ReportService.AddRowAutoFit(tbl, row, colPx, aligns, baseFont, minFont);
            // Updated for every row, including blanked ones, so a run of any length stays
            // collapsed.
            prevColCode = colCode;
        }
        ReportService.FinalizeTableOuter(tbl);

        return doc;
    }

    /// <summary>
    /// Runs the same query and checks as printing, then builds column definitions matching the
    /// chosen print layout and writes the workbook.
    /// </summary>
    private async void Excel_Click(object sender, RoutedEventArgs e)
    {
        System.Data.DataTable dt;
        try { dt = await QueryDataAsync(); }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("자료 조회 실패: " + ex.Message, "오류",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }
        if (dt.Rows.Count == 0)
        {
            System.Windows.MessageBox.Show("해당되는 자료가 없습니다.", "엑셀 출력",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        string title;
        ExcelExportService.XlCol[] cols;
        // Index 1 matches BuildLayoutB's columns, and any other index matches BuildLayoutA's.
        if (CboFormat.SelectedIndex == 1)
        {
            title = "계 정 과 목 대 장";
            cols = new[]
            {
                new ExcelExportService.XlCol("코드",   8, ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["code"])),
                new ExcelExportService.XlCol("계정명", 30, ClosedXML.Excel.XLAlignmentHorizontalValues.Left, r => Calriren.CalrirenNull(r["name"])),
                new ExcelExportService.XlCol("인쇄명", 30, ClosedXML.Excel.XLAlignmentHorizontalValues.Left, r => Calriren.CalrirenNull(r["name1"])),
                new ExcelExportService.XlCol("대분류", 14, ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r =>
                {
                    string g1 = Calriren.CalrirenNull(r["gubu"]);
                    string g = GubuNames.TryGetValue(g1, out string? gn) ? gn : "";
                    return !string.IsNullOrEmpty(g1) ? g1 + "." + g : "";
                }),
                new ExcelExportService.XlCol("차/대변", 10, ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Gubu2Name(Calriren.CalrirenNull(r["gubu2"]))),
            };
        }
        else
        {
            title = "계 정 · 적 요 대 장";
            cols = new[]
            {
                new ExcelExportService.XlCol("코드",   8, ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["code"])),
                new ExcelExportService.XlCol("계정명", 24, ClosedXML.Excel.XLAlignmentHorizontalValues.Left, r => Calriren.CalrirenNull(r["name1"])),
                new ExcelExportService.XlCol("id",    6, ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["jid"])),
                new ExcelExportService.XlCol("적요명", 30, ClosedXML.Excel.XLAlignmentHorizontalValues.Left, r => Calriren.CalrirenNull(r["jname"])),
                new ExcelExportService.XlCol("대분류", 14, ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r =>
                {
                    string g1 = Calriren.CalrirenNull(r["gubu"]);
                    string g = GubuNames.TryGetValue(g1, out string? gn) ? gn : "";
                    return !string.IsNullOrEmpty(g1) ? g1 + "." + g : "";
                }),
                new ExcelExportService.XlCol("중분류", 18, ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r =>
                {
                    string g2 = Calriren.CalrirenNull(r["gubu1"]);
                    string n2 = Gubu1Name(g2);
                    return !string.IsNullOrEmpty(g2)
                        ? (!string.IsNullOrEmpty(n2) ? n2 : g2)
                        : "";
                }),
            };
        }

        // The default file name carries a timestamp down to seconds, so repeated exports propose
        // different names.
        var dlg = new SaveFileDialog
        {
            Title = "엑셀 파일로 저장",
            Filter = "Excel 통합 문서 (*.xlsx)|*.xlsx",
            FileName = $"계정대장_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
        };
        // Cancelling ends the handler quietly, after the query has already run.
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            // Export and the optional open share one try block, so a failure in either is reported
            // as a save failure.
            ExcelExportService.Export(dlg.FileName, title, $"{DateTime.Now:yyyy-MM-dd}  출력", $"총 {dt.Rows.Count}건",
                dt, cols, ChkGroupByGubun.IsChecked == true, 120);
            var ask = System.Windows.MessageBox.Show("저장 완료:\n" + dlg.FileName + "\n\n지금 열까요?", "엑셀 출력",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information);
            if (ask == System.Windows.MessageBoxResult.Yes) ExcelExportService.OpenFile(dlg.FileName);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("엑셀 저장 실패: " + ex.Message, "오류",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Print column definition: Ratio is a relative width share that BuildHeaderAndTable turns into
    /// pixels, and Extractor produces the cell text from a DataRow.
    /// </summary>
    private record ColDef(string Header, double Ratio, System.Windows.TextAlignment Align, Func<DataRow, string> Extractor, bool AllowExpand = false);
}
