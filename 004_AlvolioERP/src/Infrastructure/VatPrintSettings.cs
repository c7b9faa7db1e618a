/*
 * Keeps the tax statement print options, a period choice, the sum position and the sort order, as
 * indented JSON under Alvolio/Settings/Vat.json in the user's roaming application data.
 */
using System.IO;
using System.Text.Json;

namespace Alvolio.ERP.Infrastructure;

/// <summary>
/// 부가세내역서 출력설정. VB 레지스트리 AlvoLio_Choba Vat 에 해당 (우-t003-vwch.cs).
/// </summary>
public class VatPrintSettings
{
    /// <summary>조회기간 (VB 라디오: 0=당일 1=주단위 2=보름 3=그달전체 4=분기 5=반기).</summary>
    public int Period { get; set; }

    /// <summary>합계 위치: 1 우측, 그 외(2 좌측·3 양측·4 안함).</summary>
    public int SumPos { get; set; }

    /// <summary>정렬: 0 일자순, 1 거래처코드, 2 거래처이름.</summary>
    public int Sort { get; set; }

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Alvolio", "Settings", "Vat.json");

    public static VatPrintSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<VatPrintSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { }
        // A missing file, a failed read and JSON null all give 0 for every value, so SumPos is not
        // set to 1 here.
        return new VatPrintSettings();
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
