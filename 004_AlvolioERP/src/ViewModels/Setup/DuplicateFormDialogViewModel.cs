/*
 * Backs a dialog that copies a print layout under a new code. It shows the source as one label and
 * offers every registered layout type. Each type pick fetches the next free code for that type.
 * Confirm stays disabled until the code is positive, the name is non-blank and no fetch is
 * running. The constructor sets the backing fields directly, so no change handler fires, and the
 * view must call InitAsync to fetch the code for the first type.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Alvolio.ERP.Infrastructure;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.ViewModels.Setup;

/// <summary>출력서식 복제 다이얼로그 ViewModel</summary>
public partial class DuplicateFormDialogViewModel : ObservableObject
{
    [ObservableProperty] private PrintFormTypeRegistry.Entry _selectedType;
    [ObservableProperty] private int _targetCode;
    [ObservableProperty] private string _targetName = "";
    [ObservableProperty] private bool _isLoading;
    private int _loadVersion;

    public string SourceLabel { get; }
    public IReadOnlyList<PrintFormTypeRegistry.Entry> AvailableTypes { get; }
    public bool CanConfirm => TargetCode > 0 && !string.IsNullOrWhiteSpace(TargetName) && !IsLoading;

    public DuplicateFormDialogViewModel(string sourceType, int sourceCode, string sourceName)
    {
        SourceLabel    = $"{sourceType}, {sourceCode} — {sourceName}";
        AvailableTypes = PrintFormTypeRegistry.All;
        _selectedType  = AvailableTypes.Count > 0 ? AvailableTypes[0] : default;
        _targetName    = sourceName + " (복사)";
    }

    partial void OnSelectedTypeChanged(PrintFormTypeRegistry.Entry value)
    {
        // Resetting to 0 first keeps Confirm off while the new type's code loads.
        TargetCode = 0;
        // The call is not awaited. A failed fetch leaves TargetCode at 0, so Confirm stays
        // disabled.
        _ = LoadNextCodeAsync(value.Code);
    }

    /// <summary>
    /// CanConfirm has no field of its own, so each of its three inputs re-announces it.
    /// </summary>
    partial void OnTargetCodeChanged(int value) => OnPropertyChanged(nameof(CanConfirm));
    partial void OnTargetNameChanged(string value) => OnPropertyChanged(nameof(CanConfirm));
    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(CanConfirm));

    private async Task LoadNextCodeAsync(string pfType)
    {
        var version = ++_loadVersion;
        IsLoading = true;
        try   { var code = await PrintFormRepository.GetNextPfCodeAsync(pfType); if (version == _loadVersion) TargetCode = code; }
        catch { if (version == _loadVersion) TargetCode = 0; }
        finally { if (version == _loadVersion) IsLoading = false; }
    }

    public async Task InitAsync()
    {
        await LoadNextCodeAsync(SelectedType.Code);
    }
}
