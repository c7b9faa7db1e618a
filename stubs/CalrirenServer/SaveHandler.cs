// Stand-in for the ERP's TCP server: applies the ERP's save packets and EXEC packets to MariaDB,
// each packet in one transaction, and builds the replies the ERP's view models parse.
//   save:  CMD␑RC␑GU␑body[␑body…], body = key␎head␎(␒v1␒…␒)␎[(…)␎][head␎(…)␎…]
//          → CMD␑RC␑O␑GU␒key…  (the new number in place of the key's 0)  or  CMD␑RC␑E␑GU␑message
//   EXEC:  EXEC␑RC␑A␑eMsg␒logGu␎sql1␎sql2…␎  → EXEC␑RC␑O␑logGu␑eMsg␑statements/rows/0  or  EXEC␑RC␑E␑logGu␑message
using System.Data;
using System.Text.RegularExpressions;
using Alvolio;
using MySqlConnector;

namespace CalrirenServer;

public static class SaveHandler
{
    private const char FS = Calriren.cx, CS = Calriren.cx3, SS = Calriren.cx2;

    /// <summary>
    /// Each kind of save: its tables, the head table first ("table|condition" limits the rows), and
    /// the columns of the packet key by position where they are not the head table's primary key.
    /// </summary>
    private record Kind(string[] Tables, string[]? KeyCols = null);

    private static readonly Dictionary<string, Kind> Kinds = new()
    {
        ["GERE"] = new(["gere"]), ["SANG"] = new(["sang", "sangc"]), ["KENF"] = new(["kenf", "ksan"]),
        ["JUMU"] = new(["jumu", "jsan"]), ["MTIG"] = new(["mtig", "tsan"]),
        ["MSSG"] = new(["mssg", "mtig|mgu IN (12,22)", "tsan|mgu IN (12,22)"], ["mday", "no1"]),
        ["MSCC"] = new(["mscc", "mtig|mgu IN (15,25)", "tsan|mgu IN (15,25)"], ["mday", "no1"]),
        ["HEN"] = new(["jepo|gu1='0'"], ["jdate", "gu"]), ["HEN2"] = new(["jepo|gu=9"], ["jdate"]),
        ["SEG"] = new(["tva"]), ["SETG"] = new(["tvat", "tvat2"]), ["SER"] = new(["ser"]), ["UMEMO"] = new(["umemo"]),
        ["ORD"] = new(["ord", "osan", "ordbg", "osp"]),
    };

    /// <summary>Line tables: a save replaces all their rows of the head's key.</summary>
    private static readonly HashSet<string> Lines = ["ksan", "jsan", "tsan", "osan", "osp", "ordbg", "jepo"];

    /// <summary>Tables whose customer code follows a GERE code change (B).</summary>
    private static readonly string[] CustomerTables = ["gere", "mtig", "kenf", "jumu", "ssg", "ggss", "tva", "tvat", "ser", "umemo"];

    private static readonly Regex Head = new(@"^\s*(insert|replace|update)\s+(?:into\s+)?(\w+)\s*\(([\w\s,]+)\)\s*$", RegexOptions.IgnoreCase);

    public static async Task<string> ExecAsync(string[] p)
    {
        string rc = p.Length > 1 ? p[1] : "";
        var seg = (p.Length > 3 ? p[3] : "").Split(SS);
        var info = seg[0].Split(CS);
        string eMsg = info[0], logGu = info.Length > 1 ? info[1] : "";
        var sqls = seg.Skip(1).Where(x => x.Trim() != "").ToList();
        try
        {
            int rows = await InTransactionAsync(async (conn, tx) =>
            {
                int n = 0;
                foreach (var sql in sqls)
                    n += await new MySqlCommand(sql, conn, tx).ExecuteNonQueryAsync();
                return n;
            });
            return $"EXEC{FS}{rc}{FS}O{FS}{logGu}{FS}{eMsg}{FS}{sqls.Count}/{rows}/0";
        }
        catch (Exception ex)
        {
            return $"EXEC{FS}{rc}{FS}E{FS}{logGu}{FS}{ex.Message}";
        }
    }

