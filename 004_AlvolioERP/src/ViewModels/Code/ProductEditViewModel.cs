/*
 * Backs a WPF panel for creating, editing and deleting one product record in the `sang` table
 * together with its per-storage stock row in `sangc`. Reads go straight to the database through
 * CalrirenDB. Writes go as delimited packets over TcpClientService and are matched against replies
 * arriving on PacketReceived. SaveAsync and DeleteAsync each set `_pendingGu` and `_pendingTcs`,
 * send the packet, then wait up to five seconds for OnTcpPacket to complete that task. The
 * `Loading` flag brackets every bulk assignment so that OnPropertyChanged and the
 * Bkx/Bky/Bkz/Icode change hooks do not mark the record dirty or start recalculation while data is
 * being filled in.
 */
using System.ComponentModel;
using System.Data;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Alvolio.ERP.Models.Messages;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Code;

/// <summary>
/// 상품 정보 편집 패널 VM. legacy SangEWindow.
/// </summary>
public partial class ProductEditViewModel : DirtyTrackingViewModel
{
    /// <summary>
    /// Application-wide state; supplies the current storage number, the permission flags and
    /// PassGu, all read on each access rather than cached.
    /// </summary>
    private readonly AppState _appState;
    private readonly TcpClientService _tcp;
    private readonly ConnectionService _connection;

    /// <summary>
    /// Starts with a Gcode 0 placeholder added by LoadGubunAsync, so SelectedGubun can always fall
    /// back to its first item.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<SangGubunItem> GubunItems { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<CodeItem> Sag1List { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<CodeItem> Sag2List { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<CodeItem> Sag3List { get; } = new();

    [ObservableProperty] private string _statusText = "상품 정보";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isExpanded = true;
    /// <summary>
    /// Changing Mode refreshes the badge properties and re-evaluates DeleteCommand, so the delete
    /// button follows Mode without manual calls; CanDelete is not in this list and is raised by
    /// hand after each Mode change.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ModeLabel), nameof(ModeBrush), nameof(ModeBadgeVisibility))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    private ProdEditMode _mode = ProdEditMode.None;
    [ObservableProperty] private string _code = "";
    [ObservableProperty] private string _sname = "";
    [ObservableProperty] private string _kug = "";
    [ObservableProperty] private string _unit = "";
    [ObservableProperty] private string _jum = "";
    [ObservableProperty] private string _bar = "";
    [ObservableProperty] private string _cbo = "";
    [ObservableProperty] private SangGubunItem? _selectedGubun;
    [ObservableProperty] private decimal _ig;
    [ObservableProperty] private decimal _tg;
    [ObservableProperty] private decimal _gem1;
    [ObservableProperty] private decimal _gem2;
    [ObservableProperty] private decimal _gem3;
    [ObservableProperty] private decimal _gem4;
    [ObservableProperty] private decimal _gem5;
    [ObservableProperty] private decimal _gem6;
    [ObservableProperty] private decimal _gem7;
    [ObservableProperty] private decimal _cjj;
    [ObservableProperty] private decimal _cjg;
    [ObservableProperty] private decimal _cgem;
    [ObservableProperty] private string _bigo = "";
    [ObservableProperty] private int _pjsu;
    [ObservableProperty] private string _dscode = "";
    [ObservableProperty] private int _icode;
    [ObservableProperty] private string _icodeName = "";
    [ObservableProperty] private string _gc1 = "";
    [ObservableProperty] private string _gc2 = "";
    [ObservableProperty] private string _gc3 = "";
    [ObservableProperty] private decimal _bkx;
    [ObservableProperty] private decimal _bky;
    [ObservableProperty] private decimal _bkz;
    [ObservableProperty] private decimal _bulk;
    [ObservableProperty] private decimal _bper;
    [ObservableProperty] private decimal _weight;
    [ObservableProperty] private bool _isStockEditEnabled;

