/*
 * Lists the v90 schema steps in MySQL and Access form. It creates lookup tables scc (warehouse
 * number cno to name) and company (com to name), sangc holding stock per (scode, cno) pair, and
 * mscc slips keyed by (mday, no1). Existing tables gain cno on mtig and tsan, with a tsan index
 * led by cno, and com on kenf, jumu and prtset. On MySQL the prtset key is rebuilt as (pgn, com,
 * nn) in the same statement that adds com NOT NULL DEFAULT '0'. Every existing row therefore gets
 * com 0, so two rows sharing pgn and nn would collide and fail the statement.
 */
namespace Alvolio;

// DB v90 — 창고구분(scc)/회사(company)/창고별재고(sangc)/창고이동(mscc) 전용 DDL.
//
// v90 스키마:
//   scc(cno PK; cname)            창고명
//   company(com PK; cname)        회사
//   sangc(scode,cno PK; cjg,cgem,cjj,cbo,cbo2,cbg)  창고재고. cjj=최소재고수
//   mtig ADD cno int(4) DEFAULT '0' COMMENT '창고번호' AFTER ck2
//   tsan ADD cno int(4) DEFAULT '0' COMMENT '창고번호' AFTER lotno, ADD INDEX idx5(cno,scode,mday,mgu,no1,no2)
//   kenf ADD com int(4) DEFAULT '0' COMMENT '회사구분' AFTER bg
//   jumu ADD com int(4) DEFAULT '0' COMMENT '회사구분' AFTER bg
//   prtset ADD com int(4) NOT NULL DEFAULT '0' COMMENT '회사구분' AFTER pgn,
//          DROP Primary Key, ADD Primary Key(pgn,com,nn)
//   mscc(mday,no1 PK; cna,bigo)   창고이동 전표
public static class DbV90Schema
{
    /// <summary>
    /// Appended to the MySQL CREATE TABLE statements. The Access ALTERs add plain nullable cno and
    /// com columns with no default, so existing Access rows hold NULL where MySQL rows hold 0. A
    /// query matching com = 0 or cno = 0 will therefore not find those Access rows. prtset's rows
    /// are the exception: they take com 0 before its Access key is rebuilt as (pgn, com, nn).
    /// </summary>
    const string EG = "ENGINE=MyISAM DEFAULT CHARSET=utf8";

    // ── MySQL ───────────────────────────────────────────────────────
    public static readonly string[] MySQL =
    {
        // scc 창고명 — 신규 테이블
        "CREATE TABLE IF NOT EXISTS scc (cno int(4) NOT NULL DEFAULT '0' COMMENT '창고번호',cname varchar(200) COMMENT '창고명',Primary Key(cno)) " +
        EG + " COMMENT = '창고명'",
        // company 회사 — 신규 테이블
        "CREATE TABLE IF NOT EXISTS company (com int(4) NOT NULL DEFAULT '0' COMMENT '회사',cname varchar(200) COMMENT '회사명',Primary Key(com)) " +
        EG + " COMMENT = '회사'",
        // sangc 창고별재고 — 신규 테이블
        "CREATE TABLE IF NOT EXISTS sangc (" +
        "  scode int(11) NOT NULL DEFAULT '0' COMMENT '상품코드'," +
        "  cno int(4) NOT NULL DEFAULT '0' COMMENT '창고번호'," +
        "  cjg decimal(18,3) COMMENT '재고',cgem decimal(18,3) COMMENT '재고금액'," +
        "  cjj decimal(18,3) COMMENT '최소재고수',cbo varchar(20) COMMENT '창고위치'," +
        "  cbo2 varchar(20) COMMENT '창고위치2',cbg varchar(255) COMMENT '비고'," +
        "  Primary Key(scode, cno)) " + EG + " COMMENT = '창고재고'",
        // mtig/tsan 창고번호
        "ALTER TABLE mtig ADD cno int(4) DEFAULT '0' COMMENT '창고번호' AFTER ck2",
        "ALTER TABLE tsan ADD cno int(4) DEFAULT '0' COMMENT '창고번호' AFTER lotno, ADD INDEX idx5(cno, scode,mday, mgu, no1, no2)",
        // kenf/jumu 회사구분
        "ALTER TABLE kenf ADD com int(4) DEFAULT '0' COMMENT '회사구분' AFTER bg",
        "ALTER TABLE jumu ADD com int(4) DEFAULT '0' COMMENT '회사구분' AFTER bg",
        // prtset 회사구분 + PK 재구성(pgn, com, nn)
        "ALTER TABLE prtset ADD com int(4) NOT NULL DEFAULT '0' COMMENT '회사구분' AFTER pgn, DROP Primary Key, ADD Primary Key(pgn, com, nn)",
        // mscc 창고이동 전표 — 신규 테이블
        "CREATE TABLE IF NOT EXISTS mscc (" +
        "  mday varchar(10) NOT NULL DEFAULT '0000-00-00' COMMENT '일자'," +
        "  no1 int(6) NOT NULL DEFAULT '0' COMMENT '번호'," +
        "  cna varchar(200) DEFAULT '' COMMENT '창고이동',  bigo varchar(255) DEFAULT '' COMMENT '비고'," +
        "  Primary Key(mday, no1)) " + EG + " COMMENT = '창고이동'"
    };

    // ── MS Access ───────────────────────────────────────────────────
    public static readonly string[] Mdb =
    {
        "CREATE TABLE scc (  cno INTEGER NOT NULL, cname TEXT(200)," +
        "  CONSTRAINT pk_scc PRIMARY KEY (cno))",

        "CREATE TABLE company (  com INTEGER NOT NULL, cname TEXT(200)," +
        "  CONSTRAINT pk_company PRIMARY KEY (com))",

        "CREATE TABLE sangc (" +
        "  scode INTEGER NOT NULL, cno INTEGER NOT NULL," +
        "  cjg DOUBLE, cgem DOUBLE, cjj DOUBLE," +
        "  cbo TEXT(20), cbo2 TEXT(20), cbg TEXT(255)," +
        "  CONSTRAINT pk_sangc PRIMARY KEY (scode, cno))",

        "ALTER TABLE mtig ADD COLUMN cno INTEGER",
        "ALTER TABLE tsan ADD COLUMN cno INTEGER",
        "CREATE INDEX idx_tsan_cno ON tsan (cno, scode, mday, mgu, no1, no2)",
        "ALTER TABLE kenf ADD COLUMN com INTEGER",
        "ALTER TABLE jumu ADD COLUMN com INTEGER",
        "ALTER TABLE prtset ADD COLUMN com INTEGER",
        "UPDATE prtset SET com = 0 WHERE com IS NULL",
        "ALTER TABLE prtset DROP CONSTRAINT pk_prtset",
        "ALTER TABLE prtset ADD CONSTRAINT pk_prtset PRIMARY KEY (pgn, com, nn)",

        "CREATE TABLE mscc (" +
        "  mday TEXT(10) NOT NULL, no1 INTEGER NOT NULL," +
        "  cna TEXT(200), bigo TEXT(255)," +
        "  CONSTRAINT pk_mscc PRIMARY KEY (mday, no1))"
    };
}