    public static async Task<string> SaveAsync(string[] p)
    {
        string cmd = p[0], rc = p.Length > 1 ? p[1] : "", gu = p.Length > 2 ? p[2] : "";
        if (!Kinds.TryGetValue(cmd, out var kind) || p.Length < 4)
            return Calriren.Err(cmd, rc, gu, "알 수 없는 요청");
        var key = p[3].Split(SS)[0].Split(CS);
        try
        {
            string[] reply = await InTransactionAsync(async (conn, tx) =>
            {
                switch (cmd, gu)
                {
                    case (_, "D"): await DeleteAsync(conn, tx, kind, key); return key;
                    case ("GERE", "B"): await RenameCustomerAsync(conn, tx, p[3]); return key;
                    case ("MTIG", "B" or "C" or "G" or "P"): return await MtigAsync(conn, tx, gu, key, p[3]);
                    case ("KENF", "G"):
                        await RunAsync(conn, tx, "INSERT INTO ggss (code,scode,mday,gem) SELECT @p0, scode, @p1, tg FROM ksan " +
                            "WHERE kcode=@p2 AND scode>0 ON DUPLICATE KEY UPDATE mday=VALUES(mday), gem=VALUES(gem)",
                            [key.ElementAtOrDefault(1), DateTime.Today.ToString("yyyy-MM-dd"), key[0]]);
                        return key;
                    case ("ORD", "UOBNO"):
                        // 운송장번호: key = xkey␒␒no1␒obno␒gcode — the box, then the order's lines of that carrier
                        if (await RunAsync(conn, tx, "UPDATE ordbg SET obno=@p0 WHERE xkey=@p1 AND no1=@p2",
                                [key.ElementAtOrDefault(3), key[0], key.ElementAtOrDefault(2)]) == 0)
                            throw new InvalidOperationException("박스 없음");
                        await RunAsync(conn, tx, "UPDATE osan SET obno=@p0 WHERE xkey=@p1 AND sg1=@p2 AND (ock=0 OR ock=@p3)",
                            [key.ElementAtOrDefault(3), key[0], key.ElementAtOrDefault(4), key.ElementAtOrDefault(2)]);
                        return key;
                }
                var assigned = new Dictionary<string, (string Old, string New)>();
                var headKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                int written = 0;
                foreach (var body in p.Skip(3))
                    written += await ApplyBodyAsync(conn, tx, kind, body, gu, assigned, headKey);
                if (written == 0) throw new InvalidOperationException("저장할 내용 없음");
                // 새 번호는 키에서 처음 나오는 원래 값 자리에
                var k = (string[])key.Clone();
                foreach (var (_, v) in assigned)
                {
                    int i = Array.IndexOf(k, v.Old);
                    if (i >= 0) k[i] = v.New;
                }
                return k;
            });
            return $"{cmd}{FS}{rc}{FS}O{FS}{gu}{CS}{string.Join(CS, reply)}";
        }
        catch (Exception ex)
        {
            return Calriren.Err(cmd, rc, gu, ex.Message);
        }
    }

    /// <summary>
    /// MTIG slip operations on key mgu␒mday␒no1␒0␒code␒xkey␒com␒cno: B date change (body ␎B␒new
    /// date; the slip gets the next number of that date, its mkeys and jepoh follow), C company change (com), G the slip's
    /// unit prices become the customer's contract prices (ggss), P printed mark (key mday␒no1, then mgu when not 21).
    /// </summary>
    private static async Task<string[]> MtigAsync(MySqlConnection conn, MySqlTransaction tx, string gu, string[] key, string body)
    {
        if (gu == "P")
        {
            int n = await RunAsync(conn, tx, "UPDATE mtig SET prtck=1 WHERE mgu=@p2 AND mday=@p0 AND no1=@p1", [key[0], key.ElementAtOrDefault(1), key.ElementAtOrDefault(2) ?? "21"]);
            if (n == 0) throw new InvalidOperationException("전표 없음");
            return key;
        }
        if (key.Length < 8) throw new InvalidOperationException("키 형식 오류");
        List<object?> slip = [key[0], key[1], key[2]];
        const string where = " WHERE mgu=@p0 AND mday=@p1 AND no1=@p2";
        if (Calriren.CalrirenInt(await ScalarAsync(conn, tx, "SELECT COUNT(*) FROM mtig" + where, slip)) == 0)
            throw new InvalidOperationException("전표 없음");
        var k = (string[])key.Clone();
        switch (gu)
        {
            case "B":
                string newDay = body.Split(SS).ElementAtOrDefault(1)?.Split(CS).ElementAtOrDefault(1) ?? "";
                if (newDay == "") throw new InvalidOperationException("변경 일자 없음");
                string no = await ScalarAsync(conn, tx, "SELECT COALESCE(MAX(no1),0)+1 FROM mtig WHERE mgu=@p0 AND mday=@p1", [key[0], newDay]);
                foreach (var t in new[] { "mtig", "tsan" })
                    await RunAsync(conn, tx, $"UPDATE {t} SET mday=@p3, no1=@p4, mkey=CONCAT(mgu, REPLACE(@p3,'-',''), LPAD(@p4,6,'0')" +
                        (t == "tsan" ? ", LPAD(no2,4,'0'))" : ")") + where, [.. slip, newDay, no]);
                await CashDaysAsync(conn, tx, [key[1], newDay]);
                k[1] = newDay; k[2] = no;
                break;
            case "C":
                await RunAsync(conn, tx, "UPDATE mtig SET com=@p3" + where, [.. slip, key[6]]);
                break;
            case "G":
                await RunAsync(conn, tx, "INSERT INTO ggss (code,scode,mday,gem) SELECT @p3, scode, mday, tg FROM tsan" + where +
                    " AND scode>0 ON DUPLICATE KEY UPDATE mday=VALUES(mday), gem=VALUES(gem)", [.. slip, key[4]]);
                break;
        }
        return k;
    }

