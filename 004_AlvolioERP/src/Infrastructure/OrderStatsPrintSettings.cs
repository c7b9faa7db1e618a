/*
 * Keeps the purchase statistics print options, sum position and sort order, as indented JSON under
 * Alvolio/Settings/OrderStats.json in the user's roaming application data. Save creates the folder
 * and ignores any error.
 */
using System.IO;
using System.Text.Json;

namespace Alvolio.ERP.Infrastructure;

/// <summary>
/// 품목구매현황 출력설정. VB 레지스트리 AlvoLio_Choba New_ord 에 해당 (vwch_ord.cs).
/// </summary>
public class OrderStatsPrintSettings
{
    /// <summary>합계 위치: 1 우측, 그 외(2 좌측·3 양측·4 안함).</summary>
    public int SumPos { get; set; }

    /// <summary>정렬: 0 일자순, 1 거래처코드, 2 거래처이름.</summary>
    public int Sort { get; set; }

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Alvolio", "Settings", "OrderStats.json");

    public static OrderStatsPrintSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<OrderStatsPrintSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { }
        // A missing or unreadable file gives SumPos 1, the right side. A file holding JSON null
        // yields new() with SumPos 0, and so does a file that lacks the property.
        return new OrderStatsPrintSettings { SumPos = 1 };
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
