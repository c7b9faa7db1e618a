/*
 * Holds MySQL DDL text for the quote header table kenf and its line table ksan, plus a list of
 * upgrade statements. The CREATE statements already include the columns and indexes that the
 * upgrade list adds, so a freshly created database and an upgraded one end up with the same kenf
 * and ksan shape. Nothing here executes SQL.
 */
namespace Alvolio;

/// <summary>
/// v9.9 MySQL DDL
/// </summary>
public static class KenfSchemaV99
{
    /// <summary>
    /// Statements are listed in order. The ALTER ... ADD ones are rejected by MySQL when the column
    /// or index already exists, while the two log tables use CREATE TABLE IF NOT EXISTS and can be
    /// rerun. The ksan columns added here match the qvx, qvat, qgem and qsum definitions in
    /// KsanSchema.
    /// </summary>
    public static readonly string[] MySQL =
    [
        "ALTER TABLE kenf MODIFY bg2 varchar(100) DEFAULT NULL COMMENT '견적제목'",
        "ALTER TABLE kenf ADD INDEX idx_kenf_bg2 (bg2)",
        "ALTER TABLE kenf ADD INDEX idx_kenf_kday (kday)",
        "ALTER TABLE printform_item ADD pi_h decimal(6,2) COMMENT '높이 mm'",
        "ALTER TABLE printform_item ADD pi_w decimal(6,2) COMMENT '폭 mm'",
        "ALTER TABLE ksan ADD qvx varchar(1) DEFAULT '' COMMENT '부가세구분(0=과세,1=영세,2=환급,9=면세)'",
        "ALTER TABLE ksan ADD qvat decimal(18,3) DEFAULT '0' COMMENT '건별세액'",
        "ALTER TABLE ksan ADD qgem decimal(18,3) DEFAULT '0' COMMENT '건별공급가액'",
        "ALTER TABLE ksan ADD qsum decimal(18,3) DEFAULT '0' COMMENT '건별합계'",
        "CREATE TABLE IF NOT EXISTS moatalk_log (id int(11) NOT NULL AUTO_INCREMENT COMMENT '로그ID', cday varchar(10) NOT NULL DEFAULT '' COMMENT '날짜', ctime varchar(8) NOT NULL DEFAULT '' COMMENT '시각', phone varchar(20) NOT NULL DEFAULT '' COMMENT '수신번호', name varchar(100) NOT NULL DEFAULT '' COMMENT '수신자명', gcode int(11) NOT NULL DEFAULT '0' COMMENT '거래처코드', kind int(11) NOT NULL DEFAULT '0' COMMENT '발송구분', body text COMMENT '내용', PRIMARY KEY(id)) ENGINE=MyISAM DEFAULT CHARSET=utf8 COMMENT='모아톡 발송로그'",
        "CREATE TABLE IF NOT EXISTS moatalk_qlog (id int(11) NOT NULL AUTO_INCREMENT COMMENT '로그ID', cday varchar(10) NOT NULL DEFAULT '' COMMENT '날짜', ctime varchar(8) NOT NULL DEFAULT '' COMMENT '시각', phone varchar(20) NOT NULL DEFAULT '' COMMENT '전화번호', target varchar(100) NOT NULL DEFAULT '' COMMENT '대상자명', question text COMMENT '질문', tokens text COMMENT '토큰내역', handler varchar(50) NOT NULL DEFAULT '' COMMENT '핸들러', unknown varchar(10) NOT NULL DEFAULT '' COMMENT '미인식여부', result text COMMENT '처리결과', PRIMARY KEY(id)) ENGINE=MyISAM DEFAULT CHARSET=utf8 COMMENT='모아톡 자동응답로그'"
    ];
}

