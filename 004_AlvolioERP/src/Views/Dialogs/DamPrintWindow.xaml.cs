/*
 * Reads staff-member rows from the dam table within a number range and either prints them through
 * a preview window or writes them to an .xlsx file. On load the range boxes are filled with the
 * table's lowest and highest numbers. Print and Excel run the same query, then pick one of three
 * column sets by the format combo's index. For printing, Fill sizes the columns, builds a
 * repeating page-header drawing and stores it in two fields. Print_Click then hands those fields
 * to PrintPreviewWindow, so the document must be built before the preview is created.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ClosedXML.Excel;
using Microsoft.Win32;
using Alvolio.ERP.Services;
using Alvolio.ERP.Views.Doc;

namespace Alvolio.ERP.Views.Dialogs
{
    /// <summary>담당자조회 인쇄/엑셀 — dam(담당자등록) 자료 직접 인쇄/엑셀</summary>
    public partial class DamPrintWindow : Window
    {
        public DamPrintWindow()
        {
            InitializeComponent();
            // Loaded fires after the controls exist, so the range boxes can be filled. The async
            // lambda does not block the window while the query runs.
            Loaded += async (_, __) => await LoadAsync();

            // 단축키: F9=인쇄, F8=엑셀, F12=닫기
            PreviewKeyDown += (_, e) =>
            {
                // PreviewKeyDown tunnels from the window down, so these keys work even while a
                // TextBox has focus, and Handled stops the key reaching that control. The click
                // handlers are async void, so a key press starts the work without waiting for it
                // to finish.
                if (e.Key == System.Windows.Input.Key.F9) { Print_Click(this, new RoutedEventArgs()); e.Handled = true; }
                else if (e.Key == System.Windows.Input.Key.F8) { Excel_Click(this, new RoutedEventArgs()); e.Handled = true; }
                else if (e.Key == System.Windows.Input.Key.F12) { Close(); e.Handled = true; }
            };
        }

        // 범위 기본값 등록된 코드 min~max
        private async Task LoadAsync()
        {
            try
            {
                // An aggregate without GROUP BY yields one row even on an empty table, so the
                // Count check mainly guards the indexer. Any failure is swallowed and the boxes
                // keep their XAML values.
                var mm = await CalrirenDB.DtAsync("SELECT MIN(dam) AS mn, MAX(dam) AS mx FROM dam");
                if (mm.Rows.Count > 0)
                {
                    TxtCodeFrom.Text = Calriren.CalrirenNull(mm.Rows[0]["mn"]);
                    TxtCodeTo.Text = Calriren.CalrirenNull(mm.Rows[0]["mx"]);
                }
            }
            catch { }
        }

        /// <summary>담당자 자료 조회 (코드/이름 범위)</summary>
        private async Task<DataTable> QueryDataAsync()
        {
            long from = Calriren.CalrirenInt(TxtCodeFrom.Text);
            long to = Calriren.CalrirenInt(TxtCodeTo.Text);
            // The upper bound is widened to long.MaxValue only when both boxes read as 0, so empty
            // boxes print everything. For example, 0 and 0 gives BETWEEN 0 AND
            // 9223372036854775807, while 5 and 0 stays BETWEEN 5 AND 0.
            if (from == 0 && to == 0) to = long.MaxValue;

            // Both bounds are long values, so only digits reach the SQL text. BETWEEN includes
            // both ends, so the range 10 to 20 also returns 10 and 20.
            string where = $"WHERE dam BETWEEN {from} AND {to}";
            // BINARY makes the name order compare raw bytes instead of the column's collation;
            // number order sorts on dam directly.
            string order = OrdName.IsChecked == true ? "BINARY dname" : "dam";
            string sql = $"SELECT dam, dname, djumu, dtel, dhtel, djuso, dupn, dbg " +
                         $"FROM dam {where} ORDER BY {order}";
            return await CalrirenDB.DtAsync(sql);
        }

        // ════════════════════════════════════════════════════════════
        //  인쇄
        // ════════════════════════════════════════════════════════════
        private async void Print_Click(object sender, RoutedEventArgs e)
        {
            // dt stays null only when the query throws, and that path returns, so dt is set from
            // here on.
            DataTable? dt = null;
            try { dt = await QueryDataAsync(); }
            catch (Exception ex) { MessageBox.Show("자료 조회 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error); return; }

            if (dt.Rows.Count == 0) { MessageBox.Show("해당되는 자료가 없습니다.", "인쇄", MessageBoxButton.OK, MessageBoxImage.Information); return; }

            int fmt = CboFormat.SelectedIndex;
            // Index 1 picks layout B and index 2 picks layout C. Index 0, or -1 when nothing is
            // selected, falls back to A.
            FlowDocument doc = fmt switch
            {
                1 => BuildLayoutB(dt),
                2 => BuildLayoutC(dt),
                _ => BuildLayoutA(dt),
            };

            // The two header fields are read after the switch above has run Fill, so they describe
            // this document.
            new PrintPreviewWindow(doc, "담당자 인쇄자료", null, $"총 {dt.Rows.Count}건", _repeatHeader, _repeatHeaderOffset) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Portrait layout with a base font of 11 that may shrink to 7. The ratios sum to 105, so
        /// the number column gets 7/105 of the usable width.
        /// </summary>
        private FlowDocument BuildLayoutA(DataTable dt) => Fill(ReportService.NewDoc(false, 12), dt, false, "담 당 자 등 록 대 장", $"{DateTime.Now:yyyy-MM-dd}  출력", $"총 {dt.Rows.Count}건", 11, 7,
            new ColDef("번호", 7, TextAlignment.Right,    r => Calriren.CalrirenNull(r["dam"])),
            new ColDef("이름", 18, TextAlignment.Left,     r => Calriren.CalrirenNull(r["dname"]), AllowExpand: true),
            new ColDef("주민번호", 18, TextAlignment.Center, r => Calriren.CalrirenNull(r["djumu"])),
            new ColDef("전화번호", 16, TextAlignment.Center, r => Calriren.CalrirenNull(r["dtel"])),
            new ColDef("핸드폰", 16, TextAlignment.Center, r => Calriren.CalrirenNull(r["dhtel"])),
            new ColDef("주  소", 30, TextAlignment.Left,   r => Calriren.CalrirenNull(r["djuso"]), AllowExpand: true));

        /// <summary>
        /// Landscape layout with smaller fonts, 9 down to 6, to fit eight columns whose ratios sum
        /// to 147.
        /// </summary>
        private FlowDocument BuildLayoutB(DataTable dt) => Fill(ReportService.NewDoc(true, 9), dt, true, "담 당 자 등 록 대 장", $"{DateTime.Now:yyyy-MM-dd}  출력", $"총 {dt.Rows.Count}건", 9, 6,
            new ColDef("번호", 6, TextAlignment.Right,    r => Calriren.CalrirenNull(r["dam"])),
            new ColDef("이름", 18, TextAlignment.Left,     r => Calriren.CalrirenNull(r["dname"]), AllowExpand: true),
            new ColDef("주민번호", 18, TextAlignment.Center, r => Calriren.CalrirenNull(r["djumu"])),
            new ColDef("전화", 18, TextAlignment.Center,   r => Calriren.CalrirenNull(r["dtel"])),
            new ColDef("핸드폰", 18, TextAlignment.Center,  r => Calriren.CalrirenNull(r["dhtel"])),
            new ColDef("주  소", 35, TextAlignment.Left,   r => Calriren.CalrirenNull(r["djuso"]), AllowExpand: true),
            new ColDef("기타", 14, TextAlignment.Left,    r => Calriren.CalrirenNull(r["dupn"])),
            new ColDef("비고", 20, TextAlignment.Left,    r => Calriren.CalrirenNull(r["dbg"]), AllowExpand: true));

        /// <summary>
        /// Three columns in a 30:25:25 split, so the name column takes 30/80 of the width.
        /// </summary>
        private FlowDocument BuildLayoutC(DataTable dt) => Fill(ReportService.NewDoc(false, 12), dt, false, "담 당 자 등 록 대 장", $"{DateTime.Now:yyyy-MM-dd}  출력", $"총 {dt.Rows.Count}건", 11, 7,
            new ColDef("이름", 30, TextAlignment.Left,    r => Calriren.CalrirenNull(r["dname"]), AllowExpand: true),
            new ColDef("전화번호", 25, TextAlignment.Center, r => Calriren.CalrirenNull(r["dtel"])),
            new ColDef("핸드폰", 25, TextAlignment.Center, r => Calriren.CalrirenNull(r["dhtel"])));

        // ============================================================
        //  공통 문서 빌더 (담당자)
        // ============================================================
        private record ColDef(string Header, double Ratio, TextAlignment Align, Func<DataRow, string> Extractor, bool AllowExpand = false);

        /// <summary>
        /// Written by Fill and read by Print_Click. Each build overwrites them, so they always
        /// describe the most recently built document.
        /// </summary>
        private DrawingGroup? _repeatHeader;
        private System.Windows.Point _repeatHeaderOffset;

        private FlowDocument Fill(FlowDocument doc, DataTable dt, bool landscape,
            string title, string leftSub, string rightSub, double baseFont, double minFont, params ColDef[] cols)
        {
            // ColDef is split into parallel arrays indexed by column, which is the form the
            // ReportService calls take.
            int n = cols.Length;
            var ratios = new double[n];
            var headers = new string[n];
            var aligns = new TextAlignment[n];
            for (int j = 0; j < n; j++) { ratios[j] = cols[j].Ratio; headers[j] = cols[j].Header; aligns[j] = cols[j].Align; }

            // Cell text is extracted once, up front, and a null from an extractor becomes an empty
            // string.
            var rows = new List<string[]>(dt.Rows.Count);
            foreach (DataRow row in dt.Rows)
            {
                var vals = new string[n];
                for (int j = 0; j < n; j++) vals[j] = cols[j].Extractor(row) ?? "";
                rows.Add(vals);
            }

            double usableW = ReportService.UsableWidthPx(landscape, 10);
            double totalR = 0;
            foreach (var r in ratios) totalR += r;
            var colW = new double[n];
            // Each column gets its share of the usable width. With a hypothetical 700 px and
            // ratios summing to 105, a ratio of 7 gives 700*7/105 = 46.67 px. Summed, the widths
            // give back the usable width apart from rounding.
            for (int j = 0; j < n; j++) colW[j] = usableW * ratios[j] / totalR;
            double actualTableW = 0;
            foreach (var w in colW) actualTableW += w;

            // 반복 머리글(DrawingGroup) 미리 계산 — 머리글·표 머리글 포함
            _repeatHeader = ReportService.BuildRepeatingHeaderDrawing(actualTableW, title, leftSub, rightSub,
                colW, headers, aligns, baseFont, minFont, out double headerPx);
            // The offset is taken before the padding grows, so the header drawing sits at the
            // original top-left corner while the body starts headerPx lower. Swapping these steps
            // would draw the header headerPx too low.
            _repeatHeaderOffset = new System.Windows.Point(doc.PagePadding.Left, doc.PagePadding.Top);
            // 반복 머리글 높이만큼 페이지 상단 여백을 늘린다
            doc.PagePadding = new System.Windows.Thickness(doc.PagePadding.Left,
                doc.PagePadding.Top + headerPx, doc.PagePadding.Right, doc.PagePadding.Bottom);

            // doc 에는 본문 표만 — 표 머리글은 반복 드로잉에 이미 포함됨
            var table = ReportService.BuildTablePxNoHeader(colW, baseFont);
            // The table is added before its rows so that it is already in the document when rows
            // are filled in.
            doc.Blocks.Add(table);

            int i = 0;
            // rows was filled by walking dt.Rows in the same order, so the counter i pairs each
            // DataRow with its own precomputed cells.
            foreach (DataRow row in dt.Rows) ReportService.AddRowAutoFit(table, rows[i++], colW, aligns, baseFont, minFont);

            // 표 외곽 마감
            ReportService.FinalizeTableOuter(table);
            return doc;
        }

        // ════════ 엑셀 출력 ════════
        private async void Excel_Click(object sender, RoutedEventArgs e)
        {
            // Same query and error handling as printing; after the catch returns, dt is set.
            DataTable? dt = null;
            try { dt = await QueryDataAsync(); }
            catch (Exception ex) { MessageBox.Show("자료 조회 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            if (dt.Rows.Count == 0) { MessageBox.Show("해당되는 자료가 없습니다.", "엑셀 출력", MessageBoxButton.OK, MessageBoxImage.Information); return; }

            int fmt = CboFormat.SelectedIndex;
            // Uses the same index rule as printing. Each Excel column set repeats the widths and
            // alignments of its print layout.
            var cols = fmt switch { 1 => ExcelColsB(), 2 => ExcelColsC(), _ => ExcelColsA() };

            // The default name carries a timestamp to the second, so exports made in different
            // seconds get distinct names.
            var sfd = new SaveFileDialog { Title = "엑셀 파일로 저장", Filter = "Excel 통합 문서 (*.xlsx)|*.xlsx", FileName = $"담당자등록대장_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx" };
            // Cancelling the dialog returns false or null, and nothing is written.
            if (sfd.ShowDialog(this) != true) return;

            try
            {
                // A failure while writing or opening the file lands in the catch below. The file
                // is opened only after the user answers Yes.
                ExcelExportService.Export(sfd.FileName, "담 당 자 등 록 대 장", $"{DateTime.Now:yyyy-MM-dd}  출력", $"총 {dt.Rows.Count}건", dt, cols, false, 120, "Sheet1");
                if (MessageBox.Show($"저장 완료:\n{sfd.FileName}\n\n지금 열까요?", "엑셀 출력", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    ExcelExportService.OpenFile(sfd.FileName);
            }
            catch (Exception ex) { MessageBox.Show("엑셀 저장 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        // ---------- 담당자 엑셀 컬럼 정의 ----------
        private static ExcelExportService.XlCol[] ExcelColsA() => new[]
        {
            new ExcelExportService.XlCol("번호",    7, XLAlignmentHorizontalValues.Right, r => Calriren.CalrirenNull(r["dam"])),
            new ExcelExportService.XlCol("이름",    18, XLAlignmentHorizontalValues.Left, r => Calriren.CalrirenNull(r["dname"])),
            new ExcelExportService.XlCol("주민번호", 18, XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["djumu"])),
            new ExcelExportService.XlCol("전화번호", 16, XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["dtel"])),
            new ExcelExportService.XlCol("핸드폰",      16, XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["dhtel"])),
            new ExcelExportService.XlCol("주  소",       30, XLAlignmentHorizontalValues.Left, r => Calriren.CalrirenNull(r["djuso"])),
        };

        /// <summary>
        /// Eight columns matching the landscape print layout, including the two extra text fields
        /// dupn and dbg.
        /// </summary>
        private static ExcelExportService.XlCol[] ExcelColsB() => new[]
        {
            new ExcelExportService.XlCol("번호",    6, XLAlignmentHorizontalValues.Right, r => Calriren.CalrirenNull(r["dam"])),
            new ExcelExportService.XlCol("이름",    18, XLAlignmentHorizontalValues.Left, r => Calriren.CalrirenNull(r["dname"])),
            new ExcelExportService.XlCol("주민번호", 18, XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["djumu"])),
            new ExcelExportService.XlCol("전화",     18, XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["dtel"])),
            new ExcelExportService.XlCol("핸드폰",    18, XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["dhtel"])),
            new ExcelExportService.XlCol("주  소",    35, XLAlignmentHorizontalValues.Left, r => Calriren.CalrirenNull(r["djuso"])),
            new ExcelExportService.XlCol("기타",     14, XLAlignmentHorizontalValues.Left, r => Calriren.CalrirenNull(r["dupn"])),
            new ExcelExportService.XlCol("비고",     20, XLAlignmentHorizontalValues.Left, r => Calriren.CalrirenNull(r["dbg"])),
        };

        /// <summary>
        /// The contact-only set: name and the two phone columns, with no number column.
        /// </summary>
        private static ExcelExportService.XlCol[] ExcelColsC() => new[]
        {
            new ExcelExportService.XlCol("이름",    30, XLAlignmentHorizontalValues.Left, r => Calriren.CalrirenNull(r["dname"])),
            new ExcelExportService.XlCol("전화번호", 25, XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["dtel"])),
            new ExcelExportService.XlCol("핸드폰",     25, XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["dhtel"])),
        };

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
