/*
 * Lists the v88 schema steps in MySQL and Access form. It creates three tables: sidno holds stock
 * per (scode, idno); ssxx maps a (sname, kug, code) triple to an scode; lotkey is keyed by lotno
 * and carries ck, quantity columns and a_/u_ code and time stamps. It also adds a tsan.lotno
 * column with an index over (scode, lotno, mgu, mday) and rebuilds kcno. The kcno drop must stay
 * before its create, or the MySQL IF NOT EXISTS guard would keep the old layout. Rows already in
 * kcno are lost on upgrade, and the unguarded Access DROP TABLE needs kcno to exist.
 */
namespace Alvolio;

// DB v88 — 메시상품(ssxx)/이력(sidno)/검수(lotkey)/컨테이너(kcno) 전용 DDL.
//
// v88 스키마:
//   sidno(scode,idno PK; jg,bg)        인증번호별 재고
//   ssxx(sname,kug,code PK; scode)     메시상품 등록
//   lotkey(lotno PK; code,scode,ck,msg,igem,ig,tg,jg,a/u)  검수(LOT)
//   tsan + lotno + idx4(scode,lotno,mgu,mday)
//   kcno(kcno PK; kname,kdg,ksj,kday,idno,kck) 컨테이너
public static class DbV88Schema
{
    /// <summary>
    /// Appended to each MySQL CREATE TABLE; lotkey has no table COMMENT, so for it EG ends the
    /// statement. lotkey's idx3 to idx5 all lead with ck, so queries that fix ck first (1 or 99,
    /// per its column comment) can use them. The tsan ALTERs carry no guard, so running this list
    /// twice fails on the existing lotno column and idx4 name, while the IF NOT EXISTS creates are
    /// skipped. On Access the new tsan.lotno gets no default, so existing rows hold NULL there
    /// where MySQL fills ''.
    /// </summary>
    const string EG = "ENGINE=MyISAM DEFAULT CHARSET=utf8";

    // ── MySQL ───────────────────────────────────────────────────────
    public static readonly string[] MySQL =
    {
        // 인증번호별 재고
        "CREATE TABLE IF NOT EXISTS sidno (" +
        "  scode int(11) NOT NULL DEFAULT '0' COMMENT '상품코드'," +
        "  idno varchar(50) NOT NULL DEFAULT '' COMMENT '인증번호'," +
        "  jg decimal(18,3) COMMENT '재고'," +
        "  bg varchar(50) COMMENT '비고'," +
        "  Primary Key(scode, idno)) " + EG + " COMMENT = '인증번호재고'",

        // 메시상품 등록
        "CREATE TABLE IF NOT EXISTS ssxx (" +
        "  sname varchar(150) NOT NULL DEFAULT '' COMMENT '품명'," +
        "  kug varchar(150) NOT NULL DEFAULT '' COMMENT '규격'," +
        "  code int(6) NOT NULL DEFAULT '0' COMMENT '거래처코드'," +
        "  scode int(11) NOT NULL DEFAULT '0' COMMENT '상품코드'," +
        "  Primary Key(sname, kug, code)) " + EG + " COMMENT = '메시상품'",

        // 검수 LOT
        "CREATE TABLE IF NOT EXISTS lotkey (" +
        "  lotno varchar(50) NOT NULL COMMENT 'lotno'," +
        "  code int(11) DEFAULT '0' COMMENT '거래처코드'," +
        "  scode int(11) DEFAULT '0' COMMENT '상품코드'," +
        "  ck int(2) DEFAULT '0' COMMENT '1-사용,99-완료'," +
        "  msg varchar(255) COMMENT '내용'," +
        "  igem decimal(18,3) DEFAULT '0'," +
        "  ig decimal(18,3) DEFAULT '0'," +
        "  tg decimal(18,3) DEFAULT '0'," +
        "  jg decimal(18,3) DEFAULT '0'," +
        "  a_code int(4) DEFAULT '0',a_tm varchar(80) DEFAULT '',"+
        "  u_code int(4) DEFAULT '0',u_tm varchar(80) DEFAULT '',"+
        "  Primary Key(lotno)," +
        "  Key idx1(scode, lotno),Key idx2(code, lotno),"+
        "  Key idx3(ck, scode, lotno),Key idx4(ck, code, lotno),Key idx5(ck, lotno)) " + EG,

        // tsan.lotno + idx4
        "ALTER TABLE tsan ADD lotno varchar(50) DEFAULT '' COMMENT 'lotno' AFTER txno",
        "ALTER TABLE tsan ADD INDEX idx4(scode, lotno, mgu, mday)",

        // 컨테이너 (drop 후 재생성)
        "DROP TABLE IF EXISTS kcno",
        "CREATE TABLE IF NOT EXISTS kcno (" +
        "  kcno varchar(50) NOT NULL DEFAULT '' COMMENT '컨테이너번호'," +
        "  kname varchar(100) COMMENT '컨테이너명'," +
        "  kdg varchar(50),ksj varchar(50),kday varchar(10)," +
        "  idno VarChar(50),kck int(4) DEFAULT '0'," +
        "  Primary Key(kcno)) " + EG + " COMMENT = '컨테이너번호'"
    };

    // ── MS Access ───────────────────────────────────────────────────
    public static readonly string[] Mdb =
    {
        // 인증번호별 재고
        "CREATE TABLE sidno (" +
        "  scode INTEGER NOT NULL, idno TEXT(50) NOT NULL," +
        "  jg DOUBLE, bg TEXT(50)," +
        "  CONSTRAINT pk_sidno PRIMARY KEY (scode, idno))",

        // 메시상품 등록
        "CREATE TABLE ssxx (" +
        "  sname TEXT(150) NOT NULL, kug TEXT(150) NOT NULL, code INTEGER NOT NULL," +
        "  scode INTEGER," +
        "  CONSTRAINT pk_ssxx PRIMARY KEY (sname, kug, code))",

        // 검수 LOT
        "CREATE TABLE lotkey (" +
        "  lotno TEXT(50) NOT NULL, code INTEGER, scode INTEGER, ck INTEGER," +
        "  msg TEXT(255), igem DOUBLE, ig DOUBLE, tg DOUBLE, jg DOUBLE," +
        "  a_code INTEGER, a_tm TEXT(80), u_code INTEGER, u_tm TEXT(80)," +
        "  CONSTRAINT pk_lotkey PRIMARY KEY (lotno))",
        "CREATE INDEX idx_lotkey_scode ON lotkey (scode, lotno)",
        "CREATE INDEX idx_lotkey_code  ON lotkey (code,  lotno)",
        "CREATE INDEX idx_lotkey_ck1   ON lotkey (ck, scode, lotno)",
        "CREATE INDEX idx_lotkey_ck2   ON lotkey (ck, code,  lotno)",
        "CREATE INDEX idx_lotkey_ck3   ON lotkey (ck, lotno)",

        // tsan.lotno + idx4
        "ALTER TABLE tsan ADD COLUMN lotno TEXT(50)",
        "CREATE INDEX idx_tsan_lotno ON tsan (scode, lotno, mgu, mday)",

        // 컨테이너 재생성
        "DROP TABLE kcno",
        "CREATE TABLE kcno (" +
        "  kcno TEXT(50) NOT NULL, kname TEXT(100), kdg TEXT(50), ksj TEXT(50)," +
        "  kday TEXT(10), idno TEXT(50), kck INTEGER," +
        "  CONSTRAINT pk_kcno PRIMARY KEY (kcno))"
    };
}
