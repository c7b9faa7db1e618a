/*
 * Creates two tables, umemo and gemym, with one read-only statement array for MySQL and one for
 * Access (Jet); both list the same tables in the same column order, one complete statement per
 * element. umemo is keyed by (code, no1), so each code can hold many rows told apart by no1; gemym
 * is keyed by its six-character ym text alone. The MySQL statements use CREATE TABLE IF NOT EXISTS
 * and can be rerun, while the Access ones have no such clause. MySQL decimal(18,3) columns become
 * DOUBLE in Access, and text becomes MEMO.
 */
namespace Alvolio;

// v82: 거래처메모(umemo)·월별금액(gemym) 신규 테이블 DDL.
public static class DbV82Schema
{
    private const string EG = "ENGINE=MyISAM DEFAULT CHARSET=utf8";

    // MySQL 방언
    public static readonly string[] MySQL = new string[] {
@"CREATE TABLE IF NOT EXISTS umemo ( " +
 " code int(6) NOT NULL DEFAULT '0' COMMENT '거래처코드', " +
 " no1 int(11) NOT NULL DEFAULT '0' COMMENT '순번', " +
 " mday varchar(10) COMMENT '일자', " +
 " jek varchar(255) COMMENT '내용', " +
 " dam int(6) COMMENT '담당자', " +
 " gcode varchar(3) COMMENT '구분코드', " +
 " gu int(4) COMMENT '구분', " +
 " txt text COMMENT '서비스내용', " +
 " a_code int(4) DEFAULT '0',a_tm varchar(80) DEFAULT '', " +
 " u_code int(4) DEFAULT '0',u_tm varchar(80) DEFAULT '', " +
 " Primary Key(code, no1)) ENGINE=MyISAM DEFAULT CHARSET=utf8 COMMENT = '거래처메모'",
@"CREATE TABLE IF NOT EXISTS gemym ( " +
 " ym varchar(6) NOT NULL DEFAULT '000000' COMMENT 'yyyymm', " +
 " jgem decimal(18,3) DEFAULT '0',igem decimal(18,3) DEFAULT '0', " +
 " tgem decimal(18,3) DEFAULT '0',wgem decimal(18,3) DEFAULT '0', " +
 " hgem decimal(18,3) DEFAULT '0', " +
 " isp decimal(18,3) DEFAULT '0',tsp decimal(18,3) DEFAULT '0',wsp decimal(18,3) DEFAULT '0', " +
 " ivat decimal(18,3) DEFAULT '0',tvat decimal(18,3) DEFAULT '0', " +
 " ize decimal(18,3) DEFAULT '0',tze decimal(18,3) DEFAULT '0',wze decimal(18,3) DEFAULT '0', " +
 " bg varchar(255) COMMENT '비고', " +
 " Primary Key(ym)) ENGINE=MyISAM DEFAULT CHARSET=utf8 COMMENT = '매출금액'",
    };

    // Access(Jet) 방언 — MySQL 과 동일 컬럼 순서.
    public static readonly string[] Mdb = new string[] {
"CREATE TABLE umemo (  code INTEGER NOT NULL, no1 INTEGER NOT NULL,  mday TEXT(10), jek TEXT(255), dam INTEGER,  gcode TEXT(3), gu INTEGER, txt MEMO,  a_code INTEGER, a_tm TEXT(80), u_code INTEGER, u_tm TEXT(80),  CONSTRAINT pk_umemo PRIMARY KEY (code, no1))",
"CREATE TABLE gemym (  ym TEXT(6) NOT NULL,  jgem DOUBLE, igem DOUBLE, tgem DOUBLE, wgem DOUBLE, hgem DOUBLE,  isp DOUBLE, tsp DOUBLE, wsp DOUBLE,  ivat DOUBLE, tvat DOUBLE,  ize DOUBLE, tze DOUBLE, wze DOUBLE,  bg TEXT(255),  CONSTRAINT pk_gemym PRIMARY KEY (ym))",
    };
}