    private static async Task<T> InTransactionAsync<T>(Func<MySqlConnection, MySqlTransaction, Task<T>> work)
    {
        await using var conn = CalrirenDB.NewConn();
        await conn.OpenAsync();
        // 빈 값('')을 숫자 칼럼에 넣는 클라이언트 패킷이 통하도록 비엄격 모드
        await new MySqlCommand("SET SESSION sql_mode='NO_ENGINE_SUBSTITUTION'", conn).ExecuteNonQueryAsync();
        await using var tx = await conn.BeginTransactionAsync();
        var result = await work(conn, tx);
        await tx.CommitAsync();
        return result;
    }

    private record Table(string Name, string[] Pk, HashSet<string> Cols, HashSet<string> Numeric, HashSet<string> Nullable);

    private static async Task<Table> DescribeAsync(MySqlConnection conn, MySqlTransaction tx, string name)
        => await TryDescribeAsync(conn, tx, name) ?? throw new InvalidOperationException($"테이블 없음: {name}");

    private static async Task<Table?> TryDescribeAsync(MySqlConnection conn, MySqlTransaction tx, string name)
    {
        var cmd = new MySqlCommand(
            "SELECT column_name, column_key, data_type, is_nullable FROM information_schema.columns " +
            "WHERE table_schema=DATABASE() AND table_name=@t ORDER BY ordinal_position", conn, tx);
        cmd.Parameters.AddWithValue("@t", name);
        var dt = new DataTable();
        await using (var r = await cmd.ExecuteReaderAsync()) dt.Load(r);
        if (dt.Rows.Count == 0) return null;
        var rows = dt.Rows.Cast<DataRow>().ToList();
        var pkCmd = new MySqlCommand(
            "SELECT column_name FROM information_schema.statistics WHERE table_schema=DATABASE() " +
            "AND table_name=@t AND index_name='PRIMARY' ORDER BY seq_in_index", conn, tx);
        pkCmd.Parameters.AddWithValue("@t", name);
        var pk = new List<string>();
        await using (var r = await pkCmd.ExecuteReaderAsync()) while (await r.ReadAsync()) pk.Add(r.GetString(0));
        return new Table(name, pk.ToArray(),
            rows.Select(r => r[0].ToString()!).ToHashSet(StringComparer.OrdinalIgnoreCase),
            rows.Where(r => r[2].ToString() is "int" or "bigint" or "smallint" or "tinyint" or "decimal" or "double")
                .Select(r => r[0].ToString()!).ToHashSet(StringComparer.OrdinalIgnoreCase),
            rows.Where(r => r[3].ToString() == "YES").Select(r => r[0].ToString()!).ToHashSet(StringComparer.OrdinalIgnoreCase));
    }

