/*
 * Adds delivery columns to ordbg and a second osan index (xkey, sg1, okey) in MySQL and Jet/Access
 * form.
 */
namespace Alvolio;

/// <summary>v92 → v93 마이그레이션용 ALTER DDL.</summary>
public static class DbV92Schema
{
    /// <summary>
    /// One ALTER adds all ordbg columns at once with no AFTER, so they land at the table's end; a
    /// repeat run fails on the duplicate bsgem column.
    /// </summary>
    public static readonly string[] MySQL = new[]
    {
        "ALTER TABLE ordbg ADD bsgem decimal(18,3) COMMENT '반품배송비', ADD bex int(4) DEFAULT '0' COMMENT 'export', ADD bsu int(4) DEFAULT '0' COMMENT '수량', ADD bgu1 varchar(20) COMMENT '배송방법', ADD bgu2 varchar(20) COMMENT '배송업체', ADD bgu3 varchar(20) COMMENT '비고3', ADD bgu4 varchar(20) COMMENT '배송업체번호', ADD bgu5 varchar(20) COMMENT '비고5', ADD bgu6 varchar(20) COMMENT '비고6', ADD bgu varchar(255) COMMENT '비고'",
        "ALTER TABLE osan ADD INDEX idx2(xkey, sg1, okey)",
    };

    /// <summary>
    /// Each column is its own statement here and gets no default, so bex and bsu read NULL on old
    /// rows instead of 0.
    /// </summary>
    public static readonly string[] Mdb = new[]
    {
        "ALTER TABLE ordbg ADD COLUMN bsgem DOUBLE",
        "ALTER TABLE ordbg ADD COLUMN bex INTEGER",
        "ALTER TABLE ordbg ADD COLUMN bsu INTEGER",
        "ALTER TABLE ordbg ADD COLUMN bgu1 TEXT(20)",
        "ALTER TABLE ordbg ADD COLUMN bgu2 TEXT(20)",
        "ALTER TABLE ordbg ADD COLUMN bgu3 TEXT(20)",
        "ALTER TABLE ordbg ADD COLUMN bgu4 TEXT(20)",
        "ALTER TABLE ordbg ADD COLUMN bgu5 TEXT(20)",
        "ALTER TABLE ordbg ADD COLUMN bgu6 TEXT(20)",
        "ALTER TABLE ordbg ADD COLUMN bgu TEXT(255)",
        "CREATE INDEX idx_osan_2 ON osan (xkey, sg1, okey)",
    };
}
