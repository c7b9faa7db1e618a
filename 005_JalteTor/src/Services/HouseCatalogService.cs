/*
 * Reads house types and the material rows for one type from a MySQL database, and maps each result
 * column by its position into a record. Each load opens its own connection and disposes it before
 * returning, so the two methods share no state and can be called in any order. Null columns become
 * 0 or an empty string, so callers never receive DBNull.
 */
using System.Globalization;
using Alvolio.Services;
using MySqlConnector;

namespace JalteTor.Services;

public sealed record HsanRow(int Code, int N1, string Sn, string Ku, string Un,
    decimal Ds, string Gs, string Dt, string Gk, string Dn);

/// <summary>
/// DB 에서 하우스 유형(hname)과 유형별 자재 산출 행(hsan)을 불러온다.
/// </summary>
public sealed class HouseCatalogService : IHouseCatalog
{
    /// <summary>
    /// Taken once when the service is constructed, so each load after that uses the same connection
    /// string.
    /// </summary>
    private readonly string _connStr = HouseMasterDb.ConnectionString;

    public async Task<IReadOnlyList<HouseType>> LoadTypesAsync(CancellationToken ct = default)
    {
        var list = new List<HouseType>();
        await using var conn = new MySqlConnection(_connStr);
        await conn.OpenAsync(ct);
        // The column order in this SELECT must match the ordinal indexes passed to Int, Str and
        // Dec below; reordering one without the other silently mismaps fields.
        await using var cmd = new MySqlCommand(
            "SELECT code, name, width, length, height, hg1, hg2, bigo FROM hname ORDER BY code", conn);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            list.Add(new HouseType(
                Int(r, 0), Str(r, 1), Dec(r, 2), Dec(r, 3), Dec(r, 4),
                Dec(r, 5), Dec(r, 6), Str(r, 7)));
        }
        return list;
    }

    public async Task<IReadOnlyList<HsanRow>> LoadMaterialsAsync(int code, CancellationToken ct = default)
    {
        var list = new List<HsanRow>();
        await using var conn = new MySqlConnection(_connStr);
        await conn.OpenAsync(ct);
        await using var cmd = new MySqlCommand(
            "SELECT code, n1, sn, ku, un, ds, gs, dt, gk, dn FROM hsan WHERE code=@c ORDER BY n1", conn);
        // The type code is bound as a parameter rather than concatenated into the SQL text.
        cmd.Parameters.AddWithValue("@c", code);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            list.Add(new HsanRow(
                Int(r, 0), Int(r, 1), Str(r, 2), Str(r, 3), Str(r, 4),
                Dec(r, 5), Str(r, 6), Str(r, 7), Str(r, 8), Str(r, 9)));
        }
        return list;
    }

    // ── PyMySQL(DictCursor: number/Decimal→숫자, string/datetime→문자열) 등가 매핑 ──
    private static int Int(System.Data.Common.DbDataReader r, int i)
        => r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i), CultureInfo.InvariantCulture);

    /// <summary>
    /// Null gives 0. A string value is trimmed and parsed with the invariant culture, so " 3.5 "
    /// gives 3.5, "1e2" gives 100 and "abc" gives 0 instead of throwing.
    /// </summary>
    private static decimal Dec(System.Data.Common.DbDataReader r, int i)
    {
        if (r.IsDBNull(i)) return 0m;
        var v = r.GetValue(i);
        if (v is string s)
            return decimal.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0m;
        // Non-string values go through Convert.ToDecimal, which throws for types that cannot
        // convert.
        return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
    }

    private static string Str(System.Data.Common.DbDataReader r, int i)
        => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture) ?? "";
}
