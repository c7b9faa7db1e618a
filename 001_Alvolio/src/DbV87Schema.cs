/*
 * Lists the v87 schema steps for a payment slip header (mprt) and its card detail lines (mcard) as
 * two parallel statement lists, one in MySQL dialect and one in Access dialect, with each entry a
 * single command. mcard repeats the mprt key (mgu, mday, no1) and adds no2 as a line number, so
 * one slip with key (1, d, 7) can own lines no2 = 1, 2 and 3. Both tables index mkey for lookup by
 * order key. The Access list adds each index as its own statement, so that statement must run
 * after its CREATE TABLE.
 */
namespace Alvolio;

// DB v87 — 입금서(mprt)/입금카드내역(mcard) 전용 DDL.
//
// 스키마: mprt = 마스터(전표키 mgu/mday/no1 + 금액·구분 등),
//         mcard = 카드내역(전표키 + 순번 no2 + 금액·구분). 헤더/디테일.
public static class DbV87Schema
{
    /// <summary>
    /// Table options appended after the closing parenthesis of every MySQL CREATE TABLE here, ahead
    /// of the table COMMENT clause. MyISAM tables keep no foreign keys or transactions, so nothing
    /// at database level ties mcard rows to their mprt header. The int(4) and int(6) widths are
    /// display widths only and do not limit the range.
    /// </summary>
    const string EG = "ENGINE=MyISAM DEFAULT CHARSET=utf8";

    // ── MySQL ───────────────────────────────────────────────────────
    public static readonly string[] MySQL =
    {
        // 입금서 마스터
        "CREATE TABLE IF NOT EXISTS mprt (" +
        "  mgu int(4) NOT NULL DEFAULT '0' COMMENT '매입매출구분'," +
        "  mday varchar(10) NOT NULL DEFAULT '0000-00-00' COMMENT '매입매출일'," +
        "  no1 int(6) NOT NULL DEFAULT '0' COMMENT '번호'," +
        "  mkey varchar(16) DEFAULT '' COMMENT '주문키'," +
        "  ig decimal(18,3) COMMENT '입금액'," +
        "  ig1 decimal(18,3) COMMENT '현금'," +
        "  ig2 decimal(18,3) COMMENT '카드'," +
        "  ig3 decimal(18,3) COMMENT '기타'," +
        "  igub varchar(1) COMMENT '입금구분(현금,어음,카드)'," +
        "  cgb varchar(1) COMMENT '0-청구,1-영수'," +
        "  gb varchar(5) COMMENT '체크박스값'," +
        "  bg varchar(255) COMMENT '비고'," +
        "  txt text COMMENT '입금내역내용'," +
        "  Primary Key(mgu, mday, no1)," +
        "  Key idx1(mkey)) " + EG + " COMMENT = '입금서'",
        // 입금카드내역
        "CREATE TABLE IF NOT EXISTS mcard (" +
        "  mgu int(4) NOT NULL DEFAULT '0' COMMENT '매입매출구분'," +
        "  mday varchar(10) NOT NULL DEFAULT '0000-00-00' COMMENT '매입매출일'," +
        "  no1 int(6) NOT NULL DEFAULT '0' COMMENT '전표번호'," +
        "  no2 int(6) NOT NULL DEFAULT '0' COMMENT '순번'," +
        "  mkey varchar(20) DEFAULT '' COMMENT '주문키'," +
        "  ig decimal(18,3) COMMENT '입금액'," +
        "  cgb varchar(1) COMMENT '0-청구,1-영수'," +
        "  gb varchar(5) COMMENT '체크박스값'," +
        "  bg varchar(255) COMMENT '비고'," +
        "  Primary Key(mgu, mday, no1, no2)," +
        "  Key idx1(mkey)) " + EG + " COMMENT = '카드내역'"
    };

    // ── MS Access ───────────────────────────────────────────────────
    public static readonly string[] Mdb =
    {
        "CREATE TABLE mprt (" +
        "  mgu INTEGER NOT NULL, mday TEXT(10) NOT NULL, no1 INTEGER NOT NULL," +
        "  mkey TEXT(16), ig DOUBLE, ig1 DOUBLE, ig2 DOUBLE, ig3 DOUBLE," +
        "  igub TEXT(1), cgb TEXT(1), gb TEXT(5), bg TEXT(255), txt MEMO," +
        "  CONSTRAINT pk_mprt PRIMARY KEY (mgu, mday, no1))",
        "CREATE INDEX idx_mprt_mkey ON mprt (mkey)",

        "CREATE TABLE mcard (" +
        "  mgu INTEGER NOT NULL, mday TEXT(10) NOT NULL," +
        "  no1 INTEGER NOT NULL, no2 INTEGER NOT NULL," +
        "  mkey TEXT(20), ig DOUBLE, cgb TEXT(1), gb TEXT(5), bg TEXT(255)," +
        "  CONSTRAINT pk_mcard PRIMARY KEY (mgu, mday, no1, no2))",
        "CREATE INDEX idx_mcard_mkey ON mcard (mkey)"
    };
}
