/*
 * Saves two integer print choices as indented JSON in Alvolio\Settings\Bsu.json under the user's
 * roaming AppData folder, so the settings go with the Windows user rather than the install folder.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Alvolio.ERP.Infrastructure;

/// <summary>
/// 출력 설정 (Bsu.json) 저장/로드
/// </summary>
public class BsuPrintSettings
{
    public int   SumPos   { get; set; }  // 합계 위치
    public int   Sort     { get; set; }  // 정렬

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Alvolio", "Settings", "Bsu.json");

    public static BsuPrintSettings Load()
    {
        try
        {
            // Any read or parse error falls through to the final return, so callers always get an
            // instance. A file that holds only null also gives defaults.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<BsuPrintSettings>(File.ReadAllText(FilePath))
                       ?? new BsuPrintSettings();
        }
        catch { }
        return new BsuPrintSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
