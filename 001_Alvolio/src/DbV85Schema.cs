/*
 * Holds one migration as two statement arrays, MySQL and Access (Jet), whose entries match one to
 * one in the same order. Each first rewrites mtig.igub from '2' to '4', then adds gere's GPS
 * columns and userpass's flag columns.
 */
namespace Alvolio;

// v85: mtig.igub '2' → '4' 정제, gere GPS 컬럼과 userpass 웹/모바일 사용 컬럼 추가 DDL.
public static class DbV85Schema
{
    /// <summary>
    /// The last UPDATE must stay after the ADDs, since it writes the columns they create; having no
    /// WHERE, it sets every userpass row to pc='1' and web, mob and tab to '0'.
    /// </summary>
    public static readonly string[] MySQL = new string[] {
"UPDATE mtig SET igub = '4' WHERE igub = '2'",
@"ALTER TABLE gere ADD gps_gu int(4) DEFAULT '0' COMMENT 'gps사용 0-미사용'",
@"ALTER TABLE gere ADD gps_x decimal(18,12) DEFAULT '0' COMMENT 'gps x좌'",
@"ALTER TABLE gere ADD gps_y decimal(18,12) DEFAULT '0' COMMENT 'gps y좌'",
@"ALTER TABLE userpass ADD wid varchar(255) DEFAULT '' COMMENT 'webid'",
@"ALTER TABLE userpass ADD wpw varchar(255) DEFAULT '' COMMENT 'webpw'",
@"ALTER TABLE userpass ADD pc varchar(1) DEFAULT '0' COMMENT '프로그램사용'",
@"ALTER TABLE userpass ADD web varchar(1) DEFAULT '0' COMMENT '웹사용'",
@"ALTER TABLE userpass ADD mob varchar(1) DEFAULT '0' COMMENT '모바일사용'",
@"ALTER TABLE userpass ADD tab varchar(1) DEFAULT '0' COMMENT '단말사용'",
@"UPDATE userpass SET pc='1',web='0',mob='0',tab='0'",
    };

    // Access(Jet) 방언 — MySQL 과 동일 순서.
    public static readonly string[] Mdb = new string[] {
"UPDATE mtig SET igub = '4' WHERE igub = '2'",
"ALTER TABLE gere ADD COLUMN gps_gu INTEGER",
"ALTER TABLE gere ADD COLUMN gps_x DOUBLE",
"ALTER TABLE gere ADD COLUMN gps_y DOUBLE",
"ALTER TABLE userpass ADD COLUMN wid TEXT(255)",
"ALTER TABLE userpass ADD COLUMN wpw TEXT(255)",
"ALTER TABLE userpass ADD COLUMN pc TEXT(1)",
"ALTER TABLE userpass ADD COLUMN web TEXT(1)",
"ALTER TABLE userpass ADD COLUMN mob TEXT(1)",
"ALTER TABLE userpass ADD COLUMN tab TEXT(1)",
"UPDATE userpass SET pc='1', web='0', mob='0', tab='0'",
    };
}