    /// <summary>
    /// Decides "A" (add) versus "U" (update) in SaveAsync and whether stock columns go into the
    /// packet; it is set in NewAsync and cleared only after a successful save.
    /// </summary>
    private bool _isNewMode;
    /// <summary>
    /// Only changes to these properties call MarkDirty; Bulk, Cgem, IcodeName and the UI-state
    /// properties are left out, so recalculated or looked-up values never dirty the record on their
    /// own.
    /// </summary>
    private static readonly HashSet<string> _dirtyFields =
    [
        nameof(Code), nameof(Sname), nameof(Kug), nameof(Unit), nameof(Jum), nameof(Bar), nameof(Cbo),
        nameof(Ig), nameof(Tg), nameof(Gem1), nameof(Gem2), nameof(Gem3), nameof(Gem4), nameof(Gem5),
        nameof(Gem6), nameof(Gem7), nameof(Bigo), nameof(Pjsu), nameof(SelectedGubun),
        nameof(Dscode), nameof(Icode), nameof(Gc1), nameof(Gc2), nameof(Gc3),
        nameof(Bkx), nameof(Bky), nameof(Bkz), nameof(Bper), nameof(Weight), nameof(Cjj), nameof(Cjg)
    ];

    /// <summary>
    /// Non-null only while a save or delete waits for its reply; OnTcpPacket ignores every packet
    /// while it is null.
    /// </summary>
    private TaskCompletionSource<string>? _pendingTcs;
    /// <summary>
    /// Operation code of the request in flight ("A", "U" or "D"); a reply completes `_pendingTcs`
    /// only when its code equals this value.
    /// </summary>
    private string _pendingGu = "";
    /// <summary>
    /// Kept so LoadFullProductAsync can await the group list before it selects a group by code.
    /// </summary>
    private readonly Task _gubunLoad;

    public ProductEditViewModel(AppState appState, TcpClientService tcp, ConnectionService connection)
    {
        _appState = appState;
        _tcp = tcp;
        _connection = connection;
        // The handler stays attached for the lifetime of the view model and is the only path by
        // which server replies reach SaveAsync and DeleteAsync.
        _tcp.PacketReceived += OnTcpPacket;

        // Both loads start without awaiting; the code tables are fire-and-forget, while the group
        // load is stored so later loads can wait on it.
        _gubunLoad = LoadGubunAsync();
        _ = LoadCodeTablesAsync();

        // Another view can push an updated Cjj for a product; it is applied only when the
        // converted Code equals the message's Scode.
        WeakReferenceMessenger.Default.Register<ProductCjjUpdatedMessage>(this, (_, m) =>
        {
            if (Calriren.CalrirenInt(Code) == m.Scode)
            {
                // Setting Loading around the assignment keeps an externally pushed value from
                // marking the record dirty.
                Loading = true;
                Cjj = m.Cjj;
                Loading = false;
            }
        });
    }

    /// <summary>
    /// Recomputed from AppState on every read, so a storage change applies to the next load or
    /// packet without reinitialising.
    /// </summary>
    private int StorageNo => Calriren.CalrirenInt(_appState.StorageNo);

    #region Mode Props
    public string ModeLabel => Mode switch { ProdEditMode.New => "● 신규 입력중", ProdEditMode.Edit => "● 수정중", _ => "" };

