/*
 * Keeps the print options of the setg status report as indented JSON in
 * PrintSettings/CalrirenPrt_setg.json beside the executable. The options cover the date, supplier name,
 * stamp, remark, margins and printer. Load returns defaults when the file is missing, unreadable
 * or JSON null, and Save creates the folder and silently ignores any failure.
 */
using System.IO;
using System.Text.Json;

namespace Alvolio.ERP.Infrastructure;

/// <summary>
/// 안석 기말 현황 인쇄설정. VB 의 CalrirenPrt_setg.seta 에 해당.
/// </summary>
public class SetgPrintSettings
{
    public bool ShowDate { get; set; } = true;
    public bool ShowSupplierName { get; set; } = true;
    public bool ShowStamp { get; set; }
    public bool ShowBigo { get; set; }
    public double MarginLeft { get; set; }
    public double MarginTop { get; set; }
    /// <summary>출력대상프린터 (PrntDlg.myPrinter).</summary>
    public string PrinterName { get; set; } = "";

    private static string FilePath =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrintSettings", "CalrirenPrt_setg.json");

    public static SetgPrintSettings Load()
    {
        try
        {
            // Uses its own file, so changes here never affect the seta settings, even though the
            // two hold the same fields and defaults.
            if (!File.Exists(FilePath)) return new SetgPrintSettings();
            return JsonSerializer.Deserialize<SetgPrintSettings>(File.ReadAllText(FilePath))
                   ?? new SetgPrintSettings();
        }
        catch { return new SetgPrintSettings(); }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }
        catch { }
    }
}
