/*
 * Adds company, warehouse, technician name, phone and order key columns to ser, with indexes on
 * (com, mday) and svkey. It also creates keylink, which maps a unique kname to two keys k1 and k2,
 * each indexed for reverse lookup. The MySQL ALTER chains AFTER clauses, so each new column's
 * position depends on the one added just before it.
 */
namespace Alvolio;

// DB v95 — ser 회사구분/창고번호/기사명/전화번호/주문키(com/cno/svname/svtel/svkey) 추가 +
// keylink 테이블 신규.
public static class DbV95Schema
{
    /// <summary>
    /// Appended to the keylink CREATE TABLE ahead of its table COMMENT. The trailing comma after
    /// the last element of each array is allowed in C# initializers and adds no entry.
    /// </summary>
    const string EG = "ENGINE=MyISAM DEFAULT CHARSET=utf8";

    // ── MySQL ───────────────────────────────────────────────────────
    public static readonly string[] MySQL =
    {
        // ser ADD
        "ALTER TABLE ser ADD com int(4) DEFAULT '0' COMMENT '회사구분' AFTER gu, " +
        "ADD cno int(4) DEFAULT '0' COMMENT '창고번호' AFTER com, " +
        "ADD svname varchar(50) DEFAULT '' COMMENT '기사명' AFTER cno, " +
        "ADD svtel varchar(50) DEFAULT '' COMMENT '전화번호' AFTER svname, " +
        "ADD svkey varchar(20) DEFAULT '' COMMENT '주문키' AFTER svtel, " +
        "ADD INDEX idx1(com, mday), ADD INDEX idx2(svkey)",

        // keylink — 신규 테이블
        "CREATE TABLE IF NOT EXISTS keylink (" +
        "  kname varchar(100) NOT NULL DEFAULT '' COMMENT '연결키'," +
        "  kg1 int(4) DEFAULT '0',kg2 int(4) DEFAULT '0'," +
        "  k1 varchar(50) COMMENT '키1',k2 varchar(50) COMMENT '키2'," +
        "  bg varchar(255) COMMENT '비고'," +
        "  Primary Key(kname),Key idx1(k1),Key idx2(k2)) " + EG + " COMMENT = '연결키'",
    };

    // ── MS Access ───────────────────────────────────────────────────
    public static readonly string[] Mdb =
    {
        "ALTER TABLE ser ADD COLUMN com INTEGER",
        "ALTER TABLE ser ADD COLUMN cno INTEGER",
        "ALTER TABLE ser ADD COLUMN svname TEXT(50)",
        "ALTER TABLE ser ADD COLUMN svtel TEXT(50)",
        "ALTER TABLE ser ADD COLUMN svkey TEXT(20)",
        "CREATE INDEX idx_ser_com   ON ser (com, mday)",
        "CREATE INDEX idx_ser_svkey ON ser (svkey)",
        "CREATE TABLE keylink (" +
        "  kname TEXT(100) NOT NULL, kg1 INTEGER, kg2 INTEGER," +
        "  k1 TEXT(50), k2 TEXT(50), bg TEXT(255)," +
        "  CONSTRAINT pk_keylink PRIMARY KEY (kname))",
        "CREATE INDEX idx_keylink_k1 ON keylink (k1)",
        "CREATE INDEX idx_keylink_k2 ON keylink (k2)",
    };
}
