/*
 * Holds the worker-assignment schema step as two parallel statement lists, one for MySQL and one
 * for Access, each meant to run in array order. Both lists add order-level columns to ordbg
 * (complexity band, snapshot counts, assigned worker, numbering and who/when stamps). They also
 * add skill, work_rate and wstate to rbac_users, create and seed dist_matrix keyed on (skill, cx),
 * and create worker_gcode keyed on (user_code, gcode). On MySQL the rbac_users ALTERs need the
 * table that DbV98Schema.BuildMySQL creates, and the CREATE statements take their engine clause
 * from PrintFormNormSchema.Engine.
 */
namespace Alvolio;

/// <summary>
/// V100 스키마 DDL — 작업자배분
/// - ordbg 11 컬럼 ADD (cx · pcnt · qsum · wcode · pno · a_code · a_tm · u_code · u_tm · p_code · p_tm)
/// - dist_matrix 생성 + 시드 (30행, MySQL)
/// - rbac_users 3 컬럼 ADD (skill · work_rate · wstate)
/// - worker_gcode 신규 (작업자별 담당택배사)
/// </summary>
public static class DbV100Schema
{
    /// <summary>
    /// Each column gets its own ALTER, so the ADDs run as separate statements. Reapplying the
    /// dist_matrix steps is absorbed: CREATE TABLE IF NOT EXISTS skips an existing table, and
    /// INSERT IGNORE drops any row whose (skill, cx) key is already present. The seed has 30 rows,
    /// pairing skill 1–9 with cx 1–5, and every skill's rates add up to 100. Skill 2, for example,
    /// gives 10+10+10+40+30 = 100. Skill 1 has rows only for cx 3–5, and skill 9 only for cx 1–2.
    /// Existing users pick up the ADD defaults 9, 100 and 0.
    /// </summary>
    public static readonly string[] MySQL = new[]
    {
        // ordbg 11 컬럼 ADD (각 ADD 독립)
        "ALTER TABLE ordbg ADD cx int(2) DEFAULT '0' COMMENT '복잡도구간(osp상품건수 1~5)'",
        "ALTER TABLE ordbg ADD pcnt int(6) DEFAULT '0' COMMENT '상품건수 스냅샷'",
        "ALTER TABLE ordbg ADD qsum decimal(18,3) DEFAULT '0' COMMENT '수량합계 스냅샷'",
        "ALTER TABLE ordbg ADD wcode int(6) DEFAULT '0' COMMENT '배정작업자코드'",
        "ALTER TABLE ordbg ADD pno int(6) DEFAULT '0' COMMENT '송장넘버링'",
        "ALTER TABLE ordbg ADD a_code int(6) DEFAULT '0' COMMENT '등록자'",
        "ALTER TABLE ordbg ADD a_tm varchar(80) DEFAULT '' COMMENT '등록시각'",
        "ALTER TABLE ordbg ADD u_code int(6) DEFAULT '0' COMMENT '수정자'",
        "ALTER TABLE ordbg ADD u_tm varchar(80) DEFAULT '' COMMENT '수정시각'",
        "ALTER TABLE ordbg ADD p_code int(6) DEFAULT '0' COMMENT '포장완료자'",
        "ALTER TABLE ordbg ADD p_tm varchar(80) DEFAULT '' COMMENT '포장완료시각'",

        // dist_matrix CREATE + INSERT (30행 시드 — 불변값)
        $"""
        CREATE TABLE IF NOT EXISTS dist_matrix (
          skill int(2) NOT NULL DEFAULT '0',
          cx int(2) NOT NULL DEFAULT '0',
          rate int(4) DEFAULT '0',
          PRIMARY KEY(skill,cx)
        ) {PrintFormNormSchema.Engine} COMMENT='숙련도×복잡도 배분매트릭스'
        """.Trim(),

        // 시드 데이터 (불변값)
        $"""
        INSERT IGNORE INTO dist_matrix (skill,cx,rate) VALUES
          (1,3,10),(1,4,40),(1,5,50),(2,1,10),(2,2,10),(2,3,10),(2,4,40),(2,5,30),
          (3,1,20),(3,2,20),(3,3,20),(3,4,20),(3,5,20),(4,1,30),(4,2,30),(4,3,30),(4,4,10),
          (5,1,40),(5,2,30),(5,3,30),(6,1,50),(6,2,30),(6,3,20),(7,1,60),(7,2,30),(7,3,10),
          (8,1,70),(8,2,30),(9,1,80),(9,2,20)
        """.Trim(),

        // rbac_users 3 컬럼 ADD
        "ALTER TABLE rbac_users ADD skill int(2) DEFAULT '9' COMMENT '숙련도(값 작을수록 고숙련·9=신입 기본)'",
        "ALTER TABLE rbac_users ADD work_rate int(4) DEFAULT '100' COMMENT '배정비율%(50/80/100/120)'",
        "ALTER TABLE rbac_users ADD wstate int(2) DEFAULT '0' COMMENT '근무상태(0출근/1휴무/2교육/3제한)'",

        // worker_gcode 테이블 CREATE (작업자별 담당택배사)
        $"""
        CREATE TABLE IF NOT EXISTS worker_gcode (
          user_code int(6) NOT NULL DEFAULT '0' COMMENT '작업자코드(rbac_users.user_code)',
          gcode varchar(3) NOT NULL DEFAULT '' COMMENT '담당택배사(101/102/201/211/221/301/302/400)',
          PRIMARY KEY(user_code, gcode)
        ) {PrintFormNormSchema.Engine} COMMENT='작업자별 담당택배사'
        """.Trim(),
    };

