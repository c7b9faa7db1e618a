/*
 * Places drawing primitives, text and images on a WPF Canvas, with callers giving positions and
 * sizes in millimetres that Dip converts to 96-per-inch device-independent pixels. Line and box
 * stroke widths are given in tenths of a millimetre. The text helpers return early on empty text,
 * turn the one-letter L/R/M code into an alignment word, and hand the rest to CalrirenText, which
 * does the actual placement. Each call adds one or more new elements to the canvas's Children, so
 * later calls draw on top of earlier ones.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Alvolio.Windows.WPF.Print;

public static class CalrirenPrint
{
    /// <summary>pt → DIP  1pt = 4/3 DIP</summary>
    private const double PtToDip = 96.0 / 72.0; // 1.333...

    /// <summary>mm → DIP (Canvas 좌표에 직접 사용)</summary>
    public static double Dip(double mm) => mm * 96.0 / 25.4;

    public static void CalrirenLine(Canvas c, double x1, double y1, double x2, double y2,
        double mWidth = 1, Brush color = null)
    {
        // mWidth is in tenths of a millimetre, so the default of 1 gives a 0.1 mm stroke of about
        // 0.38 DIP.
        c.Children.Add(new Line
        {
            X1 = Dip(x1), Y1 = Dip(y1), X2 = Dip(x2), Y2 = Dip(y2),
            Stroke = color ?? Brushes.Black,
            StrokeThickness = Dip(mWidth / 10),
        });
    }

    public static void CalrirenBox(Canvas c, double x1, double y1, double x2, double y2,
        double mWidth = 1, Brush color = null, bool dashed = false)
    {
        // The rectangle is sized from the corner differences and positioned by the top-left corner
        // (x1, y1) through Canvas.SetLeft and SetTop.
        var r = new Rectangle
        {
            Width = Dip(x2 - x1), Height = Dip(y2 - y1),
            Stroke = color ?? Brushes.Black,
            StrokeThickness = Dip(mWidth / 10),
        };
        // WPF measures dash and gap lengths in multiples of StrokeThickness, so the 3-on, 2-off
        // pattern scales with mWidth.
        if (dashed) r.StrokeDashArray = new DoubleCollection { 3, 2 };
        Canvas.SetLeft(r, Dip(x1));
        Canvas.SetTop(r, Dip(y1));
        c.Children.Add(r);
    }

    public static void CalrirenBoxF(Canvas c, double x1, double y1, double x2, double y2,
        Brush fill = null, Brush stroke = null, double mWidth = 0)
    {
        var r = new Rectangle
        {
            Width = Dip(x2 - x1), Height = Dip(y2 - y1),
            Fill = fill ?? Brushes.LightGray,
        };
        // A border is drawn only when a stroke brush is given and mWidth is positive, so with the
        // default mWidth of 0 the box is a borderless fill, light grey unless a fill is passed.
        if (stroke != null && mWidth > 0) { r.Stroke = stroke; r.StrokeThickness = Dip(mWidth / 10); }
        Canvas.SetLeft(r, Dip(x1));
        Canvas.SetTop(r, Dip(y1));
        c.Children.Add(r);
    }

    public static void CalrirenText(Canvas c, double x, double y, string text,
        double mSize = 9, string mLRMT = "L", Brush mColor = null, string mFontBIU = "",
        double mWidth = 0, string fontFamily = null, double paddingMm = 0)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Only the alignment is translated here; all other arguments pass through to PutText
        // unchanged.
        Print.CalrirenText.PutText(c, x, y, text, mSize, false, AlignStr(mLRMT), mWidth, mColor, mFontBIU,
            0, fontFamily, paddingMm);
    }

    public static void CalrirenTextW(Canvas c, double x, double y, string text,
        double mSize = 9, string mLRMT = "L", Brush mColor = null, string mFontBIU = "",
        double mWidth = 0, double mWsz = 0, double mSfn = 5, string fontFamily = null)
    {
        if (string.IsNullOrEmpty(text)) return;
        Print.CalrirenText.PutTextW(c, x, y, text, mSize, false, AlignStr(mLRMT), mWsz, mSfn, mWidth, mColor, mFontBIU, fontFamily);
    }

    /// <summary>다중 행 텍스트 (각 행 높이 = CalrirenHeight(size)). '\n' 구분자.</summary>
    public static void CalrirenTextM(Canvas c, double x, double y, string text,
        double mSize = 9, string mLRMT = "L", Brush mColor = null, string mFontBIU = "",
        double mHeight = 0, string fontFamily = null)
    {
        if (string.IsNullOrEmpty(text)) return;
        var lines = text.Split('\n');
        // The point size becomes DIP before it is measured, so 9 pt becomes 12 DIP.
        double sz = mSize * PtToDip;
        // The line height is the measured height of one Korean glyph at that size, converted back
        // to millimetres to match the y coordinates.
        double lineH = Print.CalrirenText.PxToMm(Print.CalrirenText.CalrirenHeight("가", sz, false, false, null));
        double totalH = lineH * lines.Length;
        // A positive mHeight centres the whole block vertically in that height; the block can start
        // above y if it is taller than mHeight.
        double curY = mHeight > 0 ? y + (mHeight - totalH) / 2 : y;
        string align = AlignStr(mLRMT);
        foreach (string ln in lines)
        {
            // Removing a trailing '\r' lets text with "\r\n" line endings split cleanly on '\n'.
            string t = ln.TrimEnd('\r');
            if (!string.IsNullOrEmpty(t))
                Print.CalrirenText.PutText(c, x, curY, t, mSize, false, align, 0, mColor, mFontBIU, 0, fontFamily, 0);
            // Empty lines draw nothing but still move down one line height, so blank lines keep
            // their space.
            curY += lineH;
        }
    }

    public static void CalrirenPicture(Canvas c, double x1, double y1, double w, double h, ImageSource img)
    {
        // Stretch.Fill scales the image to exactly w by h millimetres, ignoring its aspect ratio.
        var image = new Image { Source = img, Width = Dip(w), Height = Dip(h), Stretch = Stretch.Fill };
        Canvas.SetLeft(image, Dip(x1));
        Canvas.SetTop(image, Dip(y1));
        c.Children.Add(image);
    }

    /// <summary>
    /// The match ignores case, and any value other than R or M, including an empty string, gives
    /// left alignment.
    /// </summary>
    private static string AlignStr(string mLRMT) => mLRMT.ToUpperInvariant() switch
    {
        "R" => "right",
        "M" => "center",
        _ => "left",
    };
}
