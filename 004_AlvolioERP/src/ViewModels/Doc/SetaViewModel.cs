/*
 * Defines the row types for an editable item grid, company combo choices and tax-invoice search
 * results. SetaItem recomputes Gem from Su and Dan as either changes. SetaSearchRow turns stored
 * numeric codes into display labels through computed properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;
using System.Collections.ObjectModel;
using System.Text;
using Alvolio;
using Alvolio.ERP.ViewModels.Code;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>세타 엔진 행 (편집 그리드).</summary>
public partial class SetaItem : ObservableObject
{
    [ObservableProperty] private string _mm = "";
    [ObservableProperty] private string _dd = "";
    [ObservableProperty] private string _sku = "";
    [ObservableProperty] private decimal _su;
    [ObservableProperty] private decimal _dan;
    [ObservableProperty] private decimal _gem;

    /// <summary>
    /// Gem changes only when both values are nonzero. With Su 3 and Dan 1500, Gem becomes 4500;
    /// setting Su to 0 afterwards leaves Gem at 4500.
    /// </summary>
    partial void OnSuChanged(decimal value) { if (Su != 0 && Dan != 0) Gem = Su * Dan; }
    partial void OnDanChanged(decimal value) { if (Su != 0 && Dan != 0) Gem = Su * Dan; }
}

/// <summary>회사 항목 (지출/수취 콤보용).</summary>
public class SetaCompany : ObservableObject
{
    public int Com { get; set; }
    public string CName { get; set; } = "";
    /// <summary>
    /// Com is padded to two digits, so Com 5 with CName "A" shows "05 A".
    /// </summary>
    public override string ToString() => $"{Com:D2} {CName}";
}

/// <summary>세금계산서 조회 결과 행.</summary>
public partial class SetaSearchRow : ObservableObject
{
    /// <summary>
    /// IsChecked is the only property that raises change notifications; the label properties are
    /// computed on read and raise no notifications.
    /// </summary>
    [ObservableProperty] private bool _isChecked;

    public int Mgu { get; set; }
    /// <summary>
    /// Only 21 shows 발급; every other value, including 0, shows 수취.
    /// </summary>
    public string MguLabel => Mgu == 21 ? "발급" : "수취";
    public string Kno { get; set; } = "";
    public int Sno { get; set; }
    public string Mday { get; set; } = "";
    public string Cname { get; set; } = "";
    public string Bname { get; set; } = "";
    public string Bsaup { get; set; } = "";
    public string Bg { get; set; } = "";
    public decimal Gem { get; set; }
    public string Pubcode { get; set; } = "";
    public string Issueid { get; set; } = "";
    public int Tbgu { get; set; }
    /// <summary>
    /// Codes with no entry in the map show as the bare number, so 12 displays "12".
    /// </summary>
    public string TbguLabel => TbguMap.TryGetValue(Tbgu, out var l) ? l : Tbgu.ToString();
    public string Tbtxt { get; set; } = "";
    public int Gu { get; set; }
    /// <summary>
    /// Only 1 shows 영수; any other value shows 청구.
    /// </summary>
    public string GuLabel => Gu == 1 ? "영수" : "청구";

    /// <summary>
    /// Each label carries its own code prefix, so TbguLabel for 4 reads "4.수신자 승인".
    /// </summary>
    private static readonly Dictionary<int, string> TbguMap = new()
    {
        [0] = "0.세금계산서등록", [1] = "1.전송대기", [2] = "2.전송처리",
        [3] = "3.수신자 미승인", [4] = "4.수신자 승인", [5] = "5.수신자 반송",
        [6] = "6.발행취소 요청", [7] = "7.발행취소/전송오류", [8] = "8.국세청 접수중",
        [9] = "9.국세청 전송",
    };
}


/// <summary>
/// 면세계산서(tva) ViewModel.
///
/// 저장 프로토콜:
///   GU=A → SEG|550|op|키|INSERT 문자열|값 목록 전송
///   GU=U → SEG|550|op|키|INSERT 문자열|값 목록 전송
///   GU=D → mgu|kno|sno|mday 전송
///   응답: O:kno-sno 또는 E:오류메시지
/// </summary>
public partial class SetaViewModel : DirtyTrackingViewModel
{
    private readonly TcpClientService _tcp;
    private readonly ConnectionService _connection;
    private readonly AppState? _appState;

    public string DirtyBadge => IsDirty ? "· 저장되지 않음" : "";
    protected override void OnIsDirtySet(bool value) => OnPropertyChanged(nameof(DirtyBadge));

    // ── 편집 모드 ─────────────────────────────────────────────
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModeLabel), nameof(ModeBrush), nameof(ModeBadgeVisibility))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    private EditMode _mode = EditMode.None;

    public string ModeLabel => Mode switch { EditMode.New => "● 신규 입력중", EditMode.Edit => "● 수정중", _ => "" };
    public System.Windows.Media.Brush ModeBrush => Mode switch
    {
        EditMode.New  => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(25, 118, 210)),
        EditMode.Edit => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 124, 0)),
        _             => System.Windows.Media.Brushes.Transparent,
    };
    public System.Windows.Visibility ModeBadgeVisibility =>
        Mode == EditMode.None ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusBarVisibility), nameof(SearchHeaderVisibility))]
    private bool _isEmbeddedEditor;

    public System.Windows.Visibility StatusBarVisibility => IsEmbeddedEditor ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    public System.Windows.Visibility SearchHeaderVisibility => IsEmbeddedEditor ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

    public event System.Action? CloseRequested;

    // ── 면세계산서 필드 ───────────────────────────────────────
    [ObservableProperty] private int    _mgu  = 21;
    [ObservableProperty] private string _kno  = "";
    [ObservableProperty] private int    _sno  = 0;
    [ObservableProperty] private int    _com  = 1;
    [ObservableProperty] private DateTime _mday = DateTime.Today;
    [ObservableProperty] private string _cname = "";
    [ObservableProperty] private string _bname = "";
    [ObservableProperty] private string _bsaup = "";
    [ObservableProperty] private string _bdepo = "";
    [ObservableProperty] private string _but  = "";
    [ObservableProperty] private string _buj  = "";
    [ObservableProperty] private string _bjuso = "";
    [ObservableProperty] private int    _code;
    [ObservableProperty] private int    _gu;
    [ObservableProperty] private string _pubCode  = "";
    [ObservableProperty] private string _issueId  = "";
    [ObservableProperty] private string _bg       = "";

    public SetaItem[] Items { get; } = [new(), new(), new(), new()];
    public ObservableCollection<SetaCompany> Companies { get; } = [];
    [ObservableProperty] private SetaCompany? _selectedCompany;

    [ObservableProperty] private string _statusText = "준비";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private decimal _totalGem;

    private TaskCompletionSource<string>? _pendingTcs;
    private string _pendingGu = "";
    private bool _isNewMode;

    private readonly PermissionService? _perm;

    public SetaViewModel(TcpClientService tcp, ConnectionService connection, AppState appState, PermissionService? permissionService = null)
    {
        _tcp = tcp; _connection = connection; _appState = appState; _perm = permissionService;
        if (_tcp is not null) _tcp.PacketReceived += OnTcpPacket;
        foreach (var item in Items)
            item.PropertyChanged += OnItemChanged;
    }

    partial void OnSelectedCompanyChanged(SetaCompany? value)
    {
        if (value is not null) { Com = value.Com; MarkDirty(); }
    }

    private void OnItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(SetaItem.Su) or nameof(SetaItem.Dan) or nameof(SetaItem.Gem))
        {
            Recalculate();
            if (Mode != EditMode.None) MarkDirty(); // Recalculate도 작성행 필드 변경으로 간주
        }
        else if (!Loading && Mode != EditMode.None)
            MarkDirty(); // 작성행(월/일/품목/규격/금액) 수정도 dirty 표시
    }

    // ── 회사 로드 ─────────────────────────────────────────────
    public async Task LoadCompaniesAsync()
    {
        try
        {
            Companies.Clear();
            var dt = await CalrirenDB.DtAsync("SELECT com, cname FROM company ORDER BY com");
            foreach (System.Data.DataRow r in dt.Rows)
                Companies.Add(new SetaCompany { Com = Calriren.CalrirenInt(r["com"]), CName = Calriren.CalrirenNull(r["cname"]) });
            if (Companies.Count > 0)
            {
                int loginCom = Calriren.CalrirenInt(_appState?.CompanyNo ?? "1");
                SelectedCompany = Companies.FirstOrDefault(c => c.Com == loginCom) ?? Companies[0];
            }
        }
        catch (Exception ex) { StatusText = $"회사 로드 실패: {ex.Message}"; }
    }

    // ── 신규 ─────────────────────────────────────────────────
    private bool CanNewPerm() => _perm?.Has("세금.추가") ?? true;
    [RelayCommand(CanExecute = nameof(CanNewPerm))]
    public async Task NewAsync()
    {
        _isNewMode = true;
        Loading = true;
        try
        {
            Mgu = 21;
            Kno = "";
            Sno = 0;
            Mday = DateTime.Today;
            Code = 0; Cname = Bname = Bsaup = Bdepo = But = Buj = Bjuso = "";
            Bg = ""; Gu = 0; PubCode = ""; IssueId = "";
            TotalGem = 0m;
            foreach (var item in Items) { item.Mm = ""; item.Dd = ""; item.Sku = ""; item.Su = 0m; item.Dan = 0m; }
            Com = Calriren.CalrirenInt(_appState?.CompanyNo ?? "1");
            if (Com < 1) Com = 1;
            SelectedCompany = Companies.FirstOrDefault(c => c.Com == Com) ?? Companies.FirstOrDefault();
        }
        finally { Loading = false; }

        await Task.CompletedTask;
        Recalculate();
        Mode = EditMode.New;
        IsDirty = false;
        StatusText = "신규 입력 — sno는 저장 시 서버 채번";
    }

    private void ClearGerePanel()
    {
        Cname = Bname = Bsaup = Bdepo = But = Buj = Bjuso = "";
    }

    // ── 레코드 로드 (편집) ────────────────────────────────────
    public async Task LoadRecordAsync(string mday, string kno, int sno)
    {
        IsBusy = true;
        try
        {
            Loading = true;
            _isNewMode = false;
            var dt = await CalrirenDB.DtAsync(
                "SELECT * FROM tva WHERE mgu=@mgu AND kno=@kno AND sno=@sno",
                ("@mgu", Mgu), ("@kno", kno), ("@sno", sno));

            if (dt.Rows.Count == 0) { StatusText = "데이터 없음"; return; }

            var r = dt.Rows[0];
            Mgu  = Calriren.CalrirenInt(r["mgu"]);
            Kno  = Calriren.CalrirenNull(r["kno"]);
            Sno  = Calriren.CalrirenInt(r["sno"]);
            Mday = ParseMday(Calriren.CalrirenNull(r["mday"]));
            Code = Calriren.CalrirenInt(r["code"]);
            Bg   = Calriren.CalrirenNull(r["bg"]);
            Gu   = Calriren.CalrirenInt(r["gu"]);
            PubCode = Calriren.CalrirenNull(r["pubcode"]);
            IssueId = Calriren.CalrirenNull(r["issueid"]);
            Com  = r.Table.Columns.Contains("com") ? Calriren.CalrirenInt(r["com"]) : 1;
            SelectedCompany = Companies.FirstOrDefault(c => c.Com == Com);

            for (int i = 0; i < 4; i++)
            {
                int n = i + 1;
                Items[i].Mm  = Calriren.CalrirenNull(r[$"mm{n}"]);
                Items[i].Dd  = Calriren.CalrirenNull(r[$"dd{n}"]);
                Items[i].Sku = Calriren.CalrirenNull(r[$"sku{n}"]);
                Items[i].Su  = Calriren.CalrirenDec(r[$"su{n}"]);
                Items[i].Dan = Calriren.CalrirenDec(r[$"dan{n}"]);
                Items[i].Gem = Calriren.CalrirenDec(r[$"gem{n}"]);
            }

            // 고객(gere) 정보 — 거래처 panel 표시. 로드 완료 후 IsDirty를 리셋한다.
            ClearGerePanel();
            if (Code > 0)
            {
                await LoadGereFieldsAsync(Code);
            }

            Recalculate();
            Mode = EditMode.Edit;
            IsDirty = false;
            StatusText = $"불러옴 {kno}/{sno}";
        }
        catch (Exception ex) { StatusText = $"불러오기 실패: {ex.Message}"; }
        finally { Loading = false; IsBusy = false; }
    }

    /// <summary>gere 테이블에서 거래처 정보를 직접 조회해 거래처 panel에 채운다.</summary>
    private async Task LoadGereFieldsAsync(int code)
    {
        if (code <= 0) return;
        try
        {
            var dt = await CalrirenDB.DtAsync(
                "SELECT name, bname, bsaup, bdepo, but, buj, bjuso FROM gere WHERE code=@c",
                ("@c", code));
            if (dt.Rows.Count == 0) return;
            var g = dt.Rows[0];
            Cname  = Calriren.CalrirenNull(g["name"]);
            Bname  = Calriren.CalrirenNull(g["bname"]);
            Bsaup  = Calriren.CalrirenNull(g["bsaup"]);
            Bdepo  = Calriren.CalrirenNull(g["bdepo"]);
            But    = Calriren.CalrirenNull(g["but"]);
            Buj    = Calriren.CalrirenNull(g["buj"]);
            Bjuso  = Calriren.CalrirenNull(g["bjuso"]);
        }
        catch (Exception ex) { StatusText = $"거래처 조회 실패: {ex.Message}"; }
    }

    // ── 거래처 검색 ───────────────────────────────────────────
    /// <summary>
    /// 빈 문자열 → 전체 조회(LIMIT 100), * 시작 → 앞글자 생략 포함 %LIKE%,
    /// 그 외 → 앞에서부터 LIKE% 검색.
    /// </summary>
    public async Task<List<Views.Dialogs.GerePickerWindow.Row>> SearchCustomersAsync(string query)
    {
        var rows = new List<Views.Dialogs.GerePickerWindow.Row>();
        string q = (query ?? "").Trim();
        string safe;
        if (q.StartsWith("*"))
        {
            string core = q[1..];
            safe = "%" + core + "%";
        }
        else
        {
            safe = q + "%";
        }
        string sql = string.IsNullOrEmpty(q)
            ? "SELECT code, name, tel, sg FROM gere ORDER BY name LIMIT 100"
            : "SELECT code, name, tel, sg FROM gere WHERE name LIKE @q ORDER BY name LIMIT 200";
        try
        {
            var dt = string.IsNullOrEmpty(q)
                ? await CalrirenDB.DtAsync(sql)
                : await CalrirenDB.DtAsync(sql, ("@q", safe));
            foreach (System.Data.DataRow r in dt.Rows)
                rows.Add(new Views.Dialogs.GerePickerWindow.Row
                {
                    Code = Calriren.CalrirenInt(r["code"]),
                    Name = Calriren.CalrirenNull(r["name"]),
                    Tel  = Calriren.CalrirenNull(r["tel"]),
                    Sg   = Calriren.CalrirenInt(r["sg"]),
                });
        }
        catch (Exception ex) { StatusText = $"거래처 검색 실패: {ex.Message}"; }
        return rows;
    }

    /// <summary>
    /// 선택한 거래처의 코드/이름을 반영하고 gere 테이블에서 거래처 정보를 다시 불러온다.
    /// </summary>
    public void ApplyGere(long code, string name, string tel, int sg, decimal hms = 0m)
    {
        Loading = true;
        Code = (int)code;
        Cname = name ?? "";
        Loading = false;
        _ = LoadGereFieldsAsync((int)code);
        MarkDirty();
        StatusText = $"거래처 선택: [{code}] {name}";
    }

    // ── 합계 계산 ─────────────────────────────────────────────
    public void Recalculate() => TotalGem = Items.Sum(x => x.Gem);

    // ── 저장 ─────────────────────────────────────────────────
    private bool CanSavePerm()
        => (_perm?.Has("세금.추가") ?? true) || (_perm?.Has("세금.수정") ?? true);

    [RelayCommand(CanExecute = nameof(CanSavePerm))]
    public async Task SaveAsync()
    {
        if (!RequireServer()) return;

        // 신규면 "세금.추가", 아니면 "세금.수정" 권한 체크
        if (_isNewMode && !(_perm?.Has("세금.추가") ?? true))
        {
            StatusText = "면세계산서 추가 권한 없음";
            System.Windows.MessageBox.Show("면세계산서를 추가할 권한이 없습니다.", "권한 없음", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        if (!_isNewMode && !(_perm?.Has("세금.수정") ?? true))
        {
            StatusText = "면세계산서 수정 권한 없음";
            System.Windows.MessageBox.Show("면세계산서를 수정할 권한이 없습니다.", "권한 없음", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        if (Code <= 0)
        {
            StatusText = "거래처를 선택하세요";
            System.Windows.MessageBox.Show("거래처를 선택하세요.", "저장 취소", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        string gu;
        if (_isNewMode)
        {
            string knoCalc = string.IsNullOrEmpty(Kno) ? Mday.ToString("yyMM") : Kno;
            string maxSno;
            try
            {
                maxSno = await CalrirenDB.ScalarAsync(
                    "SELECT COALESCE(MAX(sno),0) FROM tva WHERE mgu=@m AND kno=@k",
                    ("@m", Mgu), ("@k", knoCalc));
            }
            catch (Exception ex) { StatusText = $"저장 예외: {ex.Message}"; return; }
            Sno = (int.TryParse(maxSno, out int ms) ? ms : 0) + 1;
        }

        gu = _isNewMode ? "A" : "U";
        string packet = BuildSavePacket(gu);

        IsBusy = true;
        try
        {
            _pendingGu  = gu;
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            await _tcp.SendAsync(packet);

            var delay = Task.Delay(8000);
            if (await Task.WhenAny(_pendingTcs.Task, delay) != _pendingTcs.Task)
            { StatusText = "서버 응답 시간초과"; return; }

            string resp = await _pendingTcs.Task;
            if (resp.StartsWith("O:"))
            {
                var parts = resp[2..].Split('-');
                Kno = parts.Length > 0 ? parts[0] : Kno;
                Sno = parts.Length > 1 ? Calriren.CalrirenInt(parts[1]) : Sno;
                StatusText = $"저장 완료 ({Kno}/{Sno})";
                _isNewMode = false;
                Mode = EditMode.Edit;
                IsDirty = false;
                if (IsEmbeddedEditor) CloseRequested?.Invoke();
            }
            else
            {
                string msg = resp.Length > 2 ? resp[2..] : "오류";
                StatusText = $"저장 실패: {msg}";
                System.Windows.MessageBox.Show(msg, "저장 실패", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        catch (Exception ex) { StatusText = $"저장 예외: {ex.Message}"; }
        finally { _pendingTcs = null; _pendingGu = ""; IsBusy = false; }
    }

    // ── 삭제 ─────────────────────────────────────────────────
    private bool CanDelete() => Mode == EditMode.Edit && (_perm?.Has("세금.삭제") ?? true);

    [RelayCommand(CanExecute = nameof(CanDelete))]
    public async Task DeleteAsync()
    {
        if (!RequireServer() || Sno <= 0) return;
        if (!(_perm?.Has("세금.삭제") ?? true))
        {
            StatusText = "면세계산서 삭제 권한 없음";
            System.Windows.MessageBox.Show("면세계산서를 삭제할 권한이 없습니다.", "권한 없음", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        if (System.Windows.MessageBox.Show(
            $"{Kno}/{Sno} 계산서를 삭제하시겠습니까?",
            "삭제 확인", System.Windows.MessageBoxButton.OKCancel,
            System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK)
            return;

        IsBusy = true;
        try
        {
            _pendingGu  = "D";
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _tcp.SendAsync(BuildDeletePacket());

            var delay = Task.Delay(8000);
            if (await Task.WhenAny(_pendingTcs.Task, delay) != _pendingTcs.Task)
            { StatusText = "서버 응답 시간초과"; return; }

            string resp = await _pendingTcs.Task;
            if (resp.StartsWith("O:"))
            {
                StatusText = $"삭제 완료 ({Kno}/{Sno})";
                if (IsEmbeddedEditor) { Mode = EditMode.None; CloseRequested?.Invoke(); }
                else await NewAsync();
            }
            else
            {
                string msg = resp.Length > 2 ? resp[2..] : "오류";
                StatusText = $"삭제 실패: {msg}";
                System.Windows.MessageBox.Show(msg, "삭제 실패", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        catch (Exception ex) { StatusText = $"삭제 예외: {ex.Message}"; }
        finally { _pendingTcs = null; _pendingGu = ""; IsBusy = false; }
    }

    // ── 인쇄 ─────────────────────────────────────────────────
    private bool CanPrintPerm() => _perm?.Has("세금.인쇄") ?? true;

    [RelayCommand(CanExecute = nameof(CanPrintPerm))]
    public void PrintPreview()
    {
        if (!(_perm?.Has("세금.인쇄") ?? true))
        {
            System.Windows.MessageBox.Show("면세계산서를 인쇄할 권한이 없습니다.", "권한 없음", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        var win = new Views.Doc.SetaPrintWindow(this)
        {
            Owner = System.Windows.Application.Current?.Windows
                .OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive)
        };
        win.ShowDialog();
    }

    // ── 패킷 생성 ─────────────────────────────────────────────
    // 패킷 형식: SEG|550|GU|키(mgu,kno,sno,mday)|INSERT문|값 목록
    // 값 목록: "mgu,kno,sno,com,xgu,mday,no1,kcode,code,gem,bg,..." 순서의 값
    private const char FS  = '\u0011';
    private const char COL = '\u0012';
    private const char GS  = '\u000E';

    private string BuildSavePacket(string opGu)
    {
        string mdayStr = Mday.ToString("yyyy-MM-dd");
        string knoCalc = string.IsNullOrEmpty(Kno) ? Mday.ToString("yyMM") : Kno;

        string p1 = string.Join(COL, Mgu, knoCalc, Sno.ToString(), mdayStr);

        var p2 = new List<string> { "(", Mgu.ToString(), knoCalc, Sno.ToString(),
            Com.ToString(), "0", mdayStr, "0", "0",
            Code.ToString(), TotalGem.ToString("0.##"),
            Esc(Bg), Gu.ToString(), Esc(PubCode), Esc(IssueId),
            "0", "0", "0", "0", "0", "" };
        foreach (var item in Items)
        {
            p2.Add(Esc(item.Mm)); p2.Add(Esc(item.Dd)); p2.Add(Esc(item.Sku));
            p2.Add(item.Su.ToString("0.###")); p2.Add(item.Dan.ToString("0.##")); p2.Add(item.Gem.ToString("0.##"));
        }
        p2.Add(")");
        string p2Str = string.Join(COL, p2);

        var insertSql = new System.Text.StringBuilder();
        insertSql.Append($"SEG{FS}550{FS}{opGu}{FS}");
        insertSql.Append($"{p1}{GS}");
        insertSql.Append("insert into tva (mgu,kno,sno,com,xgu,mday,no1,kcode,code,gem,bg,gu,pubcode,issueid,tbcs,tbcy,tbkj,tbcc,tbgu,tbtxt," +
                         "mm1,dd1,sku1,su1,dan1,gem1,mm2,dd2,sku2,su2,dan2,gem2,mm3,dd3,sku3,su3,dan3,gem3,mm4,dd4,sku4,su4,dan4,gem4)");
        insertSql.Append($"{GS}{p2Str}{GS}");
        insertSql.Append(FS);
        return insertSql.ToString();
    }

    private string BuildDeletePacket()
    {
        string knoCalc = string.IsNullOrEmpty(Kno) ? Mday.ToString("yyMM") : Kno;
        string unitHeader = string.Join(COL, Mgu, knoCalc, Sno.ToString(), Mday.ToString("yyyy-MM-dd"));
        return $"SEG{FS}550{FS}D{FS}{unitHeader}{GS}";
    }

    // ── 서버 응답 처리 ────────────────────────────────────────
    private static string Esc(string? s) => s?.Replace("'", "''") ?? "";
    private static DateTime ParseMday(string s)
        => DateTime.TryParse(s, out var d) ? d : DateTime.Today;

    private void OnTcpPacket(string plain)
    {
        if (_pendingTcs is null) return;
        var parts = plain.Split(FS);
        if (parts.Length < 4 || parts[0] != "SEG") return;
        string gu = parts[2];
        if (gu == "O")
        {
            var fs = parts[3].Split(COL);
            string op = fs.Length > 0 ? fs[0] : "";
            string norm = fs.Length > 2 ? fs[2] : "";
            int sno = fs.Length > 3 ? Calriren.CalrirenInt(fs[3]) : 0;
            if (op == _pendingGu) _pendingTcs.TrySetResult($"O:{norm}-{sno}");
        }
        else if (gu == "E")
        {
            string op  = parts.Length > 3 ? parts[3] : "";
            string err = parts.Length > 4 ? parts[4] : "서버 오류";
            if (op == _pendingGu) _pendingTcs.TrySetResult($"E:{err}");
        }
    }

    private bool RequireServer()
    {
        if (_connection.IsServerReady) return true;
        StatusText = "서버 미연결 — 저장/삭제 불가.";
        return false;
    }
}
