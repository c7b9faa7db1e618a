/*
 * Keeps the label-print choices (form, printer, start cell, price and guide-line flags, margins)
 * in an indented JSON file in a PrintSettings folder beside the executable. Load reads that file
 * and Save overwrites it.
 */
using System.IO;
using System.Text.Json;

namespace Alvolio.ERP.Infrastructure;

/// <summary>
/// 바코드 인쇄 설정
/// CalrirenPrt_bar.json 저장/로드
/// </summary>
public class BarPrintSettings
{
    /// <summary>
    /// When a stored file lacks a property, the value set by the initializer is kept after
    /// deserialization. A newly added property therefore reads back as its default, and renaming a
    /// property loses its saved value.
    /// </summary>
    public int FormIndex { get; set; } = 0;
    public string PrinterName { get; set; } = "";
    public int StartRow { get; set; } = 1;
    public int StartCol { get; set; } = 1;
    public bool PrintShowPrice { get; set; } = false;
    public bool PrintGuideLine { get; set; } = false;
    public double MarginLeft { get; set; } = 0;
    public double MarginTop { get; set; } = 0;

    private static string FilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrintSettings", "CalrirenPrt_bar.json");

    public static BarPrintSettings Load()
    {
        try
        {
            // A missing file, an unreadable file, malformed JSON, or a file that holds only null
            // all produce a fresh default instance.
            if (!File.Exists(FilePath)) return new BarPrintSettings();
            var json = File.ReadAllText(FilePath);
            return JsonSerializer.Deserialize<BarPrintSettings>(json) ?? new BarPrintSettings();
        }
        catch { return new BarPrintSettings(); }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }
        catch { /* 저장 실패 시 무시 */ }
    }
}