    private static async Task<int> RunAsync(MySqlConnection conn, MySqlTransaction tx, string sql, IList<object?> values)
    {
        var cmd = new MySqlCommand(sql, conn, tx);
        for (int i = 0; i < values.Count; i++) cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
        return await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Packet value → parameter: Null (and an empty value where the column allows NULL) → NULL, '' → ', \r\n → line break (CalrirenCnvtMemo).</summary>
    private static object? Value(string v, bool nullable)
        => v == "Null" || (v == "" && nullable) ? null : v.Replace("''", "'").Replace("\\r\\n", "\r\n");

    /// <summary>Deletes the rows of table that match where; the stock and cash-day totals follow (BesideAsync).</summary>
    private static async Task DropAsync(MySqlConnection conn, MySqlTransaction tx, string table, string where, IList<object?> values)
    {
        var days = await BesideAsync(conn, tx, table, where, values, -1);
        await RunAsync(conn, tx, $"DELETE FROM {table}{where}", values);
        await CashDaysAsync(conn, tx, days);
    }

    /// <summary>
    /// What the server keeps beside the rows of table that match where, as they go (-1) or come (+1):
    /// tsan rows move sangc.cjg of their (scode, cno), down by su for kinds above 20 and up for the
    /// others; jepo and mtig rows give their days, whose jepoh the caller rewrites once the rows stand.
    /// </summary>
    private static async Task<List<string>> BesideAsync(MySqlConnection conn, MySqlTransaction tx, string table, string where, IList<object?> values, int sign)
    {
        var days = new List<string>();
        if (table == "tsan")
            await RunAsync(conn, tx, $"INSERT INTO sangc (scode,cno,cjg) SELECT scode, cno, {sign}*SUM(IF(mgu>20,-1,1)*IFNULL(su,0)) " +
                $"FROM tsan{where} AND scode>0 GROUP BY scode, cno ON DUPLICATE KEY UPDATE cjg=IFNULL(cjg,0)+VALUES(cjg)", values);
        string? day = table switch { "jepo" => "jdate", "mtig" => "mday", _ => null };
        if (day == null) return days;
        var cmd = new MySqlCommand($"SELECT DISTINCT {day} FROM {table}{where}", conn, tx);
        for (int i = 0; i < values.Count; i++) cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) days.Add(r.GetString(0));
        return days;
    }

    /// <summary>jepoh of each day: cash in and out of the cash rows (jepo gu1 '0'), received on sales (21) and paid on purchase (11) slips.</summary>
    private static async Task CashDaysAsync(MySqlConnection conn, MySqlTransaction tx, IEnumerable<string> days)
    {
        foreach (var d in days.Distinct())
            await RunAsync(conn, tx, "INSERT INTO jepoh (jdate,igh,tgh,mtig,mitg) SELECT @p0, " +
                "(SELECT IFNULL(SUM(ig),0) FROM jepo WHERE jdate=@p0 AND gu1='0'), (SELECT IFNULL(SUM(tg),0) FROM jepo WHERE jdate=@p0 AND gu1='0'), " +
                "(SELECT IFNULL(SUM(ig),0) FROM mtig WHERE mday=@p0 AND mgu=21), (SELECT IFNULL(SUM(ig),0) FROM mtig WHERE mday=@p0 AND mgu=11) " +
                "ON DUPLICATE KEY UPDATE igh=VALUES(igh), tgh=VALUES(tgh), mtig=VALUES(mtig), mitg=VALUES(mitg)", [d]);
    }

    /// <summary>D: deletes the key's rows from every table of the kind.</summary>
    private static async Task DeleteAsync(MySqlConnection conn, MySqlTransaction tx, Kind kind, string[] key)
    {
        var keyCols = kind.KeyCols ?? (await DescribeAsync(conn, tx, kind.Tables[0].Split('|')[0])).Pk;
        var keyVals = keyCols.Select((c, i) => (c, v: i < key.Length ? key[i] : "")).ToList();
        foreach (var spec in kind.Tables)
        {
            var parts = spec.Split('|');
            var t = await TryDescribeAsync(conn, tx, parts[0]);
            if (t == null) continue;
            var kv = keyVals.Where(x => t.Cols.Contains(x.c)).ToList();
            if (kv.Count == 0) continue;
            string where = string.Join(" AND ", kv.Select((x, i) => $"{x.c}=@p{i}"));
            if (parts.Length > 1) where += " AND " + parts[1];
            await DropAsync(conn, tx, t.Name, " WHERE " + where, kv.Select(x => (object?)x.v).ToList());
        }
    }

