/*
 * Runs the core data layer against a live MariaDB server and the program's INI file: migration of
 * a scratch database, parameterized queries, connection settings read from the INI, INI section
 * and key lookup, and program settings loaded from the pgset and prtset tables. The tests share
 * CalrirenDB's static connection state and calriren.ini, so they sit in the "db" collection, whose
 * tests xUnit runs one at a time.
 */
using Alvolio;
using MySqlConnector;

namespace Alvolio.Tests;

/// <summary>001 core against MariaDB and the INI: schema migration, CalrirenDB, CalrirenIni, CalrirenPgSet.</summary>
[Collection("db")]
public class CoreDbTests
{
    /// <summary>
    /// No database is named, so this connection can drop and create the scratch database.
    /// </summary>
    private static readonly string Server =
        $"Server={TestDb.Host};Port={TestDb.Port};User ID={TestDb.User};Password={TestDb.Password};SslMode=None;AllowPublicKeyRetrieval=true";

    private static async Task ServerSqlAsync(string sql)
    {
        await using var c = new MySqlConnection(Server);
        await c.OpenAsync();
        await new MySqlCommand(sql, c).ExecuteNonQueryAsync();
    }

    [Fact]
    public async Task Migration_builds_an_empty_database_to_10_0_with_every_table_the_programs_read()
    {
        const string db = "alvolio_core_migrate";
        await ServerSqlAsync($"DROP DATABASE IF EXISTS {db}; CREATE DATABASE {db} CHARACTER SET utf8mb4");
        try
        {
            TestDb.Point(db);
            var first = await new DbMigrationService().RunAsync();
            Assert.True(first.Success, first.ToString());
            // On an empty database the migration reports old version 1.0 and no errors, then
            // records 10.0.
            Assert.Equal((1.0, 0), (first.OldVer, first.ErrorCount));
            Assert.Equal("10.0", await CalrirenDB.ScalarAsync("SELECT ver FROM ver WHERE code=1"));

            // The table names are collected once, which also lets the test check after the rerun
            // that no table was added.
            var tables = (await CalrirenDB.DtAsync("SHOW TABLES")).Rows.Cast<System.Data.DataRow>().Select(r => r[0].ToString()).ToHashSet();
            foreach (var t in new[] { "jeak", "segu", "mssg", "bar", "idno", "hname", "hsan", "gs",
                                      "ver", "pgset", "prtset", "tsan", "mtig", "sang", "ord", "ordbg", "rbac_users", "printform_item" })
                Assert.Contains(t, tables);

            // a second run finds 10.0 and only meets what already exists
            var second = await new DbMigrationService().RunAsync();
            Assert.True(second.Success, second.ToString());
            Assert.Equal((10.0, 0), (second.OldVer, second.ErrorCount));
            Assert.True(second.SkipCount > 0);
            Assert.Equal(tables.Count, (await CalrirenDB.DtAsync("SHOW TABLES")).Rows.Count);
        }
        finally
        {
            // The scratch database is dropped even when an assertion fails.
            await ServerSqlAsync($"DROP DATABASE IF EXISTS {db}");
        }
    }

