/*
 * Packs two triangle meshes, pipes and cover, into one binary glTF (.glb) byte array. BuildBin
 * lays out a single little-endian blob as four back-to-back runs: pipe positions, pipe indices,
 * cover positions, cover indices. Build recomputes the same byte offsets from the counts BuildBin
 * reports, so the buffer views that BuildJson writes line up with that order. Build then puts a
 * 12-byte header in front of a JSON chunk and a binary chunk, each padded to a 4-byte boundary.
 */
using System.Globalization;
using System.IO;
using System.Text;
using Alvolio.House.Cad.Geometry3D;
using Alvolio.House.Cad.Mesh;

namespace Alvolio.House.Cad.Export;

/// <summary>Mesh3D 2개(파이프 / 덮개) → glTF 2.0 바이너리(.glb). 순수 C#, 외부 의존성 없음.
/// 불투명 파이프·반투명 덮개 재질(pbrMetallicRoughness)을 함께 담는다.</summary>
public static class GlbWriter
{
    public static void Write(string path, Mesh3D pipes, Mesh3D cover, string name)
        => File.WriteAllBytes(path, Build(pipes, cover, name));

    public static byte[] Build(Mesh3D pipes, Mesh3D cover, string name)
    {
        var bin = BuildBin(pipes, cover, out int v1, out int i1, out int v2, out int i2);
        // Rounds up to the next multiple of 4, and the outer % 4 leaves an aligned length alone.
        // For example, 30 bytes gives (4 - 2) % 4 = 2, so 32, while 32 bytes gives (4 - 0) % 4 = 0
        // and stays 32.
        int paddedBin = bin.Length + ((4 - bin.Length % 4) % 4);

        // buffer views (4 views: pipes at 0-1, cover at 2-3)
        int ofs0 = 0, len0 = v1 * 12;
        // Each vertex is three 4-byte floats (12 bytes) and each index is one 4-byte uint, taken
        // in BuildBin's write order. For example, 10 pipe vertices and 36 pipe indices give view 0
        // at 0 with length 120, view 1 at 120 with length 144, and view 2 starting at 264.
        int ofs1 = ofs0 + len0, len1 = i1 * 4;
        int ofs2 = ofs1 + len1, len2 = v2 * 12;
        int ofs3 = ofs2 + len2, len3 = i2 * 4;

        // These bounds become the min/max of the two POSITION accessors.
        var (pMin, pMax) = pipes.Bounds();
        var (cMin, cMax) = cover.Bounds();

        var json = BuildJson(name, v1, i1, v2, i2,
            ofs0, len0, ofs1, len1, ofs2, len2, ofs3, len3,
            pMin, pMax, cMin, cMax, paddedBin);
        var jsonBytes = Encoding.UTF8.GetBytes(json);
        int paddedJson = jsonBytes.Length + ((4 - jsonBytes.Length % 4) % 4);

        // The 12-byte file header, plus for each chunk an 8-byte length-and-type header and its
        // padded payload; the header's length field must equal this sum.
        int totalLen = 12 + (8 + paddedJson) + (8 + paddedBin);
        using var ms = new MemoryStream(totalLen);
        using var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true);

        w.Write(0x46546C67u);             // "glTF"
        w.Write(2u);                      // version
        w.Write((uint)totalLen);

        // Chunk lengths are the padded sizes, so the padding bytes count as part of each chunk.
        w.Write((uint)paddedJson);
        w.Write(0x4E4F534Au);             // "JSON"
        w.Write(jsonBytes);
        // Trailing spaces are JSON whitespace, so the padded chunk still parses.
        for (int i = 0; i < paddedJson - jsonBytes.Length; i++) w.Write((byte)0x20);  // pad with space

        w.Write((uint)paddedBin);
        w.Write(0x004E4942u);             // "BIN\0"
        w.Write(bin);
        // The JSON buffer byteLength was given paddedBin, so the declared buffer includes these
        // zero bytes.
        for (int i = 0; i < paddedBin - bin.Length; i++) w.Write((byte)0x00);   // pad with null

