/*
 * Lists the v89 schema steps in MySQL and Access form. It adds a company column com (default 0 on
 * MySQL) to userpass, tvat, tva and mtig, along with xgu status columns and, on mtig only, an xkey
 * order key, and indexes that lead with com so lookups fixing com can use them. It creates tvat2
 * and tva2 with identical layouts keyed by (mgu, kno, sno), and mvat, which maps an mkey to such a
 * key. It also creates ord keyed by xkey, plus osan lines and ordbg shipments that both carry
 * xkey. ordbg adds no1, so one order can have shipments (xkey, 1) and (xkey, 2).
 */
namespace Alvolio;

// DB v89 — 세금계산서/주문관리 전용 DDL.
// tvat2/tva2(세금계산서·계산서)·mvat(매출_부가세)·ord(주문관리)·osan(주문품목)·ordbg(배송금액)
// 테이블 신규 + userpass.com/dam·tvat/tva/mtig 회사구분(com) 컬럼 추가.
//
// v89 스키마:
//   userpass ADD com,dam
//   tvat/tva ADD com(회사구분, 기본 '0') · xgu(상태) + idx2(com,mgu,mday)
//   mtig ADD com,xgu,xkey,hms2,ck1,ck2 + idx3(com,mgu,mday,no1)·idx4(xkey)
//   tvat2(mgu,kno,sno; xkey,name,bname,bsaup,bdepo,but,buj,bjuso,bigo + tb_* 세금계산서 정보, idx1(xkey))
//   tva2(mgu,kno,sno; 동일 컬럼, idx1(xkey)) — 계산서
//   mvat(mkey,mgu,kno,sno; 매출부가세 idx1(mgu,kno,sno))
//   ord(xkey; gu,mgu,jdate,kdate,kgu,jname,jtel,bname,btel,bzip,bjuso,osg,obg1,obg2,odc,oig,hg,oigub,bgu,bmsg,bno,code,bigo + a/u/p_code/tm; idx1 jname,xkey idx2 jtel,xkey)
//   osan(okey; xkey,osna,osku,osu,otg,otgem,osc,scode,sg1,obno,bigo)
//   ordbg(xkey,no1; gcode,bdate,bgem1,bgem2,bgem,bigo,igu,obno; idx1(gcode,bdate) idx2(bdate,xkey,no1))
public static class DbV89Schema
{
    /// <summary>
    /// Appended to each MySQL CREATE TABLE. Each MySQL ALTER packs several ADD clauses into one
    /// statement and places columns with AFTER, so a failing clause stops the whole statement. The
    /// Access list splits every column into its own ALTER and appends it at the end of the table,
    /// so a failure midway leaves earlier columns added and column order differs from MySQL. Access
    /// columns get no DEFAULT, so existing rows read NULL in com, xgu, ck1 and ck2 where MySQL
    /// gives 0. Amounts are decimal(18,3) on MySQL but DOUBLE on Access, so the Access values are
    /// binary floating point.
    /// </summary>
    const string EG = "ENGINE=MyISAM DEFAULT CHARSET=utf8";

