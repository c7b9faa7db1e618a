/*
 * Holds the DDL that adds the mprt and mcard tables in two dialects. MySQL holds CREATE TABLE IF
 * NOT EXISTS statements that end in the shared EG clause. Mdb holds Jet/Access statements with the
 * same columns and keys, where each secondary index is a separate CREATE INDEX that has to follow
 * its table's CREATE TABLE.
 */
namespace Alvolio;

/// <summary>v87 → v88 마이그레이션용 신규 테이블 DDL.</summary>
public static class DbV87Schema
{
    /// <summary>
    /// Appended to each MySQL CREATE TABLE below; MyISAM has no transactions, so statements already
    /// run stay applied if a later one fails.
    /// </summary>
    private const string EG = "ENGINE=MyISAM DEFAULT CHARSET=utf8";

    /// <summary>
    /// Both statements use IF NOT EXISTS, so rerunning them where the tables already exist changes
    /// nothing. mcard extends mprt's key with no2, so several of its rows can share one (mgu, mday,
    /// no1).
    /// </summary>
    public static readonly string[] MySQL = new[]
    {
        // 1) 입금서 mprt — PK(mgu,mday,no1) + idx1(mkey)
        $"CREATE TABLE IF NOT EXISTS mprt ("
        + $"  mgu int(4) NOT NULL DEFAULT '0' COMMENT '매입매출구분',"
        + $"  mday varchar(10) NOT NULL DEFAULT '0000-00-00' COMMENT '매입매출일',"
        + $"  no1 int(6) NOT NULL DEFAULT '0' COMMENT '번호',"
        + $"  mkey varchar(16) DEFAULT '' COMMENT '주문키',"
        + $"  ig decimal(18,3) COMMENT '입금액',"
        + $"  ig1 decimal(18,3) COMMENT '현금',"
        + $"  ig2 decimal(18,3) COMMENT '카드',"
        + $"  ig3 decimal(18,3) COMMENT '기타',"
        + $"  igub varchar(1) COMMENT '입금구분(현금,어음,카드)',"
        + $"  cgb varchar(1) COMMENT '0-청구,1-영수',"
        + $"  gb varchar(5) COMMENT '체크박스값',"
        + $"  bg varchar(255) COMMENT '비고',"
        + $"  txt text COMMENT '입금내역내용',"
        + $"  Primary Key(mgu, mday, no1),"
        + $"  Key idx1(mkey)) {EG} COMMENT = '입금서'",

        // 2) 카드내역 mcard
        $"CREATE TABLE IF NOT EXISTS mcard ("
        + $"  mgu int(4) NOT NULL DEFAULT '0' COMMENT '매입매출구분',"
        + $"  mday varchar(10) NOT NULL DEFAULT '0000-00-00' COMMENT '매입매출일',"
        + $"  no1 int(6) NOT NULL DEFAULT '0' COMMENT '전표번호',"
        + $"  no2 int(6) NOT NULL DEFAULT '0' COMMENT '순번',"
        + $"  mkey varchar(20) DEFAULT '' COMMENT '주문키',"
        + $"  ig decimal(18,3) COMMENT '입금액',"
        + $"  cgb varchar(1) COMMENT '0-청구,1-영수',"
        + $"  gb varchar(5) COMMENT '체크박스값',"
        + $"  bg varchar(255) COMMENT '비고',"
        + $"  Primary Key(mgu, mday, no1, no2),"
        + $"  Key idx1(mkey)) {EG} COMMENT = '카드내역'",
    };

    /// <summary>
    /// These statements have no IF NOT EXISTS and no column defaults, so they expect the tables to
    /// be absent. The decimal(18,3) amounts become DOUBLE and txt becomes MEMO.
    /// </summary>
    public static readonly string[] Mdb = new[]
    {
        "CREATE TABLE mprt ("
        + "  mgu INTEGER NOT NULL, mday TEXT(10) NOT NULL, no1 INTEGER NOT NULL,"
        + "  mkey TEXT(16), ig DOUBLE, ig1 DOUBLE, ig2 DOUBLE, ig3 DOUBLE,"
        + "  igub TEXT(1), cgb TEXT(1), gb TEXT(5), bg TEXT(255), txt MEMO,"
        + "  CONSTRAINT pk_mprt PRIMARY KEY (mgu, mday, no1))",
        "CREATE INDEX idx_mprt_mkey ON mprt (mkey)",

        "CREATE TABLE mcard ("
        + "  mgu INTEGER NOT NULL, mday TEXT(10) NOT NULL,"
        + "  no1 INTEGER NOT NULL, no2 INTEGER NOT NULL,"
        + "  mkey TEXT(20), ig DOUBLE, cgb TEXT(1), gb TEXT(5), bg TEXT(255),"
        + "  CONSTRAINT pk_mcard PRIMARY KEY (mgu, mday, no1, no2))",
        "CREATE INDEX idx_mcard_mkey ON mcard (mkey)",
    };
}
