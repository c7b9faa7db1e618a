/*
 * Reads and writes prtset rows, where each (pgn, com) pair owns a set of strings indexed by nn and
 * com 0 holds the shared values. ResolveEffectiveComAsync returns the com whose rows LoadAsync
 * should read, and SplitSetx unpacks each loaded setx. Saving never runs SQL directly. The Build
 * methods compare against the stored row and return labelled statements. SaveCommonAsync,
 * SaveCompanyAsync and DeleteCompanyAsync pass each statement to a PrtSender in order and stop at
 * the first false.
 */
using Alvolio;

namespace Alvolio.ERP.Services;

/// <summary>
/// 인쇄 양식(prtset) 테이블 접근 서비스.
///
/// prtset 스키마:
///   pgn   — 모듈명
///   com   — 0=공통값, &gt;0=회사전용값. 값 없으면 공통(0) fallback
///   nn    — 필드 인덱스
///   setx  — '||' 구분 문자열 전체('||' 토큰으로 split)
///   set2  — 추가값
///   set3  — 추가값
/// </summary>
public static class PrtSetService
{
    /// <summary>회사전용 prtset 행이 존재하지 않으면 0 반환 (공통값 fallback)</summary>
    public static async Task<int> ResolveEffectiveComAsync(string pgn, int companyNo)
    {
        // Zero or negative company numbers go straight to the shared set without running a query.
        if (companyNo <= 0) return 0;
        var cnt = await CalrirenDB.ScalarAsync(
            $"SELECT COUNT(*) FROM prtset WHERE pgn = {Calriren.CalrirenStr(pgn)} AND com = {companyNo}");
        // Any positive count, even one row, makes the whole company set win. LoadAsync then reads
        // only that com, so an nn missing from the company rows comes back absent rather than
        // filled from com 0.
        return int.TryParse(cnt, out var n) && n > 0 ? companyNo : 0;
    }

    /// <summary>prtset에서 (pgn, com) 단위 설정 맵 로드 — nn 기반</summary>
    public static async Task<Dictionary<int, string>> LoadAsync(string pgn, int com)
    {
        var dt = await CalrirenDB.DtAsync(
            $"SELECT nn, setx FROM prtset WHERE pgn = {Calriren.CalrirenStr(pgn)} AND com = {com} ORDER BY nn");
        // Keyed by nn. If duplicate nn rows exist, the later row in nn order overwrites the
        // earlier one.
        var dict = new Dictionary<int, string>();
        foreach (System.Data.DataRow r in dt.Rows)
        {
            int nn = Convert.ToInt32(r["nn"]);
            // A null setx becomes an empty string, so consumers can split it without a null check.
            dict[nn] = r["setx"]?.ToString() ?? "";
        }
        return dict;
    }

    /// <summary>(pgn, com) 단위 행 존재 여부 — 회사전용 저장 vs 삭제 분기용</summary>
    public static async Task<bool> HasCompanyRowsAsync(string pgn, int companyNo)
    {
        if (companyNo <= 0) return false;
        // This is the same count query as ResolveEffectiveComAsync, but it is reported as a flag
        // instead of a com number.
        var cnt = await CalrirenDB.ScalarAsync(
            $"SELECT COUNT(*) FROM prtset WHERE pgn = {Calriren.CalrirenStr(pgn)} AND com = {companyNo}");
        return int.TryParse(cnt, out var n) && n > 0;
    }

    /// <summary>
    /// 단일 (pgn, com, nn) INSERT/UPDATE SQL 1건을 결정해서 (label, sql) 튜플로 반환.
    /// 값이 동일하면 null 반환(no-op).
    /// </summary>
    public static async Task<(string label, string sql)?> BuildUpsertAsync(
        string pgn, int com, int nn, string setx, string set2 = "", string set3 = "")
    {
        // The current row is read first so the method can choose between an insert, an update or
        // nothing. Only the first matching row is compared.
        var existing = await CalrirenDB.DtAsync(
            $"SELECT setx, set2, set3 FROM prtset " +
            $"WHERE pgn = {Calriren.CalrirenStr(pgn)} AND com = {com} AND nn = {nn}");
        // With no stored row, the method returns an insert that carries all three values.
        if (existing.Rows.Count == 0)
        {
            var insertSql = "insert into prtset (pgn,com,nn,setx,set2,set3) values (" +
                            $"{Calriren.CalrirenStr(pgn)},{com},{nn}," +
                            $"{Calriren.CalrirenStr(setx)},{Calriren.CalrirenStr(set2)},{Calriren.CalrirenStr(set3)})";
            return ($"[{pgn}.{com}.{nn}]-추가", insertSql);
        }

        var oldSetx = existing.Rows[0]["setx"]?.ToString() ?? "";
        var oldSet2 = existing.Rows[0]["set2"]?.ToString() ?? "";
        var oldSet3 = existing.Rows[0]["set3"]?.ToString() ?? "";
        // All three columns must match for a no-op. SaveCommonAsync and SaveCompanyAsync pass only
        // setx, so a stored row with a non-empty set2 or set3 is rewritten with both emptied.
        if (oldSetx == setx && oldSet2 == set2 && oldSet3 == set3)
            return null; // no-op

        var updateSql = "update prtset set setx=" + Calriren.CalrirenStr(setx) +
                        ",set2=" + Calriren.CalrirenStr(set2) +
                        ",set3=" + Calriren.CalrirenStr(set3) + " " +
                        $"where pgn={Calriren.CalrirenStr(pgn)} and com={com} and nn={nn}";
        // The label names pgn, com and nn so the sender can report which row each statement
        // touches.
        return ($"[{pgn}.{com}.{nn}]-수정", updateSql);
    }