    // ── MySQL ───────────────────────────────────────────────────────
    public static readonly string[] MySQL =
    {
        // userpass 회사구분/담당자(com/dam)
        "ALTER TABLE userpass ADD com int(4) DEFAULT '0' COMMENT '회사구분' AFTER gu, " +
        "ADD dam int(6) DEFAULT '0' COMMENT '담당자' AFTER com",
        // tvat/tva 회사구분 + 상태
        "ALTER TABLE tvat ADD com int(4) DEFAULT '0' COMMENT '회사구분' AFTER sno, " +
        "ADD xgu int(4) DEFAULT '0' COMMENT '상태x' AFTER com, ADD INDEX idx2(com, mgu, mday)",
        "ALTER TABLE tva ADD com int(4) DEFAULT '0' COMMENT '회사구분' AFTER sno, " +
        "ADD xgu int(4) DEFAULT '0' COMMENT '상태x' AFTER com, ADD INDEX idx2(com, mgu, mday)",
        // mtig 회사구분 + xgu·주문키·hms2·ck1·ck2
        "ALTER TABLE mtig ADD com int(4) DEFAULT '0' COMMENT '회사구분' AFTER prtck, " +
        "ADD xgu int(4) DEFAULT '0' AFTER com, ADD xkey varchar(20) DEFAULT '' AFTER xgu, " +
        "ADD hms2 decimal(18,3) AFTER xkey, ADD ck1 int(4) DEFAULT '0' AFTER hms2, " +
        "ADD ck2 int(4) DEFAULT '0' AFTER ck1, " +
        "ADD INDEX idx3(com, mgu, mday, no1), ADD INDEX idx4(xkey)",
        // tvat2/tva2 — 세금계산서/계산서 (헤더+tb_*, pk mgu/kno/sno)
        "CREATE TABLE IF NOT EXISTS tvat2 (" +
        "  mgu int(4) NOT NULL DEFAULT '0',kno varchar(4) NOT NULL DEFAULT '',sno int(6) NOT NULL DEFAULT '0'," +
        "  xkey varchar(20) DEFAULT '',name varchar(40),bname varchar(40),bsaup varchar(14)," +
        "  bdepo varchar(30),but varchar(40),buj varchar(40),bjuso varchar(50),bigo varchar(255)," +
        "  tb_code varchar(10),tb_bus varchar(100),tb_name varchar(50),tb_tel varchar(20),tb_email varchar(100)," +
        "  tb_bus2 varchar(100),tb_name2 varchar(50),tb_tel2 varchar(20),tb_email2 varchar(100),tb_gu int(4) DEFAULT '0'," +
        "  Primary Key(mgu, kno, sno),Key idx1(xkey)) " + EG + " COMMENT = '세금계산서'",
        "CREATE TABLE IF NOT EXISTS tva2 (" +
        "  mgu int(4) NOT NULL DEFAULT '0',kno varchar(4) NOT NULL DEFAULT '',sno int(6) NOT NULL DEFAULT '0'," +
        "  xkey varchar(20) DEFAULT '',name varchar(40),bname varchar(40),bsaup varchar(14)," +
        "  bdepo varchar(30),but varchar(40),buj varchar(40),bjuso varchar(50),bigo varchar(255)," +
        "  tb_code varchar(10),tb_bus varchar(100),tb_name varchar(50),tb_tel varchar(20),tb_email varchar(100)," +
        "  tb_bus2 varchar(100),tb_name2 varchar(50),tb_tel2 varchar(20),tb_email2 varchar(100),tb_gu int(4) DEFAULT '0'," +
        "  Primary Key(mgu, kno, sno),Key idx1(xkey)) " + EG + " COMMENT = '계산서'",

        // mvat — 매출_부가세(세금계산서 연결)
        "CREATE TABLE IF NOT EXISTS mvat (" +
        "  mkey varchar(16) NOT NULL DEFAULT '' COMMENT '주문키'," +
        "  mgu int(4) NOT NULL DEFAULT '0',kno varchar(4) NOT NULL DEFAULT '',sno int(6) NOT NULL DEFAULT '0'," +
        "  Primary Key(mkey, mgu,kno,sno),Key idx1(mgu,kno,sno)) " + EG + " COMMENT = '매출_부가세'",

        // ord — 주문관리
        "CREATE TABLE IF NOT EXISTS ord (" +
        "  xkey varchar(20) NOT NULL DEFAULT '' COMMENT '주문번호'," +
        "  gu int(6) DEFAULT '0',mgu int(6) DEFAULT '0'," +
        "  jdate varchar(20) DEFAULT '',Kdate varchar(20) DEFAULT '',kgu int(6) DEFAULT '0'," +
        "  jname varchar(40),jtel varchar(20),bname varchar(40),btel varchar(20)," +
        "  bzip varchar(7),bjuso varchar(200)," +
        "  osg decimal(18,3),obg1 decimal(18,3),obg2 decimal(18,3),odc decimal(18,3)," +
        "  oig decimal(18,3),hg decimal(18,3),oigub int(6) DEFAULT '0',bgu int(6) DEFAULT '0'," +
        "  bmsg varchar(255),bno varchar(20),code int(11),bigo varchar(255)," +
        "  a_code int(4) DEFAULT '0',a_tm varchar(80) DEFAULT '',"+
        "  u_code int(4) DEFAULT '0',u_tm varchar(80) DEFAULT '',"+
        "  p_code int(4) DEFAULT '0',p_tm varchar(80) DEFAULT '',"+
        "  Primary Key(xkey),Key idx1(jname, xkey),Key idx2(jtel, xkey)) " + EG + " COMMENT = '주문관리'",

        // osan — 주문품목
        "CREATE TABLE IF NOT EXISTS osan (" +
        "  okey varchar(25) NOT NULL DEFAULT '' COMMENT '주문품목번호'," +
        "  xkey varchar(20) DEFAULT '',osna varchar(200),osku varchar(200)," +
        "  osu decimal(18,3),otg decimal(18,3),otgem decimal(18,3)," +
        "  osc varchar(20) DEFAULT '',scode int(11),sg1 varchar(3),"+
        "  obno varchar(20),bigo varchar(255)," +
        "  Primary Key(okey)) " + EG + " COMMENT = '주문품목'",

        // ordbg — 배송금액
        "CREATE TABLE IF NOT EXISTS ordbg (" +
        "  xkey varchar(20) NOT NULL DEFAULT '' COMMENT '주문번호',  no1 int(6) NOT NULL DEFAULT '0'," +
        "  gcode varchar(3) DEFAULT '',bdate varchar(20) DEFAULT ''," +
        "  bgem1 decimal(18,3),bgem2 decimal(18,3),bgem decimal(18,3)," +
        "  bigo varchar(200),igu int(3) DEFAULT '0',obno varchar(20)," +
        "  Primary Key(xkey, no1),Key idx1(gcode, bdate),Key idx2(bdate, xkey, no1)) " + EG + " COMMENT = '배송금액'"
    };

