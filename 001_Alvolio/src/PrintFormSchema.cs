/*
 * Holds DDL text for several tables as constants and arrays for a caller to execute; nothing here
 * runs them. The printform catalog has a MySQL and an Access form with the same columns, but the
 * Access table has no defaults, so inserts there must supply every NOT NULL column, and its index
 * is a separate statement that has to run after the CREATE. The quotation tables kenf and ksan are
 * created only if absent, and KenfSchemaV99 alters existing tables.
 */
namespace Alvolio {
    /// <summary>인쇄양식 카탈로그(printform) DB별 CREATE DDL</summary>
    public static class PrintFormSchema {
        /// <summary>
        /// Appended to the MySQL printform CREATE only; the kenf and ksan statements spell out the
        /// same engine and charset text themselves.
        /// </summary>
        public const string Engine = "ENGINE=MyISAM DEFAULT CHARSET=utf8";

        // ----- MySQL -----
        public static readonly string[] MySQL = new[] {
"CREATE TABLE printform ("
+ "  pf_id      int(11)      NOT NULL AUTO_INCREMENT,"
+ "  pf_name    varchar(60)  NOT NULL COMMENT '양식명',"
+ "  pf_type    varchar(20)  NOT NULL COMMENT '견적서/주문서/거래명세서',"
+ "  pf_default tinyint(1)   NOT NULL DEFAULT 0 COMMENT '기본양식(종류별1)',"
+ "  pf_paper   varchar(10)  NOT NULL DEFAULT 'A4' COMMENT '용지',"
+ "  pf_orient  varchar(10)  NOT NULL DEFAULT 'portrait' COMMENT '방향',"
+ "  pf_margin  varchar(40)  NOT NULL DEFAULT '8,8,8,8' COMMENT '여백top,right,bottom,left(mm)',"
+ "  pf_def     longtext     NULL     COMMENT '양식정의JSON',"
+ "  pf_memo    varchar(255) NULL     COMMENT '메모',"
+ "  pf_upd_tm  datetime     NULL     COMMENT '수정시각',"
+ "  PRIMARY KEY (pf_id),"
+ "  KEY ix_pf_type (pf_type, pf_default)"
+ ") " + Engine + " COMMENT = '인쇄양식카탈로그'",
        };

        // ----- Access MDB -----
        public static readonly string[] Mdb = new[] {
"CREATE TABLE printform ("
+ "  pf_id      COUNTER   CONSTRAINT PK_printform PRIMARY KEY,"
+ "  pf_name    TEXT(60)  NOT NULL,"
+ "  pf_type    TEXT(20)  NOT NULL,"
+ "  pf_default BYTE      NOT NULL,"
+ "  pf_paper   TEXT(10)  NOT NULL,"
+ "  pf_orient  TEXT(10)  NOT NULL,"
+ "  pf_margin  TEXT(40)  NOT NULL,"
+ "  pf_def     MEMO,"
+ "  pf_memo    TEXT(255),"
+ "  pf_upd_tm  DATETIME)",
"CREATE INDEX ix_pf_type ON printform (pf_type, pf_default)",
        };

    }

    /// <summary>견적서 보정 DDL (MySQL 전용)</summary>
    public static class KenfSchemaV99 {
        /// <summary>
        /// Each statement runs on its own and MySQL rejects ADD INDEX or ADD for an index or column
        /// that already exists, so on a kenf table created from KenfSchema.MySQLCreate, which
        /// already declares idx_kenf_bg2 and idx_kenf_kday, those two statements error; the last
        /// two target printform_item rather than kenf.
        /// </summary>
        public static readonly string[] MySQL = new[] {
"ALTER TABLE kenf MODIFY bg2 varchar(100) DEFAULT NULL COMMENT '견적제목'",
"ALTER TABLE kenf ADD INDEX idx_kenf_bg2 (bg2)",
"ALTER TABLE kenf ADD INDEX idx_kenf_kday (kday)",
"ALTER TABLE printform_item ADD pi_h decimal(6,2) COMMENT '높이 mm'",
"ALTER TABLE printform_item ADD pi_w decimal(6,2) COMMENT '폭 mm'",
        };
    }

    /// <summary>견적서 CREATE DDL (MySQL 전용)</summary>
    public static class KenfSchema {

        // ----- MySQL -----
        public static readonly string MySQLCreate =
"CREATE TABLE IF NOT EXISTS kenf ("
+ "  kcode int(11) NOT NULL DEFAULT '0' COMMENT '견적코드',"
+ "  kday varchar(10) COMMENT '견적일자',"
+ "  gubu varchar(1) COMMENT '구분',"
+ "  code int(11) COMMENT '거래처코드',"
+ "  gs decimal(18,3) COMMENT '공급가액',"
+ "  vx varchar(1) COMMENT '부가세포함여부',"
+ "  vat decimal(18,3) COMMENT '부가세',"
+ "  bigo1 varchar(20) COMMENT '견적서유효기간',"
+ "  bigo2 varchar(20) COMMENT '납입자및부문',"
+ "  prt int(4) COMMENT '인쇄구분',"
+ "  prtck int(4) DEFAULT '0' COMMENT '인쇄체크',"
+ "  dam int(6) COMMENT '담당자',"
+ "  bg1 varchar(50) COMMENT '납품처명',"
+ "  bg2 varchar(100) COMMENT '견적사항',"
+ "  bg3 varchar(50) COMMENT '상품명칭',"
+ "  bg4 varchar(50) COMMENT '상품규격',"
+ "  bg5 varchar(50) COMMENT '특이사항',"
+ "  bg text COMMENT '비고',"
+ "  Primary Key(kcode),"
+ "  Key idx1(code, kcode),"
+ "  Key idx_kenf_bg2(bg2),"
+ "  Key idx_kenf_kday(kday)"
+ ") ENGINE=MyISAM DEFAULT CHARSET=utf8 COMMENT = '견적서'";
    }

    /// <summary>견적품목 CREATE DDL (MySQL 전용)</summary>
    public static class KsanSchema {

        // ----- MySQL -----
        public static readonly string MySQLCreate =
"CREATE TABLE IF NOT EXISTS ksan ("
+ "  kcode int(11) NOT NULL DEFAULT '0' COMMENT '견적코드',"
+ "  no1 int(6) NOT NULL DEFAULT '0' COMMENT '견적번호',"
+ "  sno varchar(4) COMMENT '순번',"
+ "  scode int(11) COMMENT '상품코드',"
+ "  sname varchar(60) COMMENT '품명',"
+ "  kug varchar(60) COMMENT '규격',"
+ "  unit varchar(5) COMMENT '단위',"
+ "  su decimal(18,3) COMMENT '수량',"
+ "  tg decimal(18,3) COMMENT '판매가',"
+ "  tgem decimal(18,3) COMMENT '판매금액',"
+ "  ig decimal(18,3) COMMENT '원가',"
+ "  igem decimal(18,3) COMMENT '원가금액',"
+ "  prt int(4) COMMENT '1-인쇄안함',"
+ "  pbg varchar(50) COMMENT '비고',"
+ "  Primary Key(kcode, no1),"
+ "  Key idx1(scode, kcode, no1)"
+ ") ENGINE=MyISAM DEFAULT CHARSET=utf8 COMMENT = '견적품목'";
    }
}
