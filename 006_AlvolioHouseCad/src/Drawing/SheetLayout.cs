namespace Alvolio.House.Cad.Drawing;

/// <summary>시트 위에 놓인 뷰: 오프셋(mm), 배치 범위(mm), 뷰 제목 위치(mm).</summary>
public sealed record PlacedView(DrawingView View, double Dx, double Dy,
    double MinXmm, double MinYmm, double MaxXmm, double MaxYmm, double LabelX, double LabelY);

/// <summary>
/// 뷰 배치: 시트 순서대로 한 줄에 2개씩, 줄 안에서는 아래 맞춤, 줄은 아래로 내려간다.
/// 뷰 사이 간격 3000 mm, 제목은 뷰 위 600 mm.
/// </summary>
public static class SheetLayout
{
    public const int PerRow = 2;
    public const double Gap = 3000, TitleUp = 600, TitleH = 400;

    public static IReadOnlyList<PlacedView> Place(DrawingSheet sheet)
    {
        var placed = new List<PlacedView>();
        double rowTop = 0;
        for (int r = 0; r < sheet.Views.Count; r += PerRow)
        {
            var row = sheet.Views.Skip(r).Take(PerRow).Select(v => (v, b: Bounds(v.Model))).ToList();
            // A view's height includes its title above it.
            double rowH = row.Max(x => x.b.MaxY - x.b.MinY + TitleUp + TitleH);
            double rowBottom = rowTop - rowH, x0 = 0;
            foreach (var (v, b) in row)
            {
                double dx = x0 - b.MinX, dy = rowBottom - b.MinY;
                double maxX = b.MaxX + dx, maxY = b.MaxY + dy;
                placed.Add(new PlacedView(v, dx, dy, x0, rowBottom, maxX, maxY + TitleUp + TitleH, x0, maxY + TitleUp));
                x0 = maxX + Gap;
            }
            rowTop = rowBottom - Gap;
        }
        return placed;
    }

    /// <summary>모델 엔티티의 범위(mm). 문자는 삽입점만 센다.</summary>
    private static (double MinX, double MinY, double MaxX, double MaxY) Bounds(DrawingModel m)
    {
        var pts = m.Entities.SelectMany(e => e switch
        {
            DxLine l => new[] { (l.X1, l.Y1), (l.X2, l.Y2) },
            DxPolyline pl => pl.Points.Select(p => (p.X, p.Y)).ToArray(),
            DxText t => new[] { (t.X, t.Y) },
            _ => Array.Empty<(double, double)>(),
        }).ToList();
        if (pts.Count == 0) return (0, 0, 0, 0);
        return (pts.Min(p => p.Item1) * 1000, pts.Min(p => p.Item2) * 1000,
                pts.Max(p => p.Item1) * 1000, pts.Max(p => p.Item2) * 1000);
    }
}
