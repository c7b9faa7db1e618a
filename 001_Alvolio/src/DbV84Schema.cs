/*
 * Creates three tables, img_sang, img_gere and usertoken, once for MySQL and once for Access
 * (Jet), in the same table order, one statement per array element. Both image tables are keyed by
 * an owner code plus gu, so each code holds at most one row per gu value; usertoken is keyed by
 * tel alone.
 */
namespace Alvolio;

// v84: 신규 테이블 3종(상품이미지/거래처이미지/푸시토큰) DDL.
public static class DbV84Schema
{
    /// <summary>
    /// Appended after each MySQL primary key clause below, so all three tables share one engine and
    /// charset; editing it changes every table here.
    /// </summary>
    private const string EG = "ENGINE=MyISAM DEFAULT CHARSET=utf8";

    /// <summary>
    /// Of the three tables, only usertoken carries the a_code, a_tm, u_code and u_tm columns.
    /// </summary>
    public static readonly string[] MySQL = new string[] {
// ---- 신규 테이블 3종 — CREATE TABLE IF NOT EXISTS ----
@"CREATE TABLE IF NOT EXISTS img_sang ( " +
 " scode int(11) NOT NULL DEFAULT '0' COMMENT '상품코드', " +
 " gu varchar(10) COMMENT '구분', " +
 " fname varchar(255) COMMENT '파일명', " +
 " fsz int(11) DEFAULT '0' COMMENT '용량', " +
 " Primary Key(scode,gu)) "+EG+" COMMENT = '상품이미지'",
@"CREATE TABLE IF NOT EXISTS img_gere ( " +
 " code int(11) NOT NULL DEFAULT '0' COMMENT '거래처코드', " +
 " gu varchar(10) COMMENT '구분', " +
 " fname varchar(255) COMMENT '파일명', " +
 " fsz int(11) DEFAULT '0' COMMENT '용량', " +
 " Primary Key(code,gu)) "+EG+" COMMENT = '거래처이미지'",
@"CREATE TABLE IF NOT EXISTS usertoken ( " +
 " tel varchar(20) NOT NULL COMMENT '전화번호', " +
 " token varchar(255) COMMENT '푸시token', " +
 " code int(6) DEFAULT '0' COMMENT '사용자코드', " +
 " name varchar(50) COMMENT '사용자명', " +
 " ck int(2) COMMENT '0-허용,1-사용,9-처리불가', " +
 " msg varchar(255) COMMENT '마지막발송결과', " +
 " a_code int(4) DEFAULT '0',a_tm varchar(80) DEFAULT '', " +
 " u_code int(4) DEFAULT '0',u_tm varchar(80) DEFAULT '', " +
 " Primary Key(tel)) "+EG+" COMMENT = '푸시'",
    };

    // Access(Jet) — img_sang/img_gere/usertoken (CONSTRAINT pk_*)
    public static readonly string[] Mdb = new string[] {
"CREATE TABLE img_sang (  scode INTEGER NOT NULL, gu TEXT(10), fname TEXT(255), fsz INTEGER,  CONSTRAINT pk_img_sang PRIMARY KEY (scode, gu))",
"CREATE TABLE img_gere (  code INTEGER NOT NULL, gu TEXT(10), fname TEXT(255), fsz INTEGER,  CONSTRAINT pk_img_gere PRIMARY KEY (code, gu))",
"CREATE TABLE usertoken (  tel TEXT(20) NOT NULL, token TEXT(255), code INTEGER, name TEXT(50),  ck INTEGER, msg TEXT(255),  a_code INTEGER, a_tm TEXT(80), u_code INTEGER, u_tm TEXT(80),  CONSTRAINT pk_usertoken PRIMARY KEY (tel))",
    };
}
