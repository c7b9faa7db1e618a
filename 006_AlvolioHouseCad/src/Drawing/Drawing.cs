namespace Alvolio.House.Cad.Drawing;

/// <summary>건축 표준 축척(분모). 건축에서 흔히 쓰는 표준 축척.</summary>
public static class ScaleSelector
{
    public static readonly int[] StdScales = { 10, 20, 25, 50, 100, 200, 250, 500, 1000 };

    /// <summary>실제 가로·세로(m)가 용지(recommended 방향 기준 근사)에 수용되는 가장 큰 축척.</summary>
    public static int Choose(double spanXm, double spanYm, double areaWmm, double areaHmm)
    {
        // Denominators run ascending, so the first scale whose drawn span fits both paper
        // dimensions is the largest (most detailed) one; e.g. a 12 m span at 1:50 draws 240 mm.
        foreach (var d in StdScales)   // 10 → 1000 (큰 것부터)
        {
            // Millimetres of paper per real metre at 1:d, e.g. 1:100 gives 10 mm.
            double mm = 1000.0 / d;
            if (spanXm * mm <= areaWmm && spanYm * mm <= areaHmm) return d;
        }
        // Falls back to 1:1000 even when the span still does not fit.
        return StdScales[^1];          // 가장 작은 축척(1000)
    }

    /// <summary>
    /// The larger denominator is the smaller scale, so both views fit at the shared one.
    /// </summary>
    public static int Shared(int a, int b) => Math.Max(a, b);
}

/// <summary>도면(임시축·가로·세로). UI는 이것을 확대·이동으로 보여준다.</summary>
public sealed record DrawingView(string Key, string Label, DrawingModel Model);

/// <summary>등각 + 임시축1 + 임시축2 + 물량표 + 공통축척(+캡션).</summary>
public sealed class DrawingSheet
{
    public string Title { get; init; } = "";
    public List<DrawingView> Views { get; } = new();
    public List<MaterialLine> Summary { get; } = new();
    public string QtySource { get; init; } = "";
    public string RulesNote { get; init; } = "";
}
