/*
 * Holds the order print options and keeps them as indented JSON in PrintSettings/CalrirenPrt_ord.json
 * beside the executable. Load falls back to defaults when the file is absent, unreadable or holds
 * null. Save creates the folder first and drops any write error silently.
 */
using System.IO;
using System.Text.Json;

namespace Alvolio.ERP.Infrastructure;

/// <summary>
/// 품목발주인쇄 설정 저장·불러오기.
/// VB 의 Soft_Cont.Print_Del / CalrirenPrt_ord.ord 에 해당. 저장 위치는 VB 와 같은
/// 출력설정 폴더(PrintSettings) 아래다.
/// </summary>
public class OrderManagePrintSettings
{
    public bool ShowPrice { get; set; } = true;
    public bool ShowBuyerInfo { get; set; } = true;
    public int PrintForm { get; set; } = 2;
    public double MarginLeft { get; set; }
    public double MarginTop { get; set; }

    private static string FilePath =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrintSettings", "CalrirenPrt_ord.json");

    public static OrderManagePrintSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new OrderManagePrintSettings();
            // Properties missing from the JSON keep their initializer values, so PrintForm stays 2
            // and ShowPrice stays true.
            return JsonSerializer.Deserialize<OrderManagePrintSettings>(File.ReadAllText(FilePath))
                   ?? new OrderManagePrintSettings();
        }
        catch { return new OrderManagePrintSettings(); }
    }

    public void Save()
    {
        try
        {
            // WriteAllText does not create folders, so the folder has to exist before the write.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }
        catch { }
    }
    /// <summary>출력대상프린터 (PrntDlg.myPrinter).</summary>
    public string PrinterName { get; set; } = "";
    /// <summary>PrintTitle 항목 목록상 선택 인덱스.</summary>
    public int PrintTitleIndex { get; set; }
}