    [Fact]
    public async Task Database_settings_come_from_the_ini_and_queries_run_on_real_rows()
    {
        await TestDb.EnsureAsync();
        // The settings came from the INI that EnsureAsync prepared, not from the default account.
        Assert.Equal((TestDb.Host, TestDb.Database, TestDb.Port, false), (CalrirenDB.DB_Host, CalrirenDB.DB_DB, CalrirenDB.PortUsed, CalrirenDB.UsedDefaultAccount));
        Assert.False(CalrirenDB.IsMdb);
        Assert.True(await CalrirenDB.TestAsync());

        // Rows with codes starting with T are cleared first, so leftovers from a failed run cannot
        // break the inserts and counts.
        await CalrirenDB.ExecuteAsync("DELETE FROM segu WHERE gcode LIKE 'T%'");
        Assert.Equal(1, await CalrirenDB.ExecuteAsync("INSERT INTO segu (gcode, gname) VALUES (@c, @n)", ("@c", "T01"), ("@n", "방문")));
        // A null parameter is stored as SQL NULL, which reads back as DBNull in a table and as an
        // empty string from ScalarAsync.
        Assert.Equal(1, await CalrirenDB.ExecuteAsync("INSERT INTO segu (gcode, gname) VALUES (@c, @n)", ("@c", "T02"), ("@n", null)));

        var dt = await CalrirenDB.DtAsync("SELECT gcode, gname FROM segu WHERE gcode LIKE @p ORDER BY gcode", ("@p", "T%"));
        Assert.Equal(new[] { "T01", "T02" }, dt.Rows.Cast<System.Data.DataRow>().Select(r => (string)r["gcode"]));
        Assert.Equal("방문", dt.Rows[0]["gname"]);
        Assert.Equal(DBNull.Value, dt.Rows[1]["gname"]);
        // ScalarAsync returns text, so the count comes back as "2".
        Assert.Equal("2", await CalrirenDB.ScalarAsync("SELECT COUNT(*) FROM segu WHERE gcode LIKE @p", ("@p", "T%")));
        Assert.Equal("", await CalrirenDB.ScalarAsync("SELECT gname FROM segu WHERE gcode='T02'"));

        // the timeout overload; columns that share a name get a numbered suffix
        var twin = await CalrirenDB.DtAsync("SELECT a.gcode, b.gcode FROM segu a JOIN segu b ON a.gcode=b.gcode WHERE a.gcode=@c", timeout: 5, default, ("@c", "T01"));
        Assert.Equal(new[] { "gcode", "gcode1" }, twin.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
        await CalrirenDB.ExecuteAsync("DELETE FROM segu WHERE gcode LIKE 'T%'");
    }

    [Fact]
    public async Task Database_test_fails_on_a_wrong_password_and_an_empty_ini_value_uses_the_defaults()
    {
        try
        {
            // The INI value is a comma list of a number, host, database, user, password and port;
            // only the password is wrong here.
            CalrirenIni.Set("DATABASE", "DB", $"51,{TestDb.Host},{TestDb.Database},{TestDb.User},wrong,{TestDb.Port}");
            CalrirenDB.Init();
            Assert.False(await CalrirenDB.TestAsync());
            Assert.False(CalrirenDB.IsOpen);

            // A value of 12 followed by an .mdb path names an Access file. With no account or port
            // given, defaults fill them in.
            CalrirenIni.Set("DATABASE", "DB", "12,C:\\data\\erp.mdb");
            CalrirenDB.Init();
            Assert.True(CalrirenDB.IsMdb);
            Assert.True(CalrirenDB.UsedDefaultAccount);
            Assert.Equal("3306", CalrirenDB.PortUsed);
            Assert.Contains("ACE.OLEDB.12.0", CalrirenDB.MdbConnStr);
        }
        finally { TestDb.Point(); }
    }

    [Fact]
    public void Ini_keeps_keys_per_section_and_korean_text()
    {
        // Test-only section names leave the program's own sections in the shared INI untouched.
        CalrirenIni.Set("CORE-TEST-A", "NAME", "사용자");
        CalrirenIni.Set("CORE-TEST-B", "NAME", "other");
        CalrirenIni.Set("CORE-TEST-A", "PORT", "1");
        CalrirenIni.Set("CORE-TEST-A", "port", "55501");     // keys match without case: replaced, not added
        // Section names also match without case, so core-test-a finds CORE-TEST-A.
        Assert.Equal("사용자", CalrirenIni.Get("core-test-a", "NAME"));
        Assert.Equal("55501", CalrirenIni.Get("CORE-TEST-A", "PORT"));
        Assert.Equal("other", CalrirenIni.Get("CORE-TEST-B", "NAME"));
        Assert.Equal("none", CalrirenIni.Get("CORE-TEST-B", "PORT", "none"));   // no leak from section A
        Assert.Equal("none", CalrirenIni.Get("CORE-TEST-MISSING", "NAME", "none"));
        // Reads the file on disk as EUC-KR, checking what Set wrote and not only what Get returns.
        var ini = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "calriren.ini"), Calriren.EucKr);
        Assert.Single(ini, l => l.Trim().Equals("port=55501", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public async Task Program_settings_load_from_pgset_rows_and_save_missing_defaults()
    {
        await TestDb.EnsureAsync();
        // Clears all program settings so that only the rows below exist; prtset loses only the
        // supplier row.
        await CalrirenDB.ExecuteAsync("DELETE FROM pgset");
        await CalrirenDB.ExecuteAsync("DELETE FROM prtset WHERE pgn='전자세금공급자'");
        async Task Row(string pgn, string setx) => await CalrirenDB.ExecuteAsync("INSERT INTO pgset (pgn, setx) VALUES (@p, @s)", ("@p", pgn), ("@s", setx));
        await Row("상품", "ehh 2");
        await Row("세금계산", "3 1");
        await Row("현금출납", "2 2026-03-01");
        // Depending on the setting, fields are split by a space, by || or by //.
        await Row("입금관리", "Y||12");
        await Row("전자세금계산서", "1//id//pw//sc//2//1");
        await Row("이메일", " //587//me@x.kr//me");
        // The password is stored encrypted by Calriren.Encrypt, and the load must decrypt it back.
        await Row("이메일PW", Calriren.Encrypt("메일비번"));
        await CalrirenDB.ExecuteAsync("INSERT INTO prtset (pgn, com, nn, setx) VALUES ('전자세금공급자', 0, 0, '123-45||  알볼리오 ||대표')");

        await CalrirenPgSet.LoadAsync();

        // The letters e, h, h of ehh give false, true, true, and the number after the space gives
        // 2.
        Assert.Equal((false, true, true, 2), (CalrirenPgSet.SnameHangul, CalrirenPgSet.KugHangul, CalrirenPgSet.UnitHangul, CalrirenPgSet.SearchMode));
        Assert.Equal((3, 1), (CalrirenPgSet.Kvat, CalrirenPgSet.Ksan));
        Assert.Equal((2, "2026-03-01"), (CalrirenPgSet.Hgu, CalrirenPgSet.Hday));
        Assert.Equal(("Y", "12"), (CalrirenPgSet.TjCk, CalrirenPgSet.TjNo));
        Assert.Equal((1, "id", "pw", "sc", 2, 1), (CalrirenPgSet.TbCk, CalrirenPgSet.TbId, CalrirenPgSet.TbPwd, CalrirenPgSet.TbSc, CalrirenPgSet.TbCalriren, CalrirenPgSet.TbTrus));
        // The blank host field is replaced by a default host, and Ssl comes back as 1 even though
        // the row holds only four fields.
        Assert.Equal(("smtp.daum.net", 587, "me@x.kr", "me", 1), (CalrirenPgSet.EmailHost, CalrirenPgSet.EmailPort, CalrirenPgSet.EmailFrom, CalrirenPgSet.EmailUser, CalrirenPgSet.EmailSsl));
        Assert.Equal("메일비번", CalrirenPgSet.EmailPwd);
        // The company name is the second || field of the prtset row, with its spaces trimmed.
        Assert.Equal("알볼리오", CalrirenPgSet.CompanyName);
        Assert.Equal(1, CalrirenPgSet.Jck);   // no row: default

        // no 업체명 / 전표번호 rows: defaults are set and written back
        Assert.Equal(("X", 90), (CalrirenPgSet.KeyName, CalrirenPgSet.No));
        Assert.Equal("X", await CalrirenDB.ScalarAsync("SELECT setx FROM pgset WHERE pgn='업체명'"));
        // The written number is padded to three digits and followed by a slash and today's date.
        Assert.Equal($"090/{DateTime.Today:yyyy-MM-dd}", await CalrirenDB.ScalarAsync("SELECT setx FROM pgset WHERE pgn='전표번호'"));

        // a password that does not decrypt leaves it empty; a second load keeps the saved rows
        await CalrirenDB.ExecuteAsync("UPDATE pgset SET setx='###' WHERE pgn='이메일PW'");
        await CalrirenPgSet.LoadAsync();
        Assert.Equal("", CalrirenPgSet.EmailPwd);
        Assert.Equal(("X", 90), (CalrirenPgSet.KeyName, CalrirenPgSet.No));

        await CalrirenDB.ExecuteAsync("DELETE FROM pgset");
        await CalrirenDB.ExecuteAsync("DELETE FROM prtset WHERE pgn='전자세금공급자'");
    }
}
