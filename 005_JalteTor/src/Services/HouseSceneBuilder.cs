/*
 * Turns a house type, its material rows and chosen dimensions into one JSON scene string.
 * Quantities are calculated from the rows first and paired with them by index into material lines.
 * The dimensions are then validated and used to choose placement rules, count rafters and build a
 * 3D model, whose cover faces are also meshed separately. The JSON holds header data, dimensions,
 * explode order, per-part segment groups with their materials, the cover mesh, sampled roof
 * heights and interior column positions. Every coordinate and quantity is rounded to three
 * decimals.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using Alvolio.House.Cad;
using Alvolio.House.Cad.Geometry;
using Alvolio.House.Cad.Geometry3D;
using Alvolio.House.Cad.Mesh;
using Alvolio.House.Cad.Quantity;
using Alvolio.House.Cad.Views;

namespace JalteTor.Services;

/// <summary>
/// 자재 산출 계산을 재사용해 3D WebView 장면(JSON)을 만든다.
/// </summary>
public static class HouseSceneBuilder
{
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// 유형·자재 행·치수로 부위별 선분, 우레탄 덮개, 지붕선, 기둥 위치를 담은 장면을 만든다.
    /// </summary>
    public static string BuildJson(HouseType type, IReadOnlyList<HsanRow> hsan,
        decimal width, decimal length, decimal height,
        decimal hg1, decimal hg2, int seq = 0)
    {
        var rows = hsan.Select(h => new HouseFormulaRow(
            h.N1, h.Ku, h.Ds, h.Gs, h.Dt, h.Gk)).ToList();
        var quantities = HouseQuantityCalculator.Calculate(width, length, hg1, hg2, rows);

        var lines = new List<MaterialLine>(hsan.Count);
        for (var i = 0; i < hsan.Count; i++)
        {
            var h = hsan[i];
            // Assumes the calculator returns one result per input row in the same order; a shorter
            // result list would throw here.
            var q = quantities[i];
            // The spec comes from the calculated result rather than the row's own Ku, and the
            // quantity is converted to double for the geometry code.
            lines.Add(new MaterialLine(h.N1, h.Sn, q.Ku, h.Un, (double)q.Su, h.Dn));
        }

        var p = new HouseParams(type.Code, (double)width, (double)length, (double)height,
            (double)hg1, (double)hg2);
        p.Validate();

        var rules = PlacementRules.For(p.Code);
        var rafters = SheetBuilder.RafterCount(p, lines, rules);
        var model = HouseGeometry3D.Build(p, rules, rafters, 24);

        // 우레탄(Part 7)은 3D 에서 색·불투명도를 주려고 실제 면 메시를 덧칠한다.
        var urethane = new Mesh3D();
        foreach (var f in model.Faces.Where(f => f.Part == Part.Cover))
            urethane.Append(FaceMesher.Build(f));

        // ToDictionary throws on a duplicate key, so PartMap.Rows must yield each part at most
        // once.
        var map = PartMap.Rows(lines, p.Code).ToDictionary(r => r.Part);
        var byPart = model.Segments.GroupBy(s => s.Part).ToDictionary(g => g.Key, g => g.ToList());

        using var ms = new MemoryStream();
        // The writer is disposed at the end of this block, which flushes it before the stream is
        // read below.
        using (var w = new Utf8JsonWriter(ms, WriterOptions))
        {
            w.WriteStartObject();
            w.WriteString("type", "scene");
            w.WriteNumber("code", type.Code);
            w.WriteNumber("seq", seq);
            w.WriteString("name", type.Name);
            w.WriteString("bigo", type.Bigo);
            w.WriteBoolean("single", rules.IsSingleSpan);
            w.WriteNumber("spans", rules.Spans);
            w.WriteString("rulesNote", rules.Note);
            w.WriteNumber("rafters", rafters);
            w.WriteString("disclaimer", "본 도면은 자재 산출용 개념도이며 구조 안전성 검토·인허가 도면이 아닙니다.");

            w.WriteStartObject("dims");
            Num(w, "w", p.Width);
            Num(w, "l", p.Length);
            Num(w, "h", p.Height);
            Num(w, "hg1", p.Hg1);
            Num(w, "hg2", p.Hg2);
            w.WriteEndObject();

            w.WriteStartArray("order");
            foreach (var part in ExplodeRules.OrderFor(rules))
                w.WriteStringValue(part.ToString());
            w.WriteEndArray();

            w.WriteStartArray("parts");
            // Walks every Part value in declaration order. A part is skipped only when it has
            // neither segments nor cover mesh, so Cover is written whenever its mesh has vertices.
            foreach (var part in System.Enum.GetValues<Part>())
            {
                byPart.TryGetValue(part, out var segs);
                var hasMesh = part == Part.Cover && urethane.Vertices.Count > 0;
                if (segs is null && !hasMesh) continue;

                w.WriteStartObject();
                w.WriteString("part", part.ToString());
                w.WriteString("label", PartMap.Label(part));

                // 선분을 분해 변위 방향별로 묶어 그룹마다 변위와 함께 쓴다.
                w.WriteStartArray("groups");
                if (segs is not null && segs.Count > 0)
                {
                    // Only two keys exist: 0 when any offset component is negative, 1 otherwise. A
                    // bucket keeps the offset of its first segment, so offsets (-1,0,0) and
                    // (0,0,-2) share key 0 and that group is written with (-1,0,0).
                    var buckets = new Dictionary<int, (List<Seg3> Segs, (double X, double Y, double Z) Off)>();
                    foreach (var s in segs)
                    {
                        var off = ExplodeRules.Offset(part, s.A, p, 1d);
                        int key = OffKey(off);
                        if (!buckets.TryGetValue(key, out var bucket))
                        {
                            bucket = (new List<Seg3>(), off);
                            buckets[key] = bucket;
                        }
                        bucket.Segs.Add(s);
                    }
                    // Sorting the keys writes the negative-direction group before the other one.
                    foreach (var key in buckets.Keys.OrderBy(k => k))
                    {
                        var (bSegs, off) = buckets[key];
                        w.WriteStartObject();
                        w.WriteStartArray("off"); Num(w, off.X); Num(w, off.Y); Num(w, off.Z); w.WriteEndArray();
                        // Flat list with six numbers per segment: the x, y and z of A followed by
                        // those of B.
                        w.WriteStartArray("segs");
                        foreach (var s in bSegs)
                        {
                            Num(w, s.A.X); Num(w, s.A.Y); Num(w, s.A.Z);
                            Num(w, s.B.X); Num(w, s.B.Y); Num(w, s.B.Z);
                        }
                        w.WriteEndArray();
                        w.WriteEndObject();
                    }
                }
                w.WriteEndArray();

                w.WriteStartArray("mats");
                // A part with no material row still gets an empty mats array.
                if (map.TryGetValue(part, out var row))
                {
                    foreach (var l in row.Lines)
                    {
                        w.WriteStartObject();
                        w.WriteNumber("n1", l.N1);
                        w.WriteString("name", l.Name);
                        w.WriteString("spec", l.Spec);
                        Num(w, "qty", l.Qty);
                        w.WriteString("unit", l.Unit);
                        w.WriteEndObject();
                    }
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteStartObject("cover");
            w.WriteStartArray("groups");
            if (urethane.Vertices.Count > 0)
            {
                // A single offset is computed at the origin for the whole cover mesh, so all its
                // vertices move together.
                var off = ExplodeRules.Offset(Part.Cover, new Pt3(0, 0, 0), p, 1d);
                w.WriteStartObject();
                w.WriteStartArray("off"); Num(w, off.DX); Num(w, off.DY); Num(w, off.DZ); w.WriteEndArray();
                // Vertex positions as flat x, y, z triples; the idx array that follows holds
                // integer indices into this list, written without rounding.
                w.WriteStartArray("pos");
                foreach (var v in urethane.Vertices)
                {
                    Num(w, v.X); Num(w, v.Y); Num(w, v.Z);
                }
                w.WriteEndArray();
                w.WriteStartArray("idx");
                foreach (var i in urethane.Indices)
                {
                    w.WriteNumberValue(i);
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();

            w.WriteStartArray("roof");
            // Samples the roof every 0.25 along the width; the 1e-9 margin stops a duplicate
            // sample at the end, which is written separately below. Width 1.0 gives x = 0, 0.25,
            // 0.5, 0.75 and then 1.0, five values in all.
            for (var x = 0.0; x < p.Width - 1e-9; x += 0.25)
                Num(w, HouseGeometry.RoofY(p, rules, x));
            Num(w, HouseGeometry.RoofY(p, rules, p.Width));
            w.WriteEndArray();

            w.WriteStartArray("columnsX");
            // Lists the spans - 1 interior column positions at multiples of the span width; spans
            // 3 with span width 4 gives 4 and 8. A single span leaves the array empty.
            if (!rules.IsSingleSpan)
            {
                var span = HouseGeometry.SpanWidth(p, rules);
                for (var k = 1; k < rules.Spans; k++)
                    Num(w, span * k);
            }
            w.WriteEndArray();

            w.WriteEndObject();
        }

        // The JSON has been fully flushed into the stream by this point.
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Rounding to three decimals keeps the JSON compact and stable for display.
    /// </summary>
    private static void Num(Utf8JsonWriter w, double v) => w.WriteNumberValue(Math.Round(v, 3));

    private static void Num(Utf8JsonWriter w, string name, double v) => w.WriteNumber(name, Math.Round(v, 3));

    /// <summary>버킷 키. 변위 성분 중 음수가 있으면 0, 아니면 1.</summary>
    internal static int OffKey((double X, double Y, double Z) off)
        => (off.X < 0 || off.Y < 0 || off.Z < 0) ? 0 : 1;
}
