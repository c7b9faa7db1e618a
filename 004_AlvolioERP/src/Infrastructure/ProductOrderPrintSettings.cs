/*
 * Keeps the product order print options, a sort index and two check boxes, as indented JSON under
 * Alvolio/Settings/ProductOrder.json in the user's roaming application data. Save creates the
 * folder and ignores any error.
 */
using System.IO;
using System.Text.Json;

namespace Alvolio.ERP.Infrastructure;

/// <summary>
/// 상품주문서 출력설정. VB 레지스트리의 AlvoLio_Choba New_pord_14 에 해당.
/// </summary>
public class ProductOrderPrintSettings
{
    public int SortIndex { get; set; } = 1;
    public bool Check1 { get; set; } = true;
    public bool Check2 { get; set; }

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Alvolio", "Settings", "ProductOrder.json");

    public static ProductOrderPrintSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<ProductOrderPrintSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { }
        // Sets the same values as the initializers, so a missing file, a failed read and JSON null
        // all give SortIndex 1, Check1 on and Check2 off.
        return new ProductOrderPrintSettings { SortIndex = 1, Check1 = true, Check2 = false };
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
