/*
 * Runs the house estimate screen's SQL on the greenhouse master database (hname, hsan, gs) through
 * Dapper. Each call opens its own connection from HouseMasterDb, which reads [HOUSE-DB] and falls
 * back to [DATABASE], the same connection JalteTor uses.
 */
using Alvolio.Services;
using Dapper;
using MySqlConnector;

namespace Alvolio.ERP.Services;

/// <summary>비닐하우스 마스터 DB (hname, hsan, gs) 조회·저장.</summary>
public class HouseDbService
{
    public async Task<IEnumerable<T>> QueryAsync<T>(string sql, object? param)
    {
        await using var conn = new MySqlConnection(HouseMasterDb.ConnectionString);
        return await conn.QueryAsync<T>(sql, param);
    }

    public async Task<T?> QueryFirstOrDefaultAsync<T>(string sql, object? param)
    {
        await using var conn = new MySqlConnection(HouseMasterDb.ConnectionString);
        return await conn.QueryFirstOrDefaultAsync<T>(sql, param);
    }

    public async Task<int> ExecuteAsync(string sql, object? param)
    {
        await using var conn = new MySqlConnection(HouseMasterDb.ConnectionString);
        return await conn.ExecuteAsync(sql, param);
    }
}
