/*
 * Checks the house CAD pipeline: formula rows become quantities, a drawing sheet is laid out and
 * written as DXF, the 3D model is written as an HTML viewer and as a binary glTF file with
 * exploded part groups, and the 3D link round-trips its command line and its result file. The
 * tests share P and Mats, and file tests write to unique temporary paths that they delete in
 * finally blocks.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Alvolio.House.Cad;
using Alvolio.House.Cad.Drawing;
using Alvolio.House.Cad.Export;
using Alvolio.House.Cad.Geometry3D;
using Alvolio.House.Cad.Link;
using Alvolio.House.Cad.Mesh;
using Alvolio.House.Cad.Quantity;
using Alvolio.House.Cad.Views;

namespace Alvolio.Tests;

public class CadTests
{
    private static readonly HouseParams P = new(201003, 7, 20, 2.7, 1.5, 1.2);

    private static readonly MaterialLine[] Mats =
    {
        new(1001, "백관파이프", "25.4*1.5t", "본", 35, "PR07"),
        new(1002, "가로대", "25.4*1.5t", "본", 10, ""),
        new(2001, "PO필름", "0.1mm", "롤", 2, "V011"),
    };

    /// <summary>
    /// A 32-hex-digit Guid makes each path unique; with an empty extension the link test uses the
    /// path as a directory.
    /// </summary>
    private static string Temp(string ext) => Path.Combine(Path.GetTempPath(), $"cad-{Guid.NewGuid():N}{ext}");

    [Fact]
    public void Quantity_evaluates_rows_in_order_with_brackets_references_and_length_tokens()
    {
        // Expected results traced: row 1 is the length 20 / 0.6 = 33.3, raised by [C…] to 34, plus
        // 1 = 35; row 2 is row 1's 35 × 2 + 0 = 70; row 3 is its own 5 + 1 = 6; row 4 is 1 + (2 ×
        // 2 + 1) = 6, so [R1.6] gives 2; row 5 gives 0.
        var rows = new[]
        {
            new HouseFormulaRow(1, "파이프*25.4*8", 0, "[C{0}/0.6]+1", "길이", "@A0"),
            new HouseFormulaRow(2, "가로대", 0, "{0}*2+{1}", "@1,@3", ""),   // @3 is a later row: 0
            new HouseFormulaRow(3, "클립", 5, "{0}+1", "@3", ""),             // own Ds is visible
            new HouseFormulaRow(4, "필름", 0, "1+[2*[R1.6]+1]", "", "@C0"),
            new HouseFormulaRow(5, "끈", 0, "1/0", "", ""),                   // unparseable: 0
        };
        var r = HouseQuantityCalculator.Calculate(7m, 20m, 1.5m, 1.2m, rows);

        Assert.Equal(new[] { 35m, 70m, 6m, 6m, 0m }, r.Select(x => x.Su));
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, r.Select(x => x.N1));
        // rafter length pi*sqrt((3.5^2+1.2^2)/2)+2*1.5 = 11.22 -> 12; (1.5+1.2+0.1)*2 = 5.6 -> 6
        Assert.Equal("파이프*25.4*12m", r[0].Ku);
        Assert.True(r[0].KuChanged);
        Assert.Equal("6m", r[3].Ku);
        // Gg keeps the formula with its bracket already evaluated, before the final addition.
        Assert.Equal("34+1", r[0].Gg);
        Assert.False(r[1].KuChanged);
    }

    [Theory]
    [InlineData(201003)]
    [InlineData(200801)]
    public void Sheet_saves_as_cp949_dxf_with_entities_inside_extents(int code)
    {
        var p = P with { Code = code };
        var sheet = SheetBuilder.Build(p, "테스트 하우스", Mats);
        var path = Temp(".dxf");
        try
        {
            DxfR12Writer.Save(path, sheet, p, "테스트 하우스", "비고 메모");
            // Reading with code page 949 keeps the Korean text; Encoding.GetEncoding(949) works on
            // .NET only after CodePagesEncodingProvider is registered in the process.
            var text = File.ReadAllText(path, Encoding.GetEncoding(949));
            var lines = text.Split("\r\n");
            // DXF alternates a group-code line with a value line, so the lines are paired; halving
            // the count drops the empty piece after the final CRLF.
            var pairs = Enumerable.Range(0, lines.Length / 2).Select(i => (c: lines[2 * i], v: lines[2 * i + 1])).ToList();
            double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);
            double Header(string name, string c) => Num(pairs[pairs.FindIndex(x => x.v == name) + 1 + (c == "20" ? 1 : 0)].v);
            double minX = Header("$EXTMIN", "10"), minY = Header("$EXTMIN", "20");
            double maxX = Header("$EXTMAX", "10"), maxY = Header("$EXTMAX", "20");

            int ent = pairs.FindIndex(x => x.v == "ENTITIES");
            var coords = pairs.Skip(ent).TakeWhile(x => x.v != "EOF").ToList();
            Assert.Contains(coords, x => x.c == "1" && x.v == "① 횡단면도");
            Assert.Contains(coords, x => x.c == "1" && x.v == "비고 메모");
            foreach (var (c, v) in coords)
            {
                if (c is "10" or "11") Assert.InRange(Num(v), minX, maxX);
                if (c is "20" or "21") Assert.InRange(Num(v), minY, maxY);
            }
            // the iso view's vent axis lines sit on their own declared layer
            Assert.Contains(coords, x => x.c == "8" && x.v == "VENT");
            // The first value LAYER names the table, and the pair after it holds the table's entry
            // count, which must match the six LAYER records.
            int layers = pairs.FindIndex(x => x.v == "LAYER");
            Assert.Equal("6", pairs[layers + 1].v);
            Assert.Equal(6, pairs.Count(x => x.c == "0" && x.v == "LAYER"));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Sheet_dxf_keeps_a_multi_line_remark_in_one_text_value()
    {
        // Build returns the text without writing a file. The remark's CRLF must become a space, or
        // it would split one value over two lines and push every later group code onto an odd
        // line.
        var text = DxfR12Writer.Build(SheetBuilder.Build(P, "t", Mats), P, "t", "첫째 줄\r\n둘째 줄", DateTime.Today);
        var lines = text.Split("\r\n");
        Assert.Contains("첫째 줄 둘째 줄", lines);
        Assert.All(Enumerable.Range(0, lines.Length / 2), i => Assert.Matches("^ *-?[0-9]+$", lines[2 * i]));   // group codes stay on the even lines
    }

    [Fact]
    public void Layout_places_views_without_overlap_left_aligned_and_downwards()
    {
        var sheet = SheetBuilder.Build(P, "t", Mats);
        var v = SheetLayout.Place(sheet);

        Assert.Equal(sheet.Views, v.Select(x => x.View));
        // The first view has the leftmost edge and the last view has the lowest bottom edge, so
        // the views start at the left and run downwards.
        Assert.Equal(v.Min(x => x.MinXmm), v[0].MinXmm);
        Assert.Equal(v.Min(x => x.MinYmm), v[^1].MinYmm);
        for (int i = 0; i < v.Count; i++)
            for (int j = i + 1; j < v.Count; j++)
                Assert.True(v[i].MaxXmm <= v[j].MinXmm || v[j].MaxXmm <= v[i].MinXmm
                         || v[i].MaxYmm <= v[j].MinYmm || v[j].MaxYmm <= v[i].MinYmm, $"views {i} and {j} overlap");
        foreach (var pv in v)
        {
            Assert.InRange(pv.LabelY, pv.MinYmm, pv.MaxYmm);
            foreach (var e in pv.View.Model.Entities.OfType<DxLine>())
            {
                // Model coordinates are multiplied by 1000 and shifted by Dx and Dy into sheet
                // millimetres, and line ends must stay below the view's label.
                Assert.InRange(e.X1 * 1000 + pv.Dx, pv.MinXmm, pv.MaxXmm);
                Assert.InRange(e.Y2 * 1000 + pv.Dy, pv.MinYmm, pv.LabelY);
            }
        }
    }

    [Fact]
    public void Html_viewer_inlines_three_js_and_lists_parts()
    {
        var m3 = HouseGeometry3D.Build(P, PlacementRules.For(P.Code), 35);
        var path = Temp(".html");
        try
        {
            HtmlViewerWriter.Save(path, m3, P, "테스트 <하우스>", "", Mats);
            var html = File.ReadAllText(path, Encoding.UTF8);

            int start = html.IndexOf("<script>/* three.min.js r147 */", StringComparison.Ordinal);
            int end = html.IndexOf("</script>", start, StringComparison.Ordinal);
            var script = html[start..end];
            // The size and the revision string "147" show that the minified library itself is
            // embedded in the page.
            Assert.True(script.Length > 500_000);
            Assert.Contains("globalThis", script);
            Assert.Contains("\"147\"", script);
            Assert.Contains("The MIT License", html);
            Assert.Contains("테스트 &lt;하우스&gt;", html);
            Assert.Contains("\"label\":\"서까래\",\"lines\":[{\"n\":\"백관파이프\"", html);
            Assert.Contains("\"n\":\"PO필름\"", html);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Mesh_groups_and_glb_file_are_consistent()
    {
        var m3 = HouseGeometry3D.Build(P, PlacementRules.For(P.Code), 35);
        var (frame, roof) = HouseMeshBuilder.Build(m3);
        var path = Temp(".glb");
        try
        {
            GlbWriter.Write(path, frame, roof, "house");
            var b = File.ReadAllBytes(path);
            // GLB layout: a 12-byte header (magic, version 2, total length), then the JSON chunk's
            // length and type at offsets 12 and 16 with its data from 20, then the binary chunk's
            // 8-byte header and data. The file is therefore 28 + jsonLen + binLen bytes.
            Assert.Equal("glTF", Encoding.ASCII.GetString(b, 0, 4));
            Assert.Equal(2u, BitConverter.ToUInt32(b, 4));
            Assert.Equal((uint)b.Length, BitConverter.ToUInt32(b, 8));
            int jsonLen = (int)BitConverter.ToUInt32(b, 12);
            Assert.Equal("JSON", Encoding.ASCII.GetString(b, 16, 4));
            Assert.Equal(0, jsonLen % 4);
            int binLen = (int)BitConverter.ToUInt32(b, 20 + jsonLen);
            Assert.Equal(b.Length, 28 + jsonLen + binLen);
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(b, 20, jsonLen));
            var counts = doc.RootElement.GetProperty("accessors").EnumerateArray().Select(a => a.GetProperty("count").GetInt32()).ToArray();
            Assert.Equal(new[] { frame.Vertices.Count, frame.Indices.Count, roof.Vertices.Count, roof.Indices.Count }, counts);
        }
        finally { File.Delete(path); }

        var groups = HouseMeshBuilder.BuildGroups(m3, P);
        // The per-part groups hold the same geometry: all non-cover groups add up to the frame
        // mesh, and the single cover group equals the roof.
        Assert.Equal(frame.Vertices.Count, groups.Where(g => g.Part != Part.Cover).Sum(g => g.Mesh.Vertices.Count));
        var cover = Assert.Single(groups, g => g.Part == Part.Cover);
        Assert.Equal(roof.Vertices.Count, cover.Mesh.Vertices.Count);
        Assert.Equal((0.0, ExplodeRules.CoverUp, 0.0), cover.Offset);
        // vent axes split left/right: sub 0 moves toward -X, sub 1 toward +X
        Assert.Equal(-ExplodeRules.VentSide, groups.Single(g => g.Part == Part.VentAxis && g.Sub == 0).Offset.DX);
        Assert.Equal(ExplodeRules.VentSide, groups.Single(g => g.Part == Part.VentAxis && g.Sub == 1).Offset.DX);
        // The last argument scales the offset: 0.5 gives half of CoverUp, and 1.5 is out of range
        // and throws.
        Assert.Equal((0.0, ExplodeRules.CoverUp / 2, 0.0), ExplodeRules.Offset(Part.Cover, new Pt3(0, 0, 0), P, 0.5));
        Assert.Throws<ArgumentOutOfRangeException>(() => ExplodeRules.Offset(Part.Cover, new Pt3(0, 0, 0), P, 1.5));
    }

    /// <summary>Splits a command line by the Windows argv rules that BuildArguments escapes for.</summary>
    private static string[] Argv(string cmd)
    {
        var args = new List<string>();
        var cur = new StringBuilder();
        // inQ flips on each unescaped quote. any marks that an argument has begun, so a quoted
        // empty string still yields an empty argument.
        bool inQ = false, any = false;
        for (int i = 0; i < cmd.Length; i++)
        {
            char c = cmd[i];
            // Backslashes are literal unless a quote follows. Before a quote, 2n backslashes give
            // n and the quote toggles quoting, while 2n+1 give n and a literal quote; for example,
            // three backslashes then a quote give one backslash and a quote.
            if (c == '\\')
            {
                int n = 0;
                while (i < cmd.Length && cmd[i] == '\\') { n++; i++; }
                // With an odd run, i stays on the quote, which the loop's i++ then skips; with an
                // even run, or with no quote at all, i-- makes the loop read that character again.
                if (i < cmd.Length && cmd[i] == '"') { cur.Append('\\', n / 2); if (n % 2 == 1) cur.Append('"'); else i--; }
                else { cur.Append('\\', n); i--; }
                any = true;
            }
            else if (c == '"') { inQ = !inQ; any = true; }
            else if (c == ' ' && !inQ) { if (any) args.Add(cur.ToString()); cur.Clear(); any = false; }
            else { cur.Append(c); any = true; }
        }
        if (any) args.Add(cur.ToString());
        return args.ToArray();
    }

    [Fact]
    public void Link_arguments_round_trip_and_result_file_is_replaced_atomically()
    {
        // The path holds a space, embedded quotes and a trailing backslash, so the escaping must
        // match Argv's rules exactly for the request to round-trip.
        var req = new House3DRequest(201003, 7.5m, 48m, 1.8m, 1.25m, @"C:\My Dir\a ""q""\result.json\");
        var line = House3DLink.BuildArguments(req);
        Assert.True(House3DLink.TryParseArguments(Argv(line), out var back));
        Assert.Equal(req, back);
        // A non-numeric code is rejected, and so is a list that lacks the other options.
        Assert.False(House3DLink.TryParseArguments(new[] { "--code", "x", "--width", "1", "--length", "1", "--hg1", "1", "--hg2", "1", "--result", "r" }, out _));
        Assert.False(House3DLink.TryParseArguments(new[] { "--code", "1", "--width", "1" }, out _));

        var dir = Temp("");
        Directory.CreateDirectory(dir);
        try
        {
            var path = Path.Combine(dir, "result.json");
            Assert.False(House3DLink.TryReadResult(path, out _));
            var res = new House3DResult(1, "apply", 201003, 7.5m, 48m, 1.8m, 1.25m);
            // Writing twice to one path must leave only the second result, with no temporary file
            // beside it.
            House3DLink.WriteResult(path, res with { Width = 1m });
            House3DLink.WriteResult(path, res);
            Assert.True(House3DLink.TryReadResult(path, out var read));
            Assert.Equal(res, read);
            Assert.Single(Directory.GetFiles(dir));

            House3DLink.WriteResult(path, res with { Version = 2 });
            Assert.False(House3DLink.TryReadResult(path, out _));
            File.WriteAllText(path, "{not json");
            Assert.False(House3DLink.TryReadResult(path, out _));
        }
        finally { Directory.Delete(dir, true); }
    }
}
