/*
 * Builds A4 FlowDocument reports from tables whose cells wrap a TextBlock. BuildTable and
 * BuildTablePx put a shaded header row in RowGroups[0] and leave RowGroups[1] empty for AddRow,
 * AddRowAutoFit and AddSpanRow. BuildTablePxNoHeader leaves RowGroups[0] empty; its header is
 * drawn by BuildRepeatingHeaderDrawing for RepeatingHeaderPaginator to stamp on each page.
 * UsableWidthPx, MeasureColumnMaxPx and RebalanceRatios size the columns, and CellAutoFit shrinks
 * text to those widths. FinalizeTableOuter closes the bottom border once the rows are in.
 */
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.Services;

/// <summary>
/// Windows 인쇄 서비스. 리포트 생성.
/// - FlowDocument 기반 WPF 리포트 추상화.
/// </summary>
public static class ReportService
{
    /// <summary>A4(210mm×297mm) 기준 FlowDocument 생성 (width, height는 WPF device-independent px 기준).</summary>
    public static System.Windows.Documents.FlowDocument NewDoc(bool landscape = false, double fontSize = 9)
    {
        // mm → px (96dpi)
        double px(double mm) => mm * 96.0 / 25.4;
        // Landscape swaps the A4 sides. At 96 px per inch, portrait is about 793.7 × 1122.5 px,
        // and the 10 mm padding is about 37.8 px.
        double wMm = landscape ? 297 : 210;
        double hMm = landscape ? 210 : 297;
        // An infinite ColumnWidth stops the FlowDocument from splitting the page into several text
        // columns.
        var doc = new System.Windows.Documents.FlowDocument
        {
            PageWidth  = px(wMm),
            PageHeight = px(hMm),
            PagePadding = new System.Windows.Thickness(px(10), px(10), px(10), px(10)),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new System.Windows.Media.FontFamily("맑은 고딕"),
            FontSize   = fontSize,
            TextAlignment = System.Windows.TextAlignment.Left
        };
        return doc;
    }

