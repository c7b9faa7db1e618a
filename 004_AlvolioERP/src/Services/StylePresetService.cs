/*
 * Keeps the colour and size presets: seven built-ins held in code, plus user presets and the
 * current preset id stored as indented JSON in styles.json. Load must run first, because it reads
 * the file and sets Current, which is null until then. Apply copies one preset into
 * application-wide resources under ErpTheme.* and ErpSize.* keys. SaveCurrentId and the
 * user-preset methods change the in-memory model and then rewrite the whole file. Applying and
 * saving are separate: Apply does not persist, and saving an id does not apply it.
 */
using System.IO;
using System.Text.Json;
using Alvolio.ERP.Models;

namespace Alvolio.ERP.Services;

/// <summary>
/// 스타일 프리셋 관리 서비스.
/// 내장 프리셋 7종 + 사용자 저장 프리셋, 리소스 적용, 파일 저장을 담당합니다.
/// </summary>
public class StylePresetService
{
    private const string FileName = "styles.json";

    /// <summary>
    /// Rebuilt on each access, so the file always sits directly in CalrirenPath.Base.
    /// </summary>
    private static string FilePath
        => Path.Combine(CalrirenPath.Base, FileName);

    /// <summary>
    /// Holds the whole persisted state, user presets and the current id. Load replaces this object,
    /// so a list taken from UserPresets before a Load still points at the old list.
    /// </summary>
    private StylePresetFile _file = new();

