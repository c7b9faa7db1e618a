/*
 * Keeps one setting string per screen key in pgset and reads the current row first, so an
 * unchanged value causes no write. BuildUpsertAsync returns an insert or update statement,
 * labelled with the key plus 추가 or 수정, for the caller to run in its own transaction, or null when
 * nothing changed. UpsertKydDirectAsync makes the same choice and runs the statement at once.
 */
using Dapper;

namespace Alvolio.ERP.Services;

/// <summary>
/// 마지막 사용 설정 서비스 (pgset 테이블).
/// pgn별 마지막 저장값 조회/저장.
/// </summary>
public static class PgSetService
{
    /// <summary>
    /// 설정값 upsert SQL 빌드 (트랜잭션에 포함시키기 위해 SQL 문자열만 반환).
    /// </summary>
    public static async Task<(string tx0, string sql)?> BuildUpsertAsync(string pgn, string setx)
    {
        var dt = await CalrirenDB.DtAsync(
            "SELECT setx FROM pgset WHERE pgn = " + Calriren.CalrirenStr(pgn));

        if (dt.Rows.Count == 0)
        {
            // INSERT
            var sql = "insert into pgset (pgn,setx) values (" + Calriren.CalrirenStr(pgn) + "," + Calriren.CalrirenStr(setx) + ")";
            return (pgn + "-추가", sql);
        }

        // The stored value is compared after CalrirenNull conversion, with an ordinal string
        // equality.
        if (Calriren.CalrirenNull(dt.Rows[0]["setx"]) == setx)
            return null;  // 변경 없음 → SQL 불필요

        // UPDATE
        var sql2 = $"update pgset set setx = {Calriren.CalrirenStr(setx)} " +
                   $"where pgn = {Calriren.CalrirenStr(pgn)}";
        return (pgn + "-수정", sql2);
    }

    /// <summary>
    /// KydMutation 전용 — 트랜잭션에 넣지 않고 즉시 저장.
    /// </summary>
    public static async Task UpsertKydDirectAsync(string pgn, string setx)
    {
        var dt = await CalrirenDB.DtAsync(
            "SELECT setx FROM pgset WHERE pgn = " + Calriren.CalrirenStr(pgn));

        string sql;
        if (dt.Rows.Count == 0)
            sql = "insert into pgset (pgn,setx) values (" + Calriren.CalrirenStr(pgn) + "," + Calriren.CalrirenStr(setx) + ")";
        else if (Calriren.CalrirenNull(dt.Rows[0]["setx"]) == setx)
            return;
        else
            sql = $"update pgset set setx = {Calriren.CalrirenStr(setx)} " +
                  $"where pgn = {Calriren.CalrirenStr(pgn)}";

        await CalrirenDB.ExecuteAsync(sql);
    }
}