    /// <summary>
    /// Access takes no multi-row VALUES, so the dist_matrix seed is one INSERT per row. skill, work_rate
    /// and wstate have no defaults, so existing users are set to 9, 100 and 0 after the ADD.
    /// </summary>
    public static readonly string[] Mdb = new[]
    {
        // ordbg 11 컬럼 ADD (MDB)
        "ALTER TABLE ordbg ADD COLUMN cx INTEGER",
        "ALTER TABLE ordbg ADD COLUMN pcnt INTEGER",
        "ALTER TABLE ordbg ADD COLUMN qsum DOUBLE",
        "ALTER TABLE ordbg ADD COLUMN wcode INTEGER",
        "ALTER TABLE ordbg ADD COLUMN pno INTEGER",
        "ALTER TABLE ordbg ADD COLUMN a_code INTEGER",
        "ALTER TABLE ordbg ADD COLUMN a_tm TEXT(80)",
        "ALTER TABLE ordbg ADD COLUMN u_code INTEGER",
        "ALTER TABLE ordbg ADD COLUMN u_tm TEXT(80)",
        "ALTER TABLE ordbg ADD COLUMN p_code INTEGER",
        "ALTER TABLE ordbg ADD COLUMN p_tm TEXT(80)",

        // dist_matrix CREATE (MDB)
        """
        CREATE TABLE dist_matrix (
          skill INTEGER NOT NULL,
          cx INTEGER NOT NULL,
          rate INTEGER,
          CONSTRAINT pk_dist_matrix PRIMARY KEY (skill, cx)
        )
        """.Trim(),

        // 시드 데이터 (MDB, 행별 INSERT)
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (1,3,10)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (1,4,40)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (1,5,50)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (2,1,10)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (2,2,10)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (2,3,10)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (2,4,40)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (2,5,30)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (3,1,20)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (3,2,20)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (3,3,20)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (3,4,20)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (3,5,20)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (4,1,30)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (4,2,30)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (4,3,30)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (4,4,10)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (5,1,40)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (5,2,30)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (5,3,30)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (6,1,50)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (6,2,30)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (6,3,20)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (7,1,60)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (7,2,30)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (7,3,10)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (8,1,70)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (8,2,30)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (9,1,80)",
        "INSERT INTO dist_matrix (skill,cx,rate) VALUES (9,2,20)",

        // rbac_users 3 컬럼 ADD (MDB)
        "ALTER TABLE rbac_users ADD COLUMN skill INTEGER",
        "ALTER TABLE rbac_users ADD COLUMN work_rate INTEGER",
        "ALTER TABLE rbac_users ADD COLUMN wstate INTEGER",
        "UPDATE rbac_users SET skill = 9 WHERE skill IS NULL",
        "UPDATE rbac_users SET work_rate = 100 WHERE work_rate IS NULL",
        "UPDATE rbac_users SET wstate = 0 WHERE wstate IS NULL",

        // worker_gcode CREATE (MDB)
        """
        CREATE TABLE worker_gcode (
          user_code INTEGER NOT NULL,
          gcode TEXT(3) NOT NULL,
          CONSTRAINT pk_worker_gcode PRIMARY KEY (user_code, gcode)
        )
        """.Trim(),
    };
}