    /// <summary>제목 Paragraph(굵은 글씨) + 부제목(좌우 테이블).</summary>
    public static void AddTitleBar(
        System.Windows.Documents.FlowDocument doc,
        string title,
        string? leftSub = null,
        string? rightSub = null)
    {
        // The title's 2 px bottom border draws the rule under the heading.
        var titlePara = new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(title))
        {
            FontSize = 18, FontWeight = System.Windows.FontWeights.Bold,
            TextAlignment = System.Windows.TextAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 0, 4),
            BorderBrush = System.Windows.Media.Brushes.Black,
            BorderThickness = new System.Windows.Thickness(0, 0, 0, 2),
            Padding = new System.Windows.Thickness(0, 0, 0, 4)
        };
        doc.Blocks.Add(titlePara);

        // An empty string still counts as present, so the subtitle table is added unless both
        // values are null.
        if (leftSub != null || rightSub != null)
        {
            // Two equal star columns put the left text in the left half and right-align the other
            // text in the right half.
            var tbl = new System.Windows.Documents.Table { CellSpacing = 0, Margin = new System.Windows.Thickness(0, 0, 0, 6) };
            tbl.Columns.Add(new System.Windows.Documents.TableColumn { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            tbl.Columns.Add(new System.Windows.Documents.TableColumn { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            var rg = new System.Windows.Documents.TableRowGroup();
            var tr = new System.Windows.Documents.TableRow();
            tr.Cells.Add(CellPlain(leftSub ?? "", System.Windows.TextAlignment.Left, 9));
            tr.Cells.Add(CellPlain(rightSub ?? "", System.Windows.TextAlignment.Right, 9));
            rg.Rows.Add(tr);
            tbl.RowGroups.Add(rg);
            doc.Blocks.Add(tbl);
        }
    }

    /// <summary>
    /// This borderless cell is used only for the subtitle line, unlike Cell, which draws grid
    /// lines.
    /// </summary>
    private static System.Windows.Documents.TableCell CellPlain(string text, System.Windows.TextAlignment align, double fontSize)
    {
        var p = new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(text))
        {
            Margin = new System.Windows.Thickness(0),
            TextAlignment = align,
            FontSize = fontSize
        };
        return new System.Windows.Documents.TableCell(p)
        {
            BorderThickness = new System.Windows.Thickness(0),
            Padding = new System.Windows.Thickness(2, 0, 2, 0)
        };
    }

    /// <summary>테이블 생성 (Table + 헤더행). colRatios는 Star 비율.
    /// fontSize 적용 (Table 계층으로 전파).</summary>
    public static System.Windows.Documents.Table BuildTable(double[] colRatios, string[] headers, double fontSize = 9)
    {
        // The 1 px table border and the half-width cell borders together form the grid. Cells
        // created without their own size inherit this fontSize.
        var tbl = new System.Windows.Documents.Table
        {
            CellSpacing = 0,
            BorderBrush = System.Windows.Media.Brushes.Black,
            BorderThickness = new System.Windows.Thickness(1),
            FontSize = fontSize,
            Margin = new System.Windows.Thickness(0, 0, 0, 0)
        };
        // Star widths are relative: ratios [1, 2, 1] give the second column half of the available
        // width.
        foreach (var r in colRatios)
            tbl.Columns.Add(new System.Windows.Documents.TableColumn
            {
                Width = new System.Windows.GridLength(r, System.Windows.GridUnitType.Star)
            });

        // Despite its name, this group holds only the header row.
        var body = new System.Windows.Documents.TableRowGroup();
        var headerRow = new System.Windows.Documents.TableRow
        {
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(232, 240, 232))
        };
        foreach (var h in headers)
            headerRow.Cells.Add(Cell(h, System.Windows.TextAlignment.Center, bold: true, fontSize: fontSize));
        body.Rows.Add(headerRow);
        tbl.RowGroups.Add(body);
        // This empty group must stay at index 1, because every row helper and FinalizeTableOuter
        // look up the body there.
        tbl.RowGroups.Add(new System.Windows.Documents.TableRowGroup());
        return tbl;
    }

    /// <summary>픽셀 너비를 직접 지정하는 테이블 생성 (이중 계산 방지).</summary>
    public static System.Windows.Documents.Table BuildTablePx(double[] colPx, string[] headers, double fontSize = 9)
    {
        var tbl = new System.Windows.Documents.Table
        {
            CellSpacing = 0,
            BorderBrush = System.Windows.Media.Brushes.Black,
            BorderThickness = new System.Windows.Thickness(1),
            FontSize = fontSize,
            Margin = new System.Windows.Thickness(0, 0, 0, 0)
        };
        // Pixel widths are used as given, so measured widths are not scaled again by star
        // distribution.
        foreach (var px in colPx)
            tbl.Columns.Add(new System.Windows.Documents.TableColumn
            {
                Width = new System.Windows.GridLength(px, System.Windows.GridUnitType.Pixel)
            });

        var body = new System.Windows.Documents.TableRowGroup();
        var headerRow = new System.Windows.Documents.TableRow
        {
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(232, 240, 232))
        };
        for (int i = 0; i < headers.Length; i++)
            headerRow.Cells.Add(Cell(headers[i], System.Windows.TextAlignment.Center, bold: true, fontSize: fontSize));
        body.Rows.Add(headerRow);
        tbl.RowGroups.Add(body);
        // Uses the same two-group layout as BuildTable: header in group 0, empty body in group 1.
        tbl.RowGroups.Add(new System.Windows.Documents.TableRowGroup());
        return tbl;
    }

    public static void AddRow(System.Windows.Documents.Table tbl, string[] values,
        System.Windows.TextAlignment[]? aligns = null, double? fontSize = null)
    {
        // Rows always go into the second row group, so a table with fewer than two groups makes
        // this indexer throw.
        var body = tbl.RowGroups[1];
        var row = new System.Windows.Documents.TableRow();
        for (int i = 0; i < values.Length; i++)
        {
            // Alignments are optional and may be shorter than values. Missing entries fall back to
            // Left.
            var align = aligns != null && i < aligns.Length ? aligns[i] : System.Windows.TextAlignment.Left;
            row.Cells.Add(Cell(values[i], align, fontSize: fontSize));
        }
        body.Rows.Add(row);
    }

    /// <summary>단일 셀 생성. fontSize null이면 상위 Table/Document 상속.</summary>
    public static System.Windows.Documents.TableCell Cell(string text,
        System.Windows.TextAlignment align = System.Windows.TextAlignment.Left,
        bool bold = false,
        double? fontSize = null)
    {
        // Text sits in a TextBlock inside a BlockUIContainer, so wrapping, ellipsis trimming and
        // vertical centring come from the TextBlock rather than from Paragraph layout.
        var tb = new System.Windows.Controls.TextBlock
        {
            Text = text ?? "",
            TextAlignment = align,
            FontWeight = bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // Leaving FontSize unset lets the TextBlock inherit the table or document size.
        if (fontSize.HasValue) tb.FontSize = fontSize.Value;
        var cont = new System.Windows.Documents.BlockUIContainer(tb) { Margin = new System.Windows.Thickness(0) };
        // Top 0 with sides and bottom at 0.5 means neighbouring cells and the row above together
        // make a single-weight grid line.
        return new System.Windows.Documents.TableCell(cont)
        {
            BorderBrush = System.Windows.Media.Brushes.Black,
            BorderThickness = new System.Windows.Thickness(0.5, 0, 0.5, 0.5),
            Padding = new System.Windows.Thickness(2, 5, 2, 5)   // 세로 여백 확보
        };
    }

    // ════════════════════════════════════════════════════════════════
    //  A4 지원
    // ════════════════════════════════════════════════════════════════

    /// <summary>인쇄 가능 폭(px).
    /// A4 + 10mm padding: 210–20=190mm → px(190) - 15px 여유.</summary>
    public static double UsableWidthPx(bool landscape, double paddingMm = 10)
    {
        // Example: portrait with the default 10 mm padding gives 210 − 20 = 190 mm. CalrirenText.MmToPx
        // converts that, and then 15 px is subtracted.
        double usableMm = (landscape ? 297 : 210) - paddingMm * 2;
        return CalrirenText.MmToPx(usableMm) - 15;
    }

    /// <summary>각 열의 데이터+헤더 최대 필요폭(px) 측정.</summary>
    public static double[] MeasureColumnMaxPx(string[] headers,
        IEnumerable<string[]> rows, double baseFont)
    {
        // Each column starts from its header width, measured with the third CalrirenWidth argument set
        // to true. Data cells are measured without it.
        int n = headers.Length;
        var arr = new double[n];
        for (int i = 0; i < n; i++)
            arr[i] = CalrirenText.CalrirenWidth(headers[i], baseFont, true);
        foreach (var row in rows)
        {
            // Rows longer than the headers are clipped, and shorter rows update only the columns
            // they have. Null cells are measured as empty.
            int len = Math.Min(n, row.Length);
            for (int i = 0; i < len; i++)
            {
                var w = CalrirenText.CalrirenWidth(row[i] ?? "", baseFont);
                if (w > arr[i]) arr[i] = w;
            }
        }
        return arr;
    }

    /// <summary>컬럼별 max→usable 스케일링.
    /// 1) 여유(짧은 열) 합산, 2) 부족(긴 열) 합산, 3) shortage=min(excess,need)
    /// 비율로 짧은 열 축소 + 긴 열 확장, 4) 원래 비율 합 기준으로 환산.
    /// - origRatios : 원래 비율
    /// - neededPx   : 열별 필요 픽셀 (헤더+데이터 max)
    /// - usablePx   : 가용 픽셀
    /// - allowExpand: true 면 부족분 흡수 가능한 열</summary>
    public static double[] RebalanceRatios(double[] origRatios, double[] neededPx,
        double usablePx, bool[] allowExpand, double cellPaddingPx = 4)
    {
        int n = origRatios.Length;
        double totalOrig = 0;
        foreach (var r in origRatios) totalOrig += r;
        // A zero or negative ratio sum returns the input array itself.
        if (totalOrig <= 0) return origRatios;

        // This is each column's share of usablePx under its original ratio.
        var target = new double[n];
        for (int i = 0; i < n; i++)
            target[i] = usablePx * origRatios[i] / totalOrig;

        var excess = new double[n];
        var need = new double[n];
        double totalExcess = 0, totalNeed = 0;
        for (int i = 0; i < n; i++)
        {
            // Padding is added before comparing, so a column has room only when text plus padding
            // fits. A column that is too narrow but not allowed to expand neither gives nor takes
            // space.
            double req = neededPx[i] + cellPaddingPx;
            if (req < target[i])
            {
                excess[i] = target[i] - req;
                totalExcess += excess[i];
            }
            else if (allowExpand[i])
            {
                need[i] = req - target[i];
                totalNeed += need[i];
            }
        }

        // Nothing moves unless some column has room and some expandable column needs it. In that
        // case the original array is returned as is.
        if (totalNeed <= 0 || totalExcess <= 0) return origRatios;

        // Example: ratios [1, 1], usablePx 200, needed [40, 150], padding 4, second column
        // expandable. Targets are [100, 100], excess is [56, 0], need is [0, 54], and shortage is
        // 54. Column 0 loses 56 × 54/56 = 54 and column 1 gains 54, giving [46, 154] px.
        double shortage = Math.Min(totalExcess, totalNeed);
        var new_px = (double[])target.Clone();
        // Donors shrink and takers grow in proportion to their own excess or need. Each side moves
        // by exactly shortage in total, so the pixel sum stays at usablePx.
        for (int i = 0; i < n; i++)
        {
            if (excess[i] > 0)
                new_px[i] -= excess[i] * (shortage / totalExcess);
            if (need[i] > 0)
                new_px[i] += need[i] * (shortage / totalNeed);
        }

        var outRatios = new double[n];
        for (int i = 0; i < n; i++)
            outRatios[i] = new_px[i] / usablePx * totalOrig;
        return outRatios;
    }

    /// <summary>셀 텍스트를 열 너비 내 자동 축소 (TextBlock.MaxWidth).
    /// widthPx는 이미 열 너비. minFont 아래로는 줄지 않음.</summary>
    public static System.Windows.Documents.TableCell CellAutoFit(string text, double widthPx,
        System.Windows.TextAlignment align = System.Windows.TextAlignment.Left,
        bool bold = false,
        double baseFont = 9, double minFont = 6, double cellPaddingPx = 4)
    {
        // Padding is taken off the column width, with a floor of 1 px; for example, 60 px gives
        // 56.
        double usable = Math.Max(1, widthPx - cellPaddingPx);
        // CalrirenText.FitFontSize receives the text, that width, baseFont, minFont and the bold flag,
        // and its result becomes the cell's font size.
        double fit = CalrirenText.FitFontSize(text ?? "", usable, baseFont, minFont, bold);
        // MaxWidth matches the width used for fitting, so text that still does not fit wraps or
        // ends in an ellipsis within the column.
        var tb = new System.Windows.Controls.TextBlock
        {
            Text = text ?? "",
            TextAlignment = align,
            FontWeight = bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
            FontSize = fit,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            MaxWidth = usable
        };
        var cont = new System.Windows.Documents.BlockUIContainer(tb) { Margin = new System.Windows.Thickness(0) };
        // Vertical padding is 3 instead of the 5 that Cell uses, so auto-fit rows are shorter.
        return new System.Windows.Documents.TableCell(cont)
        {
            BorderBrush = System.Windows.Media.Brushes.Black,
            BorderThickness = new System.Windows.Thickness(0.5, 0, 0.5, 0.5),
            Padding = new System.Windows.Thickness(2, 3, 2, 3)
        };
    }

    /// <summary>AddRow 대신 열 너비 기반 자동 축소.</summary>
    public static void AddRowAutoFit(System.Windows.Documents.Table tbl, string[] values,
        double[] colPx, System.Windows.TextAlignment[]? aligns = null,
        double baseFont = 9, double minFont = 6)
    {
        var body = tbl.RowGroups[1];
        var row = new System.Windows.Documents.TableRow();
        int n = values.Length;
        for (int i = 0; i < n; i++)
        {
            var align = aligns != null && i < aligns.Length ? aligns[i]
                      : System.Windows.TextAlignment.Left;
            // Values past the end of colPx are fitted as if their column were 50 px wide.
            double w = i < colPx.Length ? colPx[i] : 50;
            var cell = CellAutoFit(values[i], w, align, bold: false, baseFont: baseFont, minFont: minFont);
            // 좌우 테두리: 첫 셀 좌측, 마지막 셀 우측은 1px
            double left = i == 0 ? 1 : 0.5;
            double right = i == n - 1 ? 1 : 0.5;
            cell.BorderThickness = new System.Windows.Thickness(left, 0, right, 0.5);
            row.Cells.Add(cell);
        }
        body.Rows.Add(row);
    }

    // ════════════════════════════════════════════════════════════════
    //  반복 표제목
    // ════════════════════════════════════════════════════════════════

    /// <summary>본문 테이블용 빈 표 — 컬럼 formatting만 가지고 FlowDocument에는 add X.
    /// RowGroups[0] = 헤더 placeholder(비워둠), RowGroups[1] = 본문.</summary>
    public static System.Windows.Documents.Table BuildTablePxNoHeader(double[] colPx, double fontSize = 9)
    {
        // The row helpers draw the side edges, and the header drawing has its own frame.
        var tbl = new System.Windows.Documents.Table
        {
            CellSpacing = 0,
            BorderBrush = System.Windows.Media.Brushes.Black,
            BorderThickness = new System.Windows.Thickness(0),  // 표 외곽선 없음
            FontSize = fontSize,
            Margin = new System.Windows.Thickness(0, 0, 0, 0)
        };
        foreach (var px in colPx)
            tbl.Columns.Add(new System.Windows.Documents.TableColumn
            {
                Width = new System.Windows.GridLength(px, System.Windows.GridUnitType.Pixel)
            });

        // The empty first group keeps the body at RowGroups[1], so AddRow, AddRowAutoFit,
        // AddSpanRow and FinalizeTableOuter work unchanged.
        var earlier = new System.Windows.Documents.TableRowGroup();   // 빈 헤더 placeholder
        var body = new System.Windows.Documents.TableRowGroup();
        tbl.RowGroups.Add(earlier);
        tbl.RowGroups.Add(body);
        return tbl;
    }

    /// <summary>표제목(Title + dotLine + 좌우 부제 + 헤더셀)을 DrawingGroup으로 그림.
    /// 매 페이지 상단에 반복 인쇄되도록 RepeatingHeaderPaginator에 넘긴다.
    /// colPx + headers는 표 열 픽셀폭 + 헤더 텍스트.</summary>
    public static System.Windows.Media.DrawingGroup BuildRepeatingHeaderDrawing(
        double contentWidthPx,
        string title, string? leftSub, string? rightSub,
        double[] colPx, string[] headers, System.Windows.TextAlignment[] aligns,
        double baseFont, double minFont,
        out double totalHeightPx)
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo("ko-KR");
        var headerBg = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(232, 240, 232));
        // Brushes and pens are frozen because one drawing is shared by every page, and frozen
        // resources can be shared without change tracking.
        headerBg.Freeze();
        var thin = new System.Windows.Media.Pen(System.Windows.Media.Brushes.Black, 1);
        thin.Freeze();
        var thick = new System.Windows.Media.Pen(System.Windows.Media.Brushes.Black, 2);
        thick.Freeze();
        var dg = new System.Windows.Media.DrawingGroup();
        // totalH is the running y position. Each block draws at it and then advances it, and its
        // final value is returned through totalHeightPx.
        double totalH = 0;
        using (var dc = dg.Open())
        {
            // 1) Title
            var ft = new System.Windows.Media.FormattedText(title ?? "",
                culture, System.Windows.FlowDirection.LeftToRight,
                CalrirenText.MakeTypeface(null, true), 18,
                System.Windows.Media.Brushes.Black, 1.0)
            { TextAlignment = System.Windows.TextAlignment.Center, MaxTextWidth = contentWidthPx };
            dc.DrawText(ft, new System.Windows.Point(0, totalH));
            // The title wraps within contentWidthPx. Its measured height plus a 4 px gap places
            // the rule.
            totalH += ft.Height + 4;

            // 2) dotLine
            dc.DrawLine(thick, new System.Windows.Point(0, totalH),
                                new System.Windows.Point(contentWidthPx, totalH));
            totalH += 4;

            // 3) 좌우 부제
            if (!string.IsNullOrEmpty(leftSub) || !string.IsNullOrEmpty(rightSub))
            {
                var ls = new System.Windows.Media.FormattedText(leftSub ?? "",
                    culture, System.Windows.FlowDirection.LeftToRight,
                    CalrirenText.MakeTypeface(null, false), 9,
                    System.Windows.Media.Brushes.Black, 1.0);
                var rs = new System.Windows.Media.FormattedText(rightSub ?? "",
                    culture, System.Windows.FlowDirection.LeftToRight,
                    CalrirenText.MakeTypeface(null, false), 9,
                    System.Windows.Media.Brushes.Black, 1.0);
                dc.DrawText(ls, new System.Windows.Point(2, totalH));
                // The right subtitle is placed by its measured width, so it ends 2 px from the
                // right edge.
                dc.DrawText(rs, new System.Windows.Point(contentWidthPx - rs.Width - 2, totalH));
                // The position advances by the taller of the two subtitle lines plus a 6 px gap.
                totalH += Math.Max(ls.Height, rs.Height) + 6;
            }

            // 4) 헤더행 셀 (colPx에 맞춰 x 누적)
            double rowHeaderH = Math.Max(baseFont * 2.2, 20);

            // 헤더행 배경
            dc.DrawRectangle(headerBg, null,
                new System.Windows.Rect(0, totalH, contentWidthPx, rowHeaderH));

            // 헤더 텍스트 (배경 위에 DrawText)
            double x = 0;
            // The header row height is max(baseFont × 2.2, 20): baseFont 9 gives 19.8, so 20, and
            // 12 gives 26.4. Each header is fitted to its column minus 4 px. A column missing from
            // colPx counts as 50 px, the same fallback AddRowAutoFit uses, so drawn headers line
            // up with body cells.
            for (int i = 0; i < headers.Length; i++)
            {
                double w = i < colPx.Length ? colPx[i] : 50;
                double cw = Math.Max(1, w - 4);
                double fit = CalrirenText.FitFontSize(headers[i] ?? "", cw, baseFont, minFont, true);
                var fth = new System.Windows.Media.FormattedText(headers[i] ?? "",
                    culture, System.Windows.FlowDirection.LeftToRight,
                    CalrirenText.MakeTypeface(null, true), fit,
                    System.Windows.Media.Brushes.Black, 1.0)
                { TextAlignment = System.Windows.TextAlignment.Center, MaxTextWidth = cw,
                  Trimming = System.Windows.TextTrimming.CharacterEllipsis };
                // Each header is offset 2 px into its column and centred vertically in the header
                // row.
                dc.DrawText(fth, new System.Windows.Point(x + 2, totalH + (rowHeaderH - fth.Height) / 2));
                x += w;
            }

            // 세로 디바이더
            x = 0;
            // A divider follows every column but the last; the outer rectangle supplies the two
            // end edges.
            for (int i = 0; i < headers.Length - 1; i++)
            {
                double w = i < colPx.Length ? colPx[i] : 50;
                x += w;
                dc.DrawLine(thin, new System.Windows.Point(x, totalH),
                                 new System.Windows.Point(x, totalH + rowHeaderH));
            }

            // 외곽 테두리 (헤더행 전체)
            dc.DrawRectangle(null, thin,
                new System.Windows.Rect(0.5, totalH + 0.5, contentWidthPx - 1, rowHeaderH - 1));

            // The 0.5 px inset keeps the 1 px frame inside the row bounds. The background and
            // frame span contentWidthPx, not the sum of colPx.
            totalH += rowHeaderH;
        }
        // This reports how tall the stamped header is, for callers placing it and the body around
        // it.
        totalHeightPx = totalH;
        return dg;
    }

    /// <summary>전체 열을 차지하는 계속행 추가.</summary>
    public static void AddSpanRow(System.Windows.Documents.Table tbl, string text,
        double? fontSize = null, bool bold = true)
    {
        var body = tbl.RowGroups[1];
        // Span rows use the same shading as header rows.
        var row = new System.Windows.Documents.TableRow
        {
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(232, 240, 232))
        };
        var cell = Cell(text, System.Windows.TextAlignment.Left, bold: bold, fontSize: fontSize);
        // The span covers every column defined at call time, so columns must already exist.
        cell.ColumnSpan = tbl.Columns.Count;
        // 테두리: 좌우 1px, top 0, bottom 0.5
        cell.BorderThickness = new System.Windows.Thickness(1, 0, 1, 0.5);
        row.Cells.Add(cell);
        body.Rows.Add(row);
    }

    /// <summary>표 마지막 행 셀들의 아래 테두리를 1px로 명시적으로 설정.</summary>
    public static void FinalizeTableOuter(System.Windows.Documents.Table tbl)
    {
        // Tables without a body group, or with no rows yet, are left unchanged.
        if (tbl.RowGroups.Count < 2) return;
        var body = tbl.RowGroups[1];
        if (body.Rows.Count == 0) return;
        var last = body.Rows[body.Rows.Count - 1];
        foreach (System.Windows.Documents.TableCell cell in last.Cells)
        {
            var bt = cell.BorderThickness;
            // Only the bottom edge changes, keeping the side borders set by AddRowAutoFit or
            // AddSpanRow. Only the row that is last at the time of the call is affected.
            cell.BorderThickness = new System.Windows.Thickness(bt.Left, bt.Top, bt.Right, 1);
        }
    }
}
