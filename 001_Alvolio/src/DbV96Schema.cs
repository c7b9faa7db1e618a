/*
 * Lists the schema steps that add map images, warehouse locations, six package measurement columns
 * on sang, and box, box-fee and weight-fee tables, once as MySQL statements and once as Access
 * statements. The two arrays hold the same eleven steps in the same order, so a change to one
 * belongs in the other too. Only the MySQL CREATE statements skip tables that already exist; every
 * ALTER and every Access statement expects its table or column to be absent.
 */
namespace Alvolio;

/// <summary>
/// V96 마이그 — 맵이미지(img_map)·위치(location) + 배송비 시스템
/// (sang 부피/포장 컬럼·obox·ofee·obw).
/// MySQL 쪽 CREATE 는 CREATE TABLE IF NOT EXISTS 로 작성한다.
/// </summary>
public static class DbV96Schema
{
    /// <summary>
    /// MyISAM enforces no foreign keys and has no transactions, so location.mcode and ofee.obn
    /// match img_map and obox only by value, and a step that fails leaves the earlier steps
    /// applied.
    /// </summary>
    private const string EG = "ENGINE=MyISAM DEFAULT CHARSET=utf8";

    /// <summary>
    /// The sang columns chain with AFTER, starting at an existing gvat column, so they must run in
    /// array order. MySQL converts the quoted defaults to numbers and fills existing sang rows with
    /// them, so bper reads 1 and the others read 0. The composite keys allow one ofee row per (sg1,
    /// obn) pair and one obw row per (owgu, owbw) pair.
    /// </summary>
    public static readonly string[] MySQL = new[]
    {
        // 맵이미지 — mcode 키, 이미지는 fname 으로 별도 보관
        "CREATE TABLE IF NOT EXISTS img_map (" +
        "  mcode int(11) NOT NULL DEFAULT '0' COMMENT '맵코드'," +
        "  mname varchar(50) COMMENT '맵이름'," +
        "fname varchar(255) COMMENT '파일명'," +
        "fsz int(11) DEFAULT '0' COMMENT '용량'," +
        "  Primary Key(mcode)) " + EG + " COMMENT = '맵이미지'",

        // 위치 — 창고 위치 좌표
        "CREATE TABLE IF NOT EXISTS location (" +
        "  bo varchar(20) NOT NULL DEFAULT '' COMMENT '창고위치'," +
        "  mcode int(11) DEFAULT '0' COMMENT '맵코드'," +
        "  xx int(11) DEFAULT '0' COMMENT 'xx'," +
        "yy int(11) DEFAULT '0' COMMENT 'yy'," +
        "  bg varchar(255) COMMENT '비고'," +
        "  Primary Key(bo)) " + EG + " COMMENT = '위치'",

        // sang 부피/포장 컬럼
        "ALTER TABLE sang ADD bkx decimal(18,3) DEFAULT '0' COMMENT '가로x' AFTER gvat",
        "ALTER TABLE sang ADD bky decimal(18,3) DEFAULT '0' COMMENT '세로y' AFTER bkx",
        "ALTER TABLE sang ADD bkz decimal(18,3) DEFAULT '0' COMMENT '높이z' AFTER bky",
        "ALTER TABLE sang ADD bulk decimal(18,3) DEFAULT '0' COMMENT '부피' AFTER bkz",
        "ALTER TABLE sang ADD bper decimal(18,3) DEFAULT '1' COMMENT '포장비율' AFTER bulk",
        "ALTER TABLE sang ADD weight decimal(18,3) DEFAULT '0' COMMENT '무게' AFTER bper",

        // 박스크기
        "CREATE TABLE IF NOT EXISTS obox (" +
        "  obn int(5) NOT NULL DEFAULT '0' COMMENT '순번'," +
        "obname varchar(40) COMMENT '명칭'," +
        "  obx decimal(18,3) DEFAULT '0',oby decimal(18,3) DEFAULT '0',obz decimal(18,3) DEFAULT '0'," +
        "  obulk decimal(18,3) DEFAULT '0',obg varchar(255) COMMENT '비고'," +
        "  Primary Key(obn)) " + EG + " COMMENT = '박스크기'",

        // 상품구분1별 박스배송비 (복합 PK = sg1+obn)
        "CREATE TABLE IF NOT EXISTS ofee (" +
        "  sg1 varchar(3) NOT NULL DEFAULT '' COMMENT '상품구분1'," +
        "  obn int(5) NOT NULL DEFAULT '0' COMMENT '순번'," +
        "  ofname varchar(40),ofgem decimal(18,3) DEFAULT '0',ofw decimal(18,3) DEFAULT '0',ofbg varchar(255)," +
        "  Primary Key(sg1,obn)) " + EG + " COMMENT = '박스배송비'",

        // 무게대별 배송금액 (owgu 그룹 + owbw 무게단위, PK 복합)
        "CREATE TABLE IF NOT EXISTS obw (" +
        "  owgu int(5) NOT NULL DEFAULT '0' COMMENT '구분'," +
        "owbw int(11) NOT NULL DEFAULT '0' COMMENT '무게'," +
        "  owgem decimal(18,3) DEFAULT '0',owbg varchar(255)," +
        "  Primary Key(owgu,owbw)) " + EG + " COMMENT = '무게배송금액'",
    };

    /// <summary>
    /// There are no DEFAULT clauses here, so existing sang rows read NULL in the six new columns
    /// where MySQL gives 0 or 1, and DECIMAL(18,3) becomes DOUBLE. Plain CREATE TABLE fails on a
    /// table that already exists.
    /// </summary>
    public static readonly string[] Mdb = new[]
    {
        "CREATE TABLE img_map (" +
        "  mcode INTEGER NOT NULL, mname TEXT(50), fname TEXT(255), fsz INTEGER, " +
        " CONSTRAINT pk_img_map PRIMARY KEY (mcode))",

        "CREATE TABLE location (" +
        "  bo TEXT(20) NOT NULL, mcode INTEGER, xx INTEGER, yy INTEGER, bg TEXT(255), " +
        " CONSTRAINT pk_location PRIMARY KEY (bo))",

        "ALTER TABLE sang ADD COLUMN bkx DOUBLE",
        "ALTER TABLE sang ADD COLUMN bky DOUBLE",
        "ALTER TABLE sang ADD COLUMN bkz DOUBLE",
        "ALTER TABLE sang ADD COLUMN bulk DOUBLE",
        "ALTER TABLE sang ADD COLUMN bper DOUBLE",
        "ALTER TABLE sang ADD COLUMN weight DOUBLE",

        "CREATE TABLE obox (" +
        "  obn INTEGER NOT NULL, obname TEXT(40), " +
        " obx DOUBLE, oby DOUBLE, obz DOUBLE, obulk DOUBLE, obg TEXT(255), " +
        " CONSTRAINT pk_obox PRIMARY KEY (obn))",

        "CREATE TABLE ofee (" +
        "  sg1 TEXT(3) NOT NULL, obn INTEGER NOT NULL, " +
        " ofname TEXT(40), ofgem DOUBLE, ofw DOUBLE, ofbg TEXT(255), " +
        " CONSTRAINT pk_ofee PRIMARY KEY (sg1, obn))",

        "CREATE TABLE obw (" +
        "  owgu INTEGER NOT NULL, owbw INTEGER NOT NULL, " +
        " owgem DOUBLE, owbg TEXT(255), " +
        " CONSTRAINT pk_obw PRIMARY KEY (owgu, owbw))",
    };
}
