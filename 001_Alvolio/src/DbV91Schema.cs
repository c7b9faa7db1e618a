/*
 * Adds a warehouse number cno to osan with an index over (cno, sg1, okey), once for each dialect.
 */
namespace Alvolio;

/// <summary>
/// MySQL places cno after sg1 with default 0; Access appends it as a nullable column.
/// </summary>
public static class DbV91Schema
{
    // ── MySQL ───────────────────────────────────────────────────────
    public static readonly string[] MySQL =
    {
        // osan 창고번호
        "ALTER TABLE osan ADD cno int(4) DEFAULT '0' COMMENT '창고번호' AFTER sg1, ADD INDEX idx1(cno, sg1, okey)"
    };

    // ── MS Access ───────────────────────────────────────────────────
    public static readonly string[] Mdb =
    {
        "ALTER TABLE osan ADD COLUMN cno INTEGER",
        "CREATE INDEX idx_osan_1 ON osan (cno, sg1, okey)"
    };
}
