/*
 * Keeps the print options of the seta status report as indented JSON in
 * PrintSettings/CalrirenPrt_seta.json beside the executable. The options cover the date, supplier name,
 * stamp, remark, margins and printer. Load returns defaults when the file is missing, unreadable
 * or JSON null, and Save creates the folder and silently ignores any failure.
 */
using System.IO;
using System.Text.Json;

namespace Alvolio.ERP.Infrastructure;

/// <summary>
/// 안석 최초기 현황 인쇄설정. VB 의 CalrirenPrt_seta.seta 에 해당.
/// </summary>
public class SetaPrintSettings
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
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrintSettings", "CalrirenPrt_seta.json");

    public static SetaPrintSettings Load()
    {
        try
        {
            // By default the date and supplier name are shown, the stamp and remark are hidden,
            // the margins are zero and the printer name is empty.
            if (!File.Exists(FilePath)) return new SetaPrintSettings();
            return JsonSerializer.Deserialize<SetaPrintSettings>(File.ReadAllText(FilePath))
                   ?? new SetaPrintSettings();
        }
        catch { return new SetaPrintSettings(); }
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