    // ── MS Access ───────────────────────────────────────────────────
    public static readonly string[] Mdb =
    {
        // userpass com/dam — Access는 AFTER 미지원(끝에 추가)
        "ALTER TABLE userpass ADD COLUMN com INTEGER",
        "ALTER TABLE userpass ADD COLUMN dam INTEGER",
        // tvat/tva 회사구분 + 상태
        "ALTER TABLE tvat ADD COLUMN com INTEGER",
        "ALTER TABLE tvat ADD COLUMN xgu INTEGER",
        "CREATE INDEX idx_tvat_com ON tvat (com, mgu, mday)",
        "ALTER TABLE tva ADD COLUMN com INTEGER",
        "ALTER TABLE tva ADD COLUMN xgu INTEGER",
        "CREATE INDEX idx_tva_com ON tva (com, mgu, mday)",
        // mtig 회사구분 + xgu·주문키·hms2·ck1·ck2
        "ALTER TABLE mtig ADD COLUMN com INTEGER",
        "ALTER TABLE mtig ADD COLUMN xgu INTEGER",
        "ALTER TABLE mtig ADD COLUMN xkey TEXT(20)",
        "ALTER TABLE mtig ADD COLUMN hms2 DOUBLE",
        "ALTER TABLE mtig ADD COLUMN ck1 INTEGER",
        "ALTER TABLE mtig ADD COLUMN ck2 INTEGER",
        "CREATE INDEX idx_mtig_com  ON mtig (com, mgu, mday, no1)",
        "CREATE INDEX idx_mtig_xkey ON mtig (xkey)",

        "CREATE TABLE tvat2 (" +
        "  mgu INTEGER NOT NULL, kno TEXT(4) NOT NULL, sno INTEGER NOT NULL," +
        "  xkey TEXT(20), name TEXT(40), bname TEXT(40), bsaup TEXT(14)," +
        "  bdepo TEXT(30), but TEXT(40), buj TEXT(40), bjuso TEXT(200), bigo TEXT(255)," +
        "  tb_code TEXT(10), tb_bus TEXT(100), tb_name TEXT(50), tb_tel TEXT(20), tb_email TEXT(100)," +
        "  tb_bus2 TEXT(100), tb_name2 TEXT(50), tb_tel2 TEXT(20), tb_email2 TEXT(100), tb_gu INTEGER," +
        "  CONSTRAINT pk_tvat2 PRIMARY KEY (mgu, kno, sno))",
        "CREATE INDEX idx_tvat2_xkey ON tvat2 (xkey)",

        "CREATE TABLE tva2 (" +
        "  mgu INTEGER NOT NULL, kno TEXT(4) NOT NULL, sno INTEGER NOT NULL," +
        "  xkey TEXT(20), name TEXT(40), bname TEXT(40), bsaup TEXT(14)," +
        "  bdepo TEXT(30), but TEXT(40), buj TEXT(40), bjuso TEXT(200), bigo TEXT(255)," +
        "  tb_code TEXT(10), tb_bus TEXT(100), tb_name TEXT(50), tb_tel TEXT(20), tb_email TEXT(100)," +
        "  tb_bus2 TEXT(100), tb_name2 TEXT(50), tb_tel2 TEXT(20), tb_email2 TEXT(100), tb_gu INTEGER," +
        "  CONSTRAINT pk_tva2 PRIMARY KEY (mgu, kno, sno))",
        "CREATE INDEX idx_tva2_xkey ON tva2 (xkey)",

        "CREATE TABLE mvat (" +
        "  mkey TEXT(16) NOT NULL, mgu INTEGER NOT NULL," +
        "  kno TEXT(4) NOT NULL, sno INTEGER NOT NULL," +
        "  CONSTRAINT pk_mvat PRIMARY KEY (mkey, mgu, kno, sno))",
        "CREATE INDEX idx_mvat ON mvat (mgu, kno, sno)",

        "CREATE TABLE ord (" +
        "  xkey TEXT(20) NOT NULL, gu INTEGER, mgu INTEGER," +
        "  jdate TEXT(20), kdate TEXT(20), kgu INTEGER," +
        "  jname TEXT(40), jtel TEXT(20), bname TEXT(40), btel TEXT(20)," +
        "  bzip TEXT(7), bjuso TEXT(200)," +
        "  osg DOUBLE, obg1 DOUBLE, obg2 DOUBLE, odc DOUBLE," +
        "  oig DOUBLE, hg DOUBLE, oigub INTEGER, bgu INTEGER," +
        "  bmsg TEXT(255), bno TEXT(20), code INTEGER, bigo TEXT(255)," +
        "  a_code INTEGER, a_tm TEXT(80), u_code INTEGER, u_tm TEXT(80)," +
        "  p_code INTEGER, p_tm TEXT(80)," +
        "  CONSTRAINT pk_ord PRIMARY KEY (xkey))",
        "CREATE INDEX idx_ord_jname ON ord (jname, xkey)",
        "CREATE INDEX idx_ord_jtel  ON ord (jtel,  xkey)",

        "CREATE TABLE osan (" +
        "  okey TEXT(25) NOT NULL, xkey TEXT(20)," +
        "  osna TEXT(200), osku TEXT(200)," +
        "  osu DOUBLE, otg DOUBLE, otgem DOUBLE," +
        "  osc TEXT(20), scode INTEGER, sg1 TEXT(3),"+
        "  obno TEXT(20), bigo TEXT(255)," +
        "  CONSTRAINT pk_osan PRIMARY KEY (okey))",

        "CREATE TABLE ordbg (" +
        "  xkey TEXT(20) NOT NULL, no1 INTEGER NOT NULL," +
        "  gcode TEXT(3), bdate TEXT(20)," +
        "  bgem1 DOUBLE, bgem2 DOUBLE, bgem DOUBLE," +
        "  bigo TEXT(200), igu INTEGER, obno TEXT(20)," +
        "  CONSTRAINT pk_ordbg PRIMARY KEY (xkey, no1))",
        "CREATE INDEX idx_ordbg_1 ON ordbg (gcode, bdate)",
        "CREATE INDEX idx_ordbg_2 ON ordbg (bdate, xkey, no1)"
    };
}
