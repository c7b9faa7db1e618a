/*
 * Runs a product management screen with a searchable product list, an edit form for one product,
 * seven tabbed grids (trading, stock, estimates, orders, safety stock, shipping fees, per-customer
 * prices) and an image panel. Reads go straight to the database through CalrirenDB. Saves, deletes
 * and price or shipping-fee changes are sent as delimited text packets through TcpClientService.
 * Each of those waits on a pending TaskCompletionSource that OnTcpPacket completes when a matching
 * reply arrives. Selecting a product broadcasts its code, loads the full record into the form
 * under the Loading flag, and loads only the grid of the active tab. Images are read from a local
 * cache and downloaded from the file service when missing, damaged, changed or forced.
 */
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using Alvolio.ERP.Common;
using Alvolio.ERP.Data;
using Alvolio.ERP.Models;
using Alvolio.ERP.Models.Messages;
using Alvolio.ERP.Services;
using Alvolio.ERP.Views.Code;

namespace Alvolio.ERP.ViewModels.Code;

/// <summary>
/// 상품 관리 허브 — 좌측 상품검색 버튼바 + 우측 4서브폼(현행 ultra31 동일).
/// 이미지 ON/OFF 토글로 좌측 목록만/4서브폼 표시.
/// </summary>
public partial class ProductHubViewModel : DirtyTrackingViewModel, IProductLocationSource
{
    // ── 의존성 ──
    /// <summary>IProductLocationSource — 현행상품위치(ProductBatch) 으로 상품 전달</summary>
    public long CurrentScode => SelectedProduct?.Code ?? 0L;
    /// <summary>
    /// Like CurrentScode, this falls back to a neutral value (an empty name) when no product is
    /// selected, so anything reading the location source must treat code 0 as "no product".
    /// </summary>
    public string CurrentSname => SelectedProduct?.Sname ?? "";

    private readonly AppState _appState;
    private readonly TcpClientService _tcp;
    private readonly ConnectionService _connection;
    private readonly IImgSangRepository _imgRepo;
    private readonly IFileService _fileService;
    private readonly PermissionService? _perm;
    /// <summary>
    /// Single-slot gate around ShowImageInternalAsync, so only one cache check, download and decode
    /// runs at a time. Without it, rapid selections could let two runs set SelectedImage and
    /// SelectedImageBitmap out of order.
    /// </summary>
    private readonly SemaphoreSlim _imageLock = new(1, 1);

