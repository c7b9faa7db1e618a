/*
 * Carries the DDL for this step in MySQL and Jet/Access form. It creates sidno, ssxx and lotkey,
 * adds a lotno column and an index to the existing tsan table, and drops and recreates kcno. Both
 * arrays keep that order, and the order matters: the tsan index needs the lotno column added just
 * before it, and the kcno CREATE needs the DROP ahead of it.
 */
namespace Alvolio;

/// <summary>v88 → v89 마이그레이션용 신규 테이블 DDL.</summary>
public static class DbV88Schema
{
    /// <summary>
    /// The same MyISAM/utf8 clause as the other schema classes, appended to each CREATE TABLE in
    /// the MySQL list.
    /// </summary>
    private const string EG = "ENGINE=MyISAM DEFAULT CHARSET=utf8";

    /// <summary>
    /// The CREATE TABLE steps use IF NOT EXISTS, but the two tsan ALTERs do not, so a second run
    /// fails on the duplicate lotno column or idx4. The kcno step drops the table first, so any
    /// existing kcno rows are lost and the table comes back with the column set below. lotkey's
    /// idx3 to idx5 put ck first, so reads filtered by ck can use them, while idx1 and idx2 serve
    /// lookups by scode or code alone.
    /// </summary>
    public static readonly string[] MySQL = new[]
    {
        // 1) sidno — 인증번호 재고
        $"CREATE TABLE IF NOT EXISTS sidno ("
        + $"  scode int(11) NOT NULL DEFAULT '0' COMMENT '상품코드',"
        + $"  idno varchar(50) NOT NULL DEFAULT '' COMMENT '인증번호',"
        + $"  jg decimal(18,3) COMMENT '재고',"
        + $"  bg varchar(50) COMMENT '비고',"
        + $"  Primary Key(scode, idno)) {EG} COMMENT = '인증번호재고'",

        // 2) ssxx — 메시상품
        $"CREATE TABLE IF NOT EXISTS ssxx ("
        + $"  sname varchar(150) NOT NULL DEFAULT '' COMMENT '품명',"
        + $"  kug varchar(150) NOT NULL DEFAULT '' COMMENT '규격',"
        + $"  code int(6) NOT NULL DEFAULT '0' COMMENT '거래처코드',"
        + $"  scode int(11) NOT NULL DEFAULT '0' COMMENT '상품코드',"
        + $"  Primary Key(sname, kug, code)) {EG} COMMENT = '메시상품'",

        // 4) lotkey — LOT 키 (idx1~idx5 보조 인덱스)
        $"CREATE TABLE IF NOT EXISTS lotkey ("
        + $"  lotno varchar(50) NOT NULL COMMENT 'lotno',"
        + $"  code int(11) DEFAULT '0' COMMENT '거래처코드',"
        + $"  scode int(11) DEFAULT '0' COMMENT '상품코드',"
        + $"  ck int(2) DEFAULT '0' COMMENT '1-사용,99-완료',"
        + $"  msg varchar(255) COMMENT '내용',"
        + $"  igem decimal(18,3) DEFAULT '0',"
        + $"  ig decimal(18,3) DEFAULT '0',"
        + $"  tg decimal(18,3) DEFAULT '0',"
        + $"  jg decimal(18,3) DEFAULT '0',"
        + $"  a_code int(4) DEFAULT '0',a_tm varchar(80) DEFAULT '',"
        + $"  u_code int(4) DEFAULT '0',u_tm varchar(80) DEFAULT '',"
        + $"  Primary Key(lotno),"
        + $"  Key idx1(scode, lotno),Key idx2(code, lotno),"
        + $"  Key idx3(ck, scode, lotno),Key idx4(ck, code, lotno),Key idx5(ck, lotno)) {EG}",

        // 5) tsan에 lotno 컬럼 + idx4
        "ALTER TABLE tsan ADD lotno varchar(50) DEFAULT '' COMMENT 'lotno' AFTER txno",
        "ALTER TABLE tsan ADD INDEX idx4(scode, lotno, mgu, mday)",

        // 6) kcno — 컨테이너번호 (재생성)
        "DROP TABLE IF EXISTS kcno",
        $"CREATE TABLE IF NOT EXISTS kcno ("
        + $"  kcno varchar(50) NOT NULL DEFAULT '' COMMENT '컨테이너번호',"
        + $"  kname varchar(100) COMMENT '컨테이너명',"
        + $"  kdg varchar(50),ksj varchar(50),kday varchar(10),"
        + $"  idno VarChar(50),kck int(4) DEFAULT '0',"
        + $"  Primary Key(kcno)) {EG} COMMENT = '컨테이너번호'",
    };

    /// <summary>
    /// Each lotkey and tsan index is its own CREATE INDEX with a table-prefixed name. Columns get
    /// no defaults here, so lotkey's ck, igem, ig, tg and jg are NULL on inserted rows that omit
    /// them, where MySQL would store 0. kcno is dropped and recreated, so its rows do not survive
    /// this step.
    /// </summary>
    public static readonly string[] Mdb = new[]
    {
        "CREATE TABLE sidno ("
        + "  scode INTEGER NOT NULL, idno TEXT(50) NOT NULL,"
        + "  jg DOUBLE, bg TEXT(50),"
        + "  CONSTRAINT pk_sidno PRIMARY KEY (scode, idno))",

        "CREATE TABLE ssxx ("
        + "  sname TEXT(150) NOT NULL, kug TEXT(150) NOT NULL, code INTEGER NOT NULL,"
        + "  scode INTEGER,"
        + "  CONSTRAINT pk_ssxx PRIMARY KEY (sname, kug, code))",

        "CREATE TABLE lotkey ("
        + "  lotno TEXT(50) NOT NULL, code INTEGER, scode INTEGER, ck INTEGER,"
        + "  msg TEXT(255), igem DOUBLE, ig DOUBLE, tg DOUBLE, jg DOUBLE,"
        + "  a_code INTEGER, a_tm TEXT(80), u_code INTEGER, u_tm TEXT(80),"
        + "  CONSTRAINT pk_lotkey PRIMARY KEY (lotno))",
        "CREATE INDEX idx_lotkey_scode ON lotkey (scode, lotno)",
        "CREATE INDEX idx_lotkey_code  ON lotkey (code,  lotno)",
        "CREATE INDEX idx_lotkey_ck1   ON lotkey (ck, scode, lotno)",
        "CREATE INDEX idx_lotkey_ck2   ON lotkey (ck, code,  lotno)",
        "CREATE INDEX idx_lotkey_ck3   ON lotkey (ck, lotno)",

        "ALTER TABLE tsan ADD COLUMN lotno TEXT(50)",
        "CREATE INDEX idx_tsan_lotno ON tsan (scode, lotno, mgu, mday)",

        "DROP TABLE kcno",
        "CREATE TABLE kcno ("
        + "  kcno TEXT(50) NOT NULL, kname TEXT(100), kdg TEXT(50), ksj TEXT(50),"
        + "  kday TEXT(10), idno TEXT(50), kck INTEGER,"
        + "  CONSTRAINT pk_kcno PRIMARY KEY (kcno))",
    };
}
