namespace Alvolio.ERP.Models.Charts;

/// <summary>차트 표시 형식.</summary>
public enum TrendChartType {
    /// <summary>선 차트</summary>
    Line,

    /// <summary>세로 막대</summary>
    Column,

    /// <summary>원형</summary>
    Pie,

    /// <summary>도넛</summary>
    Doughnut
}
