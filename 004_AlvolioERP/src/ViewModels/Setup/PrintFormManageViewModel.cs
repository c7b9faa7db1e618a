/*
 * Manages print form layouts of three types, T, K and J. LoadAsync fills a master list that
 * ApplyFilter narrows into FilteredRows. Picking a row starts LoadDetailAsync, which copies the
 * form's header fields into editable properties and splits its items into per-area collections and
 * two preview page lists. Editing a header field marks the view model dirty, which enables
 * SaveMeta. Duplicate, delete, save with a code change, and item add, edit and delete all write
 * through PrintFormRepository and then reload the list or patch the local collections. Preview and
 * print render CurrentForm with sample data into a FixedDocument.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.ViewModels.Setup;

/// <summary>
/// 출력폼관리 뷰모델 (J/K/T 통합)
/// </summary>
public partial class PrintFormManageViewModel : DirtyTrackingViewModel
{
    // A4 세로/가로 폭 (DIP)
    private const double PortraitW  = 793.7007874015749;
    /// <summary>
    /// Portrait height equals landscape width, so PageHeightDip reuses LandscapeW for portrait and
    /// PortraitW for landscape instead of declaring separate height constants.
    /// </summary>
    private const double LandscapeW = 1122.5196850393702;

    // ─── 필터 ────────────────────────────────────────────────────────
    private readonly List<PrintFormManageRow> _allRows = [];
    /// <summary>
    /// Rebuilt from _allRows by ApplyFilter on every filter change, so rows removed here still
    /// exist in _allRows and can be found there for reselection.
    /// </summary>
    public ObservableCollection<PrintFormManageRow> FilteredRows { get; } = [];
    /// <summary>
    /// The order of entries added in LoadAsync must match the indices ApplyFilter switches on: 0
    /// all, 1 T, 2 K, 3 J.
    /// </summary>
    public ObservableCollection<string>             TypeOptions  { get; } = [];

    [ObservableProperty] private PrintFormManageRow? _selectedRow;
    [ObservableProperty] private int                 _typeFilterIndex;
    [ObservableProperty] private int                 _filteredCount;
    [ObservableProperty] private double              _zoomScale = 1.0;
    [ObservableProperty] private bool                _showAreaColor;

    public List<ZoomOption> ZoomOptions { get; } =
    [
        new(0.50, "50%"),
        new(0.75, "75%"),
        new(1.00, "100%"),
        new(1.25, "125%"),
        new(1.50, "150%"),
        new(2.00, "200%"),
    ];

    // ─── 항목 컬렉션 (영역별) ─────────────────────────────────────────
    public ObservableCollection<PrintFormItem> ItemsA1 { get; } = [];
    public ObservableCollection<PrintFormItem> ItemsA2 { get; } = [];
    public ObservableCollection<PrintFormItem> ItemsB1 { get; } = [];
    public ObservableCollection<PrintFormItem> ItemsB2 { get; } = [];
    public ObservableCollection<PrintFormItem> ItemsB3 { get; } = [];
    public ObservableCollection<PrintFormItem> ItemsC1 { get; } = [];
    public ObservableCollection<PrintFormItem> ItemsC2 { get; } = [];

    // 전체 항목 및 미리보기 페이지별 항목
    public ObservableCollection<PrintFormItem> AllItems   { get; } = [];
    /// <summary>
    /// Page1Items and Page2Items are rebuilt by BuildPreviewItems and hold shifted clones of B-area
    /// items, so editing them does not touch the stored item objects.
    /// </summary>
    public ObservableCollection<PrintFormItem> Page1Items { get; } = [];
    public ObservableCollection<PrintFormItem> Page2Items { get; } = [];

    // 영역별 선택 항목
    [ObservableProperty] private PrintFormItem? _selectedItemA1;
    [ObservableProperty] private PrintFormItem? _selectedItemA2;
    [ObservableProperty] private PrintFormItem? _selectedItemB1;
    [ObservableProperty] private PrintFormItem? _selectedItemB2;
    [ObservableProperty] private PrintFormItem? _selectedItemB3;
    [ObservableProperty] private PrintFormItem? _selectedItemC1;
    [ObservableProperty] private PrintFormItem? _selectedItemC2;

    // ─── 상세 ────────────────────────────────────────────────────────
    [ObservableProperty] private string _pfName       = "";
    [ObservableProperty] private string _pfTypeLabel  = "";
    /// <summary>
    /// PfCode keeps the code as loaded and PfCodeEdit holds the user's new value; SaveMetaAsync
    /// compares the two to choose between a plain update and a code change.
    /// </summary>
    [ObservableProperty] private int    _pfCode;
    [ObservableProperty] private bool   _pfDf;
    private int _pfOx;                        // 0=미설정, 1=세로, 2=가로
    [ObservableProperty] private string _pfOrientLabel = "";
    [ObservableProperty] private string _pfDn = "";

    /// <summary>
    /// PfAy is also the millimetre Y offset that BuildPreviewItems adds to B-area items on page 1.
    /// </summary>
    [ObservableProperty] private decimal _pfAx;
    [ObservableProperty] private decimal _pfAy;
    [ObservableProperty] private int _pfAc;

    /// <summary>
    /// PfBy is also the millimetre Y offset that BuildPreviewItems adds to B-area items on page 2.
    /// </summary>
    [ObservableProperty] private decimal _pfBx;
    [ObservableProperty] private decimal _pfBy;
    [ObservableProperty] private int _pfBc;
    // 현재 양식 식별자 (메타 저장 시 PfId)
    private int _currentPfId;

    [ObservableProperty] private decimal _pfMx;
    [ObservableProperty] private decimal _pfMy;
    [ObservableProperty] private decimal _pfHi;

    [ObservableProperty] private int _pfCx;
    [ObservableProperty] private int _pfCy;

    [ObservableProperty] private int _pfCodeEdit; // 코드 수정 입력값

    // 현재 폼 미리보기/인쇄용
    [ObservableProperty] private PrintForm? _currentForm;

    // ─── 상태/카운트 ─────────────────────────────────────────────────
    [ObservableProperty] private string _statusText   = "준비";
    [ObservableProperty] private bool   _isBusy;
    [ObservableProperty] private int    _recordCount;

    /// <summary>
    /// Only _pfOx == 2 counts as landscape, so an unset orientation (0) is laid out as portrait.
    /// </summary>
    public double PageWidthDip  => _pfOx == 2 ? LandscapeW : PortraitW;
    public double PageHeightDip => _pfOx == 2 ? PortraitW  : LandscapeW;

    /// <summary>
    /// The divisor equals 96/25.4, which converts DIP to millimetres, and the cast truncates the
    /// result; a portrait form shows as "T,1 — name (210×297mm)".
    /// </summary>
    public string PreviewPageLabel =>
        SelectedRow is { } r
            ? $"{r.PfType},{r.PfCode} — {PfName} "
              + $"({(int)(PageWidthDip / 3.7795275590551185)}"
              + $"×{(int)(PageHeightDip / 3.7795275590551185)}mm)"
            : "";

    // 미리보기 새로고침 요청 이벤트
    public event Action? PreviewRefreshRequested;

    // RadioButton 바인딩용: 0=세로, 1=가로
    public int PfOxIndex
    {
        // Unset (0) and portrait (1) both map to index 0, so a form with no orientation shows the
        // portrait button checked.
        get => _pfOx <= 0 ? 0 : _pfOx - 1;
        set
        {
            // The early return keeps a rebind with the same value from marking the form dirty; for
            // an unset form, choosing index 0 still changes _pfOx from 0 to 1 and marks it dirty.
            if (_pfOx == value + 1) return;
            _pfOx         = value + 1;
            OnPropertyChanged();
            PfOrientLabel = _pfOx switch { 1 => "세로", 2 => "가로", _ => "-" };
            OnPropertyChanged(nameof(PageWidthDip));
            OnPropertyChanged(nameof(PageHeightDip));
            OnPropertyChanged(nameof(PreviewPageLabel));
            // _pfOx is a plain field with no generated change hook, so the dependent labels and
            // the dirty flag are updated by hand here.
            MarkDirty();
        }
    }

    /// <summary>
    /// SaveMeta's CanExecute reads IsDirty, so the button must be re-evaluated whenever the flag
    /// changes.
    /// </summary>
    protected override void OnIsDirtySet(bool value) => SaveMetaCommand.NotifyCanExecuteChanged();

    // ══════════════════════════════════════════════════════════════════
    // 속성 변경 처리
    // ══════════════════════════════════════════════════════════════════

    partial void OnSelectedRowChanged(PrintFormManageRow? value)
    {
        // Duplicate and Delete both depend on SelectedRow in their CanExecute checks.
        DuplicateCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(PreviewPageLabel));
        if (value is null)
        {
            ClearDetail();
            return;
        }
        // Fire-and-forget: LoadDetailAsync catches its own exceptions and reports them in
        // StatusText.
        _ = LoadDetailAsync(value.PfType, value.PfCode);
    }

    /// <summary>
    /// ApplyFilter runs only when the index actually changes, which is why LoadAsync also calls it
    /// directly.
    /// </summary>
    partial void OnTypeFilterIndexChanged(int value) => ApplyFilter();

    partial void OnPfNameChanged(string value)
    {
        MarkDirty();
        OnPropertyChanged(nameof(PreviewPageLabel));
    }

    /// <summary>
    /// Each editable header field marks the form dirty; LoadDetailAsync and ClearDetail reset
    /// IsDirty afterwards so programmatic fills do not count as edits.
    /// </summary>
    partial void OnPfDfChanged(bool value)       => MarkDirty();
    partial void OnPfDnChanged(string value)     => MarkDirty();
    partial void OnPfAxChanged(decimal value)    => MarkDirty();
    partial void OnPfAyChanged(decimal value)    => MarkDirty();
    partial void OnPfAcChanged(int value)        => MarkDirty();
    partial void OnPfBxChanged(decimal value)    => MarkDirty();
    partial void OnPfByChanged(decimal value)    => MarkDirty();
    partial void OnPfBcChanged(int value)        => MarkDirty();
    partial void OnPfMxChanged(decimal value)    => MarkDirty();
    partial void OnPfMyChanged(decimal value)    => MarkDirty();
    partial void OnPfHiChanged(decimal value)    => MarkDirty();
    partial void OnPfCxChanged(int value)        => MarkDirty();
    partial void OnPfCyChanged(int value)        => MarkDirty();
    /// <summary>
    /// A changed code also enables saving, which then takes the code-change path.
    /// </summary>
    partial void OnPfCodeEditChanged(int value)  => MarkDirty();

    /// <summary>
    /// All three guarded commands test IsBusy, so they are re-evaluated on every busy transition.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        DuplicateCommand.NotifyCanExecuteChanged();
        SaveMetaCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
    }

    // ══════════════════════════════════════════════════════════════════
    // 로드
    // ══════════════════════════════════════════════════════════════════

    public async Task LoadAsync()
    {
        // IsBusy disables Duplicate, SaveMeta and Delete for the whole reload; the finally block
        // always clears it, even when loading fails.
        IsBusy     = true;
        StatusText = "목록 로드 중...";
        try
        {
            _allRows.Clear();
            // The three types are fetched one after another, and their concatenation fixes the
            // list order as T, then K, then J.
            var t = await PrintFormRepository.LoadListAsync("T");
            var k = await PrintFormRepository.LoadListAsync("K");
            var j = await PrintFormRepository.LoadListAsync("J");
            foreach (var f in t.Concat(k).Concat(j))
                _allRows.Add(ToRow(f));

            // Each option label carries its count, for example "전체 (12)" when the three lists
            // return 5, 4 and 3 rows.
            RecordCount = _allRows.Count;
            TypeOptions.Clear();
            TypeOptions.Add($"전체 ({RecordCount})");
            TypeOptions.Add($"거래명세서 ({t.Count})");
            TypeOptions.Add($"견적서 ({k.Count})");
            TypeOptions.Add($"주문서 ({j.Count})");

            // When the index is already 0 this triggers no change handler, so the explicit
            // ApplyFilter call below is what refreshes FilteredRows.
            TypeFilterIndex = 0;
            ApplyFilter();
            StatusText = $"{RecordCount}개 양식";
        }
        catch (Exception ex)
        {
            StatusText = $"목록 로드 실패: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ApplyFilter()
    {
        FilteredRows.Clear();
        // Any index outside 1 to 3, including -1 when nothing is selected, falls through to show
        // every row.
        IEnumerable<PrintFormManageRow> rows = TypeFilterIndex switch
        {
            1 => _allRows.Where(r => r.PfType == "T"),
            2 => _allRows.Where(r => r.PfType == "K"),
            3 => _allRows.Where(r => r.PfType == "J"),
            _ => _allRows.AsEnumerable(),
        };
        foreach (var r in rows)
            FilteredRows.Add(r);
        FilteredCount = FilteredRows.Count;
    }

    private async Task LoadDetailAsync(string pfType, int pfCode)
    {
        IsBusy  = true;
        // Loading is raised around the field assignments below and lowered in finally, so it is
        // reset even when the load throws.
        Loading = true;
        try
        {
            var form = await PrintFormRepository.LoadAsync(pfType, pfCode);
            if (SelectedRow is null || SelectedRow.PfType != pfType || SelectedRow.PfCode != pfCode) return;
            // When the repository returns no form, the detail pane is cleared instead of keeping
            // the previous form's values.
            if (form is null) { ClearDetail(); return; }

            CurrentForm    = form;
            _currentPfId   = form.PfId;
            PfName         = form.PfName;
            PfTypeLabel    = form.PfType switch { "T" => "매출", "K" => "견적", "J" => "주문", _ => form.PfType };
            PfCode         = form.PfCode;
            PfCodeEdit     = form.PfCode;
            PfDf           = form.PfDf == 1;
            _pfOx          = form.PfOx;
            // _pfOx is assigned directly to skip the setter's dirty marking, so the RadioButton
            // binding needs this explicit notification.
            OnPropertyChanged(nameof(PfOxIndex));   // RadioButton 갱신 트리거
            PfOrientLabel  = form.PfOx switch { 1 => "세로", 2 => "가로", _ => "-" };
            PfDn           = form.PfDn ?? "";

            PfAx           = form.PfAx;
            PfAy           = form.PfAy;
            PfAc           = form.PfAc;

            PfBx           = form.PfBx;
            PfBy           = form.PfBy;
            PfBc           = form.PfBc;

            PfMx           = form.PfMx;
            PfMy           = form.PfMy;
            PfHi           = form.PfHi;

            PfCx           = form.PfCx;
            PfCy           = form.PfCy;

            // Each area collection receives the same item instances as form.Items; items with any
            // other area code appear only in AllItems.
            FillArea(ItemsA1, form.Items, "A1");
            FillArea(ItemsA2, form.Items, "A2");
            FillArea(ItemsB1, form.Items, "B1");
            FillArea(ItemsB2, form.Items, "B2");
            FillArea(ItemsB3, form.Items, "B3");
            FillArea(ItemsC1, form.Items, "C1");
            FillArea(ItemsC2, form.Items, "C2");

            // 전체 항목 + 미리보기용 페이지 항목 빌드
            AllItems.Clear();
            foreach (var it in form.Items)
                AllItems.Add(it);
            // Must run after AllItems and PfAy and PfBy are set, because the preview offsets are
            // read from those properties.
            BuildPreviewItems();

            OnPropertyChanged(nameof(PreviewPageLabel));

            // Keeps the list row's item count in step with the count just loaded.
            if (SelectedRow is not null)
                SelectedRow.ItemCount = form.Items.Count;

            // Reset last, after every property assignment above has called MarkDirty.
            IsDirty    = false;   // 로드 직후 기준선
            StatusText = $"{form.PfName} — {form.Items.Count}개 항목";
        }
        catch (Exception ex)
        {
            StatusText = $"상세 로드 실패: {ex.Message}";
        }
        finally
        {
            Loading = false;
            IsBusy = false;
        }
    }

    // ══════════════════════════════════════════════════════════════════
    // 복제
    // ══════════════════════════════════════════════════════════════════

    private bool CanDuplicate() => SelectedRow is not null && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanDuplicate))]
    private async Task DuplicateAsync()
    {
        // The guard repeats the CanExecute check because a command can still be invoked directly.
        if (SelectedRow is null) return;

        // 원본 로드 (현재 폼 데이터가 최신 아닐 수 있으므로 DB에서 로드)
        PrintForm? src;
        try
        {
            // The source is reread from the repository, so unsaved detail edits are not copied.
            src = await PrintFormRepository.LoadAsync(SelectedRow.PfType, SelectedRow.PfCode);
        }
        catch (Exception ex)
        {
            StatusText = $"원본 로드 실패: {ex.Message}";
            return;
        }
        if (src is null) return;

        // The dialog supplies the target type, code and name; cancelling it leaves nothing
        // changed.
        var dlg = new Alvolio.ERP.Views.Setup.DuplicateFormDialog(
            src.PfType, src.PfCode, src.PfName)
        {
            Owner = Application.Current.MainWindow,
        };
        if (dlg.ShowDialog() != true) return;

        IsBusy     = true;
        StatusText = "복제 중...";
        try
        {
            // PfId 0 marks a new record, and PfDf 0 means the copy never becomes the default form.
            var copy = new PrintForm
            {
                PfId   = 0,
                PfType = dlg.TargetType,
                PfCode = dlg.TargetCode,
                PfName = dlg.TargetName,
                PfMx   = src.PfMx,
                PfMy   = src.PfMy,
                PfAx   = src.PfAx,
                PfAy   = src.PfAy,
                PfAc   = src.PfAc,
                PfBx   = src.PfBx,
                PfBy   = src.PfBy,
                PfBc   = src.PfBc,
                PfHi   = src.PfHi,
                PfCx   = src.PfCx,
                PfCy   = src.PfCy,
                PfOx   = src.PfOx,
                PfDf   = 0,
                PfDn   = src.PfDn,
            };
            foreach (var it in src.Items)
            {
                // Items get PiId 0 and take the target type and code, while area, number, position
                // and style are copied as they are.
                copy.Items.Add(new PrintFormItem
                {
                    PiId   = 0,
                    PfType = copy.PfType,
                    PfCode = copy.PfCode,
                    PiArea = it.PiArea,
                    PiNo   = it.PiNo,
                    PiGu   = it.PiGu,
                    PiTxt  = it.PiTxt,
                    PiXx   = it.PiXx,
                    PiYy   = it.PiYy,
                    PiCnt  = it.PiCnt,
                    PiFnt  = it.PiFnt,
                    PiSz   = it.PiSz,
                    PiBold = it.PiBold,
                    PiX2   = it.PiX2,
                    PiY2   = it.PiY2,
                    PiWi   = it.PiWi,
                    PiBs   = it.PiBs,
                    PiH    = it.PiH,
                    PiW    = it.PiW,
                });
            }
            // A failed insert lands in the catch block below, before any reload.
            await PrintFormRepository.InsertFormAsync(copy);
            StatusText = $"복제 완료 — {copy.PfType},{copy.PfCode} {copy.PfName}";

            // 목록 새로고침 후 복제본 선택
            await LoadAsync();
            // LoadAsync resets the filter, but the lookup falls back to _allRows in case the copy
            // is not among the filtered rows; if it is in neither list, the selection is left as
            // is.
            var cloned = FilteredRows.FirstOrDefault(r =>
                             r.PfType == copy.PfType && r.PfCode == copy.PfCode)
                         ?? _allRows.FirstOrDefault(r =>
                             r.PfType == copy.PfType && r.PfCode == copy.PfCode);
            // Assigning SelectedRow triggers LoadDetailAsync for the copy.
            if (cloned is not null)
                SelectedRow = cloned;
        }
        catch (Exception ex)
        {
            StatusText = $"복제 실패: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ══════════════════════════════════════════════════════════════════
    // 양식 삭제
    // ══════════════════════════════════════════════════════════════════

    private bool CanDelete() => SelectedRow is not null && !IsBusy && !SelectedRow.IsDefault;

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task DeleteAsync()
    {
        if (SelectedRow is null) return;

        // Default forms are refused here as well as in CanDelete, with a warning to the user.
        if (SelectedRow.IsDefault)
        {
            MessageBox.Show("기본양식은 삭제할 수 없습니다.", "삭제 불가", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The prompt says that the form's items are deleted along with it.
        if (MessageBox.Show(
                $"양식 '{SelectedRow.PfName}'(을)를 삭제하시겠습니까?\n포함된 항목도 함께 삭제됩니다.",
                "양식 삭제", MessageBoxButton.OKCancel, MessageBoxImage.Question)
            != MessageBoxResult.OK)
            return;

        IsBusy = true;
        try
        {
            // The status text below reads SelectedRow's key before LoadAsync rebuilds the list.
            await PrintFormRepository.DeleteFormAsync(SelectedRow.PfType, SelectedRow.PfCode);
            StatusText = $"삭제 완료 — {SelectedRow.PfType},{SelectedRow.PfCode}";
            // The list is rebuilt from the repository instead of removing the row locally, so type
            // counts and option labels are recalculated.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusText = $"삭제 실패: {ex.Message}";
            MessageBox.Show(ex.Message, "삭제 실패", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ══════════════════════════════════════════════════════════════════
    // 양식 메타 저장
    // ══════════════════════════════════════════════════════════════════

    private bool CanSaveMeta() => IsDirty && !IsBusy && _currentPfId > 0
                                  && PfCodeEdit > 0;

    [RelayCommand(CanExecute = nameof(CanSaveMeta))]
    private async Task SaveMetaAsync()
    {
        // CanSaveMeta already requires a loaded form (_currentPfId > 0) and a positive code; this
        // guard covers the row itself.
        if (SelectedRow is null) return;
        IsBusy     = true;
        StatusText = "저장 중...";
        // The key is captured first because LoadAsync in the code-change path replaces every row
        // object.
        var savedType = SelectedRow.PfType;   // 코드변경 분기용 (갱신 전 원본 키)
        var savedCode = SelectedRow.PfCode;
        try
        {
            var form = BuildMetaForm();
            // Example: a form loaded as T,3 and edited to 7 takes this branch; an unchanged code
            // takes the plain update below.
            if (PfCodeEdit != savedCode)
            {
                // 코드 수정 — 코드변경 SQL로 저장 후 선택행을 새 코드로 따라감
                await PrintFormRepository.UpdateMetaWithCodeChangeAsync(
                    savedType, savedCode, PfCodeEdit, form);
                StatusText = $"저장 완료 — {savedType},{PfCodeEdit} {PfName}";
                // A reload is needed because the row's key changed; the new row is then found by
                // the captured type and the edited code.
                await LoadAsync();
                // Selecting the row reloads its detail, which sets PfCode to the new code and
                // resets the dirty baseline.
                SelectedRow =
                    FilteredRows.FirstOrDefault(r =>
                        r.PfType == savedType && r.PfCode == PfCodeEdit)
                    ?? _allRows.FirstOrDefault(r =>
                        r.PfType == savedType && r.PfCode == PfCodeEdit);
            }
            else
            {
                // The plain path updates the existing row objects in place instead of reloading
                // the list.
                await PrintFormRepository.UpdateMetaAsync(form);
                CurrentForm = form;

                // UI 반영
                SelectedRow.PfName      = PfName;
                SelectedRow.IsDefault   = PfDf;
                // 기본양식은 타입당 1개 — 체크 시 동일 타입의 다른 행 해제
                if (PfDf)
                    foreach (var r in _allRows.Where(r =>
                                 r.PfType == savedType && !ReferenceEquals(r, SelectedRow)))
                        r.IsDefault = false;
                StatusText = $"저장 완료 — {PfName}";
            }
            // Reached only on success, so a failed save stays dirty and can be retried.
            IsDirty    = false;
        }
        catch (Exception ex)
        {
            StatusText = $"저장 실패: {ex.Message}";
            MessageBox.Show(ex.Message, "저장 실패", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    // 상세 UI 값으로 메타 페이로드 구성 (UPDATE/코드변경 공용)
    private PrintForm BuildMetaForm() => new()
    {
        PfId   = _currentPfId,
        PfType = SelectedRow?.PfType ?? "",
        PfCode = PfCode,
        PfName = PfName,
        PfAx   = PfAx,
        PfAy   = PfAy,
        PfAc   = PfAc,
        PfBx   = PfBx,
        PfBy   = PfBy,
        PfBc   = PfBc,
        PfMx   = PfMx,
        PfMy   = PfMy,
        PfHi   = PfHi,
        PfCx   = PfCx,
        PfCy   = PfCy,
        PfOx   = (byte)_pfOx,
        PfDf   = (byte)(PfDf ? 1 : 0),
        PfDn   = string.IsNullOrEmpty(PfDn) ? null : PfDn,
    };

    // ══════════════════════════════════════════════════════════════════
    // 항목 CRUD
    // ══════════════════════════════════════════════════════════════════

    [RelayCommand]
    private async Task AddItemAsync(string area)
    {
        // Items can only be added to a form whose detail has loaded (_currentPfId set).
        if (SelectedRow is null || _currentPfId == 0) return;

        var dlg = new Alvolio.ERP.Views.Setup.PrintFormItemEditDialog(
                      area, SelectedRow.PfType, SelectedRow.PfCode)
        {
            Owner = Application.Current.MainWindow,
        };
        // The dialog receives the area and form key and builds the new item; a cancel or a null
        // result adds nothing.
        if (dlg.ShowDialog() != true || dlg.ResultItem is null) return;

        var it    = dlg.ResultItem;
        // The item number comes from the repository for this form and area before the insert,
        // outside the busy guard.
        try
        {
            it.PiNo   = await PrintFormRepository.GetNextPiNoAsync(
                            SelectedRow.PfType, SelectedRow.PfCode, area);
        }
        catch (Exception ex)
        {
            StatusText = $"추가 실패: {ex.Message}";
            return;
        }

        IsBusy = true;
        try
        {
            await PrintFormRepository.InsertItemAsync(it);
            // The new item goes into both its area collection and AllItems, so the preview rebuild
            // sees it.
            GetAreaItems(area).Add(it);
            AllItems.Add(it);
            BuildPreviewItems();
            PreviewRefreshRequested?.Invoke();
            StatusText = $"항목 추가 완료 — {area}";
            // The list row's count is taken from AllItems, which includes items from every area.
            if (SelectedRow is not null)
                SelectedRow.ItemCount = AllItems.Count;
        }
        catch (Exception ex)
        {
            StatusText = $"추가 실패: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task EditItemAsync(PrintFormItem? item)
    {
        if (item is null) return;

        var dlg = new Alvolio.ERP.Views.Setup.PrintFormItemEditDialog(item)
        {
            Owner = Application.Current.MainWindow,
        };
        // The dialog returns a new object; the original item stays unchanged until it is replaced
        // below.
        if (dlg.ShowDialog() != true || dlg.ResultItem is null) return;

        var updated = dlg.ResultItem;
        IsBusy = true;
        try
        {
            await PrintFormRepository.UpdateItemAsync(updated);

            // The collection is chosen by the updated item's area, and the original is located by
            // reference; when it is not found there, that collection is left as it was.
            var col = GetAreaItems(updated.PiArea);
            var idx = col.IndexOf(item);
            // Index assignment replaces the entry in place, so list order is kept.
            if (idx >= 0) col[idx] = updated;

            var allIdx = AllItems.IndexOf(item);
            if (allIdx >= 0) AllItems[allIdx] = updated;

            BuildPreviewItems();
            PreviewRefreshRequested?.Invoke();
            StatusText = "항목 수정 완료";
        }
        catch (Exception ex)
        {
            StatusText = $"수정 실패: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DeleteItemAsync(PrintFormItem? item)
    {
        if (item is null) return;
        if (MessageBox.Show(
                "이 항목을 삭제하시겠습니까?",
                "항목 삭제", MessageBoxButton.OKCancel, MessageBoxImage.Question)
            != MessageBoxResult.OK)
            return;

        IsBusy = true;
        try
        {
            // The row is deleted by PiId before any local collection changes, so a failed delete
            // leaves the screen unchanged.
            await PrintFormRepository.DeleteItemAsync(item.PiId);

            // Removal is by reference, matching the instances FillArea and the add and edit paths
            // put in.
            GetAreaItems(item.PiArea).Remove(item);
            AllItems.Remove(item);
            BuildPreviewItems();
            PreviewRefreshRequested?.Invoke();
            StatusText = "항목 삭제 완료";
            if (SelectedRow is not null)
                SelectedRow.ItemCount = AllItems.Count;
        }
        catch (Exception ex)
        {
            StatusText = $"삭제 실패: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Maps an area code to its collection; any code outside the seven areas throws
    /// ArgumentException.
    /// </summary>
    private ObservableCollection<PrintFormItem> GetAreaItems(string area) => area switch
    {
        "A1" => ItemsA1,
        "A2" => ItemsA2,
        "B1" => ItemsB1,
        "B2" => ItemsB2,
        "B3" => ItemsB3,
        "C1" => ItemsC1,
        "C2" => ItemsC2,
        _    => throw new ArgumentException($"알 수 없는 영역: {area}"),
    };

    // ══════════════════════════════════════════════════════════════════
    // 미리보기/인쇄 (렌더러)
    // ══════════════════════════════════════════════════════════════════

    [RelayCommand]
    private void PreviewWithRenderer()
    {
        // Both renderer commands do nothing until a form has loaded, since BuildSampleDoc reads
        // CurrentForm without a null check.
        if (CurrentForm is null) return;
        var doc = BuildSampleDoc();

        // A maximised, resizable window with a DocumentViewer shows the rendered document.
        var win = new Window
        {
            Title       = $"인쇄 미리보기 — {CurrentForm.PfName}",
            WindowState = WindowState.Maximized,
            WindowStyle = WindowStyle.SingleBorderWindow,
            ResizeMode  = ResizeMode.CanResize,
            Content     = new DocumentViewer { Document = doc },
        };
        // Show is modeless, so the preview window stays open alongside the editor.
        win.Show();
    }

    [RelayCommand]
    private void PrintWithRenderer()
    {
        if (CurrentForm is null) return;
        var doc    = BuildSampleDoc();
        var dialog = new PrintDialog();
        // The document is printed only when the print dialog is confirmed, with the form name as
        // the job title.
        if (dialog.ShowDialog() == true)
            dialog.PrintDocument(doc.DocumentPaginator, CurrentForm.PfName ?? "인쇄");
    }

    private FixedDocument BuildSampleDoc()
    {
        var form      = CurrentForm!;
        form.Items.Clear();
        form.Items.AddRange(AllItems);
        // Orientation comes from CurrentForm, the object as loaded or last saved, not from unsaved edits to
        // PfOxIndex; any value other than 2 gives portrait 210×297 mm.
        var (pw, ph)  = form.PfOx == 2 ? (297.0, 210.0) : (210.0, 297.0);

        // Millimetres become DIP at 96 per 25.4 mm; 210 mm gives about 793.7, the same as
        // PortraitW.
        var pageSize = new Size(pw * 96.0 / 25.4, ph * 96.0 / 25.4);

        // The renderer fills the layout with DesignerSampleDataSource instead of real documents.
        return PrintFormRenderer.Render(form, new DesignerSampleDataSource(), pageSize);
    }

    // ══════════════════════════════════════════════════════════════════
    // 헬퍼
    // ══════════════════════════════════════════════════════════════════

    private static void FillArea(ObservableCollection<PrintFormItem> col,
                                  List<PrintFormItem> all, string area)
    {
        // Items are filtered by exact area code and keep their order from the source list.
        col.Clear();
        foreach (var it in all.Where(i => i.PiArea == area))
            col.Add(it);
    }

    // 영역별 항목 + B영역 Y 오프셋으로 페이지별 항목 리스트 빌드
    private void BuildPreviewItems()
    {
        // Offsets are read at rebuild time; this method runs after load and after each item add,
        // edit and delete.
        double oa = (double)PfAy;
        double ob = (double)PfBy;

        var page1 = new List<PrintFormItem>();
        // Page 1 is A1, then B1–B3 shifted by PfAy, then C1; for example, a B1 item at PiYy 10
        // with PfAy 50 lands at 60.
        page1.AddRange(AllItems.Where(i => i.PiArea == "A1"));
        foreach (var it in AllItems.Where(i => i.PiArea is "B1" or "B2" or "B3"))
            page1.Add(CloneWithYOffset(it, oa));
        page1.AddRange(AllItems.Where(i => i.PiArea == "C1"));

        var page2 = new List<PrintFormItem>();
        page2.AddRange(AllItems.Where(i => i.PiArea == "A2"));
        // Page 2 reuses the same B items but shifts them by PfBy; with PfBy 30, that B1 item lands
        // at 40.
        foreach (var it in AllItems.Where(i => i.PiArea is "B1" or "B2" or "B3"))
            page2.Add(CloneWithYOffset(it, ob));
        page2.AddRange(AllItems.Where(i => i.PiArea == "C2"));

        // Both page lists are cleared and refilled so bound views see the rebuilt contents.
        Page1Items.Clear();
        foreach (var it in page1) Page1Items.Add(it);

        Page2Items.Clear();
        foreach (var it in page2) Page2Items.Add(it);
    }

    private static PrintFormItem CloneWithYOffset(PrintFormItem src, double offsetMm)
    {
        // Returns a new item so the shifted Y never reaches the stored item; PiYy and a non-null
        // PiY2 are shifted, X values are not, and PiId is kept.
        return new PrintFormItem
        {
            PiId   = src.PiId,
            PfType = src.PfType,
            PfCode = src.PfCode,
            PiArea = src.PiArea,
            PiNo   = src.PiNo,
            PiGu   = src.PiGu,
            PiTxt  = src.PiTxt,
            PiXx   = src.PiXx,
            PiYy   = src.PiYy + (decimal)offsetMm,
            PiCnt  = src.PiCnt,
            PiFnt  = src.PiFnt,
            PiSz   = src.PiSz,
            PiBold = src.PiBold,
            PiX2   = src.PiX2,
            PiY2   = src.PiY2 is not null ? src.PiY2 + (decimal)offsetMm : null,
            PiWi   = src.PiWi,
            PiBs   = src.PiBs,
            PiH    = src.PiH,
            PiW    = src.PiW,
        };
    }

    private void ClearDetail()
    {
        // Loading is raised around the resets, and _currentPfId 0 disables SaveMeta and AddItem
        // until the next load.
        Loading = true;
        _currentPfId = 0;
        CurrentForm    = null;
        PfName         = "";
        PfTypeLabel    = "";
        PfCode         = 0;
        PfCodeEdit     = 0;
        PfDf           = false;
        _pfOx          = 0;
        // _pfOx is reset directly, so the RadioButton binding is notified by hand.
        OnPropertyChanged(nameof(PfOxIndex));
        PfOrientLabel  = "";
        PfDn           = "";
        PfAx = PfAy = PfBx = PfBy = PfMx = PfMy = PfHi = 0;
        PfAc = PfBc = PfCx = PfCy = 0;
        ItemsA1.Clear(); ItemsA2.Clear();
        ItemsB1.Clear(); ItemsB2.Clear(); ItemsB3.Clear();
        ItemsC1.Clear(); ItemsC2.Clear();
        AllItems.Clear(); Page1Items.Clear(); Page2Items.Clear();
        // The dirty flag is cleared after every reset above has called MarkDirty, leaving an empty
        // form that is not dirty.
        IsDirty        = false;
        Loading = false;
    }

    /// <summary>
    /// IsDefault is set only when PfDf equals 1, and the orientation label uses the same mapping as
    /// the detail pane.
    /// </summary>
    private static PrintFormManageRow ToRow(PrintForm f) => new()
    {
        PfType    = f.PfType,
        PfCode    = f.PfCode,
        PfName    = f.PfName,
        IsDefault = f.PfDf == 1,
        OrientLabel = f.PfOx switch { 1 => "세로", 2 => "가로", _ => "-" },
    };
}
