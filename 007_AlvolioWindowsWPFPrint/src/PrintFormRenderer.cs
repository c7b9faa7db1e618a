using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Alvolio.Windows.WPF;

namespace Alvolio.Windows.WPF.Print;


public static class PrintFormRenderer
{
    // WPF walks the comma-separated list in order and uses the first face it can
    // resolve, so 굴림 wins when present, otherwise 맑은 고딕.
    private const string DefaultFontFamily = "굴림, Gulim, 맑은 고딕, Malgun Gothic";

    // 1 pt = 1/72 inch; the pipeline assumes 96 DIP/inch, so 1 pt = 96/72 DIP.
    private const double DipPt = 96.0 / 72.0;

    private static double Dip(double mm) => mm * 96.0 / 25.4; // mm → DIP, the WPF unit

    /// <summary>Converts the parsed print form + the printing context into a
    /// <see cref="FixedDocument"/>. <see cref="PrintContextDataSource"/> resolves
    /// DT_* tokens and row data.</summary>
    public static FixedDocument Render(PrintForm form, PrintContext ctx, Size pageSize)
    {
        var ds = new PrintContextDataSource(ctx);
        return Render(form, ds, pageSize, ctx.SupplierBlockRenderer);
    }

    /// <summary>Appends pages to an existing <see cref="FixedDocument"/> rather than
    /// replacing its pages.</summary>
    public static void AppendToDoc(FixedDocument targetDoc, PrintForm form,
        PrintContext ctx, Size pageSize)
    {
        var ds = new PrintContextDataSource(ctx);
        FillDoc(targetDoc, form, ds, pageSize, ctx.SupplierBlockRenderer);
    }

    /// <summary>Like <see cref="AppendToDoc"/> but with a custom data source.</summary>
    public static void AppendToDoc(FixedDocument targetDoc, PrintForm form,
        IPrintFormDataSource ds, Size pageSize,
        Action<Canvas, double, double>? supplierBlockRenderer = null)
        => FillDoc(targetDoc, form, ds, pageSize, supplierBlockRenderer);

    /// <summary>Same as <see cref="Render"/> but using an arbitrary
    /// <see cref="IPrintFormDataSource"/> — not coupled to the tax <see cref="PrintContext"/>.</summary>
    public static FixedDocument Render(PrintForm form, IPrintFormDataSource ds, Size pageSize,
        Action<Canvas, double, double>? supplierBlockRenderer = null)
    {
        var doc = new FixedDocument { DocumentPaginator = { PageSize = pageSize } };
        FillDoc(doc, form, ds, pageSize, supplierBlockRenderer);
        return doc;
    }

