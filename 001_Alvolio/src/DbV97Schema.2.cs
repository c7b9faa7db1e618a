/*
 * Adds three handling-period columns to sangc and five legacy-order and amount columns to ord,
 * given once as MySQL statements and once as Access statements in matching order.
 */
namespace Alvolio;

/// <summary>V97 스키마 DDL — 첨부1 (MySQL) / 첨부2 (MDB) / 보강6 통합</summary>
public static class DbV97Schema
{
    /// <summary>
    /// Positions chain through AFTER: cgu follows cbg, cyy follows cgu and cmm follows cyy, and the
    /// ord columns follow bigo in sequence. Each group must therefore run in the listed order.
    /// </summary>
    public static readonly string[] MySQL = new[]
    {
        // 보강6-1: sangc 테이블 3개 컬럼 추가 (cbg 다음)
        """
        ALTER TABLE sangc ADD cgu int(4) DEFAULT '0' COMMENT '처리구분' AFTER cbg
        """,
        """
        ALTER TABLE sangc ADD cyy int(4) DEFAULT '0' COMMENT '처리년도(년)' AFTER cgu
        """,
        """
        ALTER TABLE sangc ADD cmm int(4) DEFAULT '0' COMMENT '처리월(월)' AFTER cyy
        """,

        // 첨부1: ord 5 컬럼 추가
        """
        ALTER TABLE ord ADD o_xkey varchar(20) DEFAULT '' COMMENT 'old주문번호' AFTER bigo
        """,
        """
        ALTER TABLE ord ADD o_pcode int(4) DEFAULT '0' COMMENT 'old코드' AFTER o_xkey
        """,
        """
        ALTER TABLE ord ADD o_sgu int(4) DEFAULT '0' COMMENT '송상구분' AFTER o_pcode
        """,
        """
        ALTER TABLE ord ADD o_sgem decimal(18,3) DEFAULT '0' COMMENT '상품금액' AFTER o_sgu
        """,
        """
        ALTER TABLE ord ADD o_bgem decimal(18,3) DEFAULT '0' COMMENT '배송부가금액' AFTER o_sgem
        """,
    };

    /// <summary>
    /// Same columns in the same order for Access, with DOUBLE for decimals and no defaults or
    /// column placement.
    /// </summary>
    public static readonly string[] Mdb = new[]
    {
        // 보강6-1: sangc 컬럼 추가
        "ALTER TABLE sangc ADD COLUMN cgu INTEGER",
        "ALTER TABLE sangc ADD COLUMN cyy INTEGER",
        "ALTER TABLE sangc ADD COLUMN cmm INTEGER",

        // 첨부2: ord 컬럼 추가
        "ALTER TABLE ord ADD COLUMN o_xkey TEXT(20)",
        "ALTER TABLE ord ADD COLUMN o_pcode INTEGER",
        "ALTER TABLE ord ADD COLUMN o_sgu INTEGER",
        "ALTER TABLE ord ADD COLUMN o_sgem DOUBLE",
        "ALTER TABLE ord ADD COLUMN o_bgem DOUBLE",
    };
}