    /// <summary>GERE B: key = old code␎new code; the code changes in every table that holds it.</summary>
    private static async Task RenameCustomerAsync(MySqlConnection conn, MySqlTransaction tx, string body)
    {
        var seg = body.Split(SS);
        string oldCode = seg[0].Split(CS)[0], newCode = seg.Length > 1 ? seg[1].Split(CS)[0] : "";
        if (Calriren.CalrirenInt(newCode) <= 0) throw new InvalidOperationException("새 코드 없음");
        foreach (var name in CustomerTables)
        {
            var t = await TryDescribeAsync(conn, tx, name);
            if (t == null || !t.Cols.Contains("code")) continue;
            await RunAsync(conn, tx, $"UPDATE {name} SET code=@p0 WHERE code=@p1", [newCode, oldCode]);
        }
    }

    /// <summary>
    /// One body: each head with its value rows. The first head's table holds the key: with A its
    /// last key column gets the next number when it is 0 or already taken; "(mkey)" becomes the
    /// row's key in the program's form: mgu, the date's eight digits, no1 in six (lines: and no2 in
    /// four). Line tables lose their rows of the key first; other rows are written over their
    /// primary key, keeping the columns the packet does not name; an empty value is NULL where the
    /// column allows it.
    /// </summary>
    private static async Task<int> ApplyBodyAsync(MySqlConnection conn, MySqlTransaction tx, Kind kind, string body, string gu,
        Dictionary<string, (string Old, string New)> assigned, Dictionary<string, string> headKey)
    {
        var seg = body.Split(SS);
        Table? first = null;
        Table? t = null;
        string verb = "";
        string[] cols = [];
        int flag = -1;
        var cleared = new HashSet<string>();
        int written = 0;
        for (int s = 1; s < seg.Length; s++)
        {
            var m = Head.Match(seg[s]);
            if (m.Success)
            {
                verb = m.Groups[1].Value.ToLowerInvariant();
                t = await DescribeAsync(conn, tx, m.Groups[2].Value.ToLowerInvariant());
                cols = m.Groups[3].Value.Split(',').Select(c => c.Trim()).ToArray();
                // ck (ORD AX/UX lines): each row's A/U mark, not a column of the table
                flag = Array.FindIndex(cols, c => c.Equals("ck", StringComparison.OrdinalIgnoreCase) && !t.Cols.Contains(c));
                if (flag >= 0) cols = cols.Where((_, i) => i != flag).ToArray();
                continue;
            }
            if (t == null || !seg[s].StartsWith('(')) continue;
            var raw = seg[s].Split(CS);
            var vals = raw.Skip(1).Take(raw.Length - 2).Where((_, i) => i != flag).ToArray();
            if (vals.Length != cols.Length)
                throw new InvalidOperationException($"{t.Name}: 칼럼 {cols.Length}개, 값 {vals.Length}개");

            if (verb == "update")
            {
                // update t (cols) + 값: 키(=패킷 키, t 의 기본키 순)의 행을 고침; 행이 기본키를 모두 담으면 그 행의 키
                var k = t.Pk.All(c => cols.Contains(c, StringComparer.OrdinalIgnoreCase))
                    ? t.Pk.Select(c => ValueOf(cols, vals, c)).ToArray() : body.Split(SS)[0].Split(CS);
                var set = string.Join(",", cols.Select((c, i) => $"{c}=@p{i}"));
                var where = string.Join(" AND ", t.Pk.Select((c, i) => $"{c}=@p{cols.Length + i}"));
                await RunAsync(conn, tx, $"UPDATE {t.Name} SET {set} WHERE {where}",
                    vals.Select((v, i) => Value(v, t.Nullable.Contains(cols[i]))).Concat(t.Pk.Select((_, i) => (object?)(i < k.Length ? k[i] : ""))).ToList());
                written++;
                continue;
            }

            for (int i = 0; i < cols.Length; i++)
                if (assigned.TryGetValue(cols[i], out var nv) && vals[i] == nv.Old) vals[i] = nv.New;

            if (first == null && Lines.Contains(t.Name))
            {
                // 머리 테이블이 행 테이블(jepo)이면 종류의 키 범위를 통째로 바꾼다
                first = t;
                cleared.Add(t.Name);
                // 뒤 본문(ORD 의 ORDBG/OSP 절)이면 앞 본문 머리 키의 행만 바꾼다
                var scope = headKey.Keys.Where(c => t.Cols.Contains(c)).ToList();
                if (scope.Count > 0)
                    await DropAsync(conn, tx, t.Name, Where(scope, 0), scope.Select(c => (object?)headKey[c]).ToList());
                else
                    await DeleteAsync(conn, tx, kind, body.Split(SS)[0].Split(CS));
            }
            if (first == null)
            {
                first = t;
                foreach (var c in t.Pk) headKey[c] = ValueOf(cols, vals, c);
                string last = t.Pk.LastOrDefault() ?? "";
                if (gu.StartsWith('A') && t.Numeric.Contains(last) && !assigned.ContainsKey(last)
                    && (headKey[last] == "0" || await CountAsync(conn, tx, t, headKey, t.Pk) > 0))
                {
                    var scope = t.Pk[..^1];
                    string next = await ScalarAsync(conn, tx,
                        $"SELECT COALESCE(MAX({last}),0)+1 FROM {t.Name}{Where(scope, 0)}", scope.Select(c => (object?)headKey[c]).ToList());
                    assigned[last] = (headKey[last], next);
                    headKey[last] = next;
                    int i = Array.FindIndex(cols, c => c.Equals(last, StringComparison.OrdinalIgnoreCase));
                    if (i >= 0) vals[i] = next;
                }
            }

            if (Lines.Contains(t.Name) && cleared.Add(t.Name) && first != t)
            {
                var scope = first!.Pk.Where(c => t.Cols.Contains(c)).ToArray();
                if (scope.Length > 0)
                    await DropAsync(conn, tx, t.Name, Where(scope, 0), scope.Select(c => (object?)headKey[c]).ToList());
            }

            int mk = Array.IndexOf(vals, "(mkey)");
            if (mk >= 0)
            {
                string no2 = ValueOf(cols, vals, "no2");
                vals[mk] = ValueOf(cols, vals, "mgu") + ValueOf(cols, vals, "mday").Replace("-", "")
                    + Calriren.CalrirenInt(ValueOf(cols, vals, "no1")).ToString("D6") + (no2 == "" ? "" : Calriren.CalrirenInt(no2).ToString("D4"));
            }

            string colList = string.Join(",", cols);
            string prm = string.Join(",", cols.Select((_, i) => "@p" + i));
            string sql = verb == "replace" || Lines.Contains(t.Name)
                ? $"REPLACE INTO {t.Name} ({colList}) VALUES ({prm})"
                : $"INSERT INTO {t.Name} ({colList}) VALUES ({prm}) ON DUPLICATE KEY UPDATE " +
                  string.Join(",", cols.Select(c => $"{c}=VALUES({c})"));
            var pk = t.Pk.Select(c => (object?)ValueOf(cols, vals, c)).ToList();
            await BesideAsync(conn, tx, t.Name, Where(t.Pk, 0), pk, -1);
            await RunAsync(conn, tx, sql, vals.Select((v, i) => Value(v, t.Nullable.Contains(cols[i]))).ToList());
            await CashDaysAsync(conn, tx, await BesideAsync(conn, tx, t.Name, Where(t.Pk, 0), pk, 1));
            written++;
        }
        return written;
    }

    private static string ValueOf(string[] cols, string[] vals, string col)
    {
        int i = Array.FindIndex(cols, c => c.Equals(col, StringComparison.OrdinalIgnoreCase));
        return i >= 0 ? vals[i] : "";
    }

    private static string Where(IList<string> cols, int first)
        => cols.Count == 0 ? "" : " WHERE " + string.Join(" AND ", cols.Select((c, i) => $"{c}=@p{first + i}"));

    private static async Task<int> CountAsync(MySqlConnection conn, MySqlTransaction tx, Table t,
        Dictionary<string, string> key, IList<string> cols)
        => Calriren.CalrirenInt(await ScalarAsync(conn, tx, $"SELECT COUNT(*) FROM {t.Name}{Where(cols, 0)}",
            cols.Select(c => (object?)key[c]).ToList()));

    private static async Task<string> ScalarAsync(MySqlConnection conn, MySqlTransaction tx, string sql, IList<object?> values)
    {
        var cmd = new MySqlCommand(sql, conn, tx);
        for (int i = 0; i < values.Count; i++) cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
        return Calriren.CalrirenNull(await cmd.ExecuteScalarAsync() ?? DBNull.Value);
    }
}
