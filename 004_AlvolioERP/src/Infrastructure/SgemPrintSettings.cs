/*
 * Keeps the Sgem report's print options, a period choice, the sum position and the sort order, as
 * indented JSON under Alvolio/Settings/Sgem.json in the user's roaming application data.
 */
using System.IO;
using System.Text.Json;

namespace Alvolio.ERP.Infrastructure;

/// <summary>
/// 안석월간수불현황 출력설정. VB 레지스트리 AlvoLio_Choba Sgem 에 해당 (우-t003-vwch.cs).
/// </summary>
public class SgemPrintSettings
{
    /// <summary>조회기간 (VB 라디오: 0=전체 1=당일 2=당월 3=일자지정).</summary>
    public int Period { get; set; }

    /// <summary>합계 위치: 1 우측, 그 외(2 좌측·3 양측·4 안함).</summary>
    public int SumPos { get; set; }

    /// <summary>정렬: 0 일자순, 1 거래처코드, 2 거래처이름.</summary>
    public int Sort { get; set; }

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Alvolio", "Settings", "Sgem.json");

    public static SgemPrintSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<SgemPrintSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { }
        // A missing file, a failed read and JSON null all give 0 for every value, so SumPos is not
        // set to 1 here.
        return new SgemPrintSettings();
    }

    public void Save()
    {
        try
        {
            // Creates the folder first; any failure while writing is dropped silently.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
