/*
 * Turns a DrawingSheet into the text of an ASCII DXF R12 file and saves it in CP949. Build first
 * places the views with SheetLayout.Place, then works out drawing extents that also cover the
 * footer text band. It then writes a HEADER, a TABLES section with one solid linetype and six
 * layers, and an ENTITIES section of LINE and TEXT records. Model coordinates in metres are
 * multiplied by 1000 and shifted by each placed view's offset. Save calls Build with today's date
 * and writes the result.
 */
using System.Globalization;
using System.Text;
using Alvolio.House.Cad.Drawing;

namespace Alvolio.House.Cad.Export;

/// <summary>도면 → DXF R12(ASCII, 기본 LINE/TEXT + 도면층). 좌표는 [m] 모델 → [mm] 문서로 변환.</summary>
public static class DxfR12Writer
{
    /// <summary>
    /// On .NET Core-based runtimes, code page 949 is only reachable through Encoding.GetEncoding
    /// once this provider is registered, so Save depends on this constructor having run.
    /// </summary>
    static DxfR12Writer() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);  // ANSI_949로 기록

    /// <summary>
    /// Keeps at most three decimals and drops trailing zeros, so 1234.5 gives "1234.5" and 2.0
    /// gives "2"; the invariant culture keeps a dot even under comma-decimal locales.
    /// </summary>
    private static string Fmt(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);   // DXF는 점(.) 필수

    /// <summary>
    /// Any enum value not listed falls through to the "TEXT" layer.
    /// </summary>
    private static string LayerName(Layer layer) => layer switch
    {
        Layer.Struct => "STRUCT", Layer.Ground => "GROUND", Layer.Center => "CENTER",
        Layer.Dim => "DIM", Layer.Vent => "VENT", _ => "TEXT",
    };

    public static string Build(DrawingSheet sheet, HouseParams p, string typeName, string bigo, DateTime today)
    {
        var view = SheetLayout.Place(sheet);
        var sb = new StringBuilder();
        // Writes one DXF group as two CRLF-terminated lines, the group code and then its value.
        void L(string c, string v) => sb.Append(c).Append("\r\n").Append(v).Append("\r\n");

        // 도면 범위: 하단 표제 텍스트 영역까지 포함
        double eMinX = view.Min(v => v.MinXmm), eMinY = view.Min(v => v.MinYmm), eMaxX = view.Max(v => v.MaxXmm);
        // The footer starts 5000 mm below the bottom of the last placed view, and the minimum Y
        // goes a further 2000 mm down. For example, if the last view's MinYmm is 0, footBand is
        // -5000 and eMinY is at most -7000, which contains a fifth footer line at -6600. The view
        // list must be non-empty, since Min and [^1] throw on an empty list.
        double footBand = view[^1].MinYmm - 5000, eMaxY = view.Max(v => v.MaxYmm);
        eMinY = Math.Min(eMinY, footBand - 2000);

        L("0", "SECTION"); L("2", "HEADER");
        // AC1009 is the version string that marks the file as R12.
        L("9", "$ACADVER"); L("1", "AC1009");
        L("9", "$DWGCODEPAGE"); L("3", "ANSI_949");                  // 한글 텍스트(CP949)
        L("9", "$EXTMIN"); L("10", Fmt(eMinX)); L("20", Fmt(eMinY)); L("30", "0");
        L("9", "$EXTMAX"); L("10", Fmt(eMaxX)); L("20", Fmt(eMaxY)); L("30", "0");
        L("0", "ENDSEC");

        // 선종: 실선만. 도면층: STRUCT/GROUND/CENTER/DIM/VENT/TEXT
        L("0", "SECTION"); L("2", "TABLES");
        L("0", "TABLE"); L("2", "LTYPE"); L("70", "1");
        // 72=65 is the 'A' alignment code, and with 73=0 dash items and total length 0 the
        // linetype is drawn continuous.
        L("0", "LTYPE"); L("2", "CONTINUOUS"); L("70", "64"); L("3", "Solid line"); L("72", "65"); L("73", "0"); L("40", "0");
        L("0", "ENDTAB");
        // The count of 6 matches the six layers in the loop; keep both in step when a layer is
        // added.
        L("0", "TABLE"); L("2", "LAYER"); L("70", "6");
        // Colours are AutoCAD Color Index numbers: 7 white/black, 3 green, 8 grey, 5 blue, 1 red.
        foreach (var (name, color) in new[] {("STRUCT","7"),("GROUND","3"),("CENTER","8"),("DIM","5"),("VENT","1"),("TEXT","7")})
        { L("0", "LAYER"); L("2", name); L("70", "64"); L("62", color); L("6", "CONTINUOUS"); }
        L("0", "ENDTAB");
        L("0", "ENDSEC");

        L("0", "SECTION"); L("2", "ENTITIES");
        foreach (var pv in view)
        {
            // Dx and Dy are the view's placement offset, already in mm, so they are added after
            // the ×1000 scaling.
            double ox = pv.Dx, oy = pv.Dy;
            // 뷰 제목
            L("0", "TEXT"); L("8", "TEXT");
            L("10", Fmt(pv.LabelX)); L("20", Fmt(pv.LabelY)); L("30", "0");
            // View titles use 400 mm text height, against 250 mm for entity and footer text.
            L("40", Fmt(400)); L("1", pv.View.Label);
            foreach (var e in pv.View.Model.Entities)
            {
                // A polyline is split into consecutive LINE records, so n points give n−1 lines
                // and zero or one point gives none. Text has its line breaks removed because a
                // TEXT value must fit on one line; a break would be read as the next group code.
                if (e is DxLine ln) WriteLine(sb, LayerName(ln.Layer),
                    ln.X1 * 1000 + ox, ln.Y1 * 1000 + oy, ln.X2 * 1000 + ox, ln.Y2 * 1000 + oy);
                else if (e is DxPolyline pl)
                    for (int i = 0; i < pl.Points.Count - 1; i++)
                        WriteLine(sb, LayerName(pl.Layer),
                            pl.Points[i].X * 1000 + ox, pl.Points[i].Y * 1000 + oy, pl.Points[i + 1].X * 1000 + ox, pl.Points[i + 1].Y * 1000 + oy);
                else if (e is DxText t) WriteText(sb, LayerName(t.Layer), t.X * 1000 + ox, t.Y * 1000 + oy, 250, t.Text.Replace("\n", " ").Replace("\r", ""), t.Anchor);
            }
        }

        double W = p.Width, L2 = p.Length, hg1 = p.Hg1, hg2 = p.Hg2, Ht = hg1 + hg2;
        // The footer begins at the left edge of the first view and at the same Y as footBand, and
        // each further line sits 400 mm lower.
        double tx = view[0].MinXmm, ty = view[^1].MinYmm - 5000, h = 400;
        var lines = new List<string>
        {
            typeName,
            $"폭 {W:0.00} × 길이 {L2:0.00} × 전체높이 {Ht:0.00} m (측벽 {hg1:0.00} + 어깨 {hg2:0.00})",
        };
        // A blank note is skipped, so the footer has four or five lines.
        if (!string.IsNullOrWhiteSpace(bigo)) lines.Add(bigo);
        lines.Add($"작성 {today:yyyy-MM-dd}   단위 mm   {sheet.RulesNote}   수량: {sheet.QtySource}");
        lines.Add("본 도면은 자재 산출용 개념도이며 구조 안전성 검토·인허가 도면이 아닙니다.");
        for (int i = 0; i < lines.Count; i++) WriteText(sb, "TEXT", tx, ty - i * h, 250, lines[i].Replace("\n", " ").Replace("\r", ""), "L");

        L("0", "ENDSEC"); L("0", "EOF");
        return sb.ToString();
    }

    public static void Save(string path, DrawingSheet sheet, HouseParams p, string typeName, string bigo)
    {
        var text = Build(sheet, p, typeName, bigo, DateTime.Today);
        var cp949 = Encoding.GetEncoding(949);
        // The encoding matches the $DWGCODEPAGE ANSI_949 declared in the header.
        File.WriteAllText(path, text, cp949);
    }

    private static void WriteLine(StringBuilder sb, string layer, double x1, double y1, double x2, double y2)
    {
        sb.Append("0\r\nLINE\r\n"); sb.Append("8\r\n").Append(layer).Append("\r\n");
        sb.Append("10\r\n").Append(Fmt(x1)).Append("\r\n");
        sb.Append("20\r\n").Append(Fmt(y1)).Append("\r\n");
        sb.Append("30\r\n0\r\n");
        sb.Append("11\r\n").Append(Fmt(x2)).Append("\r\n");
        sb.Append("21\r\n").Append(Fmt(y2)).Append("\r\n");
        sb.Append("31\r\n0\r\n");
    }

    private static void WriteText(StringBuilder sb, string layer, double x, double y, double height, string text, string anchor)
    {
        sb.Append("0\r\nTEXT\r\n"); sb.Append("8\r\n").Append(layer).Append("\r\n");
        sb.Append("10\r\n").Append(Fmt(x)).Append("\r\n");
        sb.Append("20\r\n").Append(Fmt(y)).Append("\r\n");
        sb.Append("30\r\n0\r\n");
        sb.Append("40\r\n").Append(Fmt(height)).Append("\r\n");
        sb.Append("1\r\n").Append(text).Append("\r\n");
        // Only "M" (72=1) and "R" (72=2) emit alignment; any other anchor leaves left-aligned text
        // with no 72 group. When 72 is non-zero, readers place the text by the 11/21 point, so
        // that point is set equal to the insertion point.
        if (anchor == "M")
        {                                                              // 가운데 정렬 — group 72
            sb.Append("72\r\n1\r\n");                                   //   align=CENTER
            sb.Append("11\r\n").Append(Fmt(x)).Append("\r\n");         //   second alignment point (here = same x,y)
            sb.Append("21\r\n").Append(Fmt(y)).Append("\r\n");
            sb.Append("31\r\n0\r\n");
        }
        else if (anchor == "R")
        {                                                              // 우측 정렬 — group 72
            sb.Append("72\r\n2\r\n");                                   //   align=RIGHT
            sb.Append("11\r\n").Append(Fmt(x)).Append("\r\n");         //   정렬점 = 같은 x,y
            sb.Append("21\r\n").Append(Fmt(y)).Append("\r\n");
            sb.Append("31\r\n0\r\n");
        }
    }
}