    private static void FillDoc(FixedDocument doc, PrintForm form,
        IPrintFormDataSource ds, Size pageSize,
        Action<Canvas, double, double>? supplierBlockRenderer = null)
    {
        var supHdr = form.Items.Where(i => i.PiArea == "A1").OrderBy(i => i.PiNo).ToList();
        var supBody = form.Items.Where(i => i.PiArea == "A2").OrderBy(i => i.PiNo).ToList();
        var rcvHdr = form.Items.Where(i => i.PiArea == "B1").OrderBy(i => i.PiNo).ToList();
        var rcvBody = form.Items.Where(i => i.PiArea == "B2").OrderBy(i => i.PiNo).ToList();
        var rcvBilHdr = form.Items.Where(i => i.PiArea == "B3").OrderBy(i => i.PiNo).ToList();
        var supFtr = form.Items.Where(i => i.PiArea == "C1").OrderBy(i => i.PiNo).ToList();
        var rcvFtr = form.Items.Where(i => i.PiArea == "C2").OrderBy(i => i.PiNo).ToList();
        var supBilHdr = form.Items.Where(i => i.PiArea == "B5").OrderBy(i => i.PiNo).ToList();
        var supBilBody = form.Items.Where(i => i.PiArea == "B6").OrderBy(i => i.PiNo).ToList();
        var supBilFtr = form.Items.Where(i => i.PiArea == "C5").OrderBy(i => i.PiNo).ToList();
        // Per-item billing layout is used only when the data source asks for it and the form
        // actually defines B6 body items; otherwise the B1/B2 layout is kept.
        bool geonbyeol = ds.IsGeonbyeol && (supBilBody.Count > 0);
        var effSupHdr = geonbyeol ? supBilHdr : rcvHdr;
        var effSupBody = geonbyeol ? supBilBody : rcvBody;
        // The C5 footer replaces C2 only when it has items, so a per-item form without its own
        // footer still gets the C2 footer.
        var effSupFtr = (geonbyeol && supBilFtr.Count > 0) ? supBilFtr : rcvFtr;

        // The first header item with a Wi column list defines the grid; its widths also drive
        // auto-X placement of body fields.
        var bodyRow = effSupHdr.FirstOrDefault(i => !string.IsNullOrWhiteSpace(i.PiWi));
        // A non-positive form height falls back to the grid row's own height, then 7 mm.
        double rowHi = form.PfHi > 0
            ? (double)form.PfHi
            : (bodyRow?.PiH is > 0m ? (double)bodyRow.PiH.Value : 7.0);
        double[] colWidths = bodyRow is null ? Array.Empty<double>() : ParseSeries(bodyRow.PiWi);

        // The form's page-1 count includes the header row, so grid data rows are one less; a count
        // of 0 or less falls back to 12, giving 11 rows, and the result is never below 1.
        int hdrRowsA = System.Math.Max(1, (form.PfAc > 0 ? form.PfAc : 12) - 1);
        // Later pages use their own count minus the header row when it is positive, otherwise they
        // reuse the page-1 row count.
        int hdrRowsB = form.PfBc > 0 ? System.Math.Max(1, form.PfBc - 1) : hdrRowsA;

        int totalPages;
        if (ds.RecordCount <= hdrRowsA)
            totalPages = 1;
        else
            totalPages = 1 + (int)System.Math.Ceiling((ds.RecordCount - hdrRowsA) / (double)hdrRowsB);
        // Zero or negative record counts take the first branch, so at least one page is always
        // produced and the form still prints with headers and footers.
        if (totalPages < 1)
            totalPages = 1;

        for (int pageIdx = 0; pageIdx < totalPages; pageIdx++)
        {
            bool isLast = pageIdx == totalPages - 1;
            int pageNo = pageIdx + 1;
            double curAx = pageNo == 1 ? (double)form.PfAx : (double)form.PfBx;
            double curAy = pageNo == 1 ? (double)form.PfAy : (double)form.PfBy;
            int curAc = pageNo == 1 ? hdrRowsA : hdrRowsB;
            // Page 1 starts at record 0; each later page skips the page-1 rows plus the earlier
            // continuation pages. Example: page 3 with 11 and 15 rows starts at 11 + 15 = 26.
            int startRow = pageNo == 1 ? 0 : hdrRowsA + (pageIdx - 1) * hdrRowsB;
            // On the last page this is the remainder, and it is clamped to 0 so the total and
            // blank-marker positions never move above the header.
            int rowsOnPage = System.Math.Min(curAc, ds.RecordCount - startRow);
            if (rowsOnPage < 0) rowsOnPage = 0;

            var page = new FixedPage { Width = pageSize.Width, Height = pageSize.Height };
            var canvas = new Canvas { Width = pageSize.Width, Height = pageSize.Height };
            page.Children.Add(canvas);

            // Grid lines first (background).
            foreach (var item in effSupHdr)
            {
                if (!string.IsNullOrWhiteSpace(item.PiWi))
                {
                    // Grid rows drawn equal this page's row count plus the header row, so the
                    // grid has one header row plus the data rows computed above.
                    int gridColumnCount = curAc + 1;
                    DrawBoxGrid(canvas, curAx, curAy, rowHi, gridColumnCount,
                        ParseSeries(item.PiBs), ParseSeries(item.PiWi),
                        (item.PiTxt ?? "").Split(',').Select(s => s.Trim()).ToArray(),
                        (double)item.PiSz > 0 ? (double)item.PiSz : 8.0, item.PiBold != 0);
                }
                else
                {
                    SchemaDrawStructural(canvas, item);
                }
            }

            // Page 1 always uses A1; continuation pages use A2 when present, falling back to A1.
            var effBodyHdr = (pageNo == 1 || supBody.Count == 0) ? supHdr : supBody;
            foreach (var item in effBodyHdr)
                SchemaDrawItem(canvas, item, ds, 0, pageNo, totalPages, (double)item.PiYy, 0.0, supplierBlockRenderer: supplierBlockRenderer);

            // All curAc slots are drawn even past the last record; the data source receives those
            // out-of-range indexes and an empty value makes SchemaDrawItem draw nothing.
            for (int r = 0; r < curAc; r++)
            {
                int idx = startRow + r;
                foreach (var item in effSupBody)
                    SchemaDrawItem(canvas, item, ds, idx, pageNo, totalPages,
                        curAy + (r + 1) * rowHi + (double)item.PiYy, curAx, colWidths);
            }

            if (isLast)
            {
                // Y of the line just below the last filled row, where the totals or the blank
                // marker go.
                double totalEndY = curAy + (rowsOnPage + 1) * rowHi;
                if (rcvBilHdr.Count > 0)
                {
                    // The totals row is passed the index one past the last record on this page.
                    int lastRowIdx = startRow + rowsOnPage;
                    foreach (var item in rcvBilHdr)
                        SchemaDrawItem(canvas, item, ds, lastRowIdx, pageNo, totalPages, totalEndY + (double)item.PiYy, curAx, colWidths);
                }
                else if (rowsOnPage < curAc)
                {
                    PutText(canvas, curAx + 10, totalEndY,
                        "※ 이 하 여 백 ※", 9, false, "center", 0, null, "", 160);
                }
            }

            // C1 footer on every page but the last; the effective footer only on the last.
            if (!isLast)
            {
                // Pages before the last get the plain C1 footer; the effective footer is drawn
                // only on the last page.
                foreach (var item in supFtr)
                    SchemaDrawItem(canvas, item, ds, 0, pageNo, totalPages, (double)item.PiYy);
            }
            if (isLast)
            {
                foreach (var item in effSupFtr)
                    SchemaDrawItem(canvas, item, ds, 0, pageNo, totalPages, (double)item.PiYy);
            }

            var pageContent = new PageContent();
            ((System.Windows.Markup.IAddChild)pageContent).AddChild(page);
            doc.Pages.Add(pageContent);
        }

    }

