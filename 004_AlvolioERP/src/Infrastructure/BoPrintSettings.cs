/*
 * Holds the barcode-output choices (form, printer, start cell, guide-line flag, four start/end
 * number pairs and margins). It saves them as indented JSON in a PrintSettings folder beside the
 * executable. Nothing is cached, so each Load reads the file again and each Save replaces the
 * whole file.
 */
using System.IO;
using System.Text.Json;

namespace Alvolio.ERP.Infrastructure;

/// <summary>
/// 바코드 출력 설정
/// CalrirenPrt_bo.json 저장/로드
/// </summary>
public class BoPrintSettings
{
    public int FormIndex { get; set; } = 0;
    public string PrinterName { get; set; } = "";
    public int StartRow { get; set; } = 1;
    public int StartCol { get; set; } = 1;
    public bool PrintGuideLine { get; set; } = false;
    /// <summary>
    /// Each pair is stored as given. Nothing here checks that a start is no larger than its end.
    /// </summary>
    public int WhStart { get; set; } = 11;
    public int WhEnd { get; set; } = 11;
    public int PaStart { get; set; } = 1;
    public int PaEnd { get; set; } = 1;
    public int LrStart { get; set; } = 1;
    public int LrEnd { get; set; } = 1;
    public int HiStart { get; set; } = 1;
    public int HiEnd { get; set; } = 5;
    public double MarginLeft { get; set; } = 0;
    public double MarginTop { get; set; } = 0;

    private static string FilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrintSettings", "CalrirenPrt_bo.json");

    public static BoPrintSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new BoPrintSettings();
            var json = File.ReadAllText(FilePath);
            return JsonSerializer.Deserialize<BoPrintSettings>(json) ?? new BoPrintSettings();
        }
        catch { return new BoPrintSettings(); }
    }

    public void Save()
    {
        try
        {
            // GetDirectoryName cannot return null here because the path always ends in a file name
            // under the PrintSettings folder.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }
        catch { /* 저장 실패 시 무시 */ }
    }
}
