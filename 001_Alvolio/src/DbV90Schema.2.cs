namespace Alvolio;

/// <summary>v90 → v91 마이그레이션용 테이블 및 ALTER DDL.</summary>
public static class DbV90Schema
{
    /// <summary>
    /// Shared MySQL table suffix for this step.
    /// </summary>
    private const string EG = "ENGINE=MyISAM DEFAULT CHARSET=utf8";

    /// <summary>
    /// MySQL steps for v90 to v91. The prtset ALTER adds com as NOT NULL DEFAULT '0' in the same
    /// statement that rebuilds the primary key as (pgn, com, nn), so existing rows take com = 0 and
    /// remain unique.
    /// </summary>
    public static readonly string[] MySQL = new[]
    {
        // 1) 창고명 (scc)
        $"CREATE TABLE IF NOT EXISTS scc (cno int(4) NOT NULL DEFAULT '0' COMMENT '창고번호',cname varchar(200) COMMENT '창고명',Primary Key(cno)) {EG} COMMENT = '창고명'",

        // 2) 회사 (company)
        $"CREATE TABLE IF NOT EXISTS company (com int(4) NOT NULL DEFAULT '0' COMMENT '회사',cname varchar(200) COMMENT '회사명',Primary Key(com)) {EG} COMMENT = '회사'",

        // 3) 창고재고 (sangc)
        $"CREATE TABLE IF NOT EXISTS sangc ("
        + $"  scode int(11) NOT NULL DEFAULT '0' COMMENT '상품코드',"
        + $"  cno int(4) NOT NULL DEFAULT '0' COMMENT '창고번호',"
        + $"  cjg decimal(18,3) COMMENT '재고',cgem decimal(18,3) COMMENT '재고금액',"
        + $"  cjj decimal(18,3) COMMENT '최소재고수',cbo varchar(20) COMMENT '창고위치',"
        + $"  cbo2 varchar(20) COMMENT '창고위치2',cbg varchar(255) COMMENT '비고',"
        + $"  Primary Key(scode, cno)) {EG} COMMENT = '창고재고'",

        // 4) 어음수표 — 창고재고 코드
        "ALTER TABLE mtig ADD cno int(4) DEFAULT '0' COMMENT '창고번호' AFTER ck2",

        // 5) 매입매출 — 창고재고 코드
        "ALTER TABLE tsan ADD cno int(4) DEFAULT '0' COMMENT '창고번호' AFTER lotno, ADD INDEX idx5(cno, scode,mday, mgu, no1, no2)",

        // 6) 가족사이트 — 회사 구분
        "ALTER TABLE kenf ADD com int(4) DEFAULT '0' COMMENT '회사구분' AFTER bg",

        // 7) 작업지시 — 회사 구분
        "ALTER TABLE jumu ADD com int(4) DEFAULT '0' COMMENT '회사구분' AFTER bg",

        // 8) 서명등록 — 회사 구분
        "ALTER TABLE prtset ADD com int(4) NOT NULL DEFAULT '0' COMMENT '회사구분' AFTER pgn, DROP Primary Key, ADD Primary Key(pgn, com, nn)",

        // 9) 창고이동 (mscc)
        $"CREATE TABLE IF NOT EXISTS mscc ("
        + $"  mday varchar(10) NOT NULL DEFAULT '0000-00-00' COMMENT '일자',"
        + $"  no1 int(6) NOT NULL DEFAULT '0' COMMENT '번호',"
        + $"  cna varchar(200) DEFAULT '' COMMENT '창고이동',"
        + $"  bigo varchar(255) DEFAULT '' COMMENT '비고',"
        + $"  Primary Key(mday, no1)) {EG} COMMENT = '창고이동'",
    };

    /// <summary>
    /// Access counterpart. prtset gains the com column, its rows take com 0 and its primary key is
    /// rebuilt as (pgn, com, nn).
    /// The kenf and jumu com columns start as NULL on existing rows.
    /// </summary>
    public static readonly string[] Mdb = new[]
    {
        "CREATE TABLE scc (  cno INTEGER NOT NULL, cname TEXT(200),  CONSTRAINT pk_scc PRIMARY KEY (cno))",
        "CREATE TABLE company (  com INTEGER NOT NULL, cname TEXT(200),  CONSTRAINT pk_company PRIMARY KEY (com))",
        "CREATE TABLE sangc (  scode INTEGER NOT NULL, cno INTEGER NOT NULL,  cjg DOUBLE, cgem DOUBLE, cjj DOUBLE,  cbo TEXT(20), cbo2 TEXT(20), cbg TEXT(255),  CONSTRAINT pk_sangc PRIMARY KEY (scode, cno))",
        "ALTER TABLE mtig ADD COLUMN cno INTEGER",
        "ALTER TABLE tsan ADD COLUMN cno INTEGER",
        "CREATE INDEX idx_tsan_cno ON tsan (cno, scode, mday, mgu, no1, no2)",
        "ALTER TABLE kenf ADD COLUMN com INTEGER",
        "ALTER TABLE jumu ADD COLUMN com INTEGER",
        "ALTER TABLE prtset ADD COLUMN com INTEGER",
        "UPDATE prtset SET com = 0 WHERE com IS NULL",
        "ALTER TABLE prtset DROP CONSTRAINT pk_prtset",
        "ALTER TABLE prtset ADD CONSTRAINT pk_prtset PRIMARY KEY (pgn, com, nn)",
        "CREATE TABLE mscc (  mday TEXT(10) NOT NULL, no1 INTEGER NOT NULL,  cna TEXT(200), bigo TEXT(255),  CONSTRAINT pk_mscc PRIMARY KEY (mday, no1))",
    };
}