    // === Schema-driven print form rendering ===
    // Structural elements (Gu=91 line, Gu=92 rect) use Y directly as mm.
    // Data elements use X as an absolute offset and Y as mm within the body area.
    //   Cnt: 0=Left at X   1=Center at X   2=Right at X

    /// <summary>Renders one structural schema item (Gu=91 line, Gu=92 rectangle,
    /// Gu=90/99 image) page-absolute into a <see cref="Canvas"/>.</summary>
    private static void SchemaDrawStructural(Canvas canvas, PrintFormItem item)
    {
        double xMm = (double)item.PiXx;
        double yMm = (double)item.PiYy;

        if (item.PiGu == 91) // Horizontal line
        {
            if (item.PiX2.HasValue && item.PiY2.HasValue
                && (item.PiX2.Value > 0 || item.PiY2.Value > 0))
            {
                // Size is stored in tenths of a millimetre; 0 or less gives a 0.5 mm stroke.
                double lw = (double)item.PiSz > 0 ? (double)item.PiSz / 10.0 : 0.5;
                DrawLine(canvas, xMm, yMm, (double)item.PiX2.Value, (double)item.PiY2.Value,
                    Dip(lw));
            }
        }
        else if (item.PiGu == 92) // Rectangle outline
        {
            if (item.PiX2.HasValue && item.PiY2.HasValue)
            {
                // X2 and Y2 are absolute corners, so width and height are their differences;
                // degenerate or inverted boxes are skipped.
                double w = (double)(item.PiX2.Value - item.PiXx);
                double h = (double)(item.PiY2.Value - item.PiYy);
                if (w > 0 && h > 0)
                {
                    double lw = (double)item.PiSz > 0 ? (double)item.PiSz / 10.0 : 0.5;
                    DrawRect(canvas, xMm, yMm, w, h, lw);
                }
            }
        }
        else if (item.PiGu == 90 || item.PiGu == 99) // Image / Logo
        {
            SchemaDrawImage(canvas, item, xMm, yMm);
        }
    }

