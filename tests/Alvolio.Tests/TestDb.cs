using Alvolio;

namespace Alvolio.Tests;

/// <summary>Tests that use the INI, CalrirenDB or MariaDB run one at a time in this collection.</summary>
[CollectionDefinition("db", DisableParallelization = true)]
public class DbCollection { }

/// <summary>
/// Points the program at the test MariaDB the way the program is set up: the INI beside the
/// executable (DATABASE/DB = ver,host,db,user,password,port), then CalrirenDB.Init, then the
/// schema from DbMigrationService on first use. .ci/run creates the database and the user.
/// </summary>
public static class TestDb
{
    public const string Host = "127.0.0.1", User = "alvolio", Password = "alvolio", Port = "3306";
    /// <summary>alvolio_test (.ci/run creates it), or ALVOLIO_TEST_DB so that runs side by side keep apart.</summary>
    public static readonly string Database = Environment.GetEnvironmentVariable("ALVOLIO_TEST_DB") ?? "alvolio_test";
    private static Task? _migrated;

    /// <summary>Writes the INI for <paramref name="database"/> and calls CalrirenDB.Init.</summary>
    public static void Point(string? database = null)
    {
        database ??= Database;
        CalrirenIni.Set("DATABASE", "DB", $"51,{Host},{database},{User},{Password},{Port}");
        CalrirenDB.Init();
    }

    /// <summary>Points at the test database and brings it to the current schema (once per run).</summary>
    public static Task EnsureAsync()
    {
        Point("mysql");
        CalrirenDB.ExecuteAsync($"CREATE DATABASE IF NOT EXISTS `{Database}`").GetAwaiter().GetResult();
        Point();
        return _migrated ??= new DbMigrationService().RunAsync();
    }
}
