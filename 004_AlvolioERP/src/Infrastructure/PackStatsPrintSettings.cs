/*
 * Keeps the packing in/out statistics print options, sum position and sort order, as indented JSON
 * under Alvolio/Settings/PackStats.json in the user's roaming application data. Save creates the
 * folder and ignores any error.
 */
using System.IO;
using System.Text.Json;

namespace Alvolio.ERP.Infrastructure;

/// <summary>
/// 포장품출납현황 출력설정. VB 레지스트리 AlvoLio_Choba New_pack 에 해당 (vwch_pack.cs).
/// </summary>
public class PackStatsPrintSettings
{
    /// <summary>합계 위치: 1 우측, 그 외(2 좌측·3 양측·4 안함).</summary>
    public int SumPos { get; set; }

    /// <summary>정렬: 0 일자순, 1 상품명, 2 상품코드.</summary>
    public int Sort { get; set; }

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Alvolio", "Settings", "PackStats.json");

    public static PackStatsPrintSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<PackStatsPrintSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { }
        // A missing or unreadable file gives SumPos 1. JSON null or a file without SumPos leaves
        // it at 0, and Sort is 0 in every fallback.
        return new PackStatsPrintSettings { SumPos = 1 };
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
