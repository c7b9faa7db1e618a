/*
 * Holds eight CREATE TABLE statements and one ALTER TABLE, one statement per string, for read-side
 * tables and a gere balance column. Each CREATE uses IF NOT EXISTS and the ALTER uses ADD COLUMN
 * IF NOT EXISTS, so running them again leaves existing data alone. A table that already exists
 * keeps its current columns, because the CREATE is skipped rather than merged.
 */
namespace Alvolio;

/// <summary>
/// 화면이 읽는데 버전 단계(DbV10~DbV100)가 만들지 않는 테이블·컬럼 — MySQL.
/// - jeak 적요, segu 서비스구분, mssg 생산/소모, bar 바코드 인쇄대기, idno 인증번호
/// - hname/hsan/gs 비닐하우스 마스터 ([HOUSE-DB] 가 없으면 이 DB 를 쓴다)
/// - gere.hms 잔액 (전표의 거래처 조회가 읽는다)
/// 컬럼은 ERP·JalteTor 의 SQL 에서 쓰는 것만. IF NOT EXISTS 라 매 변환마다 실행해도 된다.
/// </summary>
public static class ErpReadSchema
{
    /// <summary>
    /// Table options appended to every CREATE. A change here only affects tables created after it,
    /// because tables that already exist are skipped by IF NOT EXISTS.
    /// </summary>
    private const string EG = "ENGINE=MyISAM DEFAULT CHARSET=utf8";

    /// <summary>
    /// Only the final ALTER depends on other state: gere is not created here, so that statement
    /// fails unless gere already exists. The CREATEs are independent of each other. Primary keys
    /// set what counts as a duplicate. For example, hsan is keyed by (code, n1), and gs by (gcode,
    /// sn, ku), which allows one price row per mall code, material name and spec.
    /// </summary>
    public static readonly string[] MySQL = new[]
    {
        "CREATE TABLE IF NOT EXISTS jeak (  code char(3) NOT NULL DEFAULT '' COMMENT '계정코드',  id varchar(2) NOT NULL DEFAULT '' COMMENT '적요번호',  jname varchar(255) COMMENT '적요',  gem decimal(18,3) DEFAULT '0' COMMENT '금액',  Primary Key(code, id)) " + EG + " COMMENT = '적요'",
        "CREATE TABLE IF NOT EXISTS segu (  gcode varchar(3) NOT NULL DEFAULT '' COMMENT '구분코드',  gname varchar(20) COMMENT '구분명',  Primary Key(gcode)) " + EG + " COMMENT = '서비스구분'",
        "CREATE TABLE IF NOT EXISTS mssg (  mday varchar(10) NOT NULL DEFAULT '0000-00-00' COMMENT '일자',  no1 int(6) NOT NULL DEFAULT '0' COMMENT '번호',  jna varchar(60) COMMENT '작업명',  jjna varchar(60),  gss decimal(18,3) DEFAULT '0' COMMENT '생산금액',  gsy decimal(18,3) DEFAULT '0' COMMENT '소모금액',  gck decimal(18,3) DEFAULT '0' COMMENT '생산-소모',  bigo varchar(255) COMMENT '비고',  Primary Key(mday, no1)) " + EG + " COMMENT = '생산소모'",
        "CREATE TABLE IF NOT EXISTS bar (  no1 int(6) NOT NULL DEFAULT '0' COMMENT '순번',  scode int(11) COMMENT '상품코드',  sname varchar(60) COMMENT '품명',  kug varchar(60) COMMENT '규격',  unit varchar(5) COMMENT '단위',  su decimal(18,3) COMMENT '수량',  ig decimal(18,3) COMMENT '원가',  tg decimal(18,3) COMMENT '판매가',  prt int(4) DEFAULT '0' COMMENT '1-인쇄완료',  pbg varchar(50) COMMENT '비고',  Primary Key(no1)) " + EG + " COMMENT = '바코드인쇄'",
        "CREATE TABLE IF NOT EXISTS idno (  idno varchar(50) NOT NULL DEFAULT '' COMMENT '인증번호',  Primary Key(idno)) " + EG + " COMMENT = '인증번호'",
        "CREATE TABLE IF NOT EXISTS hname (  code int(11) NOT NULL DEFAULT '0' COMMENT '하우스코드',  name varchar(60) COMMENT '하우스명',  width decimal(18,3) DEFAULT '0' COMMENT '폭',  length decimal(18,3) DEFAULT '0' COMMENT '길이',  height decimal(18,3) DEFAULT '0' COMMENT '높이',  hg1 decimal(18,3) DEFAULT '0' COMMENT '측고',  hg2 decimal(18,3) DEFAULT '0' COMMENT '동고',  bigo varchar(255) COMMENT '비고',  Primary Key(code)) " + EG + " COMMENT = '하우스종류'",
        "CREATE TABLE IF NOT EXISTS hsan (  code int(11) NOT NULL DEFAULT '0' COMMENT '하우스코드',  n1 int(6) NOT NULL DEFAULT '0' COMMENT '순서',  sn varchar(60) COMMENT '자재명',  ku varchar(60) COMMENT '규격',  un varchar(10) COMMENT '단위',  ds decimal(18,3) DEFAULT '0' COMMENT '수량',  bg varchar(255) COMMENT '비고',  gs varchar(255) COMMENT '계산식',  dt varchar(255) COMMENT '설명',  gk varchar(20) COMMENT '규격변환',  dn varchar(20) COMMENT '부위',  Primary Key(code, n1)) " + EG + " COMMENT = '하우스자재'",
        "CREATE TABLE IF NOT EXISTS gs (  gcode int(11) NOT NULL DEFAULT '0' COMMENT '매장코드',  sn varchar(60) NOT NULL DEFAULT '' COMMENT '자재명',  ku varchar(60) NOT NULL DEFAULT '' COMMENT '규격',  un varchar(10) COMMENT '단위',  scode int(11) COMMENT '상품코드',  sname varchar(60) COMMENT '품명',  kug varchar(60) COMMENT '규격',  unit varchar(5) COMMENT '단위',  tg decimal(18,3) COMMENT '판매가',  ig decimal(18,3) COMMENT '원가',  bg varchar(255) COMMENT '저장시각',  Primary Key(gcode, sn, ku)) " + EG + " COMMENT = '하우스자재단가'",
        "ALTER TABLE gere ADD COLUMN IF NOT EXISTS hms decimal(18,3) DEFAULT '0' COMMENT '잔액'",
    };
}