/// <summary>
/// 견적서 DDL (MySQL 전용)
/// </summary>
public static class KenfSchema
{
    /// <summary>
    /// kcode is the primary key and defaults to 0 rather than auto-incrementing, so each insert has
    /// to supply a distinct value. idx1 on (code, kcode) serves lookups of one customer's quotes.
    /// MyISAM enforces no foreign keys, so kenf and ksan are tied only by matching kcode values.
    /// </summary>
    public static readonly string MySQLCreate =
        "CREATE TABLE IF NOT EXISTS kenf (" +
        "  kcode int(11) NOT NULL DEFAULT '0' COMMENT '견적코드'," +
        "  kday varchar(10) COMMENT '견적일자'," +
        "  gubu varchar(1) COMMENT '구분'," +
        "  code int(11) COMMENT '거래처코드'," +
        "  gs decimal(18,3) COMMENT '공급가액'," +
        "  vx varchar(1) COMMENT '부가세포함여부'," +
        "  vat decimal(18,3) COMMENT '부가세'," +
        "  bigo1 varchar(20) COMMENT '견적서유효기간'," +
        "  bigo2 varchar(20) COMMENT '납입자및부문'," +
        "  prt int(4) COMMENT '인쇄구분'," +
        "  prtck int(4) DEFAULT '0' COMMENT '인쇄체크'," +
        "  dam int(6) COMMENT '담당자'," +
        "  bg1 varchar(50) COMMENT '납품처명'," +
        "  bg2 varchar(100) COMMENT '견적사항'," +
        "  bg3 varchar(50) COMMENT '상품명칭'," +
        "  bg4 varchar(50) COMMENT '상품규격'," +
        "  bg5 varchar(50) COMMENT '특이사항'," +
        "  bg text COMMENT '비고'," +
        "  Primary Key(kcode)," +
        "  Key idx1(code, kcode)," +
        "  Key idx_kenf_bg2(bg2)," +
        "  Key idx_kenf_kday(kday)) ENGINE=MyISAM DEFAULT CHARSET=utf8 COMMENT = '견적서'";
}

/// <summary>
/// 견적품목 DDL (MySQL 전용)
/// </summary>
public static class KsanSchema
{
    /// <summary>
    /// The composite primary key (kcode, no1) allows one row per line number within a quote, so
    /// inserting the same pair twice fails. idx1 leads with scode for lookups by product.
    /// </summary>
    public static readonly string MySQLCreate =
        "CREATE TABLE IF NOT EXISTS ksan (" +
        "  kcode int(11) NOT NULL DEFAULT '0' COMMENT '견적코드'," +
        "  no1 int(6) NOT NULL DEFAULT '0' COMMENT '견적번호'," +
        "  sno varchar(4) COMMENT '순번'," +
        "  scode int(11) COMMENT '상품코드'," +
        "  sname varchar(60) COMMENT '품명'," +
        "  kug varchar(60) COMMENT '규격'," +
        "  unit varchar(5) COMMENT '단위'," +
        "  su decimal(18,3) COMMENT '수량'," +
        "  tg decimal(18,3) COMMENT '판매가'," +
        "  tgem decimal(18,3) COMMENT '판매금액'," +
        "  ig decimal(18,3) COMMENT '원가'," +
        "  igem decimal(18,3) COMMENT '원가금액'," +
        "  qvx varchar(1) DEFAULT '' COMMENT '부가세구분(0=과세,1=영세,2=환급,9=면세)'," +
        "  qvat decimal(18,3) DEFAULT '0' COMMENT '건별세액'," +
        "  qgem decimal(18,3) DEFAULT '0' COMMENT '건별공급가액'," +
        "  qsum decimal(18,3) DEFAULT '0' COMMENT '건별합계'," +
        "  prt int(4) COMMENT '1-인쇄안함'," +
        "  pbg varchar(50) COMMENT '비고'," +
        "  Primary Key(kcode, no1)," +
        "  Key idx1(scode, kcode, no1)) ENGINE=MyISAM DEFAULT CHARSET=utf8 COMMENT = '견적품목'";
}