    /// <summary>내장 프리셋 7종 (편집/삭제 불가).</summary>
    public static readonly IReadOnlyList<StylePreset> BuiltIns = new List<StylePreset>
    {
        new StylePreset
        {
            // BuiltIns[0] is the fallback preset used by Load and DeleteUserPreset, so this entry
            // must stay first. Properties not set in these initialisers keep whatever defaults
            // StylePreset gives them.
            Id = "builtin_green", Name = "초록 (기본)", IsBuiltIn = true,
            Primary = "#1B5E20", PrimaryLight = "#2E7D32", SelectionBg = "#388E3C",
            AltRowBg = "#F1F8E9", HoverRowBg = "#DCEDC8",
            StatusBarBg = "#E8F5E9", StatusBarFg = "#2E7D32",
            PageBg = "#F5F5F5",
            Toolbar = "#1B5E20", ToolbarFg = "#FFFFFF",
            TabFg = "#1B5E20", TabSelectedBg = "#1B5E20", TabSelectedFg = "#FFFFFF",
            BtnPrimary = "#2196F3", BtnSuccess = "#4CAF50", BtnLocation = "#2E7D32",
        },
        new StylePreset
        {
            Id = "builtin_blue", Name = "파랑", IsBuiltIn = true,
            Primary = "#0D47A1", PrimaryLight = "#1565C0", SelectionBg = "#1565C0",
            AltRowBg = "#E3F2FD", HoverRowBg = "#BBDEFB",
            StatusBarBg = "#E3F2FD", StatusBarFg = "#0D47A1",
            PageBg = "#F5F5F5",
            Toolbar = "#0D47A1", ToolbarFg = "#FFFFFF",
            TabFg = "#0D47A1", TabSelectedBg = "#0D47A1", TabSelectedFg = "#FFFFFF",
            BtnPrimary = "#1976D2", BtnSuccess = "#26A69A", BtnLocation = "#0288D1",
        },
        new StylePreset
        {
            Id = "builtin_sky", Name = "하늘", IsBuiltIn = true,
            Primary = "#006064", PrimaryLight = "#00838F", SelectionBg = "#00838F",
            AltRowBg = "#E0F7FA", HoverRowBg = "#B2EBF2",
            StatusBarBg = "#E0F7FA", StatusBarFg = "#006064",
            PageBg = "#F5F5F5",
            Toolbar = "#006064", ToolbarFg = "#FFFFFF",
            TabFg = "#006064", TabSelectedBg = "#006064", TabSelectedFg = "#FFFFFF",
            BtnPrimary = "#00ACC1", BtnSuccess = "#26C6DA", BtnLocation = "#0097A7",
        },
        new StylePreset
        {
            Id = "builtin_coral", Name = "코랄", IsBuiltIn = true,
            Primary = "#B71C1C", PrimaryLight = "#C62828", SelectionBg = "#C62828",
            AltRowBg = "#FFEBEE", HoverRowBg = "#FFCDD2",
            StatusBarBg = "#FFEBEE", StatusBarFg = "#B71C1C",
            PageBg = "#F5F5F5",
            Toolbar = "#B71C1C", ToolbarFg = "#FFFFFF",
            TabFg = "#B71C1C", TabSelectedBg = "#B71C1C", TabSelectedFg = "#FFFFFF",
            BtnPrimary = "#EF5350", BtnSuccess = "#FF7043", BtnLocation = "#F4511E",
        },
        new StylePreset
        {
            Id = "builtin_lavender", Name = "라벤더", IsBuiltIn = true,
            Primary = "#4A148C", PrimaryLight = "#6A1B9A", SelectionBg = "#6A1B9A",
            AltRowBg = "#F3E5F5", HoverRowBg = "#E1BEE7",
            StatusBarBg = "#F3E5F5", StatusBarFg = "#4A148C",
            PageBg = "#F5F5F5",
            Toolbar = "#4A148C", ToolbarFg = "#FFFFFF",
            TabFg = "#4A148C", TabSelectedBg = "#4A148C", TabSelectedFg = "#FFFFFF",
            BtnPrimary = "#7E57C2", BtnSuccess = "#9575CD", BtnLocation = "#5E35B1",
        },
        new StylePreset
        {
            Id = "builtin_navy", Name = "남색", IsBuiltIn = true,
            Primary = "#1A237E", PrimaryLight = "#283593", SelectionBg = "#283593",
            AltRowBg = "#E8EAF6", HoverRowBg = "#C5CAE9",
            StatusBarBg = "#E8EAF6", StatusBarFg = "#1A237E",
            PageBg = "#F5F5F5",
            Toolbar = "#1A237E", ToolbarFg = "#FFFFFF",
            TabFg = "#1A237E", TabSelectedBg = "#1A237E", TabSelectedFg = "#FFFFFF",
            BtnPrimary = "#283593", BtnSuccess = "#1A237E", BtnLocation = "#0D47A1",
        },
        new StylePreset
        {
            Id = "builtin_gray", Name = "회색", IsBuiltIn = true,
            Primary = "#263238", PrimaryLight = "#37474F", SelectionBg = "#455A64",
            AltRowBg = "#ECEFF1", HoverRowBg = "#CFD8DC",
            StatusBarBg = "#ECEFF1", StatusBarFg = "#263238",
            PageBg = "#F5F5F5",
            Toolbar = "#263238", ToolbarFg = "#ECEFF1",
            TabFg = "#ECEFF1", TabSelectedBg = "#263238", TabSelectedFg = "#ECEFF1",
            BtnPrimary = "#546E7A", BtnSuccess = "#78909C", BtnLocation = "#37474F",
        },
    };

    /// <summary>사용자 저장 프리셋 목록.</summary>
    public List<StylePreset> UserPresets => _file.UserPresets;

    /// <summary>전체 목록 = 내장 + 사용자.</summary>
    public IEnumerable<StylePreset> All => BuiltIns.Concat(UserPresets);

    /// <summary>현재 적용 중인 프리셋.</summary>
    public StylePreset Current { get; private set; } = null!;

    /// <summary>
    /// Any read or parse error, or a file holding JSON null, resets to an empty model. A missing
    /// file leaves the current model untouched.
    /// </summary>
    public void Load()
    {
        try
        {
            if (File.Exists(FilePath))
                _file = JsonSerializer.Deserialize<StylePresetFile>(File.ReadAllText(FilePath)) ?? new();
        }
        catch
        {
            _file = new();
        }

        // Built-ins come first in All, so a user preset that shares a built-in's id never wins. A
        // stored id that matches nothing falls back to BuiltIns[0].
        Current = All.FirstOrDefault(p => p.Id == _file.Current) ?? BuiltIns[0];
    }

