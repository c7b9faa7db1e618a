/*
 * Drives the style preset settings screen by mirroring the service's presets into a bindable list
 * and copying the selected preset into Edit, where changes are made. Every selection change
 * reloads Edit, so each command ends by selecting the object the service returned or Edit
 * produced. Editing a colour takes two steps: ColorPickerTarget names an Edit property, then
 * PickColor writes the chosen swatch into it. Built-in presets can be copied and applied but are
 * never saved or deleted here.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Models;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Setup;

public partial class StyleSettingsViewModel : ObservableObject
{
    private readonly StylePresetService _svc;

    public ObservableCollection<StylePreset> Presets { get; } = new();

    /// <summary>
    /// A change raises OnSelectedPresetChanged, the only place Edit is filled; assigning a value
    /// equal to the current one raises no change and leaves Edit as it is.
    /// </summary>
    [ObservableProperty] private StylePreset? _selectedPreset;
    [ObservableProperty] private string _activeId = "";
    public StylePresetEditModel Edit { get; } = new();

    public StyleSettingsViewModel(StylePresetService svc)
    {
        _svc = svc;
        Reload();
    }

    /// <summary>
    /// A null selection, as after deleting the last preset, leaves Edit holding the previous
    /// values.
    /// </summary>
    partial void OnSelectedPresetChanged(StylePreset? value)
    {
        if (value != null) Edit.LoadFrom(value);
    }

    private void Reload()
    {
        Presets.Clear();
        foreach (var p in _svc.All) Presets.Add(p);
        ActiveId = _svc.Current?.Id ?? "";
        // Falls back to the first listed preset when none is current, and to null when the list is
        // empty.
        SelectedPreset = _svc.Current ?? Presets.FirstOrDefault();
    }

    [RelayCommand] private void NewPreset()
    {
        var np = new StylePreset
        {
            Name = "새 스타일",
            FormFontSize = 13, GridFontSize = 13, ControlMinHeight = 28,
            DatePickerWidth = 160, GridRowMinHeight = 26,
            Primary = "#1B5E20", PrimaryLight = "#2E7D32",
            SelectionBg = "#388E3C", AltRowBg = "#F1F8E9",
            HoverRowBg = "#DCEDC8", StatusBarBg = "#E8F5E9",
            StatusBarFg = "#2E7D32", PageBg = "#F5F5F5",
        };
        // The list and the selection take the object the service returns, not np, so whatever the
        // service sets when it adds the preset is what gets shown and edited.
        var saved = _svc.AddUserPreset(np);
        Presets.Add(saved);
        SelectedPreset = saved;
    }

    [RelayCommand] private void CopyPreset()
    {
        if (SelectedPreset == null) return;
        // Unlike delete and save, this has no built-in check, so built-in presets can be copied
        // too.
        var copy = SelectedPreset.Clone();
        copy.Name = copy.Name + " 사본";
        var saved = _svc.AddUserPreset(copy);
        Presets.Add(saved);
        SelectedPreset = saved;
    }

    [RelayCommand] private void DeletePreset()
    {
        if (SelectedPreset == null || SelectedPreset.IsBuiltIn) return;
        // The id is read before removal so the service call does not rely on SelectedPreset
        // surviving the list change.
        var id = SelectedPreset.Id;
        Presets.Remove(SelectedPreset);
        _svc.DeleteUserPreset(id);
        SelectedPreset = Presets.FirstOrDefault();
    }

    [RelayCommand] private void SavePreset()
    {
        if (SelectedPreset == null || SelectedPreset.IsBuiltIn) return;
        // Stores a new object built from Edit rather than from SelectedPreset. The old object is
        // found by reference and replaced in place. Selecting the new one then reloads Edit from
        // it.
        var p = Edit.ToPreset();
        p.IsBuiltIn = false;
        _svc.UpdateUserPreset(p);
        var idx = Presets.IndexOf(SelectedPreset);
        if (idx >= 0) Presets[idx] = p;
        SelectedPreset = p;
    }

    [RelayCommand] private void ApplyPreset()
    {
        if (SelectedPreset != null && !SelectedPreset.IsBuiltIn)
        {
            // Save any changes before applying
            SavePreset();
        }
        // For a user preset, the save above has just reloaded Edit, so this snapshot matches what
        // was stored. For a built-in preset, the stored preset is applied and any edits in Edit
        // are ignored. With no selection, whatever Edit holds is applied.
        var target = Edit.ToPreset();
        if (SelectedPreset?.IsBuiltIn == true)
            target = SelectedPreset;

        _svc.Apply(target);
        _svc.SaveCurrentId(target.Id);
        ActiveId = target.Id;
    }

    /// <summary>
    /// A static palette of four hue groups of five colours. Three of the green entries match
    /// NewPreset's Primary, PrimaryLight and SelectionBg defaults.
    /// </summary>
    public static readonly string[] Swatches =
    {
        // red
        "#B71C1C","#C62828","#E53935","#EF5350","#EF9A9A",
        // green
        "#1B5E20","#2E7D32","#388E3C","#43A047","#A5D6A7",
        // blue
        "#0D47A1","#1565C0","#1976D2","#42A5F5","#BBDEFB",
        // purple
        "#4A148C","#6A1B9A","#8E24AA","#AB47BC","#E1BEE7",
    };

    /// <summary>
    /// Holds the name of the Edit property that the next PickColor call writes, so it must be set
    /// before a colour is picked.
    /// </summary>
    [ObservableProperty] private string _colorPickerTarget = "";

    [RelayCommand] private void PickColor(string? hex)
    {
        // Matching is exact and case-sensitive. An empty or unknown target writes nothing.
        switch (ColorPickerTarget)
        {
            case "Primary":           Edit.Primary          = hex; break;
            case "PrimaryLight":      Edit.PrimaryLight     = hex; break;
            case "SelectionBg":       Edit.SelectionBg      = hex; break;
            case "AltRowBg":          Edit.AltRowBg         = hex; break;
            case "HoverRowBg":        Edit.HoverRowBg       = hex; break;
            case "StatusBarBg":       Edit.StatusBarBg      = hex; break;
            case "StatusBarFg":       Edit.StatusBarFg      = hex; break;
            case "TabFg":             Edit.TabFg            = hex; break;
            case "TabSelectedBg":     Edit.TabSelectedBg    = hex; break;
            case "TabSelectedFg":     Edit.TabSelectedFg    = hex; break;
            case "PageBg":            Edit.PageBg           = hex; break;
            case "Toolbar":           Edit.Toolbar          = hex; break;
            case "ToolbarFg":         Edit.ToolbarFg        = hex; break;
            case "BtnPrimary":        Edit.BtnPrimary       = hex; break;
            case "BtnSuccess":        Edit.BtnSuccess       = hex; break;
            case "BtnCopy":           Edit.BtnCopy          = hex; break;
            case "BtnDefault":        Edit.BtnDefault       = hex; break;
            case "BtnClose":          Edit.BtnClose         = hex; break;
            case "BtnPrint":          Edit.BtnPrint         = hex; break;
            case "BtnPrintMulti":     Edit.BtnPrintMulti    = hex; break;
            case "BtnExcel":          Edit.BtnExcel         = hex; break;
            case "BtnSum":            Edit.BtnSum           = hex; break;
            case "BtnLocation":       Edit.BtnLocation      = hex; break;
            case "BtnAddMtig":        Edit.BtnAddMtig       = hex; break;
            case "BtnAutoGen":        Edit.BtnAutoGen       = hex; break;
            case "BtnAutoGenFg":      Edit.BtnAutoGenFg     = hex; break;
            case "QtyHighlight":      Edit.QtyHighlight     = hex; break;
            case "RowSelected":       Edit.RowSelected      = hex; break;
            case "MarkerPrimary":     Edit.MarkerPrimary    = hex; break;
            case "MarkerBorder":      Edit.MarkerBorder     = hex; break;
            case "Separator":         Edit.Separator        = hex; break;
            case "SeparatorLight":    Edit.SeparatorLight   = hex; break;
            case "SeparatorDark":     Edit.SeparatorDark    = hex; break;
            case "SeparatorBorder":   Edit.SeparatorBorder  = hex; break;
            case "SpecialAltBg":      Edit.SpecialAltBg     = hex; break;
            case "KpiColorSales":    Edit.KpiColorSales    = hex; break;
            case "KpiColorPurchase":  Edit.KpiColorPurchase = hex; break;
            case "KpiColorIncomeBorder": Edit.KpiColorIncomeBorder = hex; break;
            case "KpiColorIncome":    Edit.KpiColorIncome   = hex; break;
            case "KpiColorCash":      Edit.KpiColorCash     = hex; break;
            case "KpiColorLoss":      Edit.KpiColorLoss     = hex; break;
            case "KpiColorMargin":    Edit.KpiColorMargin   = hex; break;
            case "ChartHeaderBg": Edit.ChartHeaderBg = hex; break;
            case "ChartBtnBg":    Edit.ChartBtnBg    = hex; break;
        }
    }
}