    /// <summary>
    /// Returns a fresh brush on each read; only None maps to the shared Transparent brush.
    /// </summary>
    public System.Windows.Media.Brush ModeBrush => Mode switch
    {
        ProdEditMode.New => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x19, 0x76, 0xD2)),
        ProdEditMode.Edit => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0x7C, 0x00)),
        _ => System.Windows.Media.Brushes.Transparent
    };

    public Visibility ModeBadgeVisibility => Mode == ProdEditMode.None ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Runs for every property change, including those raised by the base class; checks stop early
    /// during Loading, in None mode or for a null name.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (Loading) return;
        if (Mode == ProdEditMode.None) return;
        if (e.PropertyName is null) return;
        if (_dirtyFields.Contains(e.PropertyName)) MarkDirty();
    }
    #endregion

    #region Permission Props
    public bool CanEdit => _appState.CanEditProduct;
    /// <summary>
    /// Depends on Mode but is not raised automatically, which is why NewAsync, LoadFullProductAsync
    /// and SaveAsync call OnPropertyChanged(nameof(CanDelete)).
    /// </summary>
    public bool CanDelete => _appState.CanDeleteProduct && Mode == ProdEditMode.Edit;
    public bool CanEditStock => _appState.CanEditStock;

    /// <summary>
    /// Visible only when PassGu equals one of the two literal values compared here.
    /// </summary>
    public Visibility StockCalcButtonVisibility =>
        (_appState.PassGu == "ⓜ" || _appState.PassGu == "M")
            ? Visibility.Visible
            : Visibility.Collapsed;

    public string StorageNoText => StorageNo.ToString();
    #endregion

    /// <summary>
    /// Any value other than the literal add marker is treated as a request to load the existing
    /// product `sno`.
    /// </summary>
    public async Task InitializeAsync(string aap, long sno)
    {
        if (aap == "추가")
            await NewAsync(sno);
        else
            await LoadFullProductAsync(sno);
    }

    private async Task LoadGubunAsync()
    {
        // The placeholder with Gcode 0 is added before the query, so it survives a failed query
        // and BuildSavePacket turns it into the literal Null.
        GubunItems.Clear();
        GubunItems.Add(new SangGubunItem { Gcode = 0, Name = "(미지정)" });
        try
        {
            var dt = await CalrirenDB.DtAsync("SELECT gcode, gname FROM sagu ORDER BY gcode");
            foreach (DataRow r in dt.Rows)
            {
                int g = Calriren.CalrirenInt(r["gcode"]);
                string n = Calriren.CalrirenNull(r["gname"]);
                // Codes are zero-padded to three digits in the label, e.g. gcode 7 and name "A"
                // give "007 A".
                GubunItems.Add(new SangGubunItem { Gcode = g, Name = $"{g:D3} {n}" });
            }
        }
        catch { }

        // In the constructor Mode is still None, so this assignment does not mark the record
        // dirty.
        SelectedGubun = GubunItems.FirstOrDefault();
    }

    /// <summary>sag1/sag2/sag3 코드테이블 로드 (부가속성 1/2/3 콤보소스).</summary>
    private async Task LoadCodeTablesAsync()
    {
        try
        {
            // 3개 테이블을 병렬 로드
            var t1 = CalrirenDB.DtAsync("SELECT gcode, gname FROM sag1 ORDER BY gcode");
            var t2 = CalrirenDB.DtAsync("SELECT gcode, gname FROM sag2 ORDER BY gcode");
            var t3 = CalrirenDB.DtAsync("SELECT gcode, gname FROM sag3 ORDER BY gcode");
            // If any of the three queries fails, the exception skips every Clear and Add below, so
            // all three lists keep their earlier contents.
            await Task.WhenAll(t1, t2, t3);
            Sag1List.Clear();
            foreach (var r in ToCodeItems(t1.Result)) Sag1List.Add(r);
            Sag2List.Clear();
            foreach (var r in ToCodeItems(t2.Result)) Sag2List.Add(r);
            Sag3List.Clear();
            foreach (var r in ToCodeItems(t3.Result)) Sag3List.Add(r);
        }
        catch
        {
            // 테이블 없으면 무시
        }
    }

    private async Task LoadFullProductAsync(long scode)
    {
        try
        {
            await _gubunLoad;
            // Waiting on the group load first ensures the SelectedGubun lookup below sees the full
            // list; the query joins the stock row for the current storage only, so a product
            // without stock in that storage still loads with zero stock values.
            int sno = StorageNo;
            // legacy: sang + sangc(현재창고)와 LEFT JOIN -> 창고 재고 바인딩
            var dt = await CalrirenDB.DtAsync(
                $"SELECT s.*,\n" +
                $"                c.cjg AS s_cjg, c.cjj AS s_cjj, c.cgem AS s_cgem, c.cbo AS s_cbo,\n" +
                $"                g.name AS icode_name\n" +
                $"                FROM sang s\n" +
                $"                LEFT JOIN sangc c ON c.scode = s.scode AND c.cno = {sno}\n" +
                $"                LEFT JOIN gere g ON g.code = s.icode\n" +
                $"                WHERE s.scode = {scode}");
            // No matching product leaves every field, Mode and the dirty flag as they were.
            if (dt.Rows.Count == 0) return;

            var r = dt.Rows[0];
            // With Loading set, none of these assignments marks the record dirty or triggers the
            // Icode name lookup or the Bulk recalculation; Bulk is taken as stored.
            Loading = true;
            try
            {
                Code = scode.ToString();
                Sname = Calriren.CalrirenNull(r["sname"]);
                // Each optional column falls back to an empty string or 0 when absent from the
                // result, so the load tolerates schemas without that column.
                Kug = r.Table.Columns.Contains("kug") ? Calriren.CalrirenNull(r["kug"]) : "";
                Unit = r.Table.Columns.Contains("unit") ? Calriren.CalrirenNull(r["unit"]) : "";
                Jum = r.Table.Columns.Contains("jum") ? Calriren.CalrirenNull(r["jum"]) : "";
                Bar = r.Table.Columns.Contains("bar") ? Calriren.CalrirenNull(r["bar"]) : "";
                Cbo = r.Table.Columns.Contains("s_cbo") ? Calriren.CalrirenNull(r["s_cbo"]) : "";
                Ig = r.Table.Columns.Contains("ig") ? Calriren.CalrirenDec(r["ig"]) : 0;
                Tg = r.Table.Columns.Contains("tg") ? Calriren.CalrirenDec(r["tg"]) : 0;
                Gem1 = r.Table.Columns.Contains("gem1") ? Calriren.CalrirenDec(r["gem1"]) : 0;
                Gem2 = r.Table.Columns.Contains("gem2") ? Calriren.CalrirenDec(r["gem2"]) : 0;
                Gem3 = r.Table.Columns.Contains("gem3") ? Calriren.CalrirenDec(r["gem3"]) : 0;
                Gem4 = r.Table.Columns.Contains("gem4") ? Calriren.CalrirenDec(r["gem4"]) : 0;
                Gem5 = r.Table.Columns.Contains("gem5") ? Calriren.CalrirenDec(r["gem5"]) : 0;
                Gem6 = r.Table.Columns.Contains("gem6") ? Calriren.CalrirenDec(r["gem6"]) : 0;
                Gem7 = r.Table.Columns.Contains("gem7") ? Calriren.CalrirenDec(r["gem7"]) : 0;
                Cjj = r.Table.Columns.Contains("s_cjj") ? Calriren.CalrirenDec(r["s_cjj"]) : 0;
                Cjg = r.Table.Columns.Contains("s_cjg") ? Calriren.CalrirenDec(r["s_cjg"]) : 0;
                Cgem = r.Table.Columns.Contains("s_cgem") ? Calriren.CalrirenDec(r["s_cgem"]) : 0;
                Bigo = r.Table.Columns.Contains("bigo") ? Calriren.CalrirenNull(r["bigo"]) : "";
                Pjsu = r.Table.Columns.Contains("pjsu") ? Calriren.CalrirenInt(r["pjsu"]) : 0;

                int gc = r.Table.Columns.Contains("gcode") ? Calriren.CalrirenInt(r["gcode"]) : 0;
                // A group code missing from the list, e.g. 12 when only 0 and 7 were loaded, falls
                // back to the placeholder.
                SelectedGubun = GubunItems.FirstOrDefault(g => g.Gcode == gc)
                                 ?? GubunItems.FirstOrDefault();

                Dscode = r.Table.Columns.Contains("dscode") ? Calriren.CalrirenNull(r["dscode"]) : "";
                Icode = r.Table.Columns.Contains("icode") ? Calriren.CalrirenInt(r["icode"]) : 0;
                IcodeName = r.Table.Columns.Contains("icode_name") ? Calriren.CalrirenNull(r["icode_name"]) : "";
                Gc1 = r.Table.Columns.Contains("gc1") ? Calriren.CalrirenNull(r["gc1"]) : "";
                Gc2 = r.Table.Columns.Contains("gc2") ? Calriren.CalrirenNull(r["gc2"]) : "";
                Gc3 = r.Table.Columns.Contains("gc3") ? Calriren.CalrirenNull(r["gc3"]) : "";
                Bkx = r.Table.Columns.Contains("bkx") ? Calriren.CalrirenDec(r["bkx"]) : 0;
                Bky = r.Table.Columns.Contains("bky") ? Calriren.CalrirenDec(r["bky"]) : 0;
                Bkz = r.Table.Columns.Contains("bkz") ? Calriren.CalrirenDec(r["bkz"]) : 0;
                Bulk = r.Table.Columns.Contains("bulk") ? Calriren.CalrirenDec(r["bulk"]) : 0;
                Bper = r.Table.Columns.Contains("bper") ? Calriren.CalrirenDec(r["bper"]) : 0;
                Weight = r.Table.Columns.Contains("weight") ? Calriren.CalrirenDec(r["weight"]) : 0;

                // Stock editing is switched off after each load, so an update packet omits cjg
                // unless the user enables it again.
                IsStockEditEnabled = false;
            }
            finally { Loading = false; }
            // Mode and IsDirty are set after Loading is cleared; Mode is not in the dirty set, and
            // IsDirty = false resets whatever state remained.
            Mode = ProdEditMode.Edit;
            IsDirty = false;
            OnPropertyChanged(nameof(CanDelete));
        }
        catch (Exception ex) { StatusText = "상품 로드 오류: " + ex.Message; }
    }

    [RelayCommand]
    public async Task NewAsync(long sno = 0)
    {
        // Set before any await, so the next save sends an add even when the code lookup below
        // fails.
        _isNewMode = true;

        long newCode = sno;
        // A positive `sno` is used as given; zero or less asks the database for the next code.
        if (newCode <= 0)
        {
            try
            {
                // MAX + 1 is only an estimate shown to the user; SaveAsync replaces Code with the
                // code the server returns.
                var v = await CalrirenDB.ScalarAsync("SELECT COALESCE(MAX(scode), 0) + 1 FROM sang");
                newCode = Calriren.CalrirenInt(v);
                if (newCode <= 0) newCode = 1;
            }
            catch { newCode = 1; }
        }

        // Clearing every field under Loading avoids MarkDirty and stops the Icode lookup and the
        // Bulk recalculation during the reset.
        Loading = true;
        try
        {
            Code = newCode.ToString();
            Sname = ""; Kug = ""; Unit = ""; Jum = ""; Bar = "";
            Ig = 0; Tg = 0; Gem1 = 0; Gem2 = 0; Gem3 = 0; Gem4 = 0; Gem5 = 0; Gem6 = 0; Gem7 = 0;
            Cjj = 0; Cjg = 0; Cgem = 0; Cbo = ""; Bigo = ""; Pjsu = 0;
            SelectedGubun = GubunItems.FirstOrDefault();
            Dscode = ""; Icode = 0; IcodeName = ""; Gc1 = ""; Gc2 = ""; Gc3 = "";
            Bkx = 0; Bky = 0; Bkz = 0; Bulk = 0; Bper = 0; Weight = 0;
            IsStockEditEnabled = false;
        }
        finally { Loading = false; }
        Mode = ProdEditMode.New;
        IsDirty = false;
        StatusText = $"신규 입력 — 예상 코드 {newCode}";
        OnPropertyChanged(nameof(CanDelete));
    }

    [RelayCommand]
    public async Task SaveAsync()
    {
        // Checks run in order: permission, server connection, non-blank name, then the
        // name-plus-spec duplicate check; each failure only sets a status and returns.
        if (!CanEdit)
        {
            StatusText = "저장 권한이 없습니다.";
            return;
        }
        if (!RequireServer()) return;

        if (string.IsNullOrWhiteSpace(Sname))
        {
            StatusText = "상품명을 입력하세요.";
            return;
        }

        long curCode = Calriren.CalrirenInt(Code);
        // In add mode the own code is 0, so a single matching row counts as a duplicate unless its
        // scode also converts to 0.
        long myCode = _isNewMode ? 0 : curCode;

        // legacy: 상품명 + 규격 중복 검사 (FullEditWindow / SangEWindow)
        if (await IsDupAsync(Sname, Kug, myCode))
        {
            StatusText = "상품명+규격이 중복됩니다. 저장 취소.";
            System.Windows.MessageBox.Show("상품명 & 규격이 중복되어 입력되었습니다.",
                "저장 취소", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string gu = _isNewMode ? "A" : "U";
        string packet = BuildSavePacket(gu, curCode);

        IsBusy = true;
        try
        {
            _pendingGu = gu;
            // The completion source is created before the send so a fast reply finds it; running
            // continuations asynchronously keeps the rest of SaveAsync off the thread that raised
            // PacketReceived.
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _tcp.SendAsync(packet);
            StatusText = gu == "A" ? "저장 요청 전송 (추가)" : "저장 요청 전송 (수정)";

            // After five seconds the method returns with a timeout status; the finally block then
            // nulls `_pendingTcs`, so a late reply is dropped by OnTcpPacket.
            var timeoutTask = Task.Delay(5000);
            var completed = await Task.WhenAny(_pendingTcs.Task, timeoutTask);
            if (completed != _pendingTcs.Task)
            {
                StatusText = "서버 응답 시간초과";
                return;
            }

            // The result is either "O:" followed by the returned number or "E:" followed by a
            // message, as built in OnTcpPacket.
            var result = await _pendingTcs.Task;
            if (result.StartsWith("O:"))
            {
                // For example "O:42" gives 42 and Code becomes "42"; "O:0" leaves Code unchanged.
                long newCode = Calriren.CalrirenInt(result.Substring(2));
                if (newCode > 0) Code = newCode.ToString();
                StatusText = gu == "A" ? $"추가 완료 — 코드 {newCode}" : "수정 완료";
                _isNewMode = false;
                Mode = ProdEditMode.Edit;
                IsDirty = false;
                IsStockEditEnabled = false;
                OnPropertyChanged(nameof(CanDelete));

                // Other views are told which code was saved; the current code is used when the
                // reply carried no positive number.
                WeakReferenceMessenger.Default.Send(new ProductSavedMessage(newCode > 0 ? newCode : curCode));
            }
            else
            {
                // Substring(2) strips the "E:" prefix to show only the server message.
                StatusText = "오류: " + result.Substring(2);
            }
        }
        catch (Exception ex)
        {
            StatusText = "저장 실패: " + ex.Message;
        }
        finally
        {
            _pendingTcs = null;
            _pendingGu = "";
            IsBusy = false;
        }
    }

    /// <summary>
    /// Backs DeleteCommand's CanExecute; it is re-evaluated on Mode changes through the attribute
    /// on `_mode`.
    /// </summary>
    private bool CanDeleteCheck() => _appState.CanDeleteProduct && Mode == ProdEditMode.Edit;

    [RelayCommand(CanExecute = nameof(CanDeleteCheck))]
    public async Task DeleteAsync()
    {
        // Checked before the connection and the confirmation, so an empty or non-numeric code
        // never reaches the server.
        long curCode = Calriren.CalrirenInt(Code);
        if (curCode <= 0)
        {
            StatusText = "삭제할 코드가 없습니다.";
            return;
        }

        if (!RequireServer()) return;

        var confirm = System.Windows.MessageBox.Show(
            $"[{curCode}] {Sname} 을(를) 삭제하시겠습니까?\n관련 전표가 있으면 서버 처리가 실패할 수 있습니다.",
            "상품 삭제", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.OK) return;

        string packet = BuildDeletePacket(curCode);

        IsBusy = true;
        try
        {
            // Uses the same pending-reply handshake as SaveAsync, with "D" as the code a reply
            // must carry.
            _pendingGu = "D";
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _tcp.SendAsync(packet);
            StatusText = "삭제 요청 전송";

            var timeoutTask = Task.Delay(5000);
            var completed = await Task.WhenAny(_pendingTcs.Task, timeoutTask);
            if (completed != _pendingTcs.Task)
            {
                StatusText = "서버 응답 시간초과";
                return;
            }

            var result = await _pendingTcs.Task;
            if (result.StartsWith("O:"))
            {
                StatusText = $"삭제 완료 — [{curCode}]";
                // NewAsync without an argument then fetches the next code and switches the panel
                // to New mode, so the deleted product is no longer shown.
                Mode = ProdEditMode.None;
                IsDirty = false;
                await NewAsync();
            }
            else
            {
                StatusText = "오류: " + result.Substring(2);
            }
        }
        catch (Exception ex)
        {
            StatusText = "삭제 실패: " + ex.Message;
        }
        finally
        {
            _pendingTcs = null;
            _pendingGu = "";
            IsBusy = false;
        }
    }

    /// <summary>저장 패킷 (sang insert + sangc insert/update). legacy 동일.
    /// sang: scode, gcode, sname, kug, unit, jum, bar, ig, tg, gem1..7, bigo, pjsu, dscode, icode, gc1..3, bkx../bulk/bper/weight
    /// sangc: scode, cno, cjg, cjj, cbo (신규/재고수정) / scode, cno, cjj, cbo (그 외)</summary>
    private string BuildSavePacket(string gu, long curCode)
    {
        int sno = StorageNo;
        // Key block sent in both save and delete packets: code, storage number and two zero fields
        // joined by 0x12, e.g. code 15 in storage 2 gives "15", "2", "0", "0".
        var cUno = $"{curCode}{(char)0x12}{sno}{(char)0x12}0{(char)0x12}0";

        // sang (Legacy 순서대로)
        var sangCols = "insert into sang (scode,gcode,sname,kug,unit,jum,bar,ig,tg,gem1,gem2,gem3,gem4,gem5,gem6,gem7,bigo,pjsu,dscode,icode,gc1,gc2,gc3,bkx,bky,bkz,bulk,bper,weight)";
        // A group code of 0 or less is written as the literal Null; otherwise it is padded to
        // three digits, e.g. 7 becomes "007".
        int gubunCode = (SelectedGubun?.Gcode ?? 0);
        var sangVals = new[]
        {
            "(",
            curCode.ToString(),
            gubunCode <= 0 ? "Null" : gubunCode.ToString("D3"),
            EscVal(Sname),
            EscVal(Kug),
            EscVal(Unit),
            EscVal(Jum),
            EscVal(Bar),
            Ig.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Tg.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Gem1.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Gem2.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Gem3.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Gem4.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Gem5.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Gem6.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Gem7.ToString(System.Globalization.CultureInfo.InvariantCulture),
            EscVal(Bigo),
            Pjsu.ToString(),
            EscVal(Dscode),
            Icode.ToString(),
            EscVal(Gc1),
            EscVal(Gc2),
            EscVal(Gc3),
            Bkx.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Bky.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Bkz.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Bulk.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Bper.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Weight.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ")"
        };
        // The parentheses are separate tokens, so the joined string begins "(" 0x12 code 0x12 and
        // ends 0x12 ")".
        var sqlSang = string.Join((char)0x12, sangVals);

        // In add mode or with stock editing enabled the stock row carries cjg as well; otherwise
        // only cjj and cbo are sent for the storage.
        bool includeStock = _isNewMode || IsStockEditEnabled;
        var sangcCols = includeStock
            ? "insert into sangc (scode,cno,cjg,cjj,cbo)"
            : "insert into sangc (scode,cno,cjj,cbo)";
        var sangcVals = includeStock
            ? new[] { "(", curCode.ToString(), sno.ToString(),
                Cjg.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Cjj.ToString(System.Globalization.CultureInfo.InvariantCulture),
                EscVal(Cbo), ")" }
            : new[] { "(", curCode.ToString(), sno.ToString(),
                Cjj.ToString(System.Globalization.CultureInfo.InvariantCulture),
                EscVal(Cbo), ")" };
        var sqlSangc = string.Join((char)0x12, sangcVals);

        // Header fields are separated by 0x11, matching the split in OnTcpPacket; the column lists
        // and value rows that follow are each terminated by 0x0E.
        return $"SANG{(char)0x11}320{(char)0x11}{gu}{(char)0x11}{cUno}{(char)0x0E}{sangCols}{(char)0x0E}{sqlSang}{(char)0x0E}{sangcCols}{(char)0x0E}{sqlSangc}{(char)0x0E}";
    }

    /// <summary>삭제 패킷</summary>
    private string BuildDeletePacket(long curCode)
    {
        int sno = StorageNo;
        // Same key block as the save packet; a delete carries no SQL sections after it.
        var cUno = $"{curCode}{(char)0x12}{sno}{(char)0x12}0{(char)0x12}0";
        return $"SANG{(char)0x11}320{(char)0x11}D{(char)0x11}{cUno}{(char)0x0E}";
    }

    /// <summary>
    /// Doubles single quotes, e.g. O'Neil becomes O''Neil; null or empty input gives an empty
    /// string.
    /// </summary>
    private static string EscVal(string s) => string.IsNullOrEmpty(s) ? "" : s.Replace("'", "''");

    /// <summary>상품명+규격 중복 검사 — legacy SangEWindow NameCheck.
    /// 일치하는 상품이 자기 자신 하나뿐이면 중복으로 판단하지 않음.</summary>
    private async Task<bool> IsDupAsync(string sname, string kug, long myCode)
    {
        try
        {
            var dt = await CalrirenDB.DtAsync(
                "SELECT scode FROM sang WHERE sname = @sname AND kug = @kug",
                ("@sname", sname), ("@kug", kug));
            // Example: while editing product 15, a single row with scode 15 is not a duplicate,
            // but two matching rows are; a query error returns false and lets the save go on.
            if (dt.Rows.Count == 0) return false;
            if (dt.Rows.Count == 1 && Calriren.CalrirenInt(dt.Rows[0]["scode"]) == myCode)
                return false;
            return true;
        }
        catch { return false; }
    }

    private void OnTcpPacket(string plain)
    {
        // Packets arriving while no request waits are ignored.
        if (_pendingTcs == null) return;
        // Success layout: field 2 is "O" and field 3 holds the operation code and new number
        // separated by 0x12, e.g. "A" 0x12 "42" becomes "O:42".
        var segs = plain.Split((char)0x11);
        if (segs.Length < 4 || segs[0] != "SANG") return;

        var op = segs[2];
        if (op == "O")
        {
            var b0 = segs[3].Split((char)0x12);
            string gu = b0.Length >= 1 ? b0[0] : "";
            long uno = b0.Length >= 2 ? Calriren.CalrirenInt(b0[1]) : 0;
            // A reply for a different operation code is ignored and the waiting call keeps waiting
            // until its timeout.
            if (gu == _pendingGu)
                _pendingTcs.TrySetResult("O:" + uno);
        }
        else if (op == "E")
        {
            // Error layout: field 3 is the operation code and field 4 the message, with a default
            // text when field 4 is absent.
            string gu = segs.Length > 3 ? segs[3] : "";
            string msg = segs.Length > 4 ? segs[4] : "서버 오류";
            if (gu == _pendingGu)
                _pendingTcs.TrySetResult("E:" + msg);
        }
    }

    private bool RequireServer()
    {
        // Checked before any packet is built; the status text is the only feedback when the server
        // is not ready.
        if (_connection.IsServerReady) return true;
        StatusText = "서버 미연결 — 저장/삭제 불가.";
        return false;
    }

    // ── 부피 자동계산: bulk = bkx*bky*bkz (가로x세로x높이) ──
    private void RecalcBulk()
    {
        // Example: 10 × 20 × 5 gives Bulk 1000.
        Bulk = Bkx * Bky * Bkz;
    }

    private async Task LoadIcodeNameAsync(int icode)
    {
        // Zero or a negative code clears the name without a query.
        if (icode <= 0)
        {
            IcodeName = "";
            return;
        }
        try
        {
            // The result is assigned when the query finishes; overlapping lookups from quick edits
            // may complete in any order.
            var v = await CalrirenDB.ScalarAsync($"SELECT name FROM gere WHERE code = {icode}");
            IcodeName = Calriren.CalrirenNull(v);
        }
        catch
        {
            IcodeName = "";
        }
    }

    partial void OnIcodeChanged(int value)
    {
        // Skipped during loads, where the name comes from the joined query instead.
        if (Loading) return;
        _ = LoadIcodeNameAsync(value);
    }

    /// <summary>
    /// Any dimension change recalculates Bulk; Bulk is not in the dirty set, but the dimension
    /// itself is.
    /// </summary>
    partial void OnBkxChanged(decimal value) { if (!Loading) RecalcBulk(); }
    partial void OnBkyChanged(decimal value) { if (!Loading) RecalcBulk(); }
    partial void OnBkzChanged(decimal value) { if (!Loading) RecalcBulk(); }
    partial void OnIsStockEditEnabledChanged(bool value) { }

    internal static IEnumerable<CodeItem> ToCodeItems(DataTable dt)
    {
        // The leading empty entry means the list always has at least one item, even when the table
        // is empty.
        yield return new CodeItem { Gcode = "", Gname = "(없음)" };
        foreach (DataRow r in dt.Rows)
            yield return new CodeItem { Gcode = Calriren.CalrirenNull(r["gcode"]), Gname = Calriren.CalrirenNull(r["gname"]) };
    }
}
