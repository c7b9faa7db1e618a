/*
 * Adds a cno column to osan in both dialects, with an index leading on cno, sg1 and okey.
 */
namespace Alvolio;

/// <summary>v91 → v92 마이그레이션용 ALTER DDL.</summary>
public static class DbV91Schema
{
    public static readonly string[] MySQL = new[]
    {
        "ALTER TABLE osan ADD cno int(4) DEFAULT '0' COMMENT '창고번호' AFTER sg1, ADD INDEX idx1(cno, sg1, okey)",
    };

    public static readonly string[] Mdb = new[]
    {
        "ALTER TABLE osan ADD COLUMN cno INTEGER",
        "CREATE INDEX idx_osan_1 ON osan (cno, sg1, okey)",
    };
}
