/*
 * Adds eight columns to osan, ock and the text columns ogu1 to ogu6 and ogu, in MySQL and
 * Jet/Access form.
 */
namespace Alvolio;

/// <summary>v93 → v94 마이그레이션용 ALTER DDL.</summary>
public static class DbV93Schema
{
    /// <summary>
    /// A single unguarded ALTER, so a second run fails on the duplicate ock column.
    /// </summary>
    public static readonly string[] MySQL = new[]
    {
        "ALTER TABLE osan ADD ock int(4) DEFAULT '0' COMMENT '처리상태', ADD ogu1 varchar(30) COMMENT '옵션1', ADD ogu2 varchar(30) COMMENT '옵션2', ADD ogu3 varchar(30) COMMENT '옵션3', ADD ogu4 varchar(30) COMMENT '옵션4', ADD ogu5 varchar(30) COMMENT '옵션5', ADD ogu6 varchar(30) COMMENT '옵션6', ADD ogu varchar(255) COMMENT '옵션'",
    };

    /// <summary>
    /// Jet adds the columns one by one without defaults, so ock is NULL on existing rows where
    /// MySQL sets 0.
    /// </summary>
    public static readonly string[] Mdb = new[]
    {
        "ALTER TABLE osan ADD COLUMN ock INTEGER",
        "ALTER TABLE osan ADD COLUMN ogu1 TEXT(30)",
        "ALTER TABLE osan ADD COLUMN ogu2 TEXT(30)",
        "ALTER TABLE osan ADD COLUMN ogu3 TEXT(30)",
        "ALTER TABLE osan ADD COLUMN ogu4 TEXT(30)",
        "ALTER TABLE osan ADD COLUMN ogu5 TEXT(30)",
        "ALTER TABLE osan ADD COLUMN ogu6 TEXT(30)",
        "ALTER TABLE osan ADD COLUMN ogu TEXT(255)",
    };
}
