namespace Alvolio;

// v81: 추가/수정 사용자·시각(a_code a_tm u_code u_tm) 컬럼 추가,
// 전표 계열 테이블에는 인쇄 사용자·시각(p_code p_tm) 컬럼도 추가.
//
// 방언별 산출 규칙:
//   MySQL — ALTER TABLE {표} ADD {col} {타입} DEFAULT ... COMMENT '{설명}'
//   Access — ALTER TABLE {표} ADD COLUMN {col} {타입}
public static class DbV81Schema
{
    // 6컬럼(a/u/p 사용자+시각) — mtig/kenf/jumu/tvat/tva/jepoh
    static readonly string[] _tables3 = new string[] { "mtig", "kenf", "jumu", "tvat", "tva", "jepoh" };
    // 4컬럼(a/u 사용자+시각) — gere/sang/ser/userpass
    static readonly string[] _tables2 = new string[] { "gere", "sang", "ser", "userpass" };

    /// <summary>MySQL 방언 — 6컬럼 6표 → 4컬럼 4표 순서.</summary>
    public static string[] BuildMySQL()
    {
        // Statements run in list order. Every _tables3 table gets its six columns before any
        // _tables2 table gets four, giving 6×6 = 36 then 4×4 = 16, 52 statements in all.
        var L = new System.Collections.Generic.List<string>();
        foreach (var tb in _tables3)
        {
            // Each ADD has no existence guard, so running the list again on an upgraded table
            // fails on the duplicate column.
            L.Add("ALTER TABLE " + tb + " ADD a_code int(4) DEFAULT '0' COMMENT '추가사용자'");
            L.Add("ALTER TABLE " + tb + " ADD a_tm varchar(80) DEFAULT '' COMMENT '추가시각'");
            L.Add("ALTER TABLE " + tb + " ADD u_code int(4) DEFAULT '0' COMMENT '수정사용자'");
            L.Add("ALTER TABLE " + tb + " ADD u_tm varchar(80) DEFAULT '' COMMENT '수정시각'");
            L.Add("ALTER TABLE " + tb + " ADD p_code int(4) DEFAULT '0' COMMENT '인쇄사용자'");
            // Only the _tables3 tables receive the print user and time columns. The _tables2
            // tables never get p_code or p_tm.
            L.Add("ALTER TABLE " + tb + " ADD p_tm varchar(80) DEFAULT '' COMMENT '인쇄시각'");
        }
        foreach (var tb in _tables2)
        {
            L.Add("ALTER TABLE " + tb + " ADD a_code int(4) DEFAULT '0' COMMENT '추가사용자'");
            L.Add("ALTER TABLE " + tb + " ADD a_tm varchar(80) DEFAULT '' COMMENT '추가시각'");
            L.Add("ALTER TABLE " + tb + " ADD u_code int(4) DEFAULT '0' COMMENT '수정사용자'");
            L.Add("ALTER TABLE " + tb + " ADD u_tm varchar(80) DEFAULT '' COMMENT '수정시각'");
        }
        return L.ToArray();
    }

    /// <summary>Access(Jet) 방언 — MySQL 과 동일 컬럼 순서.</summary>
    public static string[] BuildMdb()
    {
        // Table and column order matches BuildMySQL, so index i in both arrays is the same change.
        // No defaults are given here, so existing Access rows hold NULL in the new columns where
        // MySQL fills 0 or ''.
        var L = new System.Collections.Generic.List<string>();
        foreach (var tb in _tables3)
        {
            L.Add("ALTER TABLE " + tb + " ADD COLUMN a_code INTEGER");
            L.Add("ALTER TABLE " + tb + " ADD COLUMN a_tm TEXT(80)");
            L.Add("ALTER TABLE " + tb + " ADD COLUMN u_code INTEGER");
            L.Add("ALTER TABLE " + tb + " ADD COLUMN u_tm TEXT(80)");
            L.Add("ALTER TABLE " + tb + " ADD COLUMN p_code INTEGER");
            L.Add("ALTER TABLE " + tb + " ADD COLUMN p_tm TEXT(80)");
        }
        foreach (var tb in _tables2)
        {
            L.Add("ALTER TABLE " + tb + " ADD COLUMN a_code INTEGER");
            L.Add("ALTER TABLE " + tb + " ADD COLUMN a_tm TEXT(80)");
            L.Add("ALTER TABLE " + tb + " ADD COLUMN u_code INTEGER");
            L.Add("ALTER TABLE " + tb + " ADD COLUMN u_tm TEXT(80)");
        }
        return L.ToArray();
    }

}
