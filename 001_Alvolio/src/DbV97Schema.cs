/*
 * Adds processing type, year and month columns to sangc and five columns to ord, including
 * separate product and delivery amounts. The MySQL and Access lists are parallel and run in the
 * same order.
 */
namespace Alvolio;

/// <summary>
/// V97 — sangc (재고 기초) 처리구분/년/월 추가 + ord (주문) old주문번호/코드/구분/금액 추가.
/// 추가 컬럼은 모두 nullable, 기본값 0(또는 빈 문자열) — 기존 row 영향 없음.
/// ord.o_bgem 은 배송부가금액을 상품금액(o_sgem)과 분리해 보관한다.
/// </summary>
public static class DbV97Schema
{
    /// <summary>
    /// Each column goes AFTER the one added just before it, starting from the existing cbg and bigo
    /// columns, so these statements must run in this order. Repeating a statement fails because the
    /// column already exists.
    /// </summary>
    public static readonly string[] MySQL = new[]
    {
        "ALTER TABLE sangc ADD cgu int(4) DEFAULT '0' COMMENT '처리구분' AFTER cbg",
        "ALTER TABLE sangc ADD cyy int(4) DEFAULT '0' COMMENT '처리년도(년)' AFTER cgu",
        "ALTER TABLE sangc ADD cmm int(4) DEFAULT '0' COMMENT '처리월(월)' AFTER cyy",
        "ALTER TABLE ord ADD o_xkey varchar(20) DEFAULT '' COMMENT 'old주문번호' AFTER bigo",
        "ALTER TABLE ord ADD o_pcode int(4) DEFAULT '0' COMMENT 'old코드' AFTER o_xkey",
        "ALTER TABLE ord ADD o_sgu int(4) DEFAULT '0' COMMENT '송상구분' AFTER o_pcode",
        "ALTER TABLE ord ADD o_sgem decimal(18,3) DEFAULT '0' COMMENT '상품금액' AFTER o_sgu",
        "ALTER TABLE ord ADD o_bgem decimal(18,3) DEFAULT '0' COMMENT '배송부가금액' AFTER o_sgem",
    };

    /// <summary>
    /// Access columns get no defaults, so existing rows read NULL where MySQL gives 0 or an empty
    /// string.
    /// </summary>
    public static readonly string[] Mdb = new[]
    {
        "ALTER TABLE sangc ADD COLUMN cgu INTEGER",
        "ALTER TABLE sangc ADD COLUMN cyy INTEGER",
        "ALTER TABLE sangc ADD COLUMN cmm INTEGER",
        "ALTER TABLE ord ADD COLUMN o_xkey TEXT(20)",
        "ALTER TABLE ord ADD COLUMN o_pcode INTEGER",
        "ALTER TABLE ord ADD COLUMN o_sgu INTEGER",
        "ALTER TABLE ord ADD COLUMN o_sgem DOUBLE",
        "ALTER TABLE ord ADD COLUMN o_bgem DOUBLE",
    };
}
