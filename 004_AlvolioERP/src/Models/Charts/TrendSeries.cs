/*
 * Plain data holders for trend charts: a TrendDataSource carries the category labels, the axis and
 * chart titles and a list of TrendSeries, each with a name, values, a chart type and an axis kind.
 */
namespace Alvolio.ERP.Models.Charts;

public class TrendDataSource
{
    public required string[] Labels { get; init; }
    public required List<TrendSeries> Series { get; init; }
    public string Y2AxisTitle { get; init; }
    public string Title { get; init; } = "";
    public string XAxisTitle { get; init; } = "";
    public string YAxisTitle { get; init; } = "";
}

public class TrendSeries
{
    public required string Name { get; init; }
    public required decimal[] Values { get; init; }
    public TrendChartType ChartType { get; set; }
    public TrendAxisKind AxisKind { get; init; }
}
