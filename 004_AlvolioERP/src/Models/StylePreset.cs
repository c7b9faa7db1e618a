/*
 * One colour/size style preset as StylePresetService stores it in styles.json and applies it to
 * the ErpTheme.* and ErpSize.* resources. Defaults match StylePresetEditModel.
 */
namespace Alvolio.ERP.Models;

/// <summary>
/// Every property has a default, so a preset read from JSON that lacks some keys keeps the values
/// below for those keys, given the serializer's usual handling of settable properties.
/// </summary>
public class StylePreset
{
    /// <summary>
    /// Id is the value StylePresetFile.Current refers to when selecting the active preset.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsBuiltIn { get; set; }

    /// <summary>
    /// Sizes are WPF device-independent units (1/96 inch) and feed the ErpSize.* resources. The
    /// colour strings below feed the ErpTheme.* resources.
    /// </summary>
    public double FormFontSize { get; set; } = 13;
    public double GridFontSize { get; set; } = 13;
    public double ControlMinHeight { get; set; } = 28;
    public double DatePickerWidth { get; set; } = 160;
    public double GridRowMinHeight { get; set; } = 26;
    /// <summary>
    /// Colours use #RRGGBB, or #AARRGGBB when an alpha byte comes first.
    /// </summary>
    public string Primary { get; set; } = "#1B5E20";
    public string PrimaryLight { get; set; } = "#2E7D32";
    public string SelectionBg { get; set; } = "#388E3C";
    public string AltRowBg { get; set; } = "#F1F8E9";
    public string HoverRowBg { get; set; } = "#DCEDC8";
    public string StatusBarBg { get; set; } = "#E8F5E9";
    public string StatusBarFg { get; set; } = "#2E7D32";
    public string TabFg { get; set; } = "#1B5E20";
    public string TabSelectedBg { get; set; } = "#1B5E20";
    public string TabSelectedFg { get; set; } = "#FFFFFF";
    public string PageBg { get; set; } = "#F5F5F5";
    public string Toolbar { get; set; } = "#1B5E20";
    public string ToolbarFg { get; set; } = "#FFFFFF";
    public string BtnPrimary { get; set; } = "#2196F3";
    public string BtnSuccess { get; set; } = "#4CAF50";
    public string BtnCopy { get; set; } = "#00897B";
    public string BtnDefault { get; set; } = "#E0E0E0";
    public string BtnClose { get; set; } = "#757575";
    public string BtnPrint { get; set; } = "#8E24AA";
    public string BtnPrintMulti { get; set; } = "#1565C0";
    public string BtnExcel { get; set; } = "#6A1B9A";
    public string BtnSum { get; set; } = "#3949AB";
    public string BtnLocation { get; set; } = "#2E7D32";
    public string BtnAddMtig { get; set; } = "#5C6BC0";
    public string BtnAutoGen { get; set; } = "#FFC107";
    public string BtnAutoGenFg { get; set; } = "#000000";
    public string QtyHighlight { get; set; } = "#80FF80";
    public string RowSelected { get; set; } = "#FFEB3B";
    public string MarkerPrimary { get; set; } = "#FF0000";
    public string MarkerBorder { get; set; } = "#8B0000";
    public string Separator { get; set; } = "#AAAAAA";
    /// <summary>
    /// #66FFFFFF is white at alpha 0x66, that is 102 of 255, about 40% opaque. SeparatorDark and
    /// SeparatorBorder use the same alpha-first layout.
    /// </summary>
    public string SeparatorLight { get; set; } = "#66FFFFFF";
    public string SeparatorDark { get; set; } = "#1F000000";
    public string SeparatorBorder { get; set; } = "#99FFFFFF";
    public string SpecialAltBg { get; set; } = "#FFF2E0";
    public string KpiColorSales { get; set; } = "#1565C0";
    public string KpiColorPurchase { get; set; } = "#E65100";
    public string KpiColorIncomeBorder { get; set; } = "#558B2F";
    public string KpiColorIncome { get; set; } = "#2E7D32";
    public string KpiColorCash { get; set; } = "#00695C";
    public string KpiColorLoss { get; set; } = "#C62828";
    public string KpiColorMargin { get; set; } = "#6A1B9A";
    public string ChartHeaderBg { get; set; } = "#3A6EA5";
    public string ChartBtnBg { get; set; } = "#5588BB";

    /// <summary>
    /// MemberwiseClone is shallow, but every member here is a string, double or bool, so editing
    /// the copy never changes the original. A property of a mutable reference type would be shared
    /// between the two.
    /// </summary>
    public StylePreset Clone() => (StylePreset)MemberwiseClone();
}
