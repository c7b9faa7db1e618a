namespace Alvolio.House.Cad.Export;

/// <summary>
/// three.js r147 (npm three@0.147.0, build/three.min.js + LICENSE), embedded at build time as the
/// resources "three.min.js" and "three.LICENSE".
/// </summary>
public static class ThreeJsAsset
{
    private static readonly Lazy<string> _script = new(() => Read("three.min.js"));
    private static readonly Lazy<string> _license = new(() => Read("three.LICENSE"));

    /// <summary>three.min.js 전문.</summary>
    public static string Script => _script.Value;

    /// <summary>three.js MIT 라이선스 원문.</summary>
    public static string License => _license.Value;

    private static string Read(string name)
    {
        using var s = typeof(ThreeJsAsset).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("내장 리소스 없음: " + name);
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }
}
