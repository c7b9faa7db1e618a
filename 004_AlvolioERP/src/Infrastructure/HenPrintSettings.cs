/*
 * Keeps the five approval-box titles for the Phen form in CalrirenPrt.Phen.json under roaming AppData.
 * The built-in Korean titles apply when no file exists or it cannot be read.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Alvolio.ERP.Infrastructure;

/// <summary>
/// Phen 결재란 제목 설정 저장/로드
/// </summary>
public class HenPrintSettings
{
    /// <summary>
    /// If a file omits a title, that title keeps its default. If a file stores null or an empty
    /// string for a title, that value is kept as stored.
    /// </summary>
    public string Title1 { get; set; } = "담 당";
    public string Title2 { get; set; } = "주 임";
    public string Title3 { get; set; } = "과 장";
    public string Title4 { get; set; } = "부 장";
    public string Title5 { get; set; } = "사 장";

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Alvolio", "Settings", "CalrirenPrt.Phen.json");

    public static HenPrintSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<HenPrintSettings>(File.ReadAllText(FilePath)) ?? new HenPrintSettings();
        }
        catch { }
        return new HenPrintSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
