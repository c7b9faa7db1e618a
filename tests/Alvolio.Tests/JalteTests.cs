/*
 * Seeds a MySQL database of its own with the hname and hsan tables, including text dimensions and
 * NULLs, and checks three things against it. HouseCatalogService must read types and rows from
 * those tables. HouseSceneBuilder must turn a type and its rows into the scene JSON for a
 * single-span and a multi-span type. UpdateService must find and download a package from a
 * LicenseServer process on a free loopback port. Each database test calls SeedAsync first, which
 * drops and recreates both tables, so every test starts from the same rows. The "db" collection
 * keeps these tests from running alongside the other database tests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Alvolio.House.Cad.Geometry;
using JalteTor.Services;
using MySqlConnector;

namespace Alvolio.Tests;

/// <summary>
/// 005 JalteTor: the house master tables read through HouseMasterDb (INI), the scene JSON the
/// page draws, and the update check through the licence/update stand-in (stubs/LicenseServer). BridgeService needs a WPF DispatcherTimer, so its messages are followed through the
/// code; the link arguments and result file are 006 House3DLink (CadTests).
/// </summary>
[Collection("db")]
public class JalteTests
{
    /// <summary>
    /// Separate database name, so the DROP TABLE statements below act only on tables in this
    /// database.
    /// </summary>
    private const string Db = "alvolio_jalte_test";

    /// <summary>A house master database of its own, seeded with hname/hsan; text numbers and NULLs included.</summary>
    private static async Task SeedAsync()
    {
        // This connection string names no database, so CREATE DATABASE can run before the database
        // exists.
        var server = $"Server={TestDb.Host};Port={TestDb.Port};User ID={TestDb.User};Password={TestDb.Password};SslMode=None;AllowPublicKeyRetrieval=true";
        await using (var c = new MySqlConnection(server))
        {
            await c.OpenAsync();
            // IF NOT EXISTS lets later runs reuse the database; its tables are dropped and
            // recreated below anyway.
            await new MySqlCommand($"CREATE DATABASE IF NOT EXISTS {Db} CHARACTER SET utf8mb4", c).ExecuteNonQueryAsync();
        }
        TestDb.Point(Db);   // [DATABASE] DB; HouseMasterDb falls back to it without a [HOUSE-DB] value
        await using var conn = new MySqlConnection(server + ";Database=" + Db);
        await conn.OpenAsync();
        // width, length and height are VARCHAR so that the reader's number parsing is exercised by
        // the padded ' 7.0 ', 'abc', NULL and ''. The 201003 rows are inserted out of n1 order,
        // and dn holds both NULL and ''.
        await new MySqlCommand("""
            DROP TABLE IF EXISTS hname; DROP TABLE IF EXISTS hsan;
            CREATE TABLE hname(code INT PRIMARY KEY, name VARCHAR(50), width VARCHAR(20), length VARCHAR(20),
              height VARCHAR(20), hg1 DECIMAL(10,3), hg2 DECIMAL(10,3), bigo VARCHAR(100));
            CREATE TABLE hsan(code INT, n1 INT, sn VARCHAR(50), ku VARCHAR(50), un VARCHAR(10), ds DECIMAL(12,3),
              gs VARCHAR(200), dt VARCHAR(200), gk VARCHAR(10), dn VARCHAR(10));
            INSERT INTO hname VALUES
              (201003, '10-단동-3형', ' 7.0 ', '20', '3.5', 1.5, 2.0, NULL),
              (200801, '08-연동-1형', '24', '30', '4.5', 2.5, 2.0, '3동'),
              (199001, '구형', 'abc', NULL, '', 1.0, 1.0, '');
            INSERT INTO hsan VALUES
              (201003, 2001, '비닐', '0.1mm', '롤', 0, '{0}*2', '@1001', '', NULL),
              (201003, 1001, '서까래', '파이프*25*6m', '본', 0, '[C{0}/0.5]+1', '길이', '', 'PR07'),
              (201003, 1002, '가로대', '파이프*25*6m', '본', 0, '5', '', '@A0', ''),
              (201003, 1003, '줄기초', '', '식', 0, '0', '', '', NULL),
              (200801, 2001, '기둥', '50*50', '본', 0, '8', '', '', ''),
              (200801, 2010, '서까래', '파이프*25*8m', '본', 0, '60', '', '', '');
            """, conn).ExecuteNonQueryAsync();
    }

    [Fact]
    public async Task Catalog_reads_types_and_rows_tolerating_text_numbers_and_nulls()
    {
        await SeedAsync();
        var catalog = new HouseCatalogService();

        var types = await catalog.LoadTypesAsync();
        // Types come back in ascending code order, although 201003 was inserted first.
        Assert.Equal(new[] { 199001, 200801, 201003 }, types.Select(t => t.Code));
        // ' 7.0 ' is read as 7.0 and the NULL bigo as "".
        Assert.Equal(new HouseType(201003, "10-단동-3형", 7.0m, 20m, 3.5m, 1.5m, 2.0m, ""), types[2]);
        Assert.Equal((0m, 0m, 0m), (types[0].Width, types[0].Length, types[0].Height));   // "abc", NULL, ""

        var rows = await catalog.LoadMaterialsAsync(201003);
        // Rows come back sorted by n1, although 2001 was inserted first.
        Assert.Equal(new[] { 1001, 1002, 1003, 2001 }, rows.Select(r => r.N1));
        Assert.Equal(new HsanRow(201003, 1001, "서까래", "파이프*25*6m", "본", 0m, "[C{0}/0.5]+1", "길이", "", "PR07"), rows[0]);
        // The NULL dn of row 2001 is read as "".
        Assert.Equal("", rows[3].Dn);
        // An unknown code gives an empty list rather than an error.
        Assert.Empty(await catalog.LoadMaterialsAsync(123));
    }

    [Fact]
    public async Task Scene_of_a_single_span_type_carries_parts_offsets_and_materials()
    {
        await SeedAsync();
        var catalog = new HouseCatalogService();
        var type = (await catalog.LoadTypesAsync()).Single(t => t.Code == 201003);
        var rows = await catalog.LoadMaterialsAsync(201003);

        // as BridgeService sends it for a chosen type: the type's own dimensions
        var json = HouseSceneBuilder.BuildJson(type, rows, type.Width, type.Length, type.Height, type.Hg1, type.Hg2, 5);
        var s = JsonDocument.Parse(json).RootElement;

        Assert.Equal(("scene", 201003, 5), (s.GetProperty("type").GetString(), s.GetProperty("code").GetInt32(), s.GetProperty("seq").GetInt32()));
        Assert.True(s.GetProperty("single").GetBoolean());
        // The 20 m length divided by 0.5 gives 40, plus 1 gives 41.
        Assert.Equal(41, s.GetProperty("rafters").GetInt32());            // C(20/0.5)+1 from the 1001 row
        Assert.Equal(3.5, s.GetProperty("dims").GetProperty("h").GetDouble());
        var order = s.GetProperty("order").EnumerateArray().Select(x => x.GetString()).ToList();
        Assert.Equal(("Foundation", "Cover"), (order[0], order[^1]));

        var parts = s.GetProperty("parts").EnumerateArray().ToDictionary(p => p.GetProperty("part").GetString()!);
        double[] Off(string part) => parts[part].GetProperty("groups")[0].GetProperty("off").EnumerateArray().Select(x => x.GetDouble()).ToArray();
        Assert.Equal(new[] { 0, 0.6, 0 }, Off("Rafter"));
        Assert.Equal(new[] { 0, -0.8, 0 }, Off("Foundation"));
        // The flat segment array must hold its numbers in groups of six.
        Assert.Equal(0, parts["Rafter"].GetProperty("groups")[0].GetProperty("segs").GetArrayLength() % 6);

        // Mat also asserts that the part has exactly one material.
        JsonElement Mat(string part) => Assert.Single(parts[part].GetProperty("mats").EnumerateArray());
        Assert.Equal(("서까래", 41.0, "본"), (Mat("Rafter").GetProperty("name").GetString(), Mat("Rafter").GetProperty("qty").GetDouble(), Mat("Rafter").GetProperty("unit").GetString()));
        // The expected spec rounds RafterLength(7, 1.5, 2) up to whole metres, because the @A0
        // mark on row 1002 writes the rafter length into its spec.
        var rafterLen = Math.Ceiling(HouseGeometry.RafterLength(7, 1.5, 2)).ToString("0");
        Assert.Equal($"파이프*25*{rafterLen}m", Mat("Purlin").GetProperty("spec").GetString());   // @A0 length
        // Row 2001's formula is {0}*2 with {0} taken from row 1001 (@1001): 41 × 2 = 82.
        Assert.Equal(82.0, Mat("Cover").GetProperty("qty").GetDouble());    // @1001 * 2
        Assert.Equal(0, parts["Foundation"].GetProperty("mats").GetArrayLength());   // quantity 0 is dropped
        Assert.Equal("피복(비닐)", parts["Cover"].GetProperty("label").GetString());

        var cover = Assert.Single(s.GetProperty("cover").GetProperty("groups").EnumerateArray());
        Assert.Equal(new[] { 0, 3.0, 0 }, cover.GetProperty("off").EnumerateArray().Select(x => x.GetDouble()));
        Assert.True(cover.GetProperty("idx").GetArrayLength() > 0);
        // Steps of 0.25 from 0 to 6.75 give 28 points, and the end point x = 7 makes 29.
        Assert.Equal(29, s.GetProperty("roof").GetArrayLength());          // 0..6.75 by 0.25, then x = 7
        Assert.Equal(0, s.GetProperty("columnsX").GetArrayLength());
    }

    [Fact]
    public async Task Scene_of_a_multi_span_type_maps_its_own_part_numbers_and_columns()
    {
        await SeedAsync();
        var catalog = new HouseCatalogService();
        var type = (await catalog.LoadTypesAsync()).Single(t => t.Code == 200801);
        var rows = await catalog.LoadMaterialsAsync(200801);

        // as BridgeService sends it after a dims edit: height = hg1 + hg2
        var s = JsonDocument.Parse(HouseSceneBuilder.BuildJson(type, rows, 24m, 30m, 4.5m, 2.5m, 2.0m, 9)).RootElement;

        Assert.False(s.GetProperty("single").GetBoolean());
        Assert.Equal(10, s.GetProperty("rafters").GetInt32());             // 60 / RafterDivisor 6
        // Two column positions across the 24 m width, at 8 and 16.
        Assert.Equal(new[] { 8.0, 16.0 }, s.GetProperty("columnsX").EnumerateArray().Select(x => x.GetDouble()));
        var parts = s.GetProperty("parts").EnumerateArray().ToDictionary(p => p.GetProperty("part").GetString()!);
        Assert.Equal("기둥", Assert.Single(parts["Column"].GetProperty("mats").EnumerateArray()).GetProperty("name").GetString());
        Assert.Equal(0, parts["Cover"].GetProperty("mats").GetArrayLength());   // 2001 is a column here, not the cover
    }

    [Fact]
    public async Task Update_check_and_download_go_to_the_ini_server_through_the_stand_in()
    {
        // The package directory holds one zip whose file name carries the version that
        // LatestVersion is expected to equal.
        var dir = Directory.CreateTempSubdirectory("jalte-upd").FullName;
        var zip = Path.Combine(dir, "JalteTor_2026.12.01.zip");
        File.WriteAllBytes(zip, "new JalteTor"u8.ToArray());
        // Binding to port 0 makes the OS assign a free port; the listener is stopped at once so
        // the server process can bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        var dll = Path.Combine(AppContext.BaseDirectory, "LicenseServer.dll");   // copied beside the tests by its project reference
        // Runs the server DLL with its port and package directory; the process is killed in the
        // finally block.
        using var server = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { dll, "--port", port.ToString(), "--packages", dir } })!;
        try
        {
            // UpdateService takes its server address from the INI value [UPDATE] SERVER, so it is
            // written before the service is used.
            CalrirenIni.Set("UPDATE", "SERVER", $"http://127.0.0.1:{port}/");
            var svc = new UpdateService();
            var info = await svc.CheckAsync();
            // CheckAsync returns null while the process is still starting. The loop retries up to
            // 60 times at 250 ms intervals, about 15 seconds.
            for (int i = 0; info is null && i < 60; i++) { await Task.Delay(250); info = await svc.CheckAsync(); }   // server starting

            Assert.NotNull(info);
            Assert.True(info.HasUpdate);
            Assert.Equal("2026.12.01", info.LatestVersion);
            // The downloaded file must equal the zip in the package directory byte for byte.
            var got = await svc.DownloadAsync(info.PackageId, info.Sha256, null);
            Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(got));
            // A download whose expected hash does not match the file must throw
            // InvalidDataException.
            await Assert.ThrowsAsync<InvalidDataException>(() => svc.DownloadAsync(info.PackageId, new string('0', 64), null));
        }
        finally { server.Kill(); }
    }
}