    // ── 상태 ──
    #region 검색/목록
    [ObservableProperty] private string _searchKey = "sname";
    /// <summary>
    /// BuildSearchSql trims this value; an empty or blank value switches the list to the newest 200
    /// products instead of a filtered search.
    /// </summary>
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _statusText = "상품을 검색하세요.";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private int _recordCount;
    /// <summary>[저장] — 상품 상세 영역 표시 여부</summary>
    [ObservableProperty] private bool _showDetail = true;
    /// <summary>[저장] — 좌측 리스트 확장 여부 (true=좌폭100% 우폭0, false=좌폭300 우=나머지)</summary>
    [ObservableProperty] private bool _isExpanded = true;
    /// <summary>[저장] — 이미지 영역 표시 여부</summary>
    [ObservableProperty] private bool _imageVisible;
    /// <summary>선택 상품의 이미지 목록 (v1.4.1)</summary>
    [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<ImgSang> _imageList = new();
    /// <summary>[저장] — 선택된 이미지 행 (v1.4.1)</summary>
    [ObservableProperty] private ImgSang? _selectedImage;
    /// <summary>[저장] — 선택 이미지 Bitmap (v1.4.1)</summary>
    [ObservableProperty] private System.Windows.Media.Imaging.BitmapImage? _selectedImageBitmap;
    /// <summary>[저장] — 이미지 작업 중 여부 (v1.4.1)</summary>
    [ObservableProperty] private bool _isImageBusy;
    /// <summary>
    /// Filled by SearchAsync and RefreshListAsync, which both clear it first. Setting
    /// SelectedProduct to one of its rows drives OnSelectedProductChanged.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<ProductHubRow> Products { get; } = new();
    [ObservableProperty] private ProductHubRow? _selectedProduct;
    #endregion

    #region 폼 (기본)
    /// <summary>
    /// None means dirty tracking is off (see OnPropertyChanged), New is set by NewAsync, and Edit
    /// is set after a load or a successful save. A change re-raises the badge properties and
    /// re-evaluates DeleteCommand, which is only enabled in Edit.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModeLabel))]
    [NotifyPropertyChangedFor(nameof(ModeBrush))]
    [NotifyPropertyChangedFor(nameof(ModeBadgeVisibility))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    private ProdEditMode _mode = ProdEditMode.None;
    /// <summary>
    /// Held as text and parsed with Calriren.CalrirenInt at save and delete time. After a
    /// successful save it is replaced by the code in the server reply when that code is above zero.
    /// </summary>
    [ObservableProperty] private string _code = "";
    [ObservableProperty] private SangGubunItem? _selectedGubun;
    [ObservableProperty] private string _sname = "";
    [ObservableProperty] private string _kug = "";
    [ObservableProperty] private string _unit = "";
    [ObservableProperty] private string _jum = "";
    [ObservableProperty] private string _bar = "";
    [ObservableProperty] private decimal _ig;
    [ObservableProperty] private decimal _tg;
    /// <summary>
    /// Written to sang in the order gem1 through gem7 by BuildSavePacket, and all reset to 0 by
    /// NewAsync.
    /// </summary>
    [ObservableProperty] private decimal _gem1, _gem2, _gem3, _gem4, _gem5, _gem6, _gem7;
    // v1.5.1 — 단가(cjj) / 원가(cjg) / 약정단가(cgem) — sangc 테이블
    [ObservableProperty] private decimal _cjj;
    /// <summary>
    /// These come from the sangc row joined on the current StorageNo, not from sang. On save, an
    /// add writes cjg and cjj as 0, an update writes only Cjj and Cbo, and Cgem is never sent.
    /// </summary>
    [ObservableProperty] private decimal _cjg;
    [ObservableProperty] private decimal _cgem;
    [ObservableProperty] private string _cbo = "";
    [ObservableProperty] private string _bigo = "";
    [ObservableProperty] private int _pjsu;
    /// <summary>
    /// Kept apart from Mode. It decides "A" versus "U" in SaveAsync and whether the duplicate check
    /// excludes the current code. NewAsync sets it; selecting a product or a successful save clears
    /// it.
    /// </summary>
    private bool _isNewMode;
    #endregion

    #region 서브폼 보조 (jumu21 / jsd12 / jsd13 적용)
    [ObservableProperty] private bool _isStockEditEnabled;
    [ObservableProperty] private string _dscode = "";
    /// <summary>
    /// Outside Loading, a change triggers a lookup of IcodeName in gere; during a form load
    /// IcodeName comes from the joined query instead.
    /// </summary>
    [ObservableProperty] private int _icode;
    [ObservableProperty] private string _icodeName = "";
    [ObservableProperty] private string _gc1 = "";
    [ObservableProperty] private string _gc2 = "";
    [ObservableProperty] private string _gc3 = "";
    /// <summary>bulk = bkx*bky*bkz 자동 계산.</summary>
    [ObservableProperty] private decimal _bkx;
    [ObservableProperty] private decimal _bky;
    [ObservableProperty] private decimal _bkz;
    /// <summary>
    /// Recalculated as Bkx*Bky*Bkz when any dimension changes outside Loading, for example 10, 20
    /// and 5 give 1000. During a form load the stored bulk value is kept as read.
    /// </summary>
    [ObservableProperty] private decimal _bulk;
    [ObservableProperty] private decimal _bper;
    [ObservableProperty] private decimal _weight;
    /// <summary>
    /// Always starts with a placeholder whose Gcode is 0, which BuildSavePacket writes as Null
    /// instead of a three-digit code.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<SangGubunItem> GubunItems { get; } = new();
    /// <summary>
    /// Each of the three code lists starts with an empty-code entry produced by BuildList, so a
    /// blank option can be chosen.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<CodeItem> Sag1List { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<CodeItem> Sag2List { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<CodeItem> Sag3List { get; } = new();
    #endregion

    #region 서브폼 1 — 거래
    /// <summary>
    /// Index 0 loads no grid; indexes 1 to 7 map to the loaders in LoadTabDataAsync. A change
    /// reloads that tab for the selected product only.
    /// </summary>
    [ObservableProperty] private int _selectedTabIndex;
    /// <summary>
    /// OnTcpPacket drops SANG replies whose echoed gu differs from this. SaveAsync and DeleteAsync
    /// reset it to empty in their finally blocks.
    /// </summary>
    private string _pendingGu = "";  // O/E 응답 매칭용 (A/U/D)
    public System.Collections.ObjectModel.ObservableCollection<ProdTradingRow> TradingRows { get; } = new();
    [ObservableProperty] private string _tradingStatus = "";
    /// <summary>
    /// Sum of gem over rows with mgu 21; every other loaded row, which can only be mgu 11, goes
    /// into TradingBuyTotal.
    /// </summary>
    [ObservableProperty] private decimal _tradingSalTotal;
    [ObservableProperty] private decimal _tradingBuyTotal;
    #endregion

    #region 서브폼 2 — 재고
    public System.Collections.ObjectModel.ObservableCollection<ProdInventoryRow> InventoryRows { get; } = new();
    [ObservableProperty] private string _inventoryStatus = "";
    /// <summary>
    /// Sum of cjg across every sangc row of the product, over all storage numbers.
    /// </summary>
    [ObservableProperty] private decimal _inventoryTotal;
    #endregion

    #region 서브폼 3 — 견적 (gem2)
    public System.Collections.ObjectModel.ObservableCollection<ProdEstimateRow> EstimateRows { get; } = new();
    [ObservableProperty] private string _estimateStatus = "";
    #endregion

    #region 서브폼 4 — 주문 (gem2.3)
    public System.Collections.ObjectModel.ObservableCollection<ProdOrderRow> OrderRows { get; } = new();
    [ObservableProperty] private string _orderStatus = "";
    #endregion

    #region 서브폼 5 — 재고안전 (jsd10)
    public System.Collections.ObjectModel.ObservableCollection<StockSafetyRow> StockSafetyRows { get; } = new();
    [ObservableProperty] private string _stockSafetyStatus = "";
    #endregion

    #region 서브폼 6 — 단가 (sang/p205@sangi121)
    public System.Collections.ObjectModel.ObservableCollection<SangGgssRow> GgssRows { get; } = new();
    [ObservableProperty] private string _ggssStatus = "";
    [ObservableProperty] private SangGgssRow? _selectedGgss;
    /// <summary>
    /// [수정] v1.4.7 — EF2 gr14: 단가 항목은 관리자(admin)만 편집/삭제 가능.
    /// IsMaster 또는 permission XML 의 거래처단가 불(PermMode=full 은 자체 체크로 패스).
    /// </summary>
    public bool CanEditPrice =>
        _appState?.IsMaster == true
        || (_appState?.PermMode != "none" && _perm?.Has("거래처단가") == true);

    /// <summary>[이관] sangi121 — 단가 전체삭제 DELETE FROM ggss WHERE scode=..</summary>
    [RelayCommand]
    public async Task DeleteSangGgssAllAsync()
    {
        // Guards run in order: a product must be selected, the user must have CanEditPrice, the
        // server must be connected, and the warning dialog must be confirmed. Only then is the
        // delete sent as an EXEC packet.
        long scode = SelectedProduct?.Code ?? 0;
        if (scode <= 0) { StatusText = "상품을 먼저 선택하세요."; return; }
        if (!CanEditPrice) { StatusText = "관리자만 단가를 수정/삭제할 수 있습니다."; return; }
        if (!RequireServer()) return;
        if (System.Windows.MessageBox.Show($"[{scode}] {Sname} 의 모든 약정단가를 삭제하시겠습니까?\n이 작업은 되돌릴 수 없습니다.",
            "전체삭제 확인", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning)
            != System.Windows.MessageBoxResult.OK) return;

        string sql = $"DELETE FROM ggss WHERE scode={scode}";
        string packet = BuildExecPacket("320", "단가세팅삭제", "ggss", sql);
        // The reload uses the captured scode, so it refreshes the product the delete was issued
        // for even if the selection changes while the reply is awaited.
        await SendExecAsync(packet, "320", "단가 전체삭제", async () => { await LoadGgssBySangAsync(scode); });
    }
    #endregion

    #region 서브폼 7 — 택배비 (obfee gcode=101)
    /// <summary>
    /// Fixed gcode used by every obfee insert, delete and load here, so this screen only ever reads
    /// and writes rows carrying that gcode.
    /// </summary>
    private const int ObfeeGcode = 101;
    public System.Collections.ObjectModel.ObservableCollection<ObfeeRow> ObfeeRows { get; } = new();
    [ObservableProperty] private string _obfeeStatus = "";
    #endregion

    #region 서브폼 7 — 택배비(obfee 101) (v1.4.20 슬라이스 A)
    

    /// <summary>
    /// A change re-evaluates DeleteObfeeCommand through OnSelectedObfeeRowChanged, so the delete
    /// button is enabled only while a row is selected.
    /// </summary>
    [ObservableProperty] private ObfeeRow? _selectedObfeeRow;
    /// <summary>
    /// Input fields for a new shipping-fee tier. AddObfeeAsync needs NewSu and NewGem above zero
    /// and clears all three inputs after the server accepts the insert.
    /// </summary>
    [ObservableProperty] private int _newSu;
    [ObservableProperty] private decimal _newGem;
    [ObservableProperty] private string _newBg = "";

    /// <summary>[이관] sang21.prg → (상품).obfee 101 추가</summary>
    [RelayCommand]
    public async Task AddObfeeAsync()
    {
        // Checks run in order: product, quantity, fee, server, then a duplicate quantity. The
        // INSERT is sent only when all pass.
        long scode = SelectedProduct?.Code ?? 0;
        if (scode <= 0) { StatusText = "상품을 먼저 선택하세요."; return; }
        if (NewSu <= 0) { StatusText = "수량(구간)을 입력하세요."; return; }
        if (NewGem <= 0) { StatusText = "배송비를 입력하세요."; return; }
        if (!RequireServer()) return;

        // The duplicate check only looks at rows already in ObfeeRows, which is the last load for
        // this product. Quantity 100 is refused here if a 100 row is listed.
        if (ObfeeRows.Any(r => r.Su == NewSu))
        { StatusText = $"수량 {NewSu:#,0}은 이미 등록되어 있습니다."; return; }

        // Invariant culture keeps the decimal point a dot in the SQL text, so 1234.5 is never
        // written as 1234,5 under a comma-decimal locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        int userCode = Calriren.CalrirenInt(_appState.UserCode);
        // Fourteen-digit local timestamp stored in a_tm, alongside the user code in a_code.
        string now = DateTime.Now.ToString("yyyyMMddHHmmss");
        string sql = $"INSERT INTO obfee (scode,gcode,su,gem,bg,a_code,a_tm) " +
                     $"VALUES ({scode},{ObfeeGcode},{NewSu},{NewGem.ToString(inv)},{Calriren.CalrirenStr(NewBg)},{userCode},{Calriren.CalrirenStr(now)})";
        string packet = BuildExecPacket("OBFEE_A", "배송운임 추가", "OBFEE", sql);
        // On success the inputs are cleared and the grid is reloaded from the database, so the new
        // tier appears in its su order.
        await SendExecAsync(packet, "OBFEE_A", "배송운임 추가", async () =>
        {
            NewSu = 0; NewGem = 0; NewBg = "";
            await LoadObfeeAsync(scode);
        });
    }

    /// <summary>
    /// Enables the delete only while a row is selected; DeleteObfeeAsync still re-checks the
    /// product and row itself.
    /// </summary>
    private bool CanDeleteObfee() => SelectedObfeeRow != null;

    partial void OnSelectedObfeeRowChanged(ObfeeRow? value) => DeleteObfeeCommand.NotifyCanExecuteChanged();

    [RelayCommand(CanExecute = nameof(CanDeleteObfee))]
    public async Task DeleteObfeeAsync()
    {
        long scode = SelectedProduct?.Code ?? 0;
        // Repeats the guard, because the command can also be invoked directly while the selection
        // or product is empty.
        if (scode <= 0 || SelectedObfeeRow == null) { StatusText = "삭제할 행을 선택하세요."; return; }
        if (!RequireServer()) return;

        // Rows are keyed by scode, the fixed gcode and su, so only the quantity is taken from the
        // selected row.
        int su = SelectedObfeeRow.Su;
        string sql = $"DELETE FROM obfee WHERE scode={scode} AND gcode={ObfeeGcode} AND su={su}";
        string packet = BuildExecPacket("OBFEE_D", "배송운임 삭제", "OBFEE", sql);
        // Captured before the await, so the callback removes the row that was actually deleted
        // even if the selection changes meanwhile. On success the grid is trimmed locally instead
        // of reloaded.
        var row = SelectedObfeeRow;
        await SendExecAsync(packet, "OBFEE_D", "배송운임 삭제", () =>
        {
            ObfeeRows.Remove(row);
            return Task.CompletedTask;
        });
    }

    /// <summary>EF2: 빈줄|빈줄|M|SQL1|SQL2 — OnCheckSabun5.CheckSang 방식 재사용.</summary>
    private string BuildExecPacket(string rc, string eMsg, string logGu, params string[] sqls)
    {
        string d0 = eMsg + "\u0012" + logGu;
        string d10 = d0;
        foreach (var s in sqls) d10 = d10 + "\u000E" + s;
        return "EXEC\u0011" + rc + "\u0011A\u0011" + d10 + "\u000E";
    }

    private async Task SendExecAsync(string packet, string rc, string opLabel, Func<Task> onOk)
    {
        // Only one EXEC request is tracked at a time. The rc and a fresh TaskCompletionSource are
        // stored for OnTcpPacket to match, then up to 5 seconds are allowed for the reply. A reply
        // reads "O:..." or "E:message", and onOk runs only for "O:".
        IsBusy = true;
        try
        {
            _execPendingRc = rc;
            // RunContinuationsAsynchronously stops the code after the await from running inline
            // inside the TrySetResult call made by the packet handler.
            _execPendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _tcp.SendAsync(packet);
            StatusText = opLabel + " 요청 전송";
            // On timeout the method returns early; the finally still clears the pending fields, so
            // a late reply finds no pending request and is ignored.
            var done = await Task.WhenAny(_execPendingTcs.Task, Task.Delay(5000));
            if (done != _execPendingTcs.Task) { StatusText = "⚠️ 서버 응답 시간초과"; return; }
            var result = await _execPendingTcs.Task;
            if (result.StartsWith("O:"))
            {
                StatusText = "✅ " + opLabel + " 완료";
                await onOk();
            }
            else
            {
                // Substring(2) strips the "E:" prefix set by OnTcpPacket, leaving only the
                // server's message.
                StatusText = "❌ " + result.Substring(2);
            }
        }
        catch (Exception ex) { StatusText = "❌ " + opLabel + " 실패: " + ex.Message; }
        finally { _execPendingTcs = null; _execPendingRc = ""; IsBusy = false; }
    }
    #endregion

    #region 이미지 (우하단)
    [RelayCommand]
    public async Task LoadImagesAsync()
    {
        // Returns silently when nothing is selected. Otherwise it reloads the list from the
        // repository and shows the first image, or clears the preview when the product has none.
        long scode = SelectedProduct?.Code ?? 0;
        if (scode <= 0) return;
        IsImageBusy = true;
        try
        {
            // The repository takes an int code, so the long product code is cast before the
            // lookup.
            var list = await _imgRepo.GetByScodeAsync((int)scode);
            ImageList.Clear();
            foreach (var img in list) ImageList.Add(img);
            // Showing the first entry goes through ShowImageInternalAsync, so it also runs the
            // cache and download checks and waits on the image lock.
            if (ImageList.Count > 0)
                await ShowImageAsync(ImageList[0]);
            else
            {
                SelectedImage = null;
                SelectedImageBitmap = null;
                StatusText = "등록된 이미지 없음";
            }
        }
        catch (Exception ex) { StatusText = "이미지 조회 실패: " + ex.Message; }
        finally { IsImageBusy = false; }
    }

    /// <summary>
    /// Turning the panel on loads images for the current product, and turning it off drops the list
    /// and preview. OnSelectedProductChanged reloads images only while this flag is on.
    /// </summary>
    partial void OnImageVisibleChanged(bool value)
    {
        // Not awaited; LoadImagesAsync reports its own errors to StatusText.
        if (value) _ = LoadImagesAsync();
        else { ImageList.Clear(); SelectedImage = null; SelectedImageBitmap = null; }
    }

    [RelayCommand]
    public async Task AddImageAsync()
    {
        long scode = SelectedProduct?.Code ?? 0;
        if (scode <= 0) { StatusText = "상품을 먼저 선택하세요."; return; }
        if (!RequireServer()) return;

        // The dialog runs before the busy flag is set, so cancelling leaves the panel untouched.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "이미지 파일|*.jpg;*.jpeg;*.png;*.bmp|모든 파일|*.*",
            Title = "이미지 파일 선택"
        };
        if (dlg.ShowDialog() != true) return;

        IsImageBusy = true;
        try
        {
            // Images are resized to 640x480 before upload. The new image id is "m" plus a
            // three-digit sequence, so a next sequence of 7 gives "m007".
            var imgData = await System.IO.File.ReadAllBytesAsync(dlg.FileName);
            var resized = Alvolio.ERP.Common.ImageUtil.ResizeToFixedSize(imgData, 640, 480);
            int nextSeq = await _imgRepo.GetNextSequenceAsync((int)scode);
            string imgGu = $"m{nextSeq:D3}";

            // The cache copy is written only after the upload returns. A failed upload therefore
            // leaves no local file, and the list is reloaded from the repository afterwards.
            await _fileService.UploadSangImageAsync((int)scode, imgGu, resized);
            await Alvolio.ERP.Common.SangImageCache.SaveAsync((int)scode, imgGu, resized);

            StatusText = $"이미지 추가 완료 ({imgGu})";
            await LoadImagesAsync();
        }
        catch (Exception ex) { StatusText = "이미지 추가 실패: " + ex.Message; }
        finally { IsImageBusy = false; }
    }

    [RelayCommand]
    public async Task DeleteImageAsync()
    {
        // Works on SelectedImage. The server copy is removed first, then the local cache file, and
        // then the list is reloaded so the first remaining image is shown.
        if (SelectedImage == null) { StatusText = "삭제할 이미지를 선택하세요."; return; }
        if (!RequireServer()) return;
        if (System.Windows.MessageBox.Show($"이미지 [{SelectedImage.Gu}] 를 삭제하시겠습니까?", "이미지 삭제",
            System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question)
            != System.Windows.MessageBoxResult.OK)
            return;

        IsImageBusy = true;
        try
        {
            await _fileService.DeleteSangImageAsync(SelectedImage.Scode, SelectedImage.Gu);
            Alvolio.ERP.Common.SangImageCache.Delete(SelectedImage.Scode, SelectedImage.Gu);
            StatusText = $"이미지 삭제 완료 ({SelectedImage.Gu})";
            await LoadImagesAsync();
        }
        catch (Exception ex) { StatusText = "이미지 삭제 실패: " + ex.Message; }
        finally { IsImageBusy = false; }
    }

    [RelayCommand]
    public async Task ShowImageAsync(ImgSang item)
    {
        // Normal display path: reuses the cached file when it looks current and downloads only
        // when needed.
        await ShowImageInternalAsync(item, forceDownload: false);
    }

    [RelayCommand]
    public async Task ReDownloadImageAsync()
    {
        // Forces a download even when the cache file is present and valid, overwriting the cached
        // copy.
        if (SelectedImage == null) { StatusText = "재다운로드할 이미지를 선택하세요."; return; }
        if (!RequireServer()) return;
        StatusText = "이미지 강제 재다운로드 중... (" + SelectedImage.Gu + ")";
        await ShowImageInternalAsync(SelectedImage, forceDownload: true);
    }

    private async Task ShowImageInternalAsync(ImgSang item, bool forceDownload)
    {
        // Waits for any earlier display to finish. The matching Release sits in the outer finally,
        // so early returns and exceptions still free the lock.
        await _imageLock.WaitAsync();  // v1.5.5-fix2 — 동시 진입 차단
        try
        {
            SelectedImage = item;
            IsImageBusy = true;
            try
            {
                string cachePath = SangImageCache.GetCachePath(item.Scode, item.Gu);

                // A cached file is reused only if it exists, passes IsValidJpeg, and its length
                // equals the server's Fsz. On a size mismatch, for example 51,200 local bytes
                // against 48,000 on the server, the user is asked, and answering No keeps the
                // local file.
                bool needDownload = forceDownload;
                if (!needDownload)
                {
                    if (!File.Exists(cachePath))
                        needDownload = true;
                    else if (!SangImageCache.IsValidJpeg(cachePath))
                    {
                        needDownload = true;
                        StatusText = "캐시 파일 손상 감지 — 재다운로드";
                    }
                    else
                    {
                        var localSize = new FileInfo(cachePath).Length;
                        if (localSize != item.Fsz)
                        {
                            var ans = System.Windows.MessageBox.Show(
                                $"서버 이미지가 변경되었습니다.\n" +
                                $"로컬: {localSize:N0} bytes\n" +
                                $"서버: {item.Fsz:N0} bytes\n\n" +
                                $"서버에서 다시 다운로드 하시겠습니까?",
                                "이미지 갱신",
                                System.Windows.MessageBoxButton.YesNo,
                                System.Windows.MessageBoxImage.Question);
                            needDownload = (ans == System.Windows.MessageBoxResult.Yes);
                        }
                    }
                }

                // The preview is cleared before downloading so the old picture is not shown under
                // the new selection while the transfer runs.
                if (needDownload)
                {
                    SelectedImageBitmap = null;
                    if (!forceDownload) StatusText = "이미지 다운로드 중...";

                    var data = await _fileService.DownloadSangImageAsync(item.Scode, item.Gu);
                    // A null or empty download ends here. The inner finally clears the busy flag
                    // and the outer finally releases the lock.
                    if (data == null || data.Length == 0)
                    {
                        StatusText = $"이미지 다운로드 실패 (scode={item.Scode}, gu={item.Gu})";
                        return;
                    }
                    // The bitmap is always decoded from the cache file, so a fresh download is
                    // saved first and then read back from cachePath.
                    await SangImageCache.SaveAsync(item.Scode, item.Gu, data);
                    StatusText = forceDownload
                        ? $"재다운로드 완료 ({item.Gu}, {data.Length:N0} bytes)"
                        : $"이미지 로드 완료 ({item.Gu}, {data.Length:N0} bytes)";
                }

                var bytes = await File.ReadAllBytesAsync(cachePath);
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole stream during EndInit, and Freeze makes the bitmap
                // read-only and usable across threads, so the MemoryStream is no longer needed for
                // display.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.StreamSource = new System.IO.MemoryStream(bytes);
                bmp.EndInit();
                bmp.Freeze();
                SelectedImageBitmap = bmp;
            }
            catch (Exception ex)
            {
                SelectedImageBitmap = null;
                StatusText = "이미지 로드 실패: " + ex.Message;
            }
            finally { IsImageBusy = false; }
        }
        finally
        {
            _imageLock.Release();
        }
    }
    #endregion

    /// <summary>
    /// PermissionService is optional. Every permission check here uses _perm?.Has(...) ?? true, so
    /// without a service every product action is allowed.
    /// </summary>
    public ProductHubViewModel(AppState appState, TcpClientService tcp, ConnectionService connection, IImgSangRepository imgRepo, IFileService fileService, PermissionService? permissionService = null)
    {
        _appState = appState;
        _tcp = tcp;
        _connection = connection;
        _imgRepo = imgRepo;
        _fileService = fileService;
        _perm = permissionService;

        // All server replies for this screen arrive through OnTcpPacket, which completes whichever
        // request, save/delete or EXEC, is waiting.
        _tcp.PacketReceived += OnTcpPacket;

        // [이관] 옵션(IG/TG/규격/단위) 드롭다운 초기 로드: sagu=규격 / sag1~3=옵션명
        _ = LoadGubunAsync();
        // Both dropdown loads start without being awaited and swallow their own errors, so the
        // form may briefly show empty lists after construction.
        _ = LoadCodeTablesAsync();
    }

    /// <summary>
    /// v1.5.1 [저장] — StorageNo = 창고번호 (3자리 고정, 창고관리 마스터에서 등록).
    /// 여러 창고의 재고를 저장할 수 있도록 1/2/3... 식별자로 구분.
    /// 마스터 항목 [창고] 의 effective_storage_no 와 동일.
    /// </summary>
    private int StorageNo => Calriren.CalrirenInt(_appState.StorageNo);

    /// <summary>[공개] 초기화 시 활성 탭 데이터 로드용 (v1.5.5 Interrupt Drop 패턴)</summary>
    public async Task LoadActiveTabAsync(long scode) => await LoadTabDataAsync(scode);

    // ── 검색 ──
    [RelayCommand]
    public async Task SearchAsync()
    {
        // Rebuilds the list from BuildSearchSql and reports the count. An exception leaves the
        // list as cleared or partly filled and shows the error.
        IsBusy = true;
        try
        {
            // The query joins sangc on the current StorageNo, so the cjg, cjj and cbo values shown
            // belong to that storage only and are zero or empty when it has no sangc row.
            string sql = BuildSearchSql();
            var dt = await CalrirenDB.DtAsync(sql);
            Products.Clear();
            foreach (DataRow r in dt.Rows)
            {
                // Columns that may be missing are checked with Columns.Contains and default to 0
                // or an empty string, while scode and sname are read unconditionally.
                Products.Add(new ProductHubRow
                {
                    Code = Calriren.CalrirenInt(r["scode"]),
                    Sname = Calriren.CalrirenNull(r["sname"]),
                    Kug = dt.Columns.Contains("kug") ? Calriren.CalrirenNull(r["kug"]) : "",
                    Unit = dt.Columns.Contains("unit") ? Calriren.CalrirenNull(r["unit"]) : "",
                    Ig = dt.Columns.Contains("ig") ? Calriren.CalrirenDec(r["ig"]) : 0,
                    // v1.5.4 — Cjg/Tg/Cjj 타입을 DataRow 실제 컬럼(s_*)에 매칭
                    Cjg = dt.Columns.Contains("s_cjg") ? Calriren.CalrirenDec(r["s_cjg"]) : 0,
                    Tg = dt.Columns.Contains("tg") ? Calriren.CalrirenDec(r["tg"]) : 0,
                    Cjj = dt.Columns.Contains("s_cjj") ? Calriren.CalrirenDec(r["s_cjj"]) : 0,
                    Cbo = dt.Columns.Contains("s_cbo") ? Calriren.CalrirenNull(r["s_cbo"]) : "",
                    Gcode = dt.Columns.Contains("gcode") ? Calriren.CalrirenNull(r["gcode"]) : "",
                });
            }
            // RecordCount mirrors the list size; zero switches the status to a no-results message
            // instead of a count.
            RecordCount = Products.Count;
            StatusText = RecordCount == 0 ? "검색 결과 없음" : $"{RecordCount}건";
        }
        catch (Exception ex) { StatusText = "오류: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// v1.5.5 검색 — 숫자 입력 → 코드검색, [그룹]→그룹내림차순, 나머지→상품명순.
    /// </summary>
    private string BuildSearchSql()
    {
        // Builds the SQL text from SearchKey and SearchText; every branch shares the same select
        // list and the sangc join on the current StorageNo.
        int sno = StorageNo;
        string baseSql = "SELECT s.scode, s.gcode, s.sname, s.kug, s.unit, s.ig, s.tg, " +
            "c.cjg AS s_cjg, c.cjj AS s_cjj, c.cbo AS s_cbo " +
            $"FROM sang s LEFT JOIN sangc c ON c.scode = s.scode AND c.cno = {sno} ";
        string key = (SearchText ?? "").Trim();
        // With no search text, the newest 200 codes are taken in descending order and then
        // re-sorted ascending. With codes 1 to 1000 the list shows 801 to 1000, lowest first.
        if (string.IsNullOrEmpty(key))
            return "SELECT * FROM (" + baseSql + "ORDER BY s.scode DESC LIMIT 200) t ORDER BY scode ASC";

        string where, order;
        // An unknown SearchKey falls to the default branch, which lists every product by code.
        switch (SearchKey)
        {
            case "code":
            {
                // The code search lists the entered code and everything above it, so entering 1500
                // starts the list at 1500.
                int code = (int)Calriren.CalrirenVal(key);
                where = $"s.scode >= {code}";
                order = "s.scode";
                break;
            }
            case "sname":
            {
                // v1.7.1: Sql.SangSearchWhere 와 동일 — 한글=sname LIKE, 영문/숫자=sname+kug AND (여러 단어)
                string swh = Alvolio.ERP.Infrastructure.SangSearchQuery.BuildWhere(key, "s");
                where = swh.Length > 7 ? swh.Substring(7) : "1=1";
                // BINARY ordering sorts by raw byte values instead of the column collation.
                order = "BINARY s.sname, BINARY s.kug";
                break;
            }
            case "kug":
                where = $"s.kug LIKE '%{EscLike(key)}%'";
                order = "s.kug";
                break;
            case "jum":
            {
                // A leading "[" turns the search into a prefix match: "[A1" becomes A1%, while
                // plain "A1" becomes %A1% and matches anywhere.
                if (key.StartsWith("["))
                {
                    string pat = EscLike(key.Substring(1).Trim()) + "%";
                    where = $"s.jum LIKE '{pat}'";
                }
                else
                {
                    string pat = "%" + EscLike(key) + "%";
                    where = $"s.jum LIKE '{pat}'";
                }
                order = "s.jum";
                break;
            }
            case "bar":
                where = $"s.bar LIKE '%{EscLike(key)}%'";
                order = "s.bar";
                break;
            case "cbo":
                where = $"c.cbo LIKE '%{EscLike(key)}%'";
                order = "c.cbo";
                break;
            default:
                where = "1=1";
                order = "s.scode";
                break;
        }
        // Every branch sets both where and order, so the final query is always the base select
        // plus one WHERE and one ORDER BY.
        return $"{baseSql} WHERE {where} ORDER BY {order}";
    }

    /// <summary>
    /// Doubles backslashes and single quotes only, so % and _ typed by the user still act as LIKE
    /// wildcards.
    /// </summary>
    private static string EscLike(string s) => s.Replace("\\", "\\\\").Replace("'", "''");

    /// <summary>
    /// Empty in None mode; together with ModeBadgeVisibility this hides the badge when no product
    /// is being edited.
    /// </summary>
    public string ModeLabel => Mode switch
    {
        ProdEditMode.New => "● 신규 입력중",
        ProdEditMode.Edit => "● 수정중",
        _ => ""
    };

    /// <summary>
    /// A new brush is created on each read in New and Edit mode, while None returns the shared
    /// transparent brush.
    /// </summary>
    public Brush ModeBrush => Mode switch
    {
        ProdEditMode.New => new SolidColorBrush(Color.FromRgb(25, 118, 210)),
        ProdEditMode.Edit => new SolidColorBrush(Color.FromRgb(245, 124, 0)),
        _ => Brushes.Transparent
    };

    public Visibility ModeBadgeVisibility => Mode != ProdEditMode.None ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Read from AppState each time; this view model never changes it.
    /// </summary>
    public bool CanEditStock => _appState.CanEditStock;

    // ── 폼 ──
    protected override void OnPropertyChanged(PropertyChangedEventArgs? e)
    {
        // Every property change passes through here. Only names in _dirtyFields mark the form
        // dirty, and nothing counts while Loading is set or Mode is None, so loads and an idle
        // form never become dirty.
        base.OnPropertyChanged(e);
        if (Loading || Mode == ProdEditMode.None || e?.PropertyName == null) return;
        if (_dirtyFields.Contains(e.PropertyName))
            MarkDirty();
    }

    /// <summary>
    /// Lists the edited form fields. IcodeName is left out because it is filled by a lookup, and
    /// Bulk, Cgem and the mode and status properties are also not listed.
    /// </summary>
    private static readonly HashSet<string> _dirtyFields = new()
    {
        nameof(Code), nameof(Sname), nameof(Kug), nameof(Unit), nameof(Jum), nameof(Bar), nameof(Cbo),
        nameof(Ig), nameof(Tg), nameof(Gem1), nameof(Gem2), nameof(Gem3), nameof(Gem4), nameof(Gem5),
        nameof(Gem6), nameof(Gem7), nameof(Bigo), nameof(Pjsu),
        nameof(SelectedGubun), nameof(Dscode), nameof(Icode), nameof(Gc1), nameof(Gc2), nameof(Gc3),
        nameof(Bkx), nameof(Bky), nameof(Bkz), nameof(Bper), nameof(Weight), nameof(Cjj), nameof(Cjg),
    };

    // ── [구현] sang21.prg 이관 — 목록 더블클릭 → Sang 전체 필드 로드 (v1.4.13) ──
    private async Task LoadGubunAsync()
    {
        // The placeholder is added before the query, so if the query fails the list still holds it
        // and it becomes the selection.
        GubunItems.Clear();
        GubunItems.Add(new SangGubunItem { Gcode = 0, Name = "(미지정)" });
        try
        {
            var dt = await CalrirenDB.DtAsync("SELECT gcode, gname FROM sagu ORDER BY gcode");
            foreach (DataRow r in dt.Rows)
            {
                int gc = Calriren.CalrirenInt(r["gcode"]);
                string nm = Calriren.CalrirenNull(r["gname"]);
                // Display names pad the code to three digits, so gcode 7 is shown as 007 followed
                // by the name.
                GubunItems.Add(new SangGubunItem { Gcode = gc, Name = $"{gc:D3} {nm}" });
            }
        }
        catch { }
        SelectedGubun = GubunItems.FirstOrDefault();
    }

    /// <summary>[이관] xbrowse6.99 옵션1/2/3·단위·창고 — sag1/sag2/sag3 코드표</summary>
    private async Task LoadCodeTablesAsync()
    {
        // The three code tables are queried at the same time, and the method waits until all of
        // them finish.
        try
        {
            // [구현] v1.5.0 — Task.WhenAll 3개 동시 실행 → 순차 3회 대비 1회분 단축
            var t1 = CalrirenDB.DtAsync("SELECT gcode, gname FROM sag1 ORDER BY gcode");
            var t2 = CalrirenDB.DtAsync("SELECT gcode, gname FROM sag2 ORDER BY gcode");
            var t3 = CalrirenDB.DtAsync("SELECT gcode, gname FROM sag3 ORDER BY gcode");
            await Task.WhenAll(t1, t2, t3);

            // The lists are replaced only after all three queries succeed. If any query fails, the
            // catch leaves all three lists as they were.
            Sag1List.Clear();
            foreach (var x in BuildList(t1.Result)) Sag1List.Add(x);

            Sag2List.Clear();
            foreach (var x in BuildList(t2.Result)) Sag2List.Add(x);

            Sag3List.Clear();
            foreach (var x in BuildList(t3.Result)) Sag3List.Add(x);
        }
        catch { }
    }

    /// <summary>
    /// Yields the blank entry first, then one item per row in the query's gcode order.
    /// </summary>
    private static IEnumerable<CodeItem> BuildList(System.Data.DataTable dt)
    {
        yield return new CodeItem { Gcode = "", Gname = "(없음)" };
        foreach (DataRow r in dt.Rows)
            yield return new CodeItem { Gcode = Calriren.CalrirenNull(r["gcode"]), Gname = Calriren.CalrirenNull(r["gname"]) };
    }

    /// <summary>
    /// Without the view permission it sets a status message and leaves the form unchanged. The
    /// query joins sangc for the current StorageNo and gere for the name of icode.
    /// </summary>
    private async Task LoadFullProductAsync(long scode)
    {
        // [구현] v1.1.0 — 상품 관리 조회 권한 (완전 참조 OR로컬허용)
        if (!(_perm?.Has("상품.조회") ?? true)) { StatusText = "권한 없음 — 상품 조회 권한이 필요합니다."; return; }
        try
        {
            // v1.5.3 — sangc JOIN (창고별 재고)
            int sno = StorageNo;
            var dt = await CalrirenDB.DtAsync(
                $@"SELECT s.*,
                c.cjg AS s_cjg, c.cjj AS s_cjj, c.cgem AS s_cgem, c.cbo AS s_cbo,
                g.name AS icode_name
                FROM sang s
                LEFT JOIN sangc c ON c.scode = s.scode AND c.cno = {sno}
                LEFT JOIN gere g ON g.code = s.icode
                WHERE s.scode = {scode}");
            // An unknown code leaves the form and Mode as they were, without any message.
            if (dt.Rows.Count == 0) return;
            var r = dt.Rows[0];
            // Loading suppresses dirty marking, the bulk recalculation and the icode name lookup
            // while the fields are filled one by one; the finally resets it even if a conversion
            // throws.
            Loading = true;
            try
            {
                Code = scode.ToString();
                Sname = Calriren.CalrirenNull(r["sname"]);
                Kug = dt.Columns.Contains("kug") ? Calriren.CalrirenNull(r["kug"]) : "";
                Unit = dt.Columns.Contains("unit") ? Calriren.CalrirenNull(r["unit"]) : "";
                Jum = dt.Columns.Contains("jum") ? Calriren.CalrirenNull(r["jum"]) : "";
                Bar = dt.Columns.Contains("bar") ? Calriren.CalrirenNull(r["bar"]) : "";
                Cbo = dt.Columns.Contains("s_cbo") ? Calriren.CalrirenNull(r["s_cbo"]) : "";
                Ig = dt.Columns.Contains("ig") ? Calriren.CalrirenDec(r["ig"]) : 0;
                Tg = dt.Columns.Contains("tg") ? Calriren.CalrirenDec(r["tg"]) : 0;
                Gem1 = dt.Columns.Contains("gem1") ? Calriren.CalrirenDec(r["gem1"]) : 0;
                Gem2 = dt.Columns.Contains("gem2") ? Calriren.CalrirenDec(r["gem2"]) : 0;
                Gem3 = dt.Columns.Contains("gem3") ? Calriren.CalrirenDec(r["gem3"]) : 0;
                Gem4 = dt.Columns.Contains("gem4") ? Calriren.CalrirenDec(r["gem4"]) : 0;
                Gem5 = dt.Columns.Contains("gem5") ? Calriren.CalrirenDec(r["gem5"]) : 0;
                Gem6 = dt.Columns.Contains("gem6") ? Calriren.CalrirenDec(r["gem6"]) : 0;
                Gem7 = dt.Columns.Contains("gem7") ? Calriren.CalrirenDec(r["gem7"]) : 0;
                // v1.5.1 — sangc 에서 가져옴 (sang 테이블 cjj/cjg/cgem 컬럼은 EF2 에서 legacy aliasing 이었으나 sangc 가 실제 저장소)
                Cjj = dt.Columns.Contains("s_cjj") ? Calriren.CalrirenDec(r["s_cjj"]) : 0;
                Cjg = dt.Columns.Contains("s_cjg") ? Calriren.CalrirenDec(r["s_cjg"]) : 0;
                Cgem = dt.Columns.Contains("s_cgem") ? Calriren.CalrirenDec(r["s_cgem"]) : 0;
                Bigo = dt.Columns.Contains("bigo") ? Calriren.CalrirenNull(r["bigo"]) : "";
                Pjsu = dt.Columns.Contains("pjsu") ? Calriren.CalrirenInt(r["pjsu"]) : 0;

                int gc = dt.Columns.Contains("gcode") ? Calriren.CalrirenInt(r["gcode"]) : 0;
                // An unknown gcode falls back to the placeholder entry, so the combo is never left
                // on a stale value.
                SelectedGubun = GubunItems.FirstOrDefault(g => g.Gcode == gc) ?? GubunItems.FirstOrDefault();

                // [구현] jsd6/jsd13/jsd14 서브폼 분리 완료 — 보조필드도 폼 로드
                Dscode = dt.Columns.Contains("dscode") ? Calriren.CalrirenNull(r["dscode"]) : "";
                Icode = dt.Columns.Contains("icode") ? Calriren.CalrirenInt(r["icode"]) : 0;
                IcodeName = dt.Columns.Contains("icode_name") ? Calriren.CalrirenNull(r["icode_name"]) : "";
                Gc1 = dt.Columns.Contains("gc1") ? Calriren.CalrirenNull(r["gc1"]) : "";
                Gc2 = dt.Columns.Contains("gc2") ? Calriren.CalrirenNull(r["gc2"]) : "";
                Gc3 = dt.Columns.Contains("gc3") ? Calriren.CalrirenNull(r["gc3"]) : "";
                Bkx = dt.Columns.Contains("bkx") ? Calriren.CalrirenDec(r["bkx"]) : 0;
                Bky = dt.Columns.Contains("bky") ? Calriren.CalrirenDec(r["bky"]) : 0;
                Bkz = dt.Columns.Contains("bkz") ? Calriren.CalrirenDec(r["bkz"]) : 0;
                Bulk = dt.Columns.Contains("bulk") ? Calriren.CalrirenDec(r["bulk"]) : 0;
                Bper = dt.Columns.Contains("bper") ? Calriren.CalrirenDec(r["bper"]) : 0;
                Weight = dt.Columns.Contains("weight") ? Calriren.CalrirenDec(r["weight"]) : 0;
            }
            finally { Loading = false; }
            // Set after Loading is reset, so switching to Edit does not itself mark dirty, and
            // IsDirty is then cleared explicitly.
            Mode = ProdEditMode.Edit;
            IsDirty = false;
        }
        catch (Exception ex) { StatusText = "상품 로드 오류: " + ex.Message; }
    }

    /// <summary>
    /// Entered with null when NewAsync clears the selection, and then does nothing.
    /// </summary>
    partial void OnSelectedProductChanged(ProductHubRow? value)
    {
        if (value == null) return;
        _isNewMode = false;
        // [v3.0.0 이관] 현행상품위치 등 타 페이지로 상품 전달
        WeakReferenceMessenger.Default.Send(new ProductSelectedMessage(value.Code));
        // Both loads start without awaiting, so the form and the active tab fill independently and
        // report errors to their own status fields.
        _ = LoadFullProductAsync(value.Code);
        _ = LoadTabDataAsync(value.Code);
        // 이미지 ON (토글 체크해제/재체크 시 캐시에서 복원)
        if (ImageVisible) _ = LoadImagesAsync();
    }

    partial void OnSelectedTabIndexChanged(int value)
    {
        // Without a selected product no tab data is loaded; selecting a product later loads the
        // active tab.
        if (SelectedProduct == null) return;
        _ = LoadTabDataAsync(SelectedProduct.Code);
    }

    private async Task LoadTabDataAsync(long scode)
    {
        // Index 0 has no case, so that tab loads nothing; only the grid of the visible tab is
        // queried.
        switch (SelectedTabIndex)
        {
            case 1: await LoadTradingAsync(scode); break;
            case 2: await LoadInventoryAsync(scode); break;
            case 3: await LoadEstimatesAsync(scode); break;
            case 4: await LoadOrdersAsync(scode); break;
            case 5: await LoadStockSafetyAsync(scode); break;
            case 6: await LoadObfeeAsync(scode); break;

            case 7: await LoadGgssBySangAsync(scode); break;
        }
    }

    /// <summary>
    /// Loads up to 500 newest lines of documents with mgu 11 or 21 for this product, joined to
    /// their header and customer name.
    /// </summary>
    private async Task LoadTradingAsync(long scode)
    {
        TradingRows.Clear();
        TradingStatus = "조회 중...";
        try
        {
            // [구현] tsan=전표 품목, mtig=전표 헤더, gere=LEFT JOIN 거래처명
            string sql = $@"
                SELECT t.mday, t.no1, m.mgu, m.code, g.name AS gname,
                       t.su, t.tg, t.gem, t.bigo
                FROM tsan t
                JOIN mtig m ON m.mgu = t.mgu AND m.mday = t.mday AND m.no1 = t.no1
                LEFT JOIN gere g ON g.code = m.code
                WHERE t.scode = {scode} AND m.mgu IN (11,21)
                ORDER BY t.mday DESC, t.no1 DESC
                LIMIT 500";
            var dt = await CalrirenDB.DtAsync(sql);
            decimal sal = 0, buy = 0;
            foreach (DataRow r in dt.Rows)
            {
                var row = new ProdTradingRow
                {
                    Mgu = Calriren.CalrirenInt(r["mgu"]),
                    Mday = Calriren.CalrirenNull(r["mday"]),
                    No1 = Calriren.CalrirenInt(r["no1"]),
                    Gname = dt.Columns.Contains("gname") ? Calriren.CalrirenNull(r["gname"]) : "",
                    Su = Calriren.CalrirenDec(r["su"]),
                    Tg = Calriren.CalrirenDec(r["tg"]),
                    Gem = Calriren.CalrirenDec(r["gem"]),
                    Bigo = Calriren.CalrirenNull(r["bigo"]),
                };
                TradingRows.Add(row);
                // The split relies on the query filter: mgu 21 counts as sales and anything else,
                // only mgu 11 here, as purchases.
                if (row.Mgu == 21) sal += row.Gem; else buy += row.Gem;
            }
            TradingSalTotal = sal; TradingBuyTotal = buy;
            TradingStatus = $"매출 {sal:#,0}  매입 {buy:#,0}  ({dt.Rows.Count}건)";
        }
        catch (Exception ex) { TradingStatus = "오류: " + ex.Message; }
    }

    /// <summary>
    /// Lists one row per sangc storage number for the product, whatever StorageNo is current.
    /// </summary>
    private async Task LoadInventoryAsync(long scode)
    {
        InventoryRows.Clear(); InventoryStatus = "조회 중...";
        try
        {
            // [구현] sangc 창고별 재고피벗 (v1.3.0)
            string sql = $@"
                SELECT c.cno, c.cjg, c.cjj, c.cbo, c.cgem
                FROM sangc c
                WHERE c.scode = {scode}
                ORDER BY c.cno";
            var dt = await CalrirenDB.DtAsync(sql);
            decimal total = 0;
            foreach (DataRow r in dt.Rows)
            {
                var row = new ProdInventoryRow
                {
                    Cno = Calriren.CalrirenInt(r["cno"]),
                    Cjg = Calriren.CalrirenDec(r["cjg"]),
                    Cjj = Calriren.CalrirenDec(r["cjj"]),
                    Cbo = dt.Columns.Contains("cbo") ? Calriren.CalrirenNull(r["cbo"]) : "",
                    Cgem = dt.Columns.Contains("cgem") ? Calriren.CalrirenDec(r["cgem"]) : 0,
                };
                InventoryRows.Add(row);
                total += row.Cjg;   // 현재고=cjg (EF2 ultra35 InventoryTotal)
            }
            InventoryTotal = total;
            InventoryStatus = $"총 현재고 {total:#,0}  ({dt.Rows.Count}창고)";
        }
        catch (Exception ex) { InventoryStatus = "오류: " + ex.Message; }
    }

    /// <summary>
    /// Up to 200 newest estimate lines for the product, ordered by estimate date and then code,
    /// with the customer name joined from gere.
    /// </summary>
    private async Task LoadEstimatesAsync(long scode)
    {
        EstimateRows.Clear(); EstimateStatus = "조회 중...";
        try
        {
            // [구현] ksan=견적 품목 전용, gere=회사명. 부서(gere10)는 enum 미진입+코드2001 없음
            string sql = $@"
                SELECT k.kcode, f.kday, g.name AS gname,
                       k.su, k.tg, k.gem, k.bigo
                FROM ksan k
                JOIN kenf f ON f.kcode = k.kcode
                LEFT JOIN gere g ON g.code = f.code
                WHERE k.scode = {scode}
                ORDER BY f.kday DESC, k.kcode DESC
                LIMIT 200";
            var dt = await CalrirenDB.DtAsync(sql);
            foreach (DataRow r in dt.Rows)
                EstimateRows.Add(new ProdEstimateRow
                {
                    Kcode = Calriren.CalrirenNull(r["kcode"]),
                    Kday = Calriren.CalrirenNull(r["kday"]),
                    Gname = dt.Columns.Contains("gname") ? Calriren.CalrirenNull(r["gname"]) : "",
                    Su = Calriren.CalrirenDec(r["su"]), Tg = Calriren.CalrirenDec(r["tg"]), Gem = Calriren.CalrirenDec(r["gem"]),
                    Bigo = Calriren.CalrirenNull(r["bigo"]),
                });
            EstimateStatus = $"{dt.Rows.Count}건";
        }
        catch (Exception ex) { EstimateStatus = "오류: " + ex.Message; }
    }

    /// <summary>
    /// Same pattern as the estimate tab, applied to order lines and their headers, capped at 200
    /// rows.
    /// </summary>
    private async Task LoadOrdersAsync(long scode)
    {
        OrderRows.Clear(); OrderStatus = "조회 중...";
        try
        {
            string sql = $@"
                SELECT j.jcode, u.jday, g.name AS gname,
                       j.su, j.tg, j.gem, j.bigo
                FROM jsan j
                JOIN jumu u ON u.jcode = j.jcode
                LEFT JOIN gere g ON g.code = u.code
                WHERE j.scode = {scode}
                ORDER BY u.jday DESC, j.jcode DESC
                LIMIT 200";
            var dt = await CalrirenDB.DtAsync(sql);
            foreach (DataRow r in dt.Rows)
                OrderRows.Add(new ProdOrderRow
                {
                    Jcode = Calriren.CalrirenNull(r["jcode"]),
                    Jday = Calriren.CalrirenNull(r["jday"]),
                    Gname = dt.Columns.Contains("gname") ? Calriren.CalrirenNull(r["gname"]) : "",
                    Su = Calriren.CalrirenDec(r["su"]), Tg = Calriren.CalrirenDec(r["tg"]), Gem = Calriren.CalrirenDec(r["gem"]),
                    Bigo = Calriren.CalrirenNull(r["bigo"]),
                });
            OrderStatus = $"{dt.Rows.Count}건";
        }
        catch (Exception ex) { OrderStatus = "오류: " + ex.Message; }
    }

    /// <summary>
    /// Lack is computed in SQL as cjj minus cjg, so cjj 50 with cjg 30 gives 20, and it goes
    /// negative when cjg exceeds cjj.
    /// </summary>
    private async Task LoadStockSafetyAsync(long scode)
    {
        StockSafetyRows.Clear(); StockSafetyStatus = "조회 중...";
        try
        {
            // [구현] ultra51/jsd10 로드: sangc LEFT JOIN scc(창고이름) ON C.cno = S.cno
            //   EF2 가정: gemw63 → ultra51 가 sangc 에 scode/cno(PK) 로 창고별 재고/안전재고를 둠
            string sql = $@"
                SELECT C.cno, S.cname, C.cjg, C.cjj,
                       (C.cjj - C.cjg) AS lack
                FROM sangc C
                LEFT JOIN scc S ON C.cno = S.cno
                WHERE C.scode = {scode}
                ORDER BY C.cno";
            var dt = await CalrirenDB.DtAsync(sql);
            foreach (DataRow r in dt.Rows)
                StockSafetyRows.Add(new StockSafetyRow
                {
                    Cno = Calriren.CalrirenInt(r["cno"]),
                    Cname = dt.Columns.Contains("cname") ? Calriren.CalrirenNull(r["cname"]) : "",
                    Cjg = Calriren.CalrirenDec(r["cjg"]),
                    Cjj = Calriren.CalrirenDec(r["cjj"]),
                    Lack = Calriren.CalrirenDec(r["lack"]),
                });
            StockSafetyStatus = $"{dt.Rows.Count}건";
        }
        catch (Exception ex) { StockSafetyStatus = "오류: " + ex.Message; }
    }

    /// <summary>[이관] p205.prg — 상품별 단가 조회 (ggss + gere JOIN)</summary>
    public async Task LoadGgssBySangAsync(long scode)
    {
        // Public so callers can refresh it; the bulk price delete reloads through here. Rows are
        // ordered by the joined customer name.
        GgssRows.Clear(); GgssStatus = "조회 중...";
        try
        {
            string sql = $"SELECT A.mday, A.code, A.gem, G.name AS gname\n" +
                         $"                FROM ggss A LEFT JOIN gere G ON A.code=G.code\n" +
                         $"                WHERE A.scode={scode} ORDER BY G.name";
            var dt = await CalrirenDB.DtAsync(sql);
            foreach (DataRow r in dt.Rows)
                GgssRows.Add(new SangGgssRow
                {
                    Mday = Calriren.CalrirenNull(r["mday"]),
                    Code = Calriren.CalrirenInt(r["code"]),
                    Gname = dt.Columns.Contains("gname") ? Calriren.CalrirenNull(r["gname"]) : "",
                    Gem = Calriren.CalrirenDec(r["gem"]),
                });
            GgssStatus = $"{dt.Rows.Count}건";
        }
        catch (Exception ex) { GgssStatus = "오류: " + ex.Message; }
    }

    /// <summary>
    /// Only rows with the fixed gcode are loaded, ordered by quantity, which is also the order
    /// AddObfeeAsync relies on after its reload.
    /// </summary>
    private async Task LoadObfeeAsync(long scode)
    {
        ObfeeRows.Clear(); ObfeeStatus = "조회 중...";
        try
        {
            string sql = $"SELECT su, gem, bg FROM obfee WHERE scode={scode} AND gcode={ObfeeGcode} ORDER BY su";
            var dt = await CalrirenDB.DtAsync(sql);
            foreach (DataRow r in dt.Rows)
                ObfeeRows.Add(new ObfeeRow
                {
                    Su = Calriren.CalrirenInt(r["su"]),
                    Gem = Calriren.CalrirenDec(r["gem"]),
                    Bg = dt.Columns.Contains("bg") ? Calriren.CalrirenNull(r["bg"]) : "",
                });
            ObfeeStatus = $"{dt.Rows.Count}건";
        }
        catch (Exception ex) { ObfeeStatus = "오류: " + ex.Message; }
    }

    // ── 모드 ──
    [RelayCommand]
    public async Task NewAsync()
    {
        // [구현] v1.1.0 — 상품 관리 추가 권한 체크 (완전 참조 OR로컬허용)
        if (!(_perm?.Has("상품.추가") ?? true)) { StatusText = "권한 없음 — 상품 추가 권한이 필요합니다."; return; }
        // Clearing the selection first means OnSelectedProductChanged does nothing, so the empty
        // form is not overwritten by a product load.
        SelectedProduct = null;
        _isNewMode = true;
        long nextCode = 1;
        try
        {
            // MAX(scode)+1 is only an estimate shown to the user. On save the code returned by the
            // server replaces it. With no rows, or on any failure, the estimate is 1.
            nextCode = Calriren.CalrirenInt(await CalrirenDB.ScalarAsync(
                "SELECT COALESCE(MAX(scode), 0) + 1 FROM sang"));
            if (nextCode <= 0) nextCode = 1;
        }
        catch { nextCode = 1; }
        // Every field is reset inside Loading so none of these assignments marks the form dirty or
        // triggers the bulk or icode-name handlers.
        Loading = true;
        try
        {
            Code = nextCode.ToString();
            Sname = Kug = Unit = Jum = Bar = Cbo = Bigo = "";
            Ig = Tg = Gem1 = Gem2 = Gem3 = Gem4 = Gem5 = Gem6 = Gem7 = 0;
            Cjg = Cjj = Cgem = 0;
            Pjsu = 0;
            SelectedGubun = GubunItems.FirstOrDefault();
            // [이관] 보조필드(xbrowse5~7)도 초기화 — EF2 동일
            Dscode = ""; Icode = 0; IcodeName = "";
            Gc1 = Gc2 = Gc3 = "";
            Bkx = Bky = Bkz = Bulk = Bper = Weight = 0;
        }
        finally { Loading = false; }
        // Mode becomes New only after the reset, so the form is clean when editing starts.
        Mode = ProdEditMode.New;
        IsDirty = false;
        StatusText = $"신규 입력 — 예상 코드 {nextCode}";
        // Switching to tab 0 with no product selected loads nothing.
        SelectedTabIndex = 0;
    }

    /// <summary>
    /// The permission checked depends on Mode: add for New, edit for Edit, and none in None mode.
    /// Then the server, the name and duplicates are checked before the packet is sent and the reply
    /// awaited for up to 5 seconds.
    /// </summary>
    [RelayCommand]
    public async Task SaveAsync()
    {
        // [구현] v1.1.0 — 상품 관리 권한 체크 (완전 참조 OR로컬허용)
        // 신규 = 추가, 수정 = 수정 분리
        if (Mode == ProdEditMode.New && !(_perm?.Has("상품.추가") ?? true))
        { StatusText = "권한 없음 — 상품 추가 권한이 필요합니다."; return; }
        if (Mode == ProdEditMode.Edit && !(_perm?.Has("상품.수정") ?? true))
        { StatusText = "권한 없음 — 상품 수정 권한이 필요합니다."; return; }
        if (!RequireServer()) return;
        if (string.IsNullOrWhiteSpace(Sname))
        { StatusText = "상품명을 입력하세요."; return; }

        // For a new product myCode is 0, so any existing row with the same name and kug counts as
        // a duplicate. When editing, the product's own row is excluded.
        long curCode = Calriren.CalrirenInt(Code);
        long myCode = _isNewMode ? 0 : curCode;
        if (await IsDupAsync(Sname, Kug, myCode))
        {
            StatusText = "상품명+규격이 중복됩니다. 저장 취소.";
            System.Windows.MessageBox.Show("상품명 & 규격이 중복되어 입력되었습니다.", "저장 취소",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The gu letter is sent in the packet and echoed by the server, and OnTcpPacket uses it to
        // match the reply to this request.
        string gu = _isNewMode ? "A" : "U";
        string packet = BuildSavePacket(gu, curCode);

        IsBusy = true;
        try
        {
            // Set before sending so a fast reply cannot arrive before the pending state exists.
            _pendingGu = gu;  // OnTcpPacket 매칭용 (A/U/D)
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _tcp.SendAsync(packet);
            StatusText = gu == "A" ? "저장 요청 전송 (추가)" : "저장 요청 전송 (수정)";

            // Same 5-second wait as the EXEC path; on timeout the finally clears the pending state
            // so a late reply is ignored.
            var done = await Task.WhenAny(_pendingTcs.Task, Task.Delay(5_000));
            if (done != _pendingTcs.Task)
            {
                StatusText = "서버 응답 시간초과";
                return;
            }
            var result = await _pendingTcs.Task;
            if (result.StartsWith("O:"))
            {
                // 신규 추가 시 서버 확정 코드
                long okCode = Calriren.CalrirenInt(result.Substring(2));
                if (okCode > 0) Code = okCode.ToString();

                StatusText = gu == "A" ? $"추가 완료 — 코드 {okCode}" : "수정 완료";
                _isNewMode = false;
                Mode = ProdEditMode.Edit;
                IsDirty = false;
                // After the refresh the saved product is reselected, which runs
                // OnSelectedProductChanged and reloads the form and tab from the database.
                await RefreshListAsync();
                // 저장된 상품 리스트에서 선택
                var saved = Products.FirstOrDefault(p => p.Code == Calriren.CalrirenInt(Code));
                if (saved != null) SelectedProduct = saved;
            }
            else
            {
                StatusText = "오류: " + result.Substring(2);
            }
        }
        catch (Exception ex) { StatusText = "저장 실패: " + ex.Message; }
        finally { _pendingTcs = null; _pendingGu = ""; IsBusy = false; }
    }

    /// <summary>
    /// Disabled unless a loaded product is being edited and delete permission is granted; the
    /// method re-checks the permission itself.
    /// </summary>
    private bool CanDelete() => Mode == ProdEditMode.Edit && (_perm?.Has("상품.삭제") ?? true);  // [구현] v1.1.0: 삭제=상품.삭제

    [RelayCommand(CanExecute = nameof(CanDelete))]
    public async Task DeleteAsync()
    {
        // [구현] v1.1.0 — 상품 관리 삭제 권한 체크 (완전 참조 OR로컬허용)
        if (!(_perm?.Has("상품.삭제") ?? true)) { StatusText = "권한 없음 — 상품 삭제 권한이 필요합니다."; return; }
        // A code that parses to 0 or less, such as an empty form, stops here before the confirm
        // dialog.
        long curCode = Calriren.CalrirenInt(Code);
        if (curCode <= 0) { StatusText = "삭제할 코드가 없습니다."; return; }
        if (!RequireServer()) return;

        if (System.Windows.MessageBox.Show(
            $"[{curCode}] {Sname} 을(를) 삭제하시겠습니까?\n관련 전표가 있으면 서버 처리가 실패할 수 있습니다.",
            "상품 삭제",
            System.Windows.MessageBoxButton.OKCancel,
            System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.OK)
            return;

        // The delete packet carries only the code and storage number; the server decides whether
        // related records block it.
        string packet = BuildDeletePacket(curCode);
        IsBusy = true;
        try
        {
            _pendingGu = "D";  // OnTcpPacket 매칭용
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _tcp.SendAsync(packet);
            StatusText = "삭제 요청 전송";

            var done = await Task.WhenAny(_pendingTcs.Task, Task.Delay(5_000));
            if (done != _pendingTcs.Task)
            {
                StatusText = "서버 응답 시간초과";
                return;
            }
            var result = await _pendingTcs.Task;
            if (result.StartsWith("O:"))
            {
                // On success Mode is reset, NewAsync prepares a blank form with a fresh estimated
                // code, and the list is refreshed so the deleted row disappears.
                StatusText = $"삭제 완료 — [{curCode}]";
                Mode = ProdEditMode.None;
                IsDirty = false;
                await NewAsync();
                await RefreshListAsync();
            }
            else
            {
                StatusText = "오류: " + result.Substring(2);
            }
        }
        catch (Exception ex) { StatusText = "삭제 실패: " + ex.Message; }
        finally { _pendingTcs = null; _pendingGu = ""; IsBusy = false; }
    }

    /// <summary>
    /// Repeats the SearchAsync row mapping without the busy flag or status text and swallows
    /// errors, so a failed refresh keeps whatever the list holds.
    /// </summary>
    private async Task RefreshListAsync()
    {
        try
        {
            string sql = BuildSearchSql();
            var dt = await CalrirenDB.DtAsync(sql);
            Products.Clear();
            foreach (DataRow r in dt.Rows)
            {
                Products.Add(new ProductHubRow
                {
                    Code = Calriren.CalrirenInt(r["scode"]),
                    Sname = Calriren.CalrirenNull(r["sname"]),
                    Kug = dt.Columns.Contains("kug") ? Calriren.CalrirenNull(r["kug"]) : "",
                    Unit = dt.Columns.Contains("unit") ? Calriren.CalrirenNull(r["unit"]) : "",
                    Ig = dt.Columns.Contains("ig") ? Calriren.CalrirenDec(r["ig"]) : 0,
                    Cjg = dt.Columns.Contains("s_cjg") ? Calriren.CalrirenDec(r["s_cjg"]) : 0,
                    Tg = dt.Columns.Contains("tg") ? Calriren.CalrirenDec(r["tg"]) : 0,
                    // v1.5.4 — Cjj 타입을 DataRow 실제 컬럼(s_cjj)에 매칭 (string→decimal)
                    Cjj = dt.Columns.Contains("s_cjj") ? Calriren.CalrirenDec(r["s_cjj"]) : 0,
                    Cbo = dt.Columns.Contains("s_cbo") ? Calriren.CalrirenNull(r["s_cbo"]) : "",
                    Gcode = dt.Columns.Contains("gcode") ? Calriren.CalrirenNull(r["gcode"]) : "",
                });
            }
            RecordCount = Products.Count;
        }
        catch { }
    }

    // ── 빌더 ──
    private string BuildSavePacket(string gu, long curCode)
    {
        int sno = StorageNo;
        const char RS = '\u0012';

        string d10 = $"{curCode}{RS}{sno}{RS}0{RS}0";
        // Values are positional: the 29 entries between the "(" and ")" markers below must stay in
        // the same order as these 29 columns.
        string baseSql = "insert into sang (scode,gcode,sname,kug,unit,jum,bar,ig,tg,gem1,gem2,gem3,gem4,gem5,gem6,gem7,bigo,pjsu,dscode,icode,gc1,gc2,gc3,bkx,bky,bkz,bulk,bper,weight)";
        // A Gcode of 0 or less, including the placeholder or no selection, is sent as Null;
        // otherwise it is padded to three digits, so 7 becomes 007.
        int iGubun = SelectedGubun?.Gcode ?? 0;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        string[] d11Parts = new[]
        {
            "(",
            curCode.ToString(),
            iGubun <= 0 ? "Null" : iGubun.ToString("D3"),
            EscVal(Sname), EscVal(Kug), EscVal(Unit), EscVal(Jum), EscVal(Bar),
            Ig.ToString(inv), Tg.ToString(inv),
            Gem1.ToString(inv), Gem2.ToString(inv), Gem3.ToString(inv),
            Gem4.ToString(inv), Gem5.ToString(inv), Gem6.ToString(inv), Gem7.ToString(inv),
            EscVal(Bigo), Pjsu.ToString(),
            EscVal(Dscode), Icode.ToString(), EscVal(Gc1), EscVal(Gc2), EscVal(Gc3),
            Bkx.ToString(inv), Bky.ToString(inv), Bkz.ToString(inv), Bulk.ToString(inv), Bper.ToString(inv),
            Weight.ToString(inv), ")"
        };
        string d11 = string.Join(RS.ToString(), d11Parts);

        // v1.5.1 — 단가(cjj) / 약정단가(cbo) 를 sangc 에 저장 (창고별)
        string baseSql2 = gu == "A"
            ? "insert into sangc (scode,cno,cjg,cjj,cbo)"
            : "insert into sangc (scode,cno,cjj,cbo)";
        // An add writes 0 for both cjg and cjj; an update writes the edited Cjj and leaves cjg
        // out. Both write Cbo for the current StorageNo.
        string[] d12Parts = gu == "A"
            ? new[] { "(", curCode.ToString(), sno.ToString(), "0", "0", EscVal(Cbo), ")" }
            : new[] { "(", curCode.ToString(), sno.ToString(),
                Cjj.ToString(System.Globalization.CultureInfo.InvariantCulture), EscVal(Cbo), ")" };
        string d12 = string.Join(RS.ToString(), d12Parts);

        string packet = "SANG\u0011320\u0011" + gu + "\u0011"
            + d10 + "\u000E"
            + baseSql + "\u000E"
            + d11 + "\u000E"
            + baseSql2 + "\u000E"
            + d12 + "\u000E";
        return packet;
    }

    /// <summary>
    /// Uses the same header as the save packet with gu "D" and only the key section of code,
    /// storage number and two zeros.
    /// </summary>
    private string BuildDeletePacket(long curCode)
    {
        int sno = StorageNo;
        const char RS = '\u0012';
        string d10 = $"{curCode}{RS}{sno}{RS}0{RS}0";
        string packet = "SANG\u0011320\u0011D\u0011" + d10 + "\u000E";
        return packet;
    }

    /// <summary>
    /// Null or empty becomes an empty string; otherwise single quotes are doubled, so O'Neil
    /// becomes O''Neil.
    /// </summary>
    private static string EscVal(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Replace("'", "''");
    }

    /// <summary>
    /// Matches name and kug exactly. No rows means no duplicate, and a single row whose code equals
    /// myCode is the product itself. Any query error returns false, so the save goes ahead.
    /// </summary>
    private async Task<bool> IsDupAsync(string sname, string kug, long myCode)
    {
        // 상품명+규격 중복 체크
        try
        {
            var dt = await CalrirenDB.DtAsync(
                $"SELECT scode FROM sang WHERE sname = {Calriren.CalrirenStr(sname)} AND kug = {Calriren.CalrirenStr(kug)}");
            if (dt.Rows.Count == 0) return false;
            if (dt.Rows.Count == 1 && Calriren.CalrirenInt(dt.Rows[0]["scode"]) == myCode) return false;
            return true;
        }
        catch { return false; }
    }

    // ── TCP 응답 ──
    private TaskCompletionSource<string>? _pendingTcs;
    /// <summary>
    /// Pending state for SendExecAsync, kept apart from _pendingTcs so an EXEC request and a save
    /// or delete can each be matched to their own reply.
    /// </summary>
    private TaskCompletionSource<string>? _execPendingTcs;
    private string _execPendingRc = "";

    private void OnTcpPacket(string plain)
    {
        // 일반 응답: SANG␑320␑O␑A␑new_code  또는  SANG␑320␑E␑recv_gu␑recv_code␑error_msg
        var parts = plain.Split('\u0011');
        if (parts.Length < 3) return;

        // 일반 응답(SANG 310/320)
        if (_pendingTcs != null && parts[0] == "SANG" && parts.Length >= 4)
        {
            string resultGu = parts[2];
            if (resultGu == "O")
            {
                string[] items = parts[3].Split('\u0012');
                string recvGu = items.Length > 0 ? items[0] : "";
                long newCode = items.Length > 1 ? Calriren.CalrirenInt(items[1]) : 0;
                if (recvGu == _pendingGu)
                    _pendingTcs.TrySetResult("O:" + newCode);
            }
            else if (resultGu == "E")
            {
                string recvGu = parts.Length > 3 ? parts[3] : "";
                string msg = parts.Length > 4 ? parts[4] : "서버 오류";
                if (recvGu == _pendingGu)
                    _pendingTcs.TrySetResult("E:" + msg);
            }
        }

        // EXEC 응답(46x/101x): "EXEC␑461␑O␑461␑0" — parts[1]=RC, parts[2]="O"/"E"
        if (_execPendingTcs != null && parts[0] == "EXEC" && parts.Length >= 3)
        {
            // EXEC replies for a different rc are ignored, leaving the pending request waiting for
            // its own reply or the timeout.
            if (parts[1] != _execPendingRc) return;
            string res = parts[2];
            // Success carries no code on this path, so the result is a fixed "O:0".
            if (res == "O") { _execPendingTcs.TrySetResult("O:0"); return; }
            if (res == "E")
            {
                string msg = parts.Length > 4 ? parts[4] : "서버 오류";
                _execPendingTcs.TrySetResult("E:" + msg);
            }
        }
    }

    /// <summary>
    /// Checked before every server write; when the connection is not ready it sets the status
    /// message, and the caller then stops.
    /// </summary>
    private bool RequireServer()
    {
        if (_connection.IsServerReady) return true;
        StatusText = "서버 미연결 — 저장/삭제 불가.";
        return false;
    }

    /// <summary>[구현] bulk 자동 계산 = bkx*bky*bkz</summary>
    private void RecalcBulk()
    {
        // Sets Bulk from the current dimensions; any zero dimension gives 0.
        Bulk = Bkx * Bky * Bkz;
    }

    /// <summary>
    /// Codes of 0 or below clear the name without a query, and a failed lookup also leaves it
    /// empty.
    /// </summary>
    private async Task LoadIcodeNameAsync(int icode)
    {
        if (icode <= 0) { IcodeName = ""; return; }
        try
        {
            var v = await CalrirenDB.ScalarAsync($"SELECT name FROM gere WHERE code = {icode}");
            IcodeName = Calriren.CalrirenNull(v);
        }
        catch { IcodeName = ""; }
    }

    /// <summary>
    /// Skipped while Loading so the stored bulk read with the product is kept instead of being
    /// recomputed mid-load.
    /// </summary>
    partial void OnBkxChanged(decimal value) { if (!Loading) RecalcBulk(); }
    partial void OnBkyChanged(decimal value) { if (!Loading) RecalcBulk(); }
    partial void OnBkzChanged(decimal value) { if (!Loading) RecalcBulk(); }

    /// <summary>
    /// Not awaited, so the name appears when the lookup finishes; quick successive edits each start
    /// their own lookup.
    /// </summary>
    partial void OnIcodeChanged(int value)
    {
        if (Loading) return;
        _ = LoadIcodeNameAsync(value);
    }
}