    /// <summary>Renders one schema data field into a <see cref="Canvas"/>. Context
    /// field names (DT_*) are resolved via an <see cref="IPrintFormDataSource"/>.</summary>
    /// <param name="ds">Transform source.</param>
    /// <param name="rowIdx">Current row for repeating fields.</param>
    /// <param name="pageNo">Logical page number (1-based).</param>
    /// <param name="totalPages">Total logical pages.</param>
    /// <param name="yMm">Y in mm on the target Canvas.</param>
    /// <param name="baseX">Left offset in mm (geometry correction for table-zone items).</param>
    /// <param name="colWidths">Column widths for PiNo auto-X (null = manual Xx).</param>
    private static void SchemaDrawItem(Canvas canvas, PrintFormItem item,
        IPrintFormDataSource ds, int rowIdx, int pageNo, int totalPages,
        double yMm, double baseX = 0.0, double[]? colWidths = null,
        Action<Canvas, double, double>? supplierBlockRenderer = null)
    {
        // Gu=94 vertical separator lines are skipped; the grid already draws column borders.
        if (item.PiGu == 94) return;

        // A1/A2(88) = supplier block: drawn by the supplied renderer.
        if (item.PiGu == 88 && (item.PiArea == "A1" || item.PiArea == "A2"))
        {
            // Without a renderer the supplier block is left empty, and nothing else is drawn for
            // this item.
            supplierBlockRenderer?.Invoke(canvas, baseX + (double)item.PiXx, yMm);
            return;
        }

        // Structural / image items.
        if (item.PiGu == 91 || item.PiGu == 92 || item.PiGu == 90 || item.PiGu == 99)
        {
            double xi = baseX + (double)item.PiXx;
            if (item.PiGu == 91) // Horizontal line — stroke from (X,Y) to (X2,Y2)
            {
                if (item.PiX2.HasValue && item.PiY2.HasValue
                    && (item.PiX2.Value > 0 || item.PiY2.Value > 0))
                {
                    // X2 is used as an absolute X, while Y2 is rebased by the same shift as Y, so
                    // the line keeps its length when the item moves with a row.
                    double x2 = (double)item.PiX2.Value, y2 = yMm + (double)(item.PiY2.Value - item.PiYy);
                    double lw = (double)item.PiSz > 0 ? (double)item.PiSz / 10.0 : 0.5;
                    DrawLine(canvas, xi, yMm, x2, y2, Dip(lw));
                }
            }
            else if (item.PiGu == 92) // Rectangle
            {
                if (item.PiX2.HasValue && item.PiY2.HasValue)
                {
                    double w = (double)(item.PiX2.Value - item.PiXx);
                    double h = (double)(item.PiY2.Value - item.PiYy);
                    if (w > 0 && h > 0)
                    {
                        double lw = (double)item.PiSz > 0 ? (double)item.PiSz / 10.0 : 0.5;
                        DrawRect(canvas, xi, yMm, w, h, lw);
                    }
                }
            }
            else
            {
                SchemaDrawImage(canvas, item, xi, yMm);
            }
            return;
        }

        string raw;
        // Repeating body fields read row data; constant text items print their own text; any other
        // code is resolved by the data source for this page.
        if (item.PiArea == "B2" || item.PiArea == "B6")
            raw = ds.GetRowValue(item, rowIdx);
        else if (item.PiGu == 0)
            raw = item.PiTxt ?? "";
        else
            raw = ds.Transform(item.PiGu, item.PiTxt, pageNo);

        // Empty values draw nothing, which is also how rows past the last record stay blank.
        if (string.IsNullOrEmpty(raw)) return;

        double fs = (double)item.PiSz > 0 ? (double)item.PiSz : 8.5;
        bool bold = item.PiBold != 0;
        byte cnt = item.PiCnt;

        // Shrink the font in 1 pt steps (down to 5 pt) until the text fits the item's width.
        double wMm = (double)(item.PiW ?? 0m);
        // Font size is held in DIP while shrinking and converted back to points for drawing.
        double fsPt = fs * DipPt;
        if (wMm > 0)
        {
            double wPx = CalrirenText.MmToPx(wMm);
            const double step = DipPt; // 1 pt
            const double minPt = DipPt * 5;
            // Example: a 10 pt field that is too wide is tried at 9, 8, 7, 6 and finally 5 pt; at
            // 5 pt the text is drawn even if it still overflows.
            while (fsPt > minPt && CalrirenText.CalrirenWidth(raw, fsPt, bold, false, DefaultFontFamily) > wPx)
                fsPt -= step;
        }

        double wm = CalrirenText.PxToMm(CalrirenText.CalrirenWidth(raw, fsPt, bold, false, DefaultFontFamily));
        double hm = CalrirenText.PxToMm(CalrirenText.CalrirenHeight(raw, fsPt, bold, false, DefaultFontFamily));

        // Auto-X applies only to grid items with X left at 0 and a column number; PiNo is 1-based.
        bool autoX = colWidths is not null && colWidths.Length > 0 && item.PiXx == 0 && item.PiNo.HasValue;
        double measuredW = autoX ? CalcAutoX(item.PiNo!.Value - 1, colWidths!, cnt) : (double)item.PiXx;

        double x = baseX + measuredW;
        // Auto-X already returns the anchor for the alignment, so the box width is not passed.
        double adjX = autoX ? CalcX(x, null, cnt, wm) : CalcX(x, item.PiW, cnt, wm);
        double adjY = CalcY(yMm, item.PiH, hm);

        PutText(canvas, adjX, adjY, raw, fsPt / DipPt, bold, "left", 0, null, "", 0);
    }