    public void Apply(StylePreset preset)
    {
        // Sets Current without saving; SaveCurrentId is what persists the choice.
        Current = preset;
        // Writing into the application's top-level resources replaces entries by key, so elements
        // that use these keys as DynamicResource pick up the new values.
        var res = App.Current.Resources;

        // Any value that fails to convert, including a null one, throws inside the try and is
        // skipped, so that key keeps its previous brush.
        void SetBrush(string key, string hex)
        {
            try
            {
                var color = (System.Windows.Media.Color)
                    System.Windows.Media.ColorConverter.ConvertFromString(hex);
                res[key] = new System.Windows.Media.SolidColorBrush(color);
            }
            catch { }
        }

        SetBrush("ErpTheme.Primary", preset.Primary);
        SetBrush("ErpTheme.PrimaryLight", preset.PrimaryLight);
        // Some keys borrow another preset field instead of their own. PrimaryAccent and
        // ToolbarBorder take PrimaryLight, PrimarySubText takes AltRowBg, and StatusBarBorder
        // takes StatusBarBg.
        SetBrush("ErpTheme.PrimaryAccent", preset.PrimaryLight);
        SetBrush("ErpTheme.PrimarySubText", preset.AltRowBg);
        SetBrush("ErpTheme.SelectionBg", preset.SelectionBg);
        // Selection text is white for every preset and is not read from the preset.
        SetBrush("ErpTheme.SelectionFg", "#FFFFFF");
        SetBrush("ErpTheme.AltRowBg", preset.AltRowBg);
        SetBrush("ErpTheme.HoverRowBg", preset.HoverRowBg);
        SetBrush("ErpTheme.StatusBarBg", preset.StatusBarBg);
        SetBrush("ErpTheme.StatusBarFg", preset.StatusBarFg);
        SetBrush("ErpTheme.StatusBarBorder", preset.StatusBarBg);
        SetBrush("ErpTheme.TabFg", preset.TabFg);
        SetBrush("ErpTheme.TabSelectedBg", preset.TabSelectedBg);
        SetBrush("ErpTheme.TabSelectedFg", preset.TabSelectedFg);

        // 배경
        SetBrush("ErpTheme.PageBg", preset.PageBg);
        // Card, label, input-border and grid-line colours are the same for all presets; only
        // PageBg varies in this group.
        SetBrush("ErpTheme.CardBg", "#FFFFFF");
        SetBrush("ErpTheme.LabelFg", "#37474F");
        SetBrush("ErpTheme.InputBorder", "#CFD8DC");
        SetBrush("ErpTheme.GridLine", "#E0E0E0");

        // 상단 툴바
        SetBrush("ErpTheme.Toolbar", preset.Toolbar);
        SetBrush("ErpTheme.ToolbarBorder", preset.PrimaryLight);
        SetBrush("ErpTheme.ToolbarFg", preset.ToolbarFg);

        // 버튼
        SetBrush("ErpTheme.Btn.Primary", preset.BtnPrimary);
        SetBrush("ErpTheme.Btn.Success", preset.BtnSuccess);
        // Among the buttons, the built-ins set only Primary, Success and Location. The remaining
        // button keys get whatever StylePreset holds by default.
        SetBrush("ErpTheme.Btn.Copy", preset.BtnCopy);
        SetBrush("ErpTheme.Btn.Default", preset.BtnDefault);
        SetBrush("ErpTheme.Btn.Close", preset.BtnClose);
        SetBrush("ErpTheme.Btn.Print", preset.BtnPrint);
        SetBrush("ErpTheme.Btn.PrintMulti", preset.BtnPrintMulti);
        SetBrush("ErpTheme.Btn.Excel", preset.BtnExcel);
        SetBrush("ErpTheme.Btn.Sum", preset.BtnSum);
        SetBrush("ErpTheme.Btn.Location", preset.BtnLocation);
        SetBrush("ErpTheme.Btn.AddMtig", preset.BtnAddMtig);
        SetBrush("ErpTheme.Btn.AutoGen", preset.BtnAutoGen);
        SetBrush("ErpTheme.Btn.AutoGenFg", preset.BtnAutoGenFg);

        // 그리드/하이라이트
        SetBrush("ErpTheme.QtyHighlight", preset.QtyHighlight);
        SetBrush("ErpTheme.RowSelected", preset.RowSelected);
        SetBrush("ErpTheme.MarkerPrimary", preset.MarkerPrimary);
        SetBrush("ErpTheme.MarkerBorder", preset.MarkerBorder);

        // 구분선
        SetBrush("ErpTheme.Separator", preset.Separator);
        SetBrush("ErpTheme.SeparatorLight", preset.SeparatorLight);
        SetBrush("ErpTheme.SeparatorDark", preset.SeparatorDark);
        SetBrush("ErpTheme.SeparatorBorder", preset.SeparatorBorder);
        SetBrush("ErpTheme.SpecialAltBg", preset.SpecialAltBg);

        // KPI 카드
        SetBrush("ErpTheme.KpiColor.Sales", preset.KpiColorSales);
        SetBrush("ErpTheme.KpiColor.Purchase", preset.KpiColorPurchase);
        SetBrush("ErpTheme.KpiColor.IncomeBorder", preset.KpiColorIncomeBorder);
        SetBrush("ErpTheme.KpiColor.Income", preset.KpiColorIncome);
        SetBrush("ErpTheme.KpiColor.Cash", preset.KpiColorCash);
        SetBrush("ErpTheme.KpiColor.Loss", preset.KpiColorLoss);
        SetBrush("ErpTheme.KpiColor.Margin", preset.KpiColorMargin);

        // 차트
        SetBrush("ErpTheme.ChartHeaderBg", preset.ChartHeaderBg);
        SetBrush("ErpTheme.ChartBtnBg", preset.ChartBtnBg);

        // 크기
        res["ErpSize.FormFontSize"] = preset.FormFontSize;
        // Size values are stored as they are, outside SetBrush, so they are neither parsed nor
        // guarded.
        res["ErpSize.GridFontSize"] = preset.GridFontSize;
        res["ErpSize.ControlMinHeight"] = preset.ControlMinHeight;
        res["ErpSize.DatePickerWidth"] = preset.DatePickerWidth;
        res["ErpSize.GridRowMinHeight"] = preset.GridRowMinHeight;
    }

