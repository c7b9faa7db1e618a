/*
 * Adds com, cno, svname, svtel and svkey columns to ser and creates the keylink table, each in
 * MySQL and Jet/Access form. On both sides the ser indexes come after the columns they cover.
 */
namespace Alvolio;

/// <summary>v95 → v96 마이그레이션용 ALTER + 신규 테이블 DDL.</summary>
public static class DbV95Schema
{
    private const string EG = "ENGINE=MyISAM DEFAULT CHARSET=utf8";

    /// <summary>
    /// The ser ALTER is not guarded, so a repeat run fails on the duplicate com column. Each AFTER
    /// names the column added just before it in the same statement, so the ADD clauses must stay in
    /// this order.
    /// </summary>
    public static readonly string[] MySQL = new[]
    {
        // 1) ser: A/S 접수 등록 — 회사/창고/기사/주문키 추가
        "ALTER TABLE ser ADD com int(4) DEFAULT '0' COMMENT '회사구분' AFTER gu, "
        + "ADD cno int(4) DEFAULT '0' COMMENT '창고번호' AFTER com, "
        + "ADD svname varchar(50) DEFAULT '' COMMENT '기사명' AFTER cno, "
        + "ADD svtel varchar(50) DEFAULT '' COMMENT '전화번호' AFTER svname, "
        + "ADD svkey varchar(20) DEFAULT '' COMMENT '주문키' AFTER svtel, "
        + "ADD INDEX idx1(com, mday), ADD INDEX idx2(svkey)",

        // 2) keylink — 연결키 신규
        $"CREATE TABLE IF NOT EXISTS keylink ("
        + $"  kname varchar(100) NOT NULL DEFAULT '' COMMENT '연결키',"
        + $"  kg1 int(4) DEFAULT '0',kg2 int(4) DEFAULT '0',"
        + $"  k1 varchar(50) COMMENT '키1',k2 varchar(50) COMMENT '키2',"
        + $"  bg varchar(255) COMMENT '비고',"
        + $"  Primary Key(kname),Key idx1(k1),Key idx2(k2)) {EG} COMMENT = '연결키'",
    };

    /// <summary>
    /// keylink is keyed by kname alone, with separate indexes on k1 and k2 so rows can be found
    /// from either key.
    /// </summary>
    public static readonly string[] Mdb = new[]
    {
        "ALTER TABLE ser ADD COLUMN com INTEGER",
        "ALTER TABLE ser ADD COLUMN cno INTEGER",
        "ALTER TABLE ser ADD COLUMN svname TEXT(50)",
        "ALTER TABLE ser ADD COLUMN svtel TEXT(50)",
        "ALTER TABLE ser ADD COLUMN svkey TEXT(20)",
        "CREATE INDEX idx_ser_com   ON ser (com, mday)",
        "CREATE INDEX idx_ser_svkey ON ser (svkey)",
        "CREATE TABLE keylink ("
        + "  kname TEXT(100) NOT NULL, kg1 INTEGER, kg2 INTEGER,"
        + "  k1 TEXT(50), k2 TEXT(50), bg TEXT(255),"
        + "  CONSTRAINT pk_keylink PRIMARY KEY (kname))",
        "CREATE INDEX idx_keylink_k1 ON keylink (k1)",
        "CREATE INDEX idx_keylink_k2 ON keylink (k2)",
    };
}