    /// <summary>(pgn, com, nn) 단일 행 DELETE SQL 빌더</summary>
    public static (string label, string sql) BuildDeleteSql(string pgn, int com, int nn)
    {
        var sql = $"delete from prtset " +
                  $"where pgn={Calriren.CalrirenStr(pgn)} and com={com} and nn={nn}";
        return ($"[{pgn}.{com}.{nn}]-삭제", sql);
    }

    /// <summary>(pgn, com) 단위 일괄 DELETE SQL 빌더 (회사전용 초기화)</summary>
    public static (string label, string sql) BuildDeleteCompanySql(string pgn, int companyNo)
    {
        var sql = $"delete from prtset " +
                  $"where pgn={Calriren.CalrirenStr(pgn)} and com={companyNo}";
        return ($"[{pgn}.{companyNo}] 회사전용 전체삭제", sql);
    }

    /// <summary>(label, sql) 1건을 실행하는 송신 delegate</summary>
    public delegate Task<bool> PrtSender(string label, string sql);

    /// <summary>(pgn, com=0, *) 전체 SaveRow.</summary>
    public static async Task<bool> SaveCommonAsync(
        string pgn, System.Collections.Generic.IDictionary<int, string> rows,
        PrtSender sender)
    {
        // Statements are sent one at a time. A false from the sender ends the loop and returns
        // false, and nothing here undoes statements already sent.
        foreach (var kv in rows)
        {
            // The com is fixed at 0, and null values are stored as empty strings.
            var up = await BuildUpsertAsync(pgn, 0, kv.Key, kv.Value ?? "");
            if (up.HasValue && !await sender(up.Value.label, up.Value.sql)) return false;
        }
        return true;
    }

    /// <summary>(pgn, companyNo, *) 회사전용 SaveRow. 변경 없는 key는 skipped.
    /// 공통값과 같은 경우에도 회사 행을 "명시적으로" INSERT하여 fallback을 건너뛴다.</summary>
    public static async Task<bool> SaveCompanyAsync(
        string pgn, int companyNo,
        System.Collections.Generic.IDictionary<int, string> rows,
        PrtSender sender)
    {
        if (companyNo <= 0) return false;
        // This snapshot is taken before any upsert, so it lists the keys the company had before
        // this save. Example: stored keys {1, 2, 3} and rows {1, 3} upsert 1 and 3, then delete 2.
        var existing = await LoadAsync(pgn, companyNo);   // 회사 기존분만
        foreach (var kv in rows)
        {
            var up = await BuildUpsertAsync(pgn, companyNo, kv.Key, kv.Value ?? "");
            if (up.HasValue && !await sender(up.Value.label, up.Value.sql)) return false;
        }
        // 저장 후 회사 기존 키 중에서 남지 않은 key는 DELETE → 공통 fallback으로 되돌림
        foreach (var key in existing.Keys)
        {
            // Keys still present in rows were already upserted. Only keys dropped from rows
            // produce a DELETE.
            if (rows.ContainsKey(key)) continue;
            var (label, sql) = BuildDeleteSql(pgn, companyNo, key);
            if (!await sender(label, sql)) return false;
        }
        return true;
    }

    /// <summary>(pgn, companyNo) 일괄 DELETE (회사전용 설정 초기화)</summary>
    public static async Task<bool> DeleteCompanyAsync(
        string pgn, int companyNo, PrtSender sender)
    {
        // Non-positive numbers are rejected, so the shared com 0 rows are never removed through
        // this method.
        if (companyNo <= 0) return false;
        var (label, sql) = BuildDeleteCompanySql(pgn, companyNo);
        return await sender(label, sql);
    }

    /// <summary>setx를 "||"로 split → fieldCount 길이의 string[]</summary>
    public static string[] SplitSetx(string setx, int fieldCount)
    {
        var result = new string[fieldCount];
        // The array is pre-filled with empty strings, so a null or empty setx and short inputs
        // yield fieldCount empty slots rather than nulls.
        for (int i = 0; i < fieldCount; i++) result[i] = "";
        if (string.IsNullOrEmpty(setx)) return result;
        // Example: "a||b||" splits into ["a", "b", ""]. With fieldCount 2 that gives ["a", "b"],
        // and with fieldCount 4 it gives ["a", "b", "", ""]. Tokens beyond fieldCount are dropped.
        var parts = setx.Split(new[] { "||" }, StringSplitOptions.None);
        for (int i = 0; i < fieldCount && i < parts.Length; i++)
            result[i] = parts[i] ?? "";
        return result;
    }

    /// <summary>문자열들을 "||"로 join ("||" 구분 + 마지막 딜리미터 포함)</summary>
    public static string JoinSetx(IEnumerable<string> values)
    {
        // The trailing "||" is always appended, so ["a", "b"] becomes "a||b||" and an empty
        // sequence becomes "||". SplitSetx ignores the extra empty token when fieldCount matches
        // the value count.
        return string.Join("||", values.Select(v => v ?? "")) + "||";
    }
}
