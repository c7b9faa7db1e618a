/*
 * Uses the same load and save scheme as the other settings classes, for SumPos and Sort in
 * Gemt2.json under roaming AppData.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Alvolio.ERP.Infrastructure;

public class Gemt2PrintSettings
{
    public int SumPos { get; set; }
    public int Sort   { get; set; }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Alvolio", "Settings", "Gemt2.json");

    public static Gemt2PrintSettings Load()
    {
        // The target-typed new() handles a file that holds null. Any exception falls through to
        // the default instance on the next line.
        try { if (File.Exists(FilePath)) return JsonSerializer.Deserialize<Gemt2PrintSettings>(File.ReadAllText(FilePath)) ?? new(); } catch { }
        return new Gemt2PrintSettings();
    }
    public void Save()
    {
        try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); } catch { }
    }
}