    /// <summary>
    /// Records the id and saves. It does not check that the id exists and does not change Current
    /// or the applied resources.
    /// </summary>
    public void SaveCurrentId(string presetId)
    {
        _file.Current = presetId;
        Save();
    }

    public StylePreset AddUserPreset(StylePreset preset)
    {
        // Overwrites any id the caller set with user_ plus the first 8 of the 32 hex digits of a
        // new GUID. The passed object itself is changed, stored and returned.
        preset.Id = "user_" + Guid.NewGuid().ToString("N")[..8];
        preset.IsBuiltIn = false;
        _file.UserPresets.Add(preset);
        Save();
        return preset;
    }

    public void UpdateUserPreset(StylePreset preset)
    {
        // Matches by id only among user presets, so a built-in id finds nothing. When nothing
        // matches, the list is unchanged but the file is still rewritten.
        int idx = _file.UserPresets.FindIndex(p => p.Id == preset.Id);
        if (idx >= 0) _file.UserPresets[idx] = preset;
        Save();
    }

    public void DeleteUserPreset(string id)
    {
        // RemoveAll drops every preset with this id, duplicates included.
        _file.UserPresets.RemoveAll(p => p.Id == id);
        // Only the stored id resets to the first built-in. Current and the applied resources stay
        // as they were until the next Load or Apply.
        if (_file.Current == id) _file.Current = BuiltIns[0].Id;
        Save();
    }

    /// <summary>
    /// Errors are swallowed, so after a failed write the change lives only in memory, and a later
    /// Load reads the older file.
    /// </summary>
    private void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(_file, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }
        catch { }
    }
}
