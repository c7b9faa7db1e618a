/*
 * Lays out print text on a WPF Canvas, taking page positions in millimetres and converting them to
 * 96-per-inch device-independent units (Dip), with font sizes given in points and converted to Dip
 * before use. The text class measures strings with FormattedText at one pixel per Dip, shrinks a
 * font size until the text fits a box width, and places TextBlocks with left, right or centre
 * alignment and optional vertical centring inside a box. PutTextW only chooses a size and then
 * hands off to PutText, while PutText, PutTextClip and PutTextColor each build and add their own
 * TextBlock. Amount formatting helpers and immutable records carry the values a printed document
 * draws from.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Alvolio;

namespace Alvolio.Windows.WPF.Print;

/// <summary>인쇄 텍스트 (96 DPI, Dip 좌표).</summary>
public static class CalrirenText
{
    /// <summary>
    /// Used whenever a family argument is null.
    /// </summary>
    public const string DefaultFontFamily = "맑은 고딕";

    /// <summary>
    /// Scale passed to every FormattedText so measured widths come back in Dip, matching the 96 DPI
    /// layout.
    /// </summary>
    private const double PrintPixelsPerDip = 1.0;
    /// <summary>
    /// Example: a 9 pt font becomes 9 * 96 / 72 = 12 Dip.
    /// </summary>
    private const double DipPerPt = 96.0 / 72.0;   // pt → Dip (WPF 단위 pt=1/72in→Dip=1/96in)

    /// <summary>
    /// Millimetres to Dip, for example 25.4 mm gives 96.
    /// </summary>
    private static double Dip(double mm) => MmToPx(mm);

    /// <summary>폰트명 없으면 맑은 고딕.</summary>
    public static Typeface MakeTypeface(string? family = null, bool bold = false, bool italic = false)
        => new(new FontFamily(family ?? DefaultFontFamily),
            italic ? FontStyles.Italic : FontStyles.Normal,
            bold ? FontWeights.Bold : FontWeights.Normal,
            FontStretches.Normal);

    /// <summary>
    /// Null text is measured as empty. fontSize is used directly as the em size in Dip with no
    /// point conversion, so callers must convert first, as PutText does.
    /// </summary>
    public static FormattedText Measure(string text, double fontSize, bool bold = false,
        bool italic = false, string? family = null) =>
        new(text ?? "",
            System.Globalization.CultureInfo.GetCultureInfo("ko-KR"),
            FlowDirection.LeftToRight,
            MakeTypeface(family, bold, italic),
            fontSize,
            Brushes.Black,
            PrintPixelsPerDip);

    /// <summary>
    /// The default 9.0 is an em size in Dip, not points, because Measure applies no conversion.
    /// </summary>
    public static double CalrirenWidth(string text, double fontSize = 9.0, bool bold = false,
        bool italic = false, string? family = null) =>
        Measure(text, fontSize, bold, italic, family).Width;

    public static double CalrirenHeight(string text, double fontSize = 9.0, bool bold = false,
        bool italic = false, string? family = null) =>
        Measure(text, fontSize, bold, italic, family).Height;

    /// <summary>
    /// One millimetre is about 3.78 Dip, so an A4 width of 210 mm is about 793.7.
    /// </summary>
    public static double MmToPx(double mm) => mm * 96.0 / 25.4;
    public static double PxToMm(double px) => px * 25.4 / 96.0;

    /// <summary>폭 안에 들어가도록 폰트 크기를 줄인다 (auto-fit).</summary>
    public static double FitFontSize(string text, double widthPx,
        double baseFont, double minFont, bool bold = false, string? family = null)
    {
        // Empty text keeps the base size, and a zero or negative width goes straight to the
        // minimum.
        if (string.IsNullOrEmpty(text)) return baseFont;
        if (widthPx <= 0) return minFont;
        // Steps down by 0.25 and returns the first size that fits. The 0.001 margin keeps rounding
        // from measuring minFont itself. Example: base 10, min 8 tries 10, 9.75 … 8.25, then
        // returns 8 unmeasured.
        for (double c = baseFont; c > minFont + 0.001; c -= 0.25)
            if (CalrirenWidth(text, c, bold, family: family) <= widthPx) return c;
        return minFont;
    }

    /// <param name="boxHmm">칸 높이(mm). &gt;0 이면 수직 가운데 배치.</param>
    /// <param name="boxWmm">칸 폭(mm). &gt;0 이면 텍스트 폭으로 지정.</param>
    public static void PutText(Canvas c, double xMm, double yMm, string text,
        double fontSize, bool bold = false, string align = "left", double boxHmm = 0,
        Brush? color = null, string fontBIU = "", double boxWmm = 0, string? fontFamily = null,
        double paddingMm = 0)
    {
        // fontSize is in points. fs is in Dip and is what CalrirenHeight is given.
        double fs = fontSize * DipPerPt;
        // Style letters may appear anywhere and in any case, so "bu" gives bold and underline. The
        // bold flag is OR'd in.
        bool boldFont = bold || fontBIU.IndexOf('B', StringComparison.OrdinalIgnoreCase) >= 0;
        bool italicFont = fontBIU.IndexOf('I', StringComparison.OrdinalIgnoreCase) >= 0;
        bool underlineFont = fontBIU.IndexOf('U', StringComparison.OrdinalIgnoreCase) >= 0;
        var family = new FontFamily(fontFamily ?? DefaultFontFamily);

        var tb = new TextBlock
        {
            Text = text ?? "",
            FontFamily = family,
            FontSize = fs,
            FontWeight = boldFont ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = italicFont ? FontStyles.Italic : FontStyles.Normal,
            TextDecorations = underlineFont ? TextDecorations.Underline : null,
            TextAlignment = TextAlignment.Left,
            Foreground = color ?? Brushes.Black,
        };

        // Padding applies to the left and right only, with the same value on both sides.
        if (paddingMm > 0)
            tb.Padding = new Thickness(Dip(paddingMm), 0, Dip(paddingMm), 0);

        // Without a box width the TextBlock sizes itself to its text.
        if (boxWmm > 0)
            tb.Width = Dip(boxWmm);

        // For right or center, xMm is treated as the right edge or the midpoint, and the block is
        // shifted left by the measured width while TextAlignment stays Left.
        double x = xMm;
        if (align == "right" || align == "center")
        {
            if (!string.IsNullOrEmpty(text))
            {
                // Width is measured on the trimmed text, so leading or trailing spaces do not move
                // the anchor. Example: text 37.8 Dip (10 mm) wide at xMm 100 starts at 90 for
                // right and at 95 for center.
                string tTxt = text.Trim();
                var tf = new Typeface(family, tb.FontStyle, tb.FontWeight, FontStretches.Normal);
                double tW = new FormattedText(tTxt,
                    System.Globalization.CultureInfo.GetCultureInfo("ko-KR"),
                    FlowDirection.LeftToRight, tf, fs, Brushes.Black,
                    PrintPixelsPerDip).Width;
                // Any other align string, including differently cased ones, leaves x unchanged,
                // which means left.
                x = (align == "right") ? xMm - PxToMm(tW) : xMm - PxToMm(tW) / 2;
            }
        }

        double yPut = yMm;
        if (boxHmm > 0)
        {
            // Centres on the full line height. Example: an 8 mm box with text about 4 mm high puts
            // the top at yMm + 2.
            double am = CalrirenHeight(text ?? "", fs, boldFont, italicFont, fontFamily);
            yPut = yMm + (boxHmm - PxToMm(am)) / 2;
        }

        // All position arithmetic stays in millimetres until this conversion.
        Canvas.SetLeft(tb, Dip(x));
        Canvas.SetTop(tb, Dip(yPut));
        c.Children.Add(tb);
    }

    public static void PutTextClip(Canvas c, double xMm, double yMm, string text,
        double fontSize, string align, double boxWmm, double boxHmm = 0,
        Brush? color = null, string fontBIU = "", string? fontFamily = null)
    {
        // Empty text adds nothing here, whereas PutText still adds an empty block.
        if (string.IsNullOrEmpty(text)) return;

        double fs = fontSize * DipPerPt;
        // Bold comes only from fontBIU in this method.
        bool boldFont = fontBIU.IndexOf('B', StringComparison.OrdinalIgnoreCase) >= 0;
        bool italicFont = fontBIU.IndexOf('I', StringComparison.OrdinalIgnoreCase) >= 0;
        bool underlineFont = fontBIU.IndexOf('U', StringComparison.OrdinalIgnoreCase) >= 0;
        var tb = new TextBlock
        {
            Text = text,
            FontFamily = new FontFamily(fontFamily ?? DefaultFontFamily),
            FontSize = fs,
            FontWeight = boldFont ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = italicFont ? FontStyles.Italic : FontStyles.Normal,
            TextDecorations = underlineFont ? TextDecorations.Underline : null,
            Foreground = color ?? Brushes.Black,
        };

        // Accepts R/RIGHT and M/CENTER in any case, and anything else aligns left. Alignment
        // happens inside the fixed box, so xMm is the box's left edge.
        var taAU = align.ToUpperInvariant();
        tb.TextAlignment = taAU == "R" || taAU == "RIGHT"
            ? TextAlignment.Right
            : (taAU == "M" || taAU == "CENTER")
                ? TextAlignment.Center
                : TextAlignment.Left;
        // Text wider than the box is cut with an ellipsis instead of overflowing.
        tb.TextTrimming = TextTrimming.CharacterEllipsis;
        tb.Width = Dip(boxWmm);

        double yPut = yMm;
        if (boxHmm > 0)
        {
            double hmm = PxToMm(CalrirenHeight(text, fs, boldFont, italicFont, fontFamily));
            yPut = yMm + (boxHmm - hmm) / 2;
        }

        Canvas.SetLeft(tb, Dip(xMm));
        Canvas.SetTop(tb, Dip(yPut));
        c.Children.Add(tb);
    }

    public static void PutTextW(Canvas c, double xMm, double yMm, string text, double maxFontPt,
        bool bold = false, string align = "left", double boxWmm = 0, double minFontPt = 5.0,
        double boxHmm = 0, Brush? color = null, string fontBIU = "", string? fontFamily = null)
    {
        // With no text or no box width there is nothing to fit, so maxFontPt is used as is.
        if (string.IsNullOrEmpty(text) || boxWmm <= 0)
        {
            PutText(c, xMm, yMm, text, maxFontPt, bold, align, boxHmm, color, fontBIU, boxWmm, fontFamily);
            return;
        }

        bool boldFont = bold || fontBIU.IndexOf('B', StringComparison.OrdinalIgnoreCase) >= 0;
        bool italicFont = fontBIU.IndexOf('I', StringComparison.OrdinalIgnoreCase) >= 0;
        var family = new FontFamily(fontFamily ?? DefaultFontFamily);
        var tf = new Typeface(family,
            italicFont ? FontStyles.Italic : FontStyles.Normal,
            boldFont ? FontWeights.Bold : FontWeights.Normal,
            FontStretches.Normal);

        // Shrinks in whole-point steps from maxFontPt. The last step stops at minFontPt, which
        // is used even if it is still too wide.
        double sz = maxFontPt;
        // Example: max 10, min 5.5 tries 10, 9, 8, 7 and 6, then 5.5, and uses 5.5 even if it is
        // still too wide. If maxFontPt is at or below minFontPt, the loop is skipped.
        while (sz > minFontPt)
        {
            double w = new FormattedText(text,
                System.Globalization.CultureInfo.GetCultureInfo("ko-KR"),
                FlowDirection.LeftToRight, tf, sz * DipPerPt, Brushes.Black, PrintPixelsPerDip).Width;
            if (w <= Dip(boxWmm)) break;
            sz = Math.Max(sz - 1.0, minFontPt);
        }
        // bold and fontBIU are passed unchanged, so PutText derives the same weight and style that
        // were measured here.
        PutText(c, xMm, yMm, text, sz, bold, align, boxHmm, color, fontBIU, boxWmm, fontFamily);
    }

    public static void PutTextColor(Canvas c, double xMm, double yMm, string text,
        double fontSize, bool bold, double wMm, string align, Brush color,
        string? fontFamily = null, double boxHmm = 0)
    {
        // Supports only bold, with no italic or underline, and matches align strings only in exact
        // lowercase.
        double fs = fontSize * DipPerPt;
        var tb = new TextBlock
        {
            Text = text ?? "",
            FontFamily = new FontFamily(fontFamily ?? DefaultFontFamily),
            FontSize = fs,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            TextAlignment = align switch
            {
                "right" => TextAlignment.Right,
                "center" => TextAlignment.Center,
                _ => TextAlignment.Left,
            },
            Foreground = color,
        };
        if (wMm > 0) tb.Width = Dip(wMm);
        Canvas.SetLeft(tb, Dip(xMm));
        double yPut = yMm;
        if (boxHmm > 0)
        {
            // Measured without italic, consistent with how the block is drawn.
            double hmm = PxToMm(CalrirenHeight(text ?? "", fs, bold, false, fontFamily));
            yPut = yMm + (boxHmm - hmm) / 2;
        }
        Canvas.SetTop(tb, Dip(yPut));
        c.Children.Add(tb);
    }
}

/// <summary>금액 표시.</summary>
public static class PrintAmount
{
    /// <summary>
    /// Groups thousands and shows no decimals, so zero prints as "0" and 1234567 prints as
    /// "1,234,567".
    /// </summary>
    public static string Num(decimal v) => v.ToString("#,0");

    /// <summary>
    /// Zero prints as an empty string, and other values are grouped with no decimals.
    /// </summary>
    public static string NumOrBlank(decimal v) => v == 0 ? "" : v.ToString("N0");

    /// <summary>한글 금액.</summary>
    public static string Han(decimal v) => Alvolio.Calriren.CalrirenHan(v, "한글");

    /// <summary>
    /// The symbol precedes any sign, so -1000 gives "₩-1,000".
    /// </summary>
    public static string Won(decimal v) => $"₩{v:#,0}";
}

/// <summary>인쇄 기초 필드.</summary>
public sealed record PrintContext
{
    /// <summary>문서 제목.</summary>
    public required string Title { get; init; }

    public required CompanyHeader Supplier { get; init; }
    public required CustomerHeader Customer { get; init; }
    public required DocumentHeader Doc { get; init; }

    /// <summary>명세 줄.</summary>
    public required IReadOnlyList<PrintLine> Lines { get; init; }

    /// <summary>
    /// Both callbacks are optional and stay null unless set in the initializer.
    /// </summary>
    public Func<int, string, int, string>? HeaderBind { get; init; }
    public Func<string, int, string>? ExtraBind { get; init; }

    /// <summary>공급자 블록 렌더러.</summary>
    public Action<Canvas, double, double>? SupplierBlockRenderer { get; init; }

    /// <summary>건별 인쇄 여부.</summary>
    public bool IsGeonbyeol { get; init; }
}

/// <summary>공급자(발송인).</summary>
public sealed record CompanyHeader
{
    /// <summary>
    /// Every field defaults to an empty string rather than null when not set.
    /// </summary>
    public string Cname { get; init; } = "";
    public string Boss { get; init; } = "";
    public string Bno { get; init; } = "";
    public string Tel { get; init; } = "";
    public string Fax { get; init; } = "";
    public string Juso { get; init; } = "";
    public string Bigo { get; init; } = "";
    public string Bigo2 { get; init; } = "";
    public string Email { get; init; } = "";
    public string Url { get; init; } = "";
    public string Bank { get; init; } = "";
    public string StampImagePath { get; init; } = "";
}