        return ms.ToArray();
    }

    // ── BIN ──────────────────────────────────────────────────────────────────

    private static byte[] BuildBin(Mesh3D pipes, Mesh3D cover,
        out int v1, out int i1, out int v2, out int i2)
    {
        // The counts go out to Build so that it can derive the view offsets without re-reading the
        // meshes.
        v1 = pipes.Vertices.Count; i1 = pipes.Indices.Count;
        v2 = cover.Vertices.Count; i2 = cover.Indices.Count;
        var bin = new byte[v1 * 12 + i1 * 4 + v2 * 12 + i2 * 4];
        // BitConverter.GetBytes returns bytes in host order, while .glb data is little-endian, so
        // big-endian hosts are rejected before anything is copied.
        if (!BitConverter.IsLittleEndian) throw new PlatformNotSupportedException("Big-endian 환경은 미지원.");
        int ofs = 0;
        WriteVec3s(bin, ref ofs, pipes.Vertices);
        WriteUint32s(bin, ref ofs, pipes.Indices);
        WriteVec3s(bin, ref ofs, cover.Vertices);
        WriteUint32s(bin, ref ofs, cover.Indices);
        return bin;
    }

    /// <summary>
    /// Narrows each double coordinate to float and advances the shared pos by 12 per vertex, so the
    /// next run starts right after this one.
    /// </summary>
    private static void WriteVec3s(byte[] buf, ref int pos, System.Collections.Generic.List<Geometry3D.Pt3> verts)
    {
        foreach (var v in verts)
        {
            Buffer.BlockCopy(BitConverter.GetBytes((float)v.X), 0, buf, pos, 4);
            Buffer.BlockCopy(BitConverter.GetBytes((float)v.Y), 0, buf, pos + 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes((float)v.Z), 0, buf, pos + 8, 4);
            pos += 12;
        }
    }

    private static void WriteUint32s(byte[] buf, ref int pos, System.Collections.Generic.List<int> indices)
    {
        foreach (int i in indices)
        {
            Buffer.BlockCopy(BitConverter.GetBytes((uint)i), 0, buf, pos, 4);
            pos += 4;
        }
    }

    // ── JSON ─────────────────────────────────────────────────────────────────

    private static string BuildJson(string name,
        int v1, int i1, int v2, int i2,
        int ofs0, int len0, int ofs1, int len1, int ofs2, int len2, int ofs3, int len3,
        Geometry3D.Pt3 pMin, Geometry3D.Pt3 pMax, Geometry3D.Pt3 cMin, Geometry3D.Pt3 cMax,
        int totalBin)
    {
        var sb = new StringBuilder();
        sb.Append('{');

        // asset
        sb.Append("\"asset\":{\"version\":\"2.0\",\"generator\":\"Alvolio.House.Cad\"},");

        // scene
        sb.Append("\"scene\":0,");
        sb.Append("\"scenes\":[{\"nodes\":[0,1]}],");
        sb.Append("\"nodes\":[{\"mesh\":0,\"name\":\"pipes\"},{\"mesh\":1,\"name\":\"cover\"}],");

        // meshes
        sb.Append("\"meshes\":[");
        // Mesh 0 (pipes) uses accessors 0 and 1 with material 0, and mesh 1 (cover) uses accessors
        // 2 and 3 with material 1, matching the four-view order.
        sb.Append("{\"primitives\":[{\"attributes\":{\"POSITION\":0},\"indices\":1,\"material\":0}]},");
        sb.Append("{\"primitives\":[{\"attributes\":{\"POSITION\":2},\"indices\":3,\"material\":1}]}");
        sb.Append("],");

        // materials — pbrMetallicRoughness (불투명 파이프 / 반투명 덮개)
        sb.Append("\"materials\":[");
        sb.Append("{\"name\":\"pipe\",\"pbrMetallicRoughness\":{\"baseColorFactor\":[0.25,0.25,0.25,1.0],");
        sb.Append("\"metallicFactor\":0.6,\"roughnessFactor\":0.5},\"doubleSided\":true},");
        // The 0.30 alpha only takes effect because alphaMode is BLEND; under glTF's default opaque
        // mode it would be ignored.
        sb.Append("{\"name\":\"cover\",\"pbrMetallicRoughness\":{\"baseColorFactor\":[0.80,0.92,1.00,0.30],");
        sb.Append("\"metallicFactor\":0.0,\"roughnessFactor\":0.9},\"alphaMode\":\"BLEND\",\"doubleSided\":true}");
        sb.Append("],");

        // accessors
        sb.Append("\"accessors\":[");
        // Invariant culture keeps '.' as the decimal point, so the JSON stays valid under cultures
        // that use a comma.
        sb.Append(string.Format(CultureInfo.InvariantCulture,
            "{{\"bufferView\":0,\"componentType\":5126,\"count\":{0},\"type\":\"VEC3\",\"min\":[{1},{2},{3}],\"max\":[{4},{5},{6}]}},",
            v1, F(pMin.X), F(pMin.Y), F(pMin.Z), F(pMax.X), F(pMax.Y), F(pMax.Z)));
        sb.Append(string.Format(CultureInfo.InvariantCulture,
            "{{\"bufferView\":1,\"componentType\":5125,\"count\":{0},\"type\":\"SCALAR\"}},", i1));
        sb.Append(string.Format(CultureInfo.InvariantCulture,
            "{{\"bufferView\":2,\"componentType\":5126,\"count\":{0},\"type\":\"VEC3\",\"min\":[{1},{2},{3}],\"max\":[{4},{5},{6}]}},",
            v2, F(cMin.X), F(cMin.Y), F(cMin.Z), F(cMax.X), F(cMax.Y), F(cMax.Z)));
        sb.Append(string.Format(CultureInfo.InvariantCulture,
            "{{\"bufferView\":3,\"componentType\":5125,\"count\":{0},\"type\":\"SCALAR\"}}", i2));
        sb.Append("],");

        // bufferViews
        sb.Append("\"bufferViews\":[");
        sb.Append(string.Format(CultureInfo.InvariantCulture,
            "{{\"buffer\":0,\"byteOffset\":{0},\"byteLength\":{1},\"target\":34962}},", ofs0, len0));
        sb.Append(string.Format(CultureInfo.InvariantCulture,
            "{{\"buffer\":0,\"byteOffset\":{0},\"byteLength\":{1},\"target\":34963}},", ofs1, len1));
        sb.Append(string.Format(CultureInfo.InvariantCulture,
            "{{\"buffer\":0,\"byteOffset\":{0},\"byteLength\":{1},\"target\":34962}},", ofs2, len2));
        sb.Append(string.Format(CultureInfo.InvariantCulture,
            "{{\"buffer\":0,\"byteOffset\":{0},\"byteLength\":{1},\"target\":34963}}", ofs3, len3));
        sb.Append("],");

        // buffers
        sb.Append(string.Format(CultureInfo.InvariantCulture,
            "\"buffers\":[{{\"byteLength\":{0}}}]", totalBin));

        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Formats the float-narrowed value with G9, enough digits to round-trip a float, so the
    /// written bounds match the stored vertex floats.
    /// </summary>
    private static string F(double v) => ((float)v).ToString("G9", CultureInfo.InvariantCulture);
}
