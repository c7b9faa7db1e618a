/*
 * Builds the ordered list of MySQL statements for one schema step each time it is called. The list
 * holds two composite indexes on mtig and tsan, the print layout tables from PrintFormNormSchema,
 * a per-product shipping fee table, product and customer category trees with their link tables,
 * role-based access tables, and two osp columns that are then filled from osan. There is no Access
 * list here. Order matters because the osp UPDATE needs the columns added just before it.
 */
using System.Collections.Generic;

namespace Alvolio;

/// <summary>
/// V98 마이그.
///
/// 묶음 구성:
///   1) mtig 복합 INDEX
///   2) tsan 복합 INDEX
///   3) printform/printform_item 신규 테이블 — PrintFormNormSchema.cs
///   4) 상품별 배송비·카테고리
///      - obfee: 상품별 (gcode, su, gem) 배송비 테이블
///      - sang_category: 상품 카테고리 신규 (다대다)
///      - gere_category: 거래처 카테고리 신규 (다대다)
///   5) 권한 RBAC 도입
///      - rbac_users/roles/user_roles/permissions/role_permissions
///      - rbac_user_perm_overrides (사용자별 권한 오버라이드)
///      - rbac_config (시스템 설정)
///   6) osp 주문번호/전표순서 컬럼 + osan 조인 이관 UPDATE
///
/// 카테고리·RBAC 테이블은 CREATE TABLE IF NOT EXISTS 로 작성한다.
/// </summary>
public static class DbV98Schema
{
    /// <summary>
    /// Because MyISAM enforces no foreign keys, deleting a category, role or user leaves its rows
    /// in the map, user-role, role-permission and override tables.
    /// </summary>
    private const string EG = "ENGINE=MyISAM DEFAULT CHARSET=utf8";

