/*
 * Carries the V96 schema step as two statement lists, MySQL and Access. They create the map-image,
 * location, box-size, box-fee and weight-fee tables and add six dimension, volume, packing-ratio
 * and weight columns to sang. Both lists hold the same tables and columns in the same order, and
 * only the SQL dialect differs. Nothing here executes them; a caller runs one list in array order.
 */
namespace Alvolio;

/// <summary>V96 스키마 DDL — 첨부1 (MySQL) / 첨부2 (MDB) / 보강5 추가</summary>
public static class DbV96Schema
{
    /// <summary>
    /// Engine and charset clause interpolated into each MySQL CREATE in this class. Its text
    /// matches PrintFormNormSchema.Engine and DbV98Schema's EG, but the three are separate
    /// constants, so editing one changes only the tables built by its own class.
    /// </summary>
    private const string EG = "ENGINE=MyISAM DEFAULT CHARSET=utf8";

    /// <summary>
    /// The sang ALTERs chain their positions with AFTER: bkx goes after gvat, bky after bkx, and so
    /// on up to weight after bper. Each one therefore needs the previous column to exist, and their
    /// order can't be shuffled. All six default to 0 except bper, which defaults to 1. Only the
    /// CREATEs use IF NOT EXISTS.
    /// </summary>
    public static readonly string[] MySQL = new[]
    {
        // 보강5-1: 맵이미지 테이블
        $"""
        CREATE TABLE IF NOT EXISTS img_map (
          mcode int(11) NOT NULL DEFAULT '0' COMMENT '맵코드',
          mname varchar(50) COMMENT '맵이름',
          fname varchar(255) COMMENT '파일명',
          fsz int(11) DEFAULT '0' COMMENT '용량',
          Primary Key(mcode)
        ) {EG} COMMENT = '맵이미지'
        """,

        // 보강5-2: 위치 테이블
        $"""
        CREATE TABLE IF NOT EXISTS location (
          bo varchar(20) NOT NULL DEFAULT '' COMMENT '창고위치',
          mcode int(11) DEFAULT '0' COMMENT '맵코드',
          xx int(11) DEFAULT '0' COMMENT 'xx',
          yy int(11) DEFAULT '0' COMMENT 'yy',
          bg varchar(255) COMMENT '비고',
          Primary Key(bo)
        ) {EG} COMMENT = '위치'
        """,

        // 첨부1: sang 테이블 6개 컬럼 추가
        """
        ALTER TABLE sang ADD bkx decimal(18,3) DEFAULT '0' COMMENT '가로x' AFTER gvat
        """,
        """
        ALTER TABLE sang ADD bky decimal(18,3) DEFAULT '0' COMMENT '세로y' AFTER bkx
        """,
        """
        ALTER TABLE sang ADD bkz decimal(18,3) DEFAULT '0' COMMENT '높이z' AFTER bky
        """,
        """
        ALTER TABLE sang ADD bulk decimal(18,3) DEFAULT '0' COMMENT '부피' AFTER bkz
        """,
        """
        ALTER TABLE sang ADD bper decimal(18,3) DEFAULT '1' COMMENT '포장비율' AFTER bulk
        """,
        """
        ALTER TABLE sang ADD weight decimal(18,3) DEFAULT '0' COMMENT '무게' AFTER bper
        """,

        // 첨부1-3: obox 테이블
        $"""
        CREATE TABLE IF NOT EXISTS obox (
          obn int(5) NOT NULL DEFAULT '0' COMMENT '순번',
          obname varchar(40) COMMENT '명칭',
          obx decimal(18,3) DEFAULT '0',
          oby decimal(18,3) DEFAULT '0',
          obz decimal(18,3) DEFAULT '0',
          obulk decimal(18,3) DEFAULT '0',
          obg varchar(255) COMMENT '비고',
          Primary Key(obn)
        ) {EG} COMMENT = '박스크기'
        """,

        // 첨부1-4: ofee 테이블
        $"""
        CREATE TABLE IF NOT EXISTS ofee (
          sg1 varchar(3) NOT NULL DEFAULT '' COMMENT '상품구분1',
          obn int(5) NOT NULL DEFAULT '0' COMMENT '순번',
          ofname varchar(40),
          ofgem decimal(18,3) DEFAULT '0',
          ofw decimal(18,3) DEFAULT '0',
          ofbg varchar(255),
          Primary Key(sg1,obn)
        ) {EG} COMMENT = '박스배송비'
        """,

        // 첨부1-5: obw 테이블
        $"""
        CREATE TABLE IF NOT EXISTS obw (
          owgu int(5) NOT NULL DEFAULT '0' COMMENT '구분',
          owbw int(11) NOT NULL DEFAULT '0' COMMENT '무게',
          owgem decimal(18,3) DEFAULT '0',
          owbg varchar(255),
          Primary Key(owgu,owbw)
        ) {EG} COMMENT = '무게배송금액'
        """,
    };

    /// <summary>
    /// Access counterpart: decimal(18,3) becomes DOUBLE, int becomes INTEGER and varchar(n) becomes
    /// TEXT(n), and primary keys are named CONSTRAINTs. The statements have no COMMENT, DEFAULT,
    /// AFTER or IF NOT EXISTS clauses, so the new sang columns are simply appended in list order.
    /// </summary>
    public static readonly string[] Mdb = new[]
    {
        // 보강5-1: img_map
        """
        CREATE TABLE img_map (
          mcode INTEGER NOT NULL,
          mname TEXT(50),
          fname TEXT(255),
          fsz INTEGER,
          CONSTRAINT pk_img_map PRIMARY KEY (mcode)
        )
        """,

        // 보강5-2: location
        """
        CREATE TABLE location (
          bo TEXT(20) NOT NULL,
          mcode INTEGER,
          xx INTEGER,
          yy INTEGER,
          bg TEXT(255),
          CONSTRAINT pk_location PRIMARY KEY (bo)
        )
        """,

        // 첨부2: sang 컬럼 추가
        "ALTER TABLE sang ADD COLUMN bkx DOUBLE",
        "ALTER TABLE sang ADD COLUMN bky DOUBLE",
        "ALTER TABLE sang ADD COLUMN bkz DOUBLE",
        "ALTER TABLE sang ADD COLUMN bulk DOUBLE",
        "ALTER TABLE sang ADD COLUMN bper DOUBLE",
        "ALTER TABLE sang ADD COLUMN weight DOUBLE",

        // 첨부3: obox
        """
        CREATE TABLE obox (
          obn INTEGER NOT NULL,
          obname TEXT(40),
          obx DOUBLE,
          oby DOUBLE,
          obz DOUBLE,
          obulk DOUBLE,
          obg TEXT(255),
          CONSTRAINT pk_obox PRIMARY KEY (obn)
        )
        """,

        // 첨부4: ofee
        """
        CREATE TABLE ofee (
          sg1 TEXT(3) NOT NULL,
          obn INTEGER NOT NULL,
          ofname TEXT(40),
          ofgem DOUBLE,
          ofw DOUBLE,
          ofbg TEXT(255),
          CONSTRAINT pk_ofee PRIMARY KEY (sg1, obn)
        )
        """,

        // 첨부5: obw
        """
        CREATE TABLE obw (
          owgu INTEGER NOT NULL,
          owbw INTEGER NOT NULL,
          owgem DOUBLE,
          owbg TEXT(255),
          CONSTRAINT pk_obw PRIMARY KEY (owgu, owbw)
        )
        """,
    };
}
