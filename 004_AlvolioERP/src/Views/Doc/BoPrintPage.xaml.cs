/*
 * Expands the four code ranges into one label per storage location, lays the labels out on A4
 * pages in one of four layouts, and shows the result in a modal print preview. On load the page
 * lists printers, applies saved settings and falls back to the system default printer. Printing
 * and saving both read the controls through CollectSettings, so a saved file matches what would
 * print. Every layout adds pages through NewCanvas and draws each label with DrawQrCode and the
 * shared PrintDraw helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc;

/// <summary>
/// 보관위치 라벨 출력 화면.
/// Wh/Pa/Lr/Hi 범위 기반으로 라벨을 자동 생성.
/// </summary>
public partial class BoPrintPage : UserControl
{
    /// <summary>
    /// Because the control is focusable and key events bubble, F9 and F12 reach OnKeyDown from any
    /// focused child.
    /// </summary>
    public BoPrintPage()
    {
        InitializeComponent();
        KeyDown += OnKeyDown;
    }

    /// <summary>
    /// WPF raises Loaded again each time the control re-enters the visual tree. Without this flag
    /// the printer list would gain duplicates and the stored settings would overwrite unsaved
    /// edits.
    /// </summary>
    private bool _initialized;

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        if (_initialized) return;
        _initialized = true;

        // 프린터 목록 로드
        try
        {
            // Printers must be listed before ApplySettingsToControls runs, because it selects the
            // saved printer by matching these names. If enumeration throws, the list stays empty
            // and the page still loads.
            foreach (var p in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                cmbPrinter.Items.Add(p);
        }
        catch { }

        // 설정파일에서 로드
        var settings = BoPrintSettings.Load();
        ApplySettingsToControls(settings);

        // 기본 프린터 선택
        if (cmbPrinter.SelectedIndex < 0)
        {
            // Only reached when no saved name matched. A new PrinterSettings reports the default
            // printer, whose name is matched the same way.
            try
            {
                string defName = new System.Drawing.Printing.PrinterSettings().PrinterName;
                for (int i = 0; i < cmbPrinter.Items.Count; i++)
                {
                    if (cmbPrinter.Items[i]?.ToString() == defName) { cmbPrinter.SelectedIndex = i; break; }
                }
            }
            catch { }
        }
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Both keys call the button handlers directly, so the keyboard and the mouse follow one
        // path.
        if (e.Key == Key.F9) { BtnPrint_Click(this, new RoutedEventArgs()); e.Handled = true; }
        else if (e.Key == Key.F12) { CloseBtn_Click(this, new RoutedEventArgs()); e.Handled = true; }
    }

    /// <summary>
    /// An out-of-range FormIndex leaves the combo on its XAML default, index 0. A printer name with
    /// no exact match leaves the current selection unchanged.
    /// </summary>
    private void ApplySettingsToControls(BoPrintSettings s)
    {
        if (s.FormIndex >= 0 && s.FormIndex < cmbForm.Items.Count) cmbForm.SelectedIndex = s.FormIndex;
        if (!string.IsNullOrEmpty(s.PrinterName))
        {
            for (int i = 0; i < cmbPrinter.Items.Count; i++)
            {
                if (cmbPrinter.Items[i]?.ToString() == s.PrinterName) { cmbPrinter.SelectedIndex = i; break; }
            }
        }
        chkGuideLine.IsChecked = s.PrintGuideLine;
        txtStartRow.Text = s.StartRow.ToString();
        txtStartCol.Text = s.StartCol.ToString();
        txtMarginTop.Text = s.MarginTop.ToString();
        txtMarginLeft.Text = s.MarginLeft.ToString();
        txtWhStart.Text = s.WhStart.ToString();
        txtWhEnd.Text = s.WhEnd.ToString();
        txtPaStart.Text = s.PaStart.ToString();
        txtPaEnd.Text = s.PaEnd.ToString();
        txtLrStart.Text = s.LrStart.ToString();
        txtLrEnd.Text = s.LrEnd.ToString();
        txtHiStart.Text = s.HiStart.ToString();
        txtHiEnd.Text = s.HiEnd.ToString();
    }

    /// <summary>
    /// Ranges are not validated here. Text that fails to parse leaves that property at the value a
    /// new BoPrintSettings starts with. The margins parse with the current culture.
    /// </summary>
    private BoPrintSettings CollectSettings()
    {
        var s = new BoPrintSettings
        {
            FormIndex = cmbForm.SelectedIndex >= 0 ? cmbForm.SelectedIndex : 0,
            PrinterName = cmbPrinter.SelectedItem?.ToString() ?? "",
            PrintGuideLine = chkGuideLine.IsChecked == true
        };
        if (int.TryParse(txtStartRow.Text, out int sr)) s.StartRow = sr;
        if (int.TryParse(txtStartCol.Text, out int sc)) s.StartCol = sc;
        if (double.TryParse(txtMarginTop.Text, out double mt)) s.MarginTop = mt;
        if (double.TryParse(txtMarginLeft.Text, out double ml)) s.MarginLeft = ml;
        if (int.TryParse(txtWhStart.Text, out int wh1)) s.WhStart = wh1;
        if (int.TryParse(txtWhEnd.Text, out int wh2)) s.WhEnd = wh2;
        if (int.TryParse(txtPaStart.Text, out int pa1)) s.PaStart = pa1;
        if (int.TryParse(txtPaEnd.Text, out int pa2)) s.PaEnd = pa2;
        if (int.TryParse(txtLrStart.Text, out int lr1)) s.LrStart = lr1;
        if (int.TryParse(txtLrEnd.Text, out int lr2)) s.LrEnd = lr2;
        if (int.TryParse(txtHiStart.Text, out int hi1)) s.HiStart = hi1;
        if (int.TryParse(txtHiEnd.Text, out int hi2)) s.HiEnd = hi2;
        return s;
    }

    /// <summary>
    /// Works from the live control values, not the saved file. GenerateItems returns an empty list
    /// whenever any start exceeds its end, and that case stops here before a document is built.
    /// </summary>
    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        var settings = CollectSettings();
        var items = BoPrintRenderer.GenerateItems(settings);

        if (items.Count == 0)
        {
            MessageBox.Show("생성된 항목이 없습니다. 범위를 확인하세요.", "알림");
            return;
        }

        var doc = BoPrintRenderer.Render(items, settings);
        string printerName = cmbPrinter.SelectedItem?.ToString() ?? "";
        var prev = new PrintPreviewWindow(doc, "보관위치 라벨", printerName)
            { Owner = Window.GetWindow(this) };
        prev.ShowDialog();
    }

    private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
    {
        CollectSettings().Save();
        MessageBox.Show("설정이 저장되었습니다.", "설정저장",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Inside the main tab shell this closes whichever tab is selected; in any other window it
    /// closes that window.
    /// </summary>
    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        var win = Window.GetWindow(this);
        if (win?.DataContext is MainViewModel vm)
        {
            var tab = vm.SelectedTab;
            if (tab is not null) vm.CloseTabCommand.Execute(tab);
        }
        else
        {
            win?.Close();
        }
    }
}

/// <summary>
/// 보관위치 라벨 A4 렌더러.
/// 좌측 QR + "01-02-03-01" 텍스트 (오른쪽으로).
/// </summary>
public static class BoPrintRenderer
{
    // ── 라벨 폰트 / 가이드선 두께 ──
    private const string BarFont = "굴림, Gulim, 맑은 고딕, Malgun Gothic";
    private const double STR_THIN = 1.3;

    /// <summary>
    /// Any FormIndex outside 0 to 3 falls back to the 60-per-page layout. Each layout appends its
    /// own pages to the document.
    /// </summary>
    public static FixedDocument Render(List<BoPrintItem> items, BoPrintSettings settings)
    {
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = Alvolio.Windows.WPF.Print.PrintMm.A4Portrait;

        switch (settings.FormIndex)
        {
            case 0: RenderForm0(doc, items, settings); break;
            case 1: RenderForm1(doc, items, settings); break;
            case 2: RenderForm2(doc, items, settings); break;
            case 3: RenderForm3(doc, items, settings); break;
            default: RenderForm0(doc, items, settings); break;
        }
        return doc;
     }

    /// <summary>Wh-Pa-Lr-Hi 전체 조합 생성 (중첩 루프).</summary>
    public static List<BoPrintItem> GenerateItems(BoPrintSettings settings)
    {
        var items = new List<BoPrintItem>();
        // Hi varies fastest, then Lr, Pa and Wh, so items come out in code order. The count is the
        // product of the four range lengths: Wh 1..1, Pa 1..2, Lr 1..1 and Hi 1..3 give 6 items,
        // from 01-01-01-01 to 01-02-01-03.
        for (int wh = settings.WhStart; wh <= settings.WhEnd; wh++)
            for (int pa = settings.PaStart; pa <= settings.PaEnd; pa++)
                for (int lr = settings.LrStart; lr <= settings.LrEnd; lr++)
                    for (int hi = settings.HiStart; hi <= settings.HiEnd; hi++)
                    {
                        // The 00 format pads to at least two digits, so 7 becomes 07 and 123 stays
                        // as is. The same string is printed as text and encoded in the QR code.
                        string code = $"{wh:00}-{pa:00}-{lr:00}-{hi:00}";
                        items.Add(new BoPrintItem { Wh = wh, Pa = pa, Lr = lr, Hi = hi, LocationCode = code });
                    }
        return items;
    }

    // ════════════════════════════════════════════════════════════════
    // Form 0 — 5열 × 12행 = 60개/페이지, 4.06×2.11cm
    // ════════════════════════════════════════════════════════════════
    private static void RenderForm0(FixedDocument doc, List<BoPrintItem> items, BoPrintSettings settings)
    {
        int cols = 5, rows = 12;
        double baseX = 8 + settings.MarginLeft;
        double baseY = 25 + settings.MarginTop;
        double itemW = 40.6;
        double itemH = 21.1;

        // Counts the blank cells before the first label, row by row, with start row and start
        // column clamped to at least 1. Example: row 3, column 2 skips 2*5+1 = 11 cells. With 100
        // items, totalCells is 111 and pageCount is ceil(111/60) = 2. Page 1 starts at item 49. A
        // start column above 5 spills into later rows.
        int startSkip = (Math.Max(1, settings.StartRow) - 1) * cols + (Math.Max(1, settings.StartCol) - 1);
        int perPage = cols * rows;
        int totalCells = startSkip + items.Count;
        int pageCount = Math.Max(1, (int)Math.Ceiling(totalCells / (double)perPage));

        for (int p = 0; p < pageCount; p++)
        {
            var canvas = NewCanvas(doc);
            for (int i = 0; i < perPage; i++)
            {
                // This is a cell index across all pages. Negative values are skipped start cells
                // and values past the end are trailing empty cells; both stay blank.
                int itemIdx = p * perPage + i - startSkip;
                if (itemIdx < 0 || itemIdx >= items.Count) continue;
                int c = i % cols, r = i / cols;
                double x = baseX + c * itemW;
                double y = baseY + r * itemH;
                DrawCell0(canvas, items[itemIdx], x, y, settings);
            }
        }
    }

    /// <summary>
    /// The guide starts 3 left of the cell origin and measures 39 by 20, inside the 40.6 by 21.1
    /// pitch. It ends at bx+36, while the next guide starts at bx+37.6, so neighbouring guides
    /// never overlap.
    /// </summary>
    private static void DrawCell0(Canvas c, BoPrintItem item, double bx, double by, BoPrintSettings settings)
    {
        // QR: 좌측
        DrawQrCode(c, bx + 1, by + 1, 11, item.LocationCode);
        // 텍스트: Y+4 (오른쪽으로)
        Alvolio.Windows.WPF.Print.PrintDraw.DrawText(c, bx + 13, by + 4, item.LocationCode, 10, "L", 0, "", null, BarFont);
        if (settings.PrintGuideLine)
            Alvolio.Windows.WPF.Print.PrintDraw.DrawRect(c, bx - 3, by, 39, 20, STR_THIN, System.Windows.Media.Brushes.Gray);
    }

    // ════════════════════════════════════════════════════════════════
    // Form 1 — 3열 × 7행 = 21개/페이지, 6.3×3.9cm
    // ════════════════════════════════════════════════════════════════
    private static void RenderForm1(FixedDocument doc, List<BoPrintItem> items, BoPrintSettings settings)
    {
        // Uses the same paging as RenderForm0 with 21 cells a page. For example, start row 2 skips
        // 3 cells, so 30 items need ceil(33/21) = 2 pages.
        int cols = 3, rows = 7;
        double baseX = 10 + settings.MarginLeft;
        double baseY = 10 + settings.MarginTop;
        double itemW = 63;
        double itemH = 39;

        int startSkip = (Math.Max(1, settings.StartRow) - 1) * cols + (Math.Max(1, settings.StartCol) - 1);
        int perPage = cols * rows;
        int totalCells = startSkip + items.Count;
        int pageCount = Math.Max(1, (int)Math.Ceiling(totalCells / (double)perPage));

        for (int p = 0; p < pageCount; p++)
        {
            var canvas = NewCanvas(doc);
            for (int i = 0; i < perPage; i++)
            {
                int itemIdx = p * perPage + i - startSkip;
                if (itemIdx < 0 || itemIdx >= items.Count) continue;
                int c = i % cols, r = i / cols;
                double x = baseX + c * itemW;
                double y = baseY + r * itemH;
                DrawCell21(canvas, items[itemIdx], x, y, settings);
            }
        }
    }

    /// <summary>
    /// This cell is shared by form 1 and two of the form 3 layouts. Its 60 by 38 guide fits inside
    /// the 63 by 39 pitch.
    /// </summary>
    private static void DrawCell21(Canvas c, BoPrintItem item, double bx, double by, BoPrintSettings settings)
    {
        // QR: 좌측(X+2, Y+3)
        DrawQrCode(c, bx + 2, by + 3, 22, item.LocationCode);
        // 텍스트: Y+7, 13pt 오른쪽으로
        Alvolio.Windows.WPF.Print.PrintDraw.DrawText(c, bx + 27, by + 7, item.LocationCode, 13, "L", 0, "", null, BarFont);
        if (settings.PrintGuideLine)
            Alvolio.Windows.WPF.Print.PrintDraw.DrawRect(c, bx, by, 60, 38, STR_THIN, System.Windows.Media.Brushes.Gray);
    }

    // ════════════════════════════════════════════════════════════════
    // Form 2 — 2열 × 7행 = 14개/페이지, 9.5×3.9cm
    // ════════════════════════════════════════════════════════════════
    private static void RenderForm2(FixedDocument doc, List<BoPrintItem> items, BoPrintSettings settings)
    {
        int cols = 2, rows = 7;
        double baseX = 10 + settings.MarginLeft;
        double baseY = 10 + settings.MarginTop;
        double itemW = 95;
        double itemH = 39;

        int startSkip = (Math.Max(1, settings.StartRow) - 1) * cols + (Math.Max(1, settings.StartCol) - 1);
        int perPage = cols * rows;
        int totalCells = startSkip + items.Count;
        int pageCount = Math.Max(1, (int)Math.Ceiling(totalCells / (double)perPage));

        for (int p = 0; p < pageCount; p++)
        {
            var canvas = NewCanvas(doc);
            for (int i = 0; i < perPage; i++)
            {
                int itemIdx = p * perPage + i - startSkip;
                if (itemIdx < 0 || itemIdx >= items.Count) continue;
                int c = i % cols, r = i / cols;
                double x = baseX + c * itemW;
                double y = baseY + r * itemH;
                DrawCell14(canvas, items[itemIdx], x, y, settings);
            }
        }
    }

    /// <summary>
    /// The 92 by 38 guide leaves a gap inside the 95 by 39 pitch.
    /// </summary>
    private static void DrawCell14(Canvas c, BoPrintItem item, double bx, double by, BoPrintSettings settings)
    {
        // QR: 좌측(X+2, Y+3)
        DrawQrCode(c, bx + 2, by + 3, 30, item.LocationCode);
        // 텍스트: Y+8, 18pt 오른쪽으로
        Alvolio.Windows.WPF.Print.PrintDraw.DrawText(c, bx + 36, by + 8, item.LocationCode, 18, "L", 0, "", null, BarFont);
        if (settings.PrintGuideLine)
            Alvolio.Windows.WPF.Print.PrintDraw.DrawRect(c, bx, by, 92, 38, STR_THIN, System.Windows.Media.Brushes.Gray);
    }

    // ════════════════════════════════════════════════════════════════
    // Form 3 — 동적 레이아웃 (Wh-Pa-Lr 그룹별 + Hi 범위 자동)
    // ════════════════════════════════════════════════════════════════
    private static void RenderForm3(FixedDocument doc, List<BoPrintItem> items, BoPrintSettings settings)
    {
        // Only the margins set the origin here; start row and start column play no part. Each
        // Wh-Pa-Lr group gets its own page.
        if (items.Count == 0) return;
        // hiStart holds the number of levels per group, and it picks the layout. Hi 1..4 gives one
        // column, Hi 1..10 gives three columns, and Hi 1..20 gives five columns of the smaller
        // cell.
        int hiStart = settings.HiEnd - settings.HiStart + 1;
        if (hiStart < 1) hiStart = 1;

        double baseX = settings.MarginLeft;
        double baseY = settings.MarginTop;

        // Wh-Pa-Lr 그룹별 그룹핑
        var groups = items.GroupBy(i => (i.Wh, i.Pa, i.Lr)).ToList();

        // GroupBy keeps first-appearance order, so the pages follow code order and each group
        // lists its levels in ascending Hi.
        foreach (var grp in groups)
        {
            var canvas = NewCanvas(doc);

            // 제목: Wh-Pa-Lr- [32pt]
            var (wh, pa, lr) = grp.Key;
            string groupCode = $"{wh:00}-{pa:00}-{lr:00}-";
            Alvolio.Windows.WPF.Print.PrintDraw.DrawText(canvas, 103 + baseX, 7 + baseY, groupCode, 32, "M", 0, "", null, BarFont);

            var gItems = grp.ToList();

            if (hiStart <= 5)
            {
                // hiStart ≤ 5: 1열, Y=40부터 39mm 간격
                for (int k = 0; k < gItems.Count; k++)
                {
                    double x = 73 + baseX;
                    // Rows begin 40 below the top margin to clear the heading drawn at 7. They
                    // step by the 39 pitch of form 1.
                    double y = 40 + baseY + k * 39;
                    DrawCell21(canvas, gItems[k], x, y, settings);
                }
            }
            else if (hiStart <= 18)
            {
                // 5 < hiStart ≤ 18: Form1 레이아웃 3열
                for (int k = 0; k < gItems.Count; k++)
                {
                    int c = k % 3, r = k / 3;
                    double x = c * 63 + 10 + baseX;
                    double y = 40 + baseY + r * 39;
                    DrawCell21(canvas, gItems[k], x, y, settings);
                }
            }
            else
            {
                // hiStart ≥ 19: Form0 레이아웃 5열
                for (int k = 0; k < gItems.Count; k++)
                {
                    // This branch uses five columns on RenderForm0's 40.6 by 21.1 pitch with the
                    // smaller DrawCell0 label.
                    int c = k % 5, r = k / 5;
                    double x = c * 40.6 + 8 + baseX;
                    double y = 40 + baseY + r * 21.1;
                    DrawCell0(canvas, gItems[k], x, y, settings);
                }
            }
        }
    }

    // ════════════════════════════════════════════════════════════════
    // Helpers
    // ════════════════════════════════════════════════════════════════

    private static Canvas NewCanvas(FixedDocument doc)
    {
        // Every call appends one A4 portrait page with a full-size canvas, so the call order is
        // the page order.
        var page = new FixedPage
        {
            Width = Alvolio.Windows.WPF.Print.PrintMm.A4Portrait.Width,
            Height = Alvolio.Windows.WPF.Print.PrintMm.A4Portrait.Height
        };
        var canvas = new Canvas
        {
            Width = Alvolio.Windows.WPF.Print.PrintMm.A4Portrait.Width,
            Height = Alvolio.Windows.WPF.Print.PrintMm.A4Portrait.Height
        };
        page.Children.Add(canvas);
        var pc = new PageContent();
        ((System.Windows.Markup.IAddChild)pc).AddChild(page);
        doc.Pages.Add(pc);
        return canvas;
    }

    private static void DrawQrCode(Canvas c, double xMm, double yMm, double sizeMm, string locationCode)
    {
        // Any failure here leaves the label without a QR code, and the caller still draws the text
        // and the guide.
        try
        {
            var gen = new QRCoder.QRCodeGenerator();
            var data = gen.CreateQrCode(locationCode, QRCoder.QRCodeGenerator.ECCLevel.M);
            var qr = new QRCoder.PngByteQRCode(data);
            // The PNG is drawn at 20 pixels per module with the quiet zone included. It is then
            // scaled to the requested square, so this pixel count affects only sharpness.
            byte[] png = qr.GetGraphic(20, true);
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = new System.IO.MemoryStream(png);
            // OnLoad decodes the stream during EndInit, so the bitmap does not read the memory
            // stream later. Freezing makes the bitmap immutable.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            var img = new Image { Source = bmp, Width = Alvolio.Windows.WPF.Print.PrintMm.Dip(sizeMm), Height = Alvolio.Windows.WPF.Print.PrintMm.Dip(sizeMm) };
            Canvas.SetLeft(img, Alvolio.Windows.WPF.Print.PrintMm.Dip(xMm));
            Canvas.SetTop(img, Alvolio.Windows.WPF.Print.PrintMm.Dip(yMm));
            c.Children.Add(img);
        }
        catch { }
    }
}