    /// <summary>
    /// Among the new tables only obfee uses plain CREATE TABLE, so a rerun stops there, while the
    /// IF NOT EXISTS tables are skipped. obfee keys on (scode, gcode, su), which gives one fee per
    /// product, group and quantity value. Category rows form trees through the nullable parent_id,
    /// which is indexed for child lookups. The map tables key on (item, cat_id), so each link
    /// exists only once, and nothing in the schema limits is_primary = 1 to one row per item.
    /// rbac_users allows one row per user_code, and the override table allows one GRANT or DENY per
    /// user and permission.
    /// </summary>
    public static string[] BuildMySQL()
    {
        // Under the leftmost-prefix rule, the mtig index also serves lookups on mgu alone or on
        // mgu and code, and the tsan index serves filters on mday alone or on mday and mgu. ADD
        // INDEX fails if an index with that name already exists.
        var core = new List<string>
        {
            // ── 1) 복합 INDEX 보충 ──
            "ALTER TABLE mtig ADD INDEX idx_mtig_mgu_code_mday_mkey (mgu, code, mday, mkey)",
            "ALTER TABLE tsan ADD INDEX idx_tsan_mday_mgu (mday, mgu)",

            // ── 2) 인쇄양식 신규 테이블 (PrintFormNormSchema 위임) ──
            // — 본 DbV98Schema.BuildMySQL() 안에서 PrintFormNormSchema.MySQL 도 함께 등록
        };
        // Placed after the indexes and before obfee, so the print tables are created next.
        // AddRange copies the entries into the list and leaves the shared static array unchanged.
        core.AddRange(PrintFormNormSchema.MySQL);

        // 배송비·카테고리·권한 신규 테이블은 V98 별도 추가
        core.AddRange(new[]
        {
            // ── 3) 상품별 배송비 (obfee) ──
            "CREATE TABLE obfee (" +
            "  scode int NOT NULL COMMENT '상품코드'," +
            "  gcode int NOT NULL COMMENT '배송그룹/택배사'," +
            "  su int NOT NULL COMMENT '수량 상한'," +
            "  gem decimal(18,3) NOT NULL COMMENT '배송비'," +
            "  bg varchar(100) COMMENT '비고'," +
            "  a_code int COMMENT '등록자'," +
            "  a_tm varchar(20) COMMENT '등록시각'," +
            "  u_code int COMMENT '수정자'," +
            "  u_tm varchar(20) COMMENT '수정시각'," +
            "  PRIMARY KEY (scode, gcode, su)," +
            "  INDEX ix_scode (scode)) " + EG + " COMMENT='상품별 사용자정의 운임표'",

            // ── 4) 상품 카테고리 (다대다) ──
            "CREATE TABLE IF NOT EXISTS sang_category (" +
            "  cat_id int AUTO_INCREMENT PRIMARY KEY COMMENT '카테고리 PK'," +
            "  cat_name varchar(100) NOT NULL COMMENT '카테고리 명'," +
            "  parent_id int COMMENT '자기 참조 (트리 부모)'," +
            "  cat_level tinyint NOT NULL DEFAULT 1 COMMENT '1=대/2=중/3=소'," +
            "  sort_order int DEFAULT 0 COMMENT '정렬 순번'," +
            "  enabled tinyint NOT NULL DEFAULT 1," +
            "  a_code int, a_tm varchar(20)," +
            "  u_code int, u_tm varchar(20)," +
            "  INDEX ix_parent (parent_id)," +
            "  INDEX ix_level (cat_level)) " + EG + " COMMENT='상품 카테고리 트리'",

            "CREATE TABLE IF NOT EXISTS sang_category_map (" +
            "  scode int NOT NULL COMMENT 'FK sang.code'," +
            "  cat_id int NOT NULL COMMENT 'FK sang_category'," +
            "  is_primary tinyint NOT NULL DEFAULT 0 COMMENT '0=보조/1=대표'," +
            "  a_code int, a_tm varchar(20)," +
            "  PRIMARY KEY (scode, cat_id)," +
            "  INDEX ix_cat (cat_id)) " + EG + " COMMENT='상품-카테고리 다대다'",

            // ── 5) 거래처 카테고리 (IF NOT EXISTS 보호) ──
            "CREATE TABLE IF NOT EXISTS gere_category (" +
            "  cat_id int AUTO_INCREMENT PRIMARY KEY," +
            "  cat_name varchar(100) NOT NULL," +
            "  parent_id int," +
            "  cat_level tinyint NOT NULL DEFAULT 1," +
            "  sort_order int DEFAULT 0," +
            "  enabled tinyint NOT NULL DEFAULT 1," +
            "  a_code int, a_tm varchar(20)," +
            "  u_code int, u_tm varchar(20)," +
            "  INDEX ix_parent (parent_id)," +
            "  INDEX ix_level (cat_level)) " + EG + " COMMENT='거래처 카테고리 트리'",

            "CREATE TABLE IF NOT EXISTS gere_category_map (" +
            "  code int NOT NULL COMMENT 'FK gere.code'," +
            "  cat_id int NOT NULL," +
            "  is_primary tinyint NOT NULL DEFAULT 0," +
            "  a_code int, a_tm varchar(20)," +
            "  PRIMARY KEY (code, cat_id)," +
            "  INDEX ix_cat (cat_id)) " + EG + " COMMENT='거래처-카테고리 다대다'",

            // ── 6) 권한 RBAC 신규 테이블 ──
            "CREATE TABLE IF NOT EXISTS rbac_users (" +
            "  user_id int AUTO_INCREMENT PRIMARY KEY," +
            "  user_code int NOT NULL COMMENT '사원코드 (PassDam)'," +
            "  name varchar(40) NOT NULL," +
            "  login_id varchar(40)," +
            "  pwd_hash varchar(255)," +
            "  is_master tinyint NOT NULL DEFAULT 0," +
            "  enabled tinyint NOT NULL DEFAULT 1," +
            "  a_tm varchar(20), u_tm varchar(20)," +
            "  UNIQUE KEY uk_user_code (user_code)) " + EG + " COMMENT='RBAC 사용자'",

            "CREATE TABLE IF NOT EXISTS rbac_roles (" +
            "  role_id int AUTO_INCREMENT PRIMARY KEY," +
            "  name varchar(40) NOT NULL," +
            "  description varchar(255)," +
            "  enabled tinyint NOT NULL DEFAULT 1," +
            "  a_tm varchar(20)," +
            "  UNIQUE KEY uk_name (name)) " + EG + " COMMENT='RBAC 역할'",

            "CREATE TABLE IF NOT EXISTS rbac_user_roles (" +
            "  user_id int NOT NULL," +
            "  role_id int NOT NULL," +
            "  a_tm varchar(20)," +
            "  PRIMARY KEY (user_id, role_id)," +
            "  INDEX ix_role (role_id)) " + EG + " COMMENT='사용자-역할'",

            "CREATE TABLE IF NOT EXISTS rbac_permissions (" +
            "  perm_id int AUTO_INCREMENT PRIMARY KEY," +
            "  code varchar(100) NOT NULL," +
            "  label varchar(100)," +
            "  category varchar(40)," +
            "  description varchar(255)," +
            "  enabled tinyint NOT NULL DEFAULT 1," +
            "  first_used_at varchar(20)," +
            "  last_seen_at varchar(20)," +
            "  UNIQUE KEY uk_code (code)," +
            "  INDEX ix_category (category)) " + EG + " COMMENT='RBAC 권한 카탈로그'",

            "CREATE TABLE IF NOT EXISTS rbac_role_permissions (" +
            "  role_id int NOT NULL," +
            "  perm_id int NOT NULL," +
            "  a_tm varchar(20)," +
            "  PRIMARY KEY (role_id, perm_id)," +
            "  INDEX ix_perm (perm_id)) " + EG + " COMMENT='역할-권한'",

            "CREATE TABLE IF NOT EXISTS rbac_user_perm_overrides (" +
            "  user_id int NOT NULL," +
            "  perm_id int NOT NULL," +
            "  effect tinyint NOT NULL COMMENT '1=GRANT/0=DENY'," +
            "  a_tm varchar(20)," +
            "  PRIMARY KEY (user_id, perm_id)," +
            "  INDEX ix_perm (perm_id)) " + EG + " COMMENT='사용자별 권한 오버라이드'",

            "CREATE TABLE IF NOT EXISTS rbac_config (" +
            "  cfg_key varchar(40) NOT NULL PRIMARY KEY," +
            "  cfg_value varchar(255)," +
            "  description varchar(255)," +
            "  u_tm varchar(20)) " + EG + " COMMENT='RBAC 시스템 설정'",

            // ── 7) osp 주문번호/전표순서 컬럼 ──
            "ALTER TABLE osp ADD xkey varchar(20) DEFAULT '' COMMENT '주문번호(ord.xkey)' AFTER sn",
            "ALTER TABLE osp ADD no1 int(6) DEFAULT '0' COMMENT '배송전표순서(ordbg.no1)' AFTER xkey",
            "ALTER TABLE osp ADD INDEX ix_osp_xkey (xkey, no1)",
            // osan 마스터(okey) 조인으로 xkey/no1 부여
            "UPDATE osp P INNER JOIN osan O ON P.okey = O.okey SET P.xkey = O.xkey, P.no1 = O.ock",
        });
        // The last three statements depend on their order: the osp columns must exist before the
        // UPDATE copies xkey and ock from the osan row with the same okey into xkey and no1. An
        // osp row with no matching osan row keeps '' and 0; for example, an osp row with okey 7
        // and no osan row with okey 7 stays ('', 0). ToArray returns a new array, so callers can
        // change it without affecting later calls.
        return core.ToArray();
    }
}
