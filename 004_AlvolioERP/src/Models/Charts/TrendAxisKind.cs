namespace Alvolio.ERP.Models.Charts;

/// <summary>차트 축 종류.</summary>
public enum TrendAxisKind {
    /// <summary>좌측 Y축.</summary>
    Primary,

    /// <summary>우측 Y2축.</summary>
    Secondary
}