    private static void SchemaDrawImage(Canvas canvas, PrintFormItem item, double x, double y)
    {
        string? imgPath = null;
        if (item.PiGu == 90) // Stamp
        {
            // Gu=90 may have Txt="system:stamp" or be blank.
            if (string.Equals(item.PiTxt, "system:stamp", System.StringComparison.OrdinalIgnoreCase)
                || item.PiTxt == "도장" || string.IsNullOrEmpty(item.PiTxt))
            {
                // The stamp is a fixed bitmap next to the application, used for blank,
                // "system:stamp" or 도장 text.
                imgPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "bmp", "도장.bmp");
            }
        }
        if (item.PiGu == 99 && !string.IsNullOrEmpty(item.PiTxt)) // Logo - BMP path
        {
            // Resolve relative to the app's own base directory.
            imgPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory,
                item.PiTxt.TrimStart('\\', '/').Replace('\\', System.IO.Path.DirectorySeparatorChar));
        }
        if (imgPath is null || !System.IO.File.Exists(imgPath)) return;

        // For images X2 and Y2 are the width and height in mm, not a corner.
        double wd = item.PiX2.HasValue ? (double)item.PiX2.Value : 25.4;  // 1 inch default
        double ht = item.PiY2.HasValue ? (double)item.PiY2.Value : 25.4;

        try
        {
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new System.Uri(imgPath, System.UriKind.Absolute);
            // OnLoad reads the file fully and releases it, and Freeze allows the bitmap to be
            // shared.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            var img = new System.Windows.Controls.Image
            {
                Source = bmp,
                Width = Dip(wd), Height = Dip(ht),
                Stretch = System.Windows.Media.Stretch.Fill
            };
            System.Windows.Controls.Canvas.SetLeft(img, Dip(x));
            System.Windows.Controls.Canvas.SetTop(img, Dip(y));
            // Push behind other content so text stays readable.
            System.Windows.Controls.Panel.SetZIndex(img, -1);
            canvas.Children.Add(img);
        }
        catch { /* missing/unreadable bmp is silently skipped */ }
    }

    /// <summary>Positional X (mm) from schema alignment: 0=Left 1=CenterOnX 2=Right.
    /// The box width is not used.</summary>
    private static double CalcX(double xx, decimal? piW, byte cnt, double measuredWmm)
    {
        return cnt switch
        {
            0 => xx,                          // Left — draw at specified X
            1 => xx - measuredWmm / 2.0,      // Center-on-X — center text at X
            2 => xx - measuredWmm,            // Right — right-align at X
            _ => xx
        };
    }

    /// <summary>Vertically centers text inside a declared Hi (mm). If Hi is 0/null,
    /// returns Y unchanged.</summary>
    private static double CalcY(double yMm, decimal? piH, double measuredHmm)
    {
        double boxH = piH.HasValue && piH.Value > 0 ? (double)piH.Value : 0.0;
        if (boxH <= 0) return yMm;
        return yMm + boxH / 2.0 - measuredHmm / 2.0;
    }

    /// <summary>Sequential auto-X for grid rows. Returns the column's anchor point
    /// in mm for the given alignment; CalcX is applied afterwards with no box width.</summary>
    private static double CalcAutoX(int colIdx, double[] colWidths, byte cnt)
    {
        // An out-of-range column number places the text at the grid's left edge.
        if (colIdx < 0 || colIdx >= colWidths.Length) return 0.0;
        double sum = 0.0;
        for (int i = 0; i < colIdx; i++) sum += colWidths[i];
        double colW = colWidths[colIdx];
        return cnt switch
        {
            0 => sum + 1.0,                  // Left — small inset from edge
            1 => sum + colW / 2.0,           // Center — safe coordinate
            2 => sum + colW - 1.0,           // Right — right-align with inset
            _ => sum
        };
    }

    private static double[] ParseSeries(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<double>();
        return raw.Split(',').Select(s => double.TryParse(s.Trim(), out double v) ? v : 0.0).ToArray();
    }

    /// <summary>Parses a Wi value as a width; falls back to <paramref name="boxWidth"/>
    /// when it is not a number.</summary>
    private static double SchemaParseWi(string? wi, double boxWidth)
    {
        if (!decimal.TryParse(wi, out var v)) return boxWidth;
        return (double)v;
    }

    private static void DrawBoxGrid(Canvas canvas, double x, double y,
        double rowHeight, int rowCount, double[] borders, double[] colWidths,
        string[] headers, double fontSize, bool bold = false)
    {
        if (colWidths.Length == 0 || rowCount <= 0) return;

        // Borders are in tenths of a millimetre; missing entries fall back to 1.0, 0.4 and 0.7.
        double sBold = borders.Length > 0 ? CalrirenText.MmToPx(borders[0] / 10.0) : 1.0;
        double sNormal = borders.Length > 1 ? CalrirenText.MmToPx(borders[1] / 10.0) : 0.4;
        double sVert = borders.Length > 2 ? CalrirenText.MmToPx(borders[2] / 10.0) : 0.7;

        double totalW = colWidths.Sum();
        double totalH = rowHeight * rowCount;
        double xEnd = x + totalW;
        double yEnd = y + totalH;

        // outer left
        DrawLine(canvas, x, y, x, yEnd, sBold);

        double curX = x;
        for (int i = 0; i < colWidths.Length; i++)
        {
            double w = colWidths[i];

            // Header name centered in column
            if (i < headers.Length && !string.IsNullOrEmpty(headers[i]))
            {
                string text = headers[i];
                double fsPt = fontSize * DipPt;
                double wm = CalrirenText.PxToMm(CalrirenText.CalrirenWidth(text, fsPt, bold, false, DefaultFontFamily));
                double hm = CalrirenText.PxToMm(CalrirenText.CalrirenHeight(text, fsPt, bold, false, DefaultFontFamily));
                double tx = curX + (w / 2.0) - (wm / 2.0);
                double ty = y + (rowHeight / 2.0) - (hm / 2.0);
                PutText(canvas, tx, ty, text, fontSize, bold, "left", 0, null, "", 0);
            }

            curX += w;

            // vertical divider — bold at outer right, Borders[2] between columns
            DrawLine(canvas, curX, y, curX, yEnd,
                i == colWidths.Length - 1 ? sBold : sVert);
        }

        // horizontal lines: first 2 thick (top/header), last thick (bottom), between = Borders[1]
        for (int r = 0; r <= rowCount; r++)
        {
            double ly = y + r * rowHeight;
            // Rows 0 and 1 bound the header row, so they and the bottom edge get the bold stroke.
            double sw = (r == 0 || r == 1 || r == rowCount) ? sBold : sNormal;
            DrawLine(canvas, x, ly, xEnd, ly, sw);
        }
    }

    private static void DrawLine(Canvas c, double x1, double y1, double x2, double y2, double stroke = 0.5)
    {
        // Converts the stroke back from DIP to tenths of a millimetre, the unit CalrirenLine takes.
        CalrirenPrint.CalrirenLine(c, x1, y1, x2, y2, stroke * 10.0 * 25.4 / 96.0);
    }

    private static void DrawRect(Canvas c, double x, double y, double w, double h, double stroke = 0.6)
    {
        // The width here is already in mm and is scaled only to tenths, unlike DrawLine, which
        // takes DIP.
        CalrirenPrint.CalrirenBox(c, x, y, x + w, y + h, stroke * 10.0, null, false);
    }

    private static void PutText(Canvas c, double xMm, double yMm, string text, double fontSize,
                                bool bold = false, string align = "left", double boxHmm = 0.0,
                                Brush? color = null, string fontBIU = "", double boxWmm = 0.0)
    {
        CalrirenText.PutText(c, xMm, yMm, text, fontSize, bold, align, boxHmm, color, fontBIU, boxWmm,
                        DefaultFontFamily);
    }


}
