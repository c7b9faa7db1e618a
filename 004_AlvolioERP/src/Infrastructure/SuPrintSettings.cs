/*
 * Keeps the Su report's print options as indented JSON under Alvolio/Settings/Su.json in the
 * user's roaming application data. The options are the yearly, monthly and daily split units, the
 * sum position and the sort order.
 */
using System.IO;
using System.Text.Json;

namespace Alvolio.ERP.Infrastructure;

/// <summary>
/// 거래처별 입·출금내역 출력설정. VB 레지스트리 AlvoLio_Choba Su 에 해당 (우-t003-vwch.cs).
/// </summary>
public class SuPrintSettings
{
    /// <summary>년별 단위(년도) 0=보름 1=분기 2=반기.</summary>
    public int YearlySplit { get; set; }

    /// <summary>월별 단위(년월) 0=보름 1=분기 2=반기.</summary>
    public int MonthlySplit { get; set; }

    /// <summary>일별 단위(년월일) 0=주 1=보름.</summary>
    public int DailySplit { get; set; }

    /// <summary>합계 위치: 1 우측, 그 외(2 좌측·3 양측·4 안함).</summary>
    public int SumPos { get; set; }

    /// <summary>정렬: 0 일자순, 1 거래처코드, 2 거래처이름.</summary>
    public int Sort { get; set; }

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Alvolio", "Settings", "Su.json");

    public static SuPrintSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<SuPrintSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { }
        // A missing file, a failed read and JSON null all give 0 for all five values, so SumPos is
        // not set to 1 here.
        return new SuPrintSettings();
    }

    public void Save()
    {
        try
        {
            // Creates the folder first; any failure while writing is dropped silently, so a lost
            // save goes unreported.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
