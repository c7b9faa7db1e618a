namespace Alvolio;

/// <summary>ord 컬럼 보강
/// - ord.obg3 decimal(18,3) — 배송비원본 (다운로드/엑셀 보관)
/// </summary>
public static class DbV99Schema
{
    /// <summary>
    /// The AFTER clause needs obg2 to already exist in ord.
    /// </summary>
    public static readonly string[] MySQL = new[]
    {
        "ALTER TABLE ord ADD obg3 decimal(18,3) DEFAULT '0' COMMENT '배송비원본(다운로드/엑셀 보관)' AFTER obg2",
    };

    /// <summary>
    /// Unlike the other Access ALTERs, this one gives a default of 0.
    /// </summary>
    public static readonly string[] Mdb = new[]
    {
        "ALTER TABLE ord ADD COLUMN obg3 DOUBLE DEFAULT 0",
    };
}
