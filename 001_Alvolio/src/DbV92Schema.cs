/*
 * Adds return and shipping detail columns to ordbg and an (xkey, sg1, okey) index to osan, in
 * MySQL and Access form.
 */
namespace Alvolio;

public static class DbV92Schema
{
    /// <summary>
    /// One ALTER adds all ten ordbg columns, so it applies whole or fails whole, and a rerun fails
    /// on the first column that already exists.
    /// </summary>
    public static readonly string[] MySQL =
    {
        "ALTER TABLE ordbg ADD bsgem decimal(18,3) COMMENT '반품배송비', ADD bex int(4) DEFAULT '0' COMMENT 'export', ADD bsu int(4) DEFAULT '0' COMMENT '수량', ADD bgu1 varchar(20) COMMENT '배송방법', ADD bgu2 varchar(20) COMMENT '배송업체', ADD bgu3 varchar(20) COMMENT '비고3', ADD bgu4 varchar(20) COMMENT '배송업체번호', ADD bgu5 varchar(20) COMMENT '비고5', ADD bgu6 varchar(20) COMMENT '비고6', ADD bgu varchar(255) COMMENT '비고'",
        "ALTER TABLE osan ADD INDEX idx2(xkey, sg1, okey)"
    };

    /// <summary>
    /// Each column is its own statement, so a failure midway leaves the earlier columns in place;
    /// the osan index comes last.
    /// </summary>
    public static readonly string[] Mdb =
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
        "CREATE INDEX idx_osan_2 ON osan (xkey, sg1, okey)"
    };
}
