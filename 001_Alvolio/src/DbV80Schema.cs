namespace Alvolio;

// v80: gere.juso/bjuso 길이 확장(200자), sang.jeg 숫자형 전환.
public static class DbV80Schema
{
    // MySQL 방언
    public static readonly string[] MySQL = new string[] {
@"ALTER TABLE gere CHANGE juso juso varchar(200) COMMENT '주소'",
@"ALTER TABLE gere CHANGE bjuso bjuso varchar(200) COMMENT '사업장주소'",
@"ALTER TABLE sang CHANGE jeg jeg decimal(18,3) DEFAULT '0' COMMENT '재고'",
@"UPDATE sang SET jeg = 0 WHERE jeg IS NULL",
    };

    // Access(Jet) 방언
    public static readonly string[] Mdb = new string[] {
@"ALTER TABLE gere ALTER COLUMN juso TEXT(200)",
@"ALTER TABLE gere ALTER COLUMN bjuso TEXT(200)",
@"ALTER TABLE sang ALTER COLUMN jeg DOUBLE",
@"UPDATE sang SET jeg = 0 WHERE jeg IS NULL",
    };
}
