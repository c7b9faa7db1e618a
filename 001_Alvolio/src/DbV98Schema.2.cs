/*
 * Builds the V98 step for MySQL only, as an ordered list of statements. The list holds two search
 * indexes, the printform tables pulled in from PrintFormNormSchema.MySQL, a per-product fee table,
 * and product and customer category trees with their many-to-many maps. It ends with seven RBAC
 * tables and the split of osp by order number, plus a backfill. Unlike the other schema classes
 * this is a method, so every call builds a new array. Statement order carries dependencies, most
 * clearly in the osp block at the end.
 */
namespace Alvolio;

/// <summary>
/// V98 스키마 DDL (MySQL 전용)
/// - 검색 성능 인덱스 (mtig · tsan)
/// - printform 정규화
/// - obfee 상품별 사용자정의 운임표
/// - 상품/거래처 카테고리 트리
/// - RBAC 테이블
/// - osp 운송장 분리 (xkey · no1)
/// </summary>
public static class DbV98Schema
{
    /// <summary>
    /// Engine and charset clause interpolated into the CREATE statements built below.
    /// PrintFormNormSchema's tables use that class's own Engine constant instead.
    /// </summary>
    private const string EG = "ENGINE=MyISAM DEFAULT CHARSET=utf8";

    /// <summary>MySQL 전용 DDL 목록</summary>
    public static string[] BuildMySQL()
    {
        // Statements run in the order they are added here, so a step that relies on an earlier
        // one, such as the osp index and backfill, must stay after it.
        var list = new System.Collections.Generic.List<string>();

        // ⓐ 검색 성능 인덱스
        list.Add($"ALTER TABLE mtig ADD INDEX idx_mtig_mgu_code_mday_mkey (mgu, code, mday, mkey)");
        // By the leftmost-prefix rule, each composite index serves lookups on its leading columns.
        // The mtig index filters on mgu, then code, then mday; this tsan index serves mday alone,
        // or mday with mgu.
        list.Add($"ALTER TABLE tsan ADD INDEX idx_tsan_mday_mgu (mday, mgu)");

        // ⓑ printform 정규화 (option B) — schema만
        list.AddRange(PrintFormNormSchema.MySQL);

        // ⓒ obfee — 상품별 사용자정의 운임표
        list.Add($"""
        CREATE TABLE obfee (
          scode int NOT NULL COMMENT '상품코드',
          gcode int NOT NULL COMMENT '배송그룹/택배사',
          su int NOT NULL COMMENT '수량 상한',
          gem decimal(18,3) NOT NULL COMMENT '배송비',
          bg varchar(100) COMMENT '비고',
          a_code int COMMENT '등록자',
          a_tm varchar(20) COMMENT '등록시각',
          u_code int COMMENT '수정자',
          u_tm varchar(20) COMMENT '수정시각',
          PRIMARY KEY (scode, gcode, su),
          INDEX ix_scode (scode)
        ) {EG} COMMENT='상품별 사용자정의 운임표'
        """);

        // ⓓ sang_category — 상품 카테고리 트리
        list.Add($"""
        CREATE TABLE IF NOT EXISTS sang_category (
          cat_id int AUTO_INCREMENT PRIMARY KEY COMMENT '카테고리 PK',
          cat_name varchar(100) NOT NULL COMMENT '카테고리 명',
          parent_id int COMMENT '자기 참조 (트리 부모)',
          cat_level tinyint NOT NULL DEFAULT 1 COMMENT '1=대/2=중/3=소',
          sort_order int DEFAULT 0 COMMENT '정렬 순번',
          enabled tinyint NOT NULL DEFAULT 1,
          a_code int, a_tm varchar(20),
          u_code int, u_tm varchar(20),
          INDEX ix_parent (parent_id),
          INDEX ix_level (cat_level)
        ) {EG} COMMENT='상품 카테고리 트리'
        """);

        // The composite primary key allows each product–category pair only once. Because that key
        // leads with scode, the separate ix_cat index is what serves lookups from a category to
        // its products. is_primary defaults to 0 for each pair.
        list.Add($"""
        CREATE TABLE IF NOT EXISTS sang_category_map (
          scode int NOT NULL COMMENT 'FK sang.code',
          cat_id int NOT NULL COMMENT 'FK sang_category',
          is_primary tinyint NOT NULL DEFAULT 0 COMMENT '0=보조/1=대표',
          a_code int, a_tm varchar(20),
          PRIMARY KEY (scode, cat_id),
          INDEX ix_cat (cat_id)
        ) {EG} COMMENT='상품-카테고리 다대다'
        """);

        // ⓔ gere_category — 거래처 카테고리 트리
        list.Add($"""
        CREATE TABLE IF NOT EXISTS gere_category (
          cat_id int AUTO_INCREMENT PRIMARY KEY,
          cat_name varchar(100) NOT NULL,
          parent_id int,
          cat_level tinyint NOT NULL DEFAULT 1,
          sort_order int DEFAULT 0,
          enabled tinyint NOT NULL DEFAULT 1,
          a_code int, a_tm varchar(20),
          u_code int, u_tm varchar(20),
          INDEX ix_parent (parent_id),
          INDEX ix_level (cat_level)
        ) {EG} COMMENT='거래처 카테고리 트리'
        """);

        // Same shape as sang_category_map, keyed by customer code instead of product code, with
        // ix_cat serving category-first lookups.
        list.Add($"""
        CREATE TABLE IF NOT EXISTS gere_category_map (
          code int NOT NULL COMMENT 'FK gere.code',
          cat_id int NOT NULL,
          is_primary tinyint NOT NULL DEFAULT 0,
          a_code int, a_tm varchar(20),
          PRIMARY KEY (code, cat_id),
          INDEX ix_cat (cat_id)
        ) {EG} COMMENT='거래처-카테고리 다대다'
        """);

        // ⓕ RBAC — users · roles · user_roles · permissions · role_permissions · user_perm_overrides · config
        list.Add($"""
        CREATE TABLE IF NOT EXISTS rbac_users (
          user_id int AUTO_INCREMENT PRIMARY KEY,
          user_code int NOT NULL COMMENT '사원코드 (PassDam)',
          name varchar(40) NOT NULL,
          login_id varchar(40),
          pwd_hash varchar(255),
          is_master tinyint NOT NULL DEFAULT 0,
          enabled tinyint NOT NULL DEFAULT 1,
          a_tm varchar(20), u_tm varchar(20),
          UNIQUE KEY uk_user_code (user_code)
        ) {EG} COMMENT='RBAC 사용자'
        """);

        // uk_name makes role names unique, so inserting a second role with an existing name is
        // rejected.
        list.Add($"""
        CREATE TABLE IF NOT EXISTS rbac_roles (
          role_id int AUTO_INCREMENT PRIMARY KEY,
          name varchar(40) NOT NULL,
          description varchar(255),
          enabled tinyint NOT NULL DEFAULT 1,
          a_tm varchar(20),
          UNIQUE KEY uk_name (name)
        ) {EG} COMMENT='RBAC 역할'
        """);

        // The (user_id, role_id) key lets a user hold a given role only once, and ix_role covers
        // finding every user with a given role.
        list.Add($"""
        CREATE TABLE IF NOT EXISTS rbac_user_roles (
          user_id int NOT NULL,
          role_id int NOT NULL,
          a_tm varchar(20),
          PRIMARY KEY (user_id, role_id),
          INDEX ix_role (role_id)
        ) {EG} COMMENT='사용자-역할'
        """);

        // Permissions are identified by their unique text code, while the perm_id surrogate is
        // what the role and override tables reference. Timestamps here, as elsewhere in this list,
        // are varchar(20) text rather than date types.
        list.Add($"""
        CREATE TABLE IF NOT EXISTS rbac_permissions (
          perm_id int AUTO_INCREMENT PRIMARY KEY,
          code varchar(100) NOT NULL,
          label varchar(100),
          category varchar(40),
          description varchar(255),
          enabled tinyint NOT NULL DEFAULT 1,
          first_used_at varchar(20),
          last_seen_at varchar(20),
          UNIQUE KEY uk_code (code),
          INDEX ix_category (category)
        ) {EG} COMMENT='RBAC 권한 카탈로그'
        """);

        // Links roles to permissions once per pair, with ix_perm for permission-first lookups.
        list.Add($"""
        CREATE TABLE IF NOT EXISTS rbac_role_permissions (
          role_id int NOT NULL,
          perm_id int NOT NULL,
          a_tm varchar(20),
          PRIMARY KEY (role_id, perm_id),
          INDEX ix_perm (perm_id)
        ) {EG} COMMENT='역할-권한'
        """);

        // Holds at most one override row per user and permission, since the two together form the
        // key. effect records the direction as 1 or 0, per its column comment.
        list.Add($"""
        CREATE TABLE IF NOT EXISTS rbac_user_perm_overrides (
          user_id int NOT NULL,
          perm_id int NOT NULL,
          effect tinyint NOT NULL COMMENT '1=GRANT/0=DENY',
          a_tm varchar(20),
          PRIMARY KEY (user_id, perm_id),
          INDEX ix_perm (perm_id)
        ) {EG} COMMENT='사용자별 권한 오버라이드'
        """);

        // Key-value settings table; cfg_key is the primary key, so each setting appears once.
        list.Add($"""
        CREATE TABLE IF NOT EXISTS rbac_config (
          cfg_key varchar(40) NOT NULL PRIMARY KEY,
          cfg_value varchar(255),
          description varchar(255),
          u_tm varchar(20)
        ) {EG} COMMENT='RBAC 시스템 설정'
        """);

        // ⓖ osp 운송장 분리 (보강10) — (xkey, 전표순서) + 입력순 no1
        list.Add(
            "ALTER TABLE osp ADD xkey varchar(20) DEFAULT '' COMMENT '주문번호(ord.xkey)' AFTER sn");
        // no1 is placed AFTER xkey, so this statement needs the previous ADD to have run.
        list.Add(
            "ALTER TABLE osp ADD no1 int(6) DEFAULT '0' COMMENT '배송전표순서(ordbg.no1)' AFTER xkey");
        // Indexes (xkey, no1) so the rows of one order can be found and read in slip order; the
        // statement needs both new columns to exist.
        list.Add($"ALTER TABLE osp ADD INDEX ix_osp_xkey (xkey, no1)");
        // Backfills existing osp rows: each row whose okey matches an osan row gets that row's
        // xkey, and its ock as no1. Rows with no match keep the ADD defaults, '' and 0. This must
        // run after both ADDs, and it uses MySQL's multi-table UPDATE … JOIN form.
        list.Add(
            "UPDATE osp P INNER JOIN osan O "
            + "ON P.okey = O.okey SET P.xkey = O.xkey, P.no1 = O.ock");

        // Copies the accumulated statements into a new array for the caller.
        return list.ToArray();
    }
}
