/*
 * Holds the item row, company entry and search-grid row models. SetgItem chains its change hooks:
 * a change to Su or Dan recomputes Gem, a change to Gem recomputes VatAmt as a truncated tenth,
 * and any VatAmt change that does not come from that recomputation switches the row to manual,
 * after which Gem changes leave the tax alone. SetgSearchRow is a display row whose label
 * properties turn codes into text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels.Code;

namespace Alvolio.ERP.ViewModels.Doc;

// ══════════════════════════════════════════════════════════════════
// SetgItem — 품목 행 (ObservableObject)
// ══════════════════════════════════════════════════════════════════
public partial class SetgItem : ObservableObject
{
    [ObservableProperty] private string  _mm  = "";
    [ObservableProperty] private string  _dd  = "";
    [ObservableProperty] private string  _sku = "";
    [ObservableProperty] private decimal _su;
    [ObservableProperty] private decimal _dan;
    [ObservableProperty] private decimal _gem;
    [ObservableProperty] private decimal _vatAmt;

    /// <summary>이 행이 부가세 자동계산의 기준 행이면 true</summary>
    public bool IsVatDocOwner { get; set; } = true;
    /// <summary>
    /// Once set, this class never clears it; only outside code can return the row to automatic tax.
    /// </summary>
    public bool VatManual { get; set; }
    private bool _suppressManual;

    private void SetVatAuto(decimal v)
    {
        // The flag is raised only around the assignment so that the synchronous OnVatAmtChanged
        // can tell an automatic write from a user edit.
        _suppressManual = true;
        VatAmt = v;
        _suppressManual = false;
    }

    /// <summary>
    /// Gem is recomputed only when both values are nonzero; clearing either one keeps the previous
    /// Gem. Example: Su 3 and Dan 1500 give Gem 4500 and then VatAmt 450.
    /// </summary>
    partial void OnSuChanged(decimal value)     { if (Su != 0 && Dan != 0) Gem = Su * Dan; }
    partial void OnDanChanged(decimal value)    { if (Su != 0 && Dan != 0) Gem = Su * Dan; }
    /// <summary>
    /// The cast to long truncates toward zero: Gem 1234.5 gives 123, and Gem -15 gives -1.
    /// </summary>
    partial void OnGemChanged(decimal value)    { if (!VatManual && IsVatDocOwner) SetVatAuto((long)(value / 10)); }
    /// <summary>
    /// The generated setter calls this only when the value actually changes, so assigning the same
    /// VatAmt does not make the row manual.
    /// </summary>
    partial void OnVatAmtChanged(decimal value) { if (!_suppressManual) VatManual = true; }
}

// ══════════════════════════════════════════════════════════════════
// SetgCompany — 회사 콤보박스 항목
// ══════════════════════════════════════════════════════════════════
public class SetgCompany : ObservableObject
{
    public int    Com   { get; set; }
    public string CName { get; set; } = "";
    /// <summary>
    /// Com is zero-padded to two digits, so Com 5 shows as "05 " followed by the name.
    /// </summary>
    public override string ToString() => $"{Com:D2} {CName}";
}

// ══════════════════════════════════════════════════════════════════
// SetgSearchRow — 계산서 검색 그리드 행
// ══════════════════════════════════════════════════════════════════
public partial class SetgSearchRow : ObservableObject
{
    public int    Mgu        { get; set; }
    /// <summary>
    /// Only 21 gets the first label; every other value, 0 included, shows the second.
    /// </summary>
    public string MguLabel   => Mgu == 21 ? "발급" : "수취";
    public string Kno        { get; set; } = "";
    public int    Sno        { get; set; }
    public string Mday       { get; set; } = "";
    public string Cname      { get; set; } = "";
    public string Bname      { get; set; } = "";
    public string Bsaup      { get; set; } = "";
    public decimal Gem       { get; set; }
    public decimal Vat       { get; set; }
    public decimal Total     { get; set; }
    public string Bg         { get; set; } = "";
    public int    Gu         { get; set; }
    /// <summary>1=영수, 3=카드, 그 외=청구</summary>
    public string GuLabel    => Gu == 1 ? "영수" : Gu == 3 ? "카드" : "청구";
    public bool   IsCard     => Gu == 3;
    public int    Tbcy       { get; set; }
    public string TbcyLabel  => Tbcy == 1 ? "영세율" : "일반";
    public int    Tbgu       { get; set; }
    /// <summary>
    /// A code that is not in the map shows as the bare number, so 12 shows as "12".
    /// </summary>
    public string TbguLabel  => TbguMap.TryGetValue(Tbgu, out var s) ? s : Tbgu.ToString();
    public int    Xgu        { get; set; }
    public string Pubcode    { get; set; } = "";
    public string Issueid    { get; set; } = "";
    public string Tbtxt      { get; set; } = "";
    /// <summary>
    /// IsChecked is the only property that raises change notifications; the others are set once
    /// when the row is built.
    /// </summary>
    [ObservableProperty] private bool _isChecked;

    private static readonly Dictionary<int, string> TbguMap = new()
    {
        [0]="0.세금계산서등록",[1]="1.전송대기",[2]="2.전송처리",
        [3]="3.수신자 미승인",[4]="4.수신자 승인",[5]="5.수신자 반송",
        [6]="6.발행취소 요청",[7]="7.발행취소/전송오류",[8]="8.국세청 접수중",[9]="9.국세청 전송"
    };
}


// ─────────────────────────────────────────────────────────────────
//  SetgViewModel.cs
//  세금계산서·계산서 등록
// ─────────────────────────────────────────────────────────────────
public partial class SetgViewModel : DirtyTrackingViewModel
{
    private const char FS = '\u0011';   // 필드 구분
    private const char RS = '\u000E';   // 구문 구분

    private readonly TcpClientService      _tcp;
    private readonly ConnectionService     _connection;
    private readonly AppState              _appState;
    private readonly PermissionService?    _perm;
    private System.Threading.Tasks.TaskCompletionSource<string>? _pendingTcs;
    private string  _pendingGu = "";

    // ── 신규 모드 전용 플래그 ──
    private bool _isNewMode = false;

    // ─────────────────────────────────────────────────────────────
    //  모드 / 닫기 요청 / 상태바
    // ─────────────────────────────────────────────────────────────
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModeLabel))]
    [NotifyPropertyChangedFor(nameof(ModeBrush))]
    [NotifyPropertyChangedFor(nameof(ModeBadgeVisibility))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    private EditMode _mode = EditMode.None;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusBarVisibility))]
    [NotifyPropertyChangedFor(nameof(SearchHeaderVisibility))]
    private bool _isEmbeddedEditor = false;

    /// <summary>타이틀바에 표시할 운영 모드 라벨</summary>
    public string ModeLabel => Mode switch
    {
        EditMode.New  => "● 신규 입력중",
        EditMode.Edit => "● 수정중",
        _             => ""
    };

    public System.Windows.Media.Brush ModeBrush => Mode switch
    {
        EditMode.New  => new System.Windows.Media.SolidColorBrush(
                           System.Windows.Media.Color.FromRgb(0x19, 0x76, 0xD2)),
        EditMode.Edit => new System.Windows.Media.SolidColorBrush(
                           System.Windows.Media.Color.FromRgb(0xF5, 0x7C, 0x00)),
        _             => System.Windows.Media.Brushes.Transparent
    };

    public Visibility ModeBadgeVisibility => Mode == EditMode.None ? Visibility.Collapsed : Visibility.Visible;
    public Visibility StatusBarVisibility => IsEmbeddedEditor ? Visibility.Collapsed : Visibility.Visible;
    public Visibility SearchHeaderVisibility => IsEmbeddedEditor ? Visibility.Collapsed : Visibility.Visible;
    public event Action? CloseRequested;

    public Visibility AltBannerVisibility => UseAlt ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SearchPanelVisibility => UseAlt ? Visibility.Collapsed : Visibility.Visible;
    public bool RightPanelEnabled => UseAlt;

    // ─────────────────────────────────────────────────────────────
    //  헤더 필드
    // ─────────────────────────────────────────────────────────────
    [ObservableProperty] private int    _mgu       = 21;
    [ObservableProperty] private bool   _isVatDoc  = true; // true=세금계산서, false=계산서
    [ObservableProperty] private string _kno       = "";
    [ObservableProperty] private int    _sno       = 0;
    [ObservableProperty] private int    _com       = 1;
    [ObservableProperty] private DateTime _mday    = DateTime.Today;

    // ─────────────────────────────────────────────────────────────
    //  거래처
    // ─────────────────────────────────────────────────────────────
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(AltBannerVisibility))]
    [NotifyPropertyChangedFor(nameof(SearchPanelVisibility))]
    [NotifyPropertyChangedFor(nameof(RightPanelEnabled))] private bool   _useAlt = false;

    [ObservableProperty] private int    _code      = 0;
    [ObservableProperty] private string _cname     = "";

    [ObservableProperty] private string _bname = "";
    [ObservableProperty] private string _bsaup = "";
    [ObservableProperty] private string _bdepo = "";
    [ObservableProperty] private string _but   = "";
    [ObservableProperty] private string _buj   = "";
    [ObservableProperty] private string _bjuso = "";
    [ObservableProperty] private string _bigo  = "";

    // ─────────────────────────────────────────────────────────────
    //  담당자
    // ─────────────────────────────────────────────────────────────
    [ObservableProperty] private string _tbCode = "";
    [ObservableProperty] private int    _tbGu  = 0;
    [ObservableProperty] private string _tbBus = "";
    [ObservableProperty] private string _tbName = "";
    [ObservableProperty] private string _tbTel  = "";
    [ObservableProperty] private string _tbEmail = "";

    [ObservableProperty] private string _tbBus2   = "";
    [ObservableProperty] private string _tbName2  = "";
    [ObservableProperty] private string _tbTel2   = "";
    [ObservableProperty] private string _tbEmail2 = "";

    // ─────────────────────────────────────────────────────────────
    //  건수 행 × 4
    // ─────────────────────────────────────────────────────────────
    public SetgItem[] Items { get; } =
    {
        new(), new(), new(), new()
    };

    // 합계
    [ObservableProperty] private decimal _totalGem;
    [ObservableProperty] private decimal _totalVat;
    [ObservableProperty] private decimal _total;
    [ObservableProperty] private int     _gu           = 0;
    [ObservableProperty] private string  _pubCode      = "";
    [ObservableProperty] private string  _issueId      = "";
    [ObservableProperty] private string  _bg           = "";

    // 인쇄 — 여백 / 옵션
    [ObservableProperty] private double  _printMarginLeft = 0;
    [ObservableProperty] private double  _printMarginTop  = 0;
    [ObservableProperty] private bool    _printShowStamp  = false;
    [ObservableProperty] private bool    _printShowDate    = true;
    [ObservableProperty] private bool    _printShowBigo    = false;
    [ObservableProperty] private bool    _printShowSupplierName = true;
    // ─────────────────────────────────────────────────────────────
    //  콤보 / 상태
    // ─────────────────────────────────────────────────────────────
    public ObservableCollection<SetgCompany> Companies { get; } = new();
    [ObservableProperty] private SetgCompany? _selectedCompany;
    [ObservableProperty] private string _statusText = "준비";
    [ObservableProperty] private bool   _isBusy;

    // DirtyTrackingViewModel 오버라이드
    public string DirtyBadge => IsDirty ? "· 저장되지 않음" : "";
    protected override void OnIsDirtySet(bool value)
        => OnPropertyChanged(nameof(DirtyBadge));

    // 헤더 플래그 변경 -> 더티 전파 + 재계산
    partial void OnIsVatDocChanged(bool value)
    {
        foreach (var item in Items) item.IsVatDocOwner = value;
        Recalculate();
        MarkDirty();
    }

    // 임의등록 토글 -> 거래처 정보 조회 또는 수동 입력 모드 전환
    partial void OnUseAltChanged(bool value)
    {
        if (!value && Code > 0)
        {
            // 일반 모드 -> 거래처 정보 비동기 로드
            _ = LoadGereFieldsAsync(Code);
            StatusText = $"거래처 [{Code}] 정보를 불러왔습니다.";
        }
        else if (!value && Code == 0)
        {
            // 거래처 미선택 — 검색창 즉시 오픈
            Loading = true; ClearRightPanel(); Loading = false;
            StatusText = "거래처를 검색하세요 (Enter 또는 📇 버튼)";
            NeedCustomerSearch?.Invoke();
        }
        else if (value && Code > 0)
        {
            // 임의등록 체크 시 거래처 정보는 그대로 유지
            StatusText = "임의등록 모드: 공급받는자 정보를 직접 수정하세요.";
        }
        else
        {
            Loading = true; ClearRightPanel(); Loading = false;
            StatusText = "임의등록 모드: 거래처 정보를 직접 입력하세요.";
        }
        MarkDirty();
    }

    // 회사 콤보 변경 -> Com 동기화
    partial void OnSelectedCompanyChanged(SetgCompany? value)
    {
        if (value is null) return;
        Com = value.Com;
        MarkDirty();
    }

    // ─────────────────────────────────────────────────────────────
    //  생성자
    // ─────────────────────────────────────────────────────────────
    public SetgViewModel(
        TcpClientService tcp,
        ConnectionService connection,
        AppState appState,
        PermissionService? permissionService = null)
    {
        _tcp        = tcp;
        _connection = connection;
        _appState   = appState;
        _perm       = permissionService;

        if (_tcp != null)
            _tcp.PacketReceived += OnTcpPacket;

        foreach (var item in Items)
        {
            item.IsVatDocOwner = IsVatDoc;
            item.PropertyChanged += OnItemChanged;
        }
    }

    // ─────────────────────────────────────────────────────────────
    //  건수 행 변경 — 합계 재계산 + 더티 플래그
    // ─────────────────────────────────────────────────────────────
    private void OnItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(SetgItem.Su)
                           or nameof(SetgItem.Dan)
                           or nameof(SetgItem.Gem)
                           or nameof(SetgItem.VatAmt))
        {
            Recalculate();
            if (Mode != EditMode.None) MarkDirty();
        }
        else if (!Loading && Mode != EditMode.None)
        {
            MarkDirty();
        }
    }

    // ─────────────────────────────────────────────────────────────
    //  회사 목록 로드
    // ─────────────────────────────────────────────────────────────
    public async Task LoadCompaniesAsync()
    {
        try
        {
            Companies.Clear();
            var dt = await CalrirenDB.DtAsync(
                "SELECT com, cname FROM company ORDER BY com");
            foreach (DataRow row in dt.Rows)
                Companies.Add(new SetgCompany
                {
                    Com   = Calriren.CalrirenInt(row["com"]),
                    CName = Calriren.CalrirenNull(row["cname"])
                });
            if (Companies.Count > 0)
            {
                var loginCom = Calriren.CalrirenInt(_appState?.CompanyNo ?? "1");
                SelectedCompany = Companies.FirstOrDefault(c => c.Com == loginCom)
                                  ?? Companies[0];
            }
        }
        catch (Exception ex)
        {
            StatusText = "회사 로드 실패: " + ex.Message;
        }
    }

    // ─────────────────────────────────────────────────────────────
    //  신규 / F2 — 빈 화면
    // ─────────────────────────────────────────────────────────────
    private bool CanNewPerm() => _perm?.Has("세금.추가") ?? true;

#pragma warning disable VDTHM010
    [RelayCommand(CanExecute = nameof(CanNewPerm))]
#pragma warning restore VDTHM010
    public async Task NewAsync()
    {
        _isNewMode = true;
        Loading = true;
        try
        {
            Mgu        = 21;
            IsVatDoc   = true;
            Kno        = "";
            Sno        = 0;
            Mday       = DateTime.Today;
            Code       = 0;
            UseAlt     = false;
            ClearRightPanel();
            Bg         = "";
            Gu         = 0;
            PubCode    = "";
            IssueId    = "";
            Total      = TotalVat = TotalGem = 0;

            foreach (var it in Items)
            {
                it.Mm = ""; it.Dd = ""; it.Sku = "";
                it.Su = 0; it.Dan = 0; it.Gem = 0; it.VatAmt = 0;
                it.VatManual = false;
            }

            Com = Calriren.CalrirenInt(_appState?.CompanyNo ?? "1");
            if (Com < 1) Com = 1;
            SelectedCompany = Companies.FirstOrDefault(c => c.Com == Com)
                              ?? Companies.FirstOrDefault();
        }
        finally { Loading = false; }

        await Task.CompletedTask;
        Recalculate();
        Mode = EditMode.New;
        IsDirty = false;
        StatusText = "신규 입력 — sno는 저장 시 서버 채번";
    }

    // 오른쪽 패널 초기화
    private void ClearRightPanel()
    {
        Cname = Bname = Bsaup = Bdepo = But = Buj = Bjuso = Bigo = "";
        TbCode = TbBus = TbName = TbTel = TbEmail = "";
        TbBus2 = TbName2 = TbTel2 = TbEmail2 = "";
        TbGu = 0;
    }

    // ─────────────────────────────────────────────────────────────
    //  불러오기
    // ─────────────────────────────────────────────────────────────
    public async Task LoadRecordAsync(string mday, string kno, int sno)
    {
        IsBusy = true;
        try
        {
            Loading = true;
            _isNewMode = false;

            var dt = await CalrirenDB.DtAsync(
                "SELECT * FROM tvat WHERE mgu=@mgu AND kno=@kno AND sno=@sno",
                ("@mgu", Mgu), ("@kno", kno), ("@sno", sno));
            if (dt.Rows.Count == 0) { StatusText = "데이터 없음"; return; }

            var row = dt.Rows[0];
            Mgu      = Calriren.CalrirenInt(row["mgu"]);
            Kno      = Calriren.CalrirenNull(row["kno"]);
            Sno      = Calriren.CalrirenInt(row["sno"]);
            Mday     = ParseMday(Calriren.CalrirenNull(row["mday"]));
            Code     = Calriren.CalrirenInt(row["code"]);
            Bg       = Calriren.CalrirenNull(row["bg"]);
            Gu       = Calriren.CalrirenInt(row["gu"]);
            // tbcy=0 → 세금계산서(IsVatDoc=true), tbcy=1 → 계산서(IsVatDoc=false)
            IsVatDoc = Calriren.CalrirenInt(row["tbcy"]) == 0;
            PubCode  = Calriren.CalrirenNull(row["pubcode"]);
            IssueId  = Calriren.CalrirenNull(row["issueid"]);

            Com = Calriren.CalrirenInt(row["com"]);
            UseAlt = Calriren.CalrirenInt(row["xgu"]) == 1;

            SelectedCompany = Companies.FirstOrDefault(c => c.Com == Com);

            for (int i = 0; i < 4; i++)
            {
                int n = i + 1;
                Items[i].Mm     = Calriren.CalrirenNull(row[$"mm{n}"]);
                Items[i].Dd     = Calriren.CalrirenNull(row[$"dd{n}"]);
                Items[i].Sku    = Calriren.CalrirenNull(row[$"sku{n}"]);
                Items[i].Su     = Calriren.CalrirenDec(row[$"su{n}"]);
                Items[i].Dan    = Calriren.CalrirenDec(row[$"dan{n}"]);
                Items[i].Gem    = Calriren.CalrirenDec(row[$"gem{n}"]);
                // DB 저장값(vatN) 그대로 적용
                Items[i].VatAmt = Calriren.CalrirenDec(row[$"vat{n}"]);
                Items[i].VatManual = false;
            }

            ClearRightPanel();
            if (!UseAlt && Code > 0)
                await LoadGereFieldsAsync(Code);
            else if (UseAlt)
            {
                var r2 = await CalrirenDB.DtAsync(
                    "SELECT * FROM tvat2 WHERE mgu=@mgu AND kno=@kno AND sno=@sno",
                    ("@mgu", Mgu), ("@kno", kno), ("@sno", sno));
                if (r2.Rows.Count > 0) FillRightPanelFromTvat2(r2.Rows[0]);
            }

            Recalculate();
            Mode = EditMode.Edit;
            IsDirty = false;
            StatusText = $"불러옴 {kno}/{sno}";
        }
        catch (Exception ex)
        {
            StatusText = "불러오기 실패: " + ex.Message;
        }
        finally
        {
            Loading = false;
            IsBusy  = false;
        }
    }

    private async Task LoadGereFieldsAsync(int code)
    {
        if (code <= 0) return;
        try
        {
            var dt = await CalrirenDB.DtAsync(
                @"SELECT name, bname, bsaup, bdepo, but, buj, bjuso,
                         tb_code, tb_gu, tb_bus, tb_name, tb_tel, tb_email,
                         tb_bus2, tb_name2, tb_tel2, tb_email2
                  FROM gere WHERE code=@c",
                ("@c", code));
            if (dt.Rows.Count == 0) return;
            var r = dt.Rows[0];
            FillRightPanelFromRow(r, "name", "bname");
        }
        catch (Exception ex)
        {
            StatusText = "거래처 조회 실패: " + ex.Message;
        }
    }

    // gere 행이나 tvat2 행에서 오른쪽 패널 채우기
    private void FillRightPanelFromRow(DataRow r, string nameCol, string bnameCol)
    {
        Cname   = Calriren.CalrirenNull(r[nameCol]);
        Bname   = Calriren.CalrirenNull(r[bnameCol]);
        Bsaup   = Calriren.CalrirenNull(r["bsaup"]);
        Bdepo   = Calriren.CalrirenNull(r["bdepo"]);
        But     = Calriren.CalrirenNull(r["but"]);
        Buj     = Calriren.CalrirenNull(r["buj"]);
        Bjuso   = Calriren.CalrirenNull(r["bjuso"]);
        Bigo    = r.Table.Columns.Contains("bigo")
                    ? Calriren.CalrirenNull(r["bigo"]) : "";
        TbCode  = Calriren.CalrirenNull(r["tb_code"]);
        TbGu    = Calriren.CalrirenInt(r["tb_gu"]);
        TbBus   = Calriren.CalrirenNull(r["tb_bus"]);
        TbName  = Calriren.CalrirenNull(r["tb_name"]);
        TbTel   = Calriren.CalrirenNull(r["tb_tel"]);
        TbEmail = Calriren.CalrirenNull(r["tb_email"]);
        TbBus2   = Calriren.CalrirenNull(r["tb_bus2"]);
        TbName2  = Calriren.CalrirenNull(r["tb_name2"]);
        TbTel2   = Calriren.CalrirenNull(r["tb_tel2"]);
        TbEmail2 = Calriren.CalrirenNull(r["tb_email2"]);
    }

    private void FillRightPanelFromTvat2(DataRow r)
    {
        // tvat2 컬럼명이 gere와 동일하므로 재사용
        FillRightPanelFromRow(r, "name", "bname");
    }

    // ─────────────────────────────────────────────────────────────
    //  SetgViewModel — SearchCustomersAsync / ApplyGere
    // ─────────────────────────────────────────────────────────────
    public async Task<List<Alvolio.ERP.Views.Dialogs.GerePickerWindow.Row>> SearchCustomersAsync(string query)
    {
        var list = new List<Alvolio.ERP.Views.Dialogs.GerePickerWindow.Row>();
        string q = (query ?? "").Trim();
        string pat = q.StartsWith("*")
            ? ("%" + q.Substring(1) + "%")
            : (q + "%");
        string sql = string.IsNullOrEmpty(q)
            ? "SELECT code, name, tel, sg FROM gere ORDER BY name LIMIT 100"
            : "SELECT code, name, tel, sg FROM gere WHERE name LIKE @pat ORDER BY name LIMIT 200";
        try
        {
            var dt = await CalrirenDB.DtAsync(sql, ("@pat", pat));
            foreach (System.Data.DataRow r in dt.Rows)
                list.Add(new Alvolio.ERP.Views.Dialogs.GerePickerWindow.Row
                {
                    Code = Calriren.CalrirenInt(r["code"]),
                    Name = Calriren.CalrirenNull(r["name"]),
                    Tel  = Calriren.CalrirenNull(r["tel"]),
                    Sg   = Calriren.CalrirenInt(r["sg"])
                });
        }
        catch (Exception ex) { StatusText = $"거래처 검색 실패: {ex.Message}"; }
        return list;
    }

    public void ApplyGere(long code, string name, string tel, int sg, decimal hms = 0m)
    {
        Loading = true;
        Code  = (int)code;
        Cname = name ?? "";
        Loading = false;
        _ = LoadGereFieldsAsync((int)code);
        MarkDirty();
        StatusText = $"거래처 선택: [{code}] {name}";
    }
    // ─────────────────────────────────────────────────────────────
    public event Action? NeedCustomerSearch;

    //  합계 재계산
    // ─────────────────────────────────────────────────────────────
    public void Recalculate()
    {
        if (!IsVatDoc)
            foreach (var item in Items) item.VatAmt = 0;

        TotalGem = Items.Sum(x => x.Gem);
        TotalVat = IsVatDoc ? Items.Sum(x => x.VatAmt) : 0;
        Total    = TotalGem + TotalVat;
    }

    // ─────────────────────────────────────────────────────────────
    //  부가세 ×10% 버튼 — 공급가액만큼 세액 계산
    // ─────────────────────────────────────────────────────────────
    public void ApplyVatX10(SetgItem? item)
    {
        if (item is null) return;
        // 정수 10% 산출
        item.VatManual = false;
        item.VatAmt    = (decimal)(long)(item.Gem / 10m);
        Recalculate();
        if (Mode != EditMode.None) MarkDirty();
    }

    // ─────────────────────────────────────────────────────────────
    //  부가세 /11 버튼 — 세액 분리
    // ─────────────────────────────────────────────────────────────
    public void ApplyVatDiv11(SetgItem? item)
    {
        if (item is null) return;
        // 공급가액+세액 → 공급가액 / 세액 분리
        decimal total     = item.Gem;
        long    gemNew    = (long)(total / 1.1m + 0.9m);
        item.VatManual    = false;
        item.Gem          = gemNew;
        item.VatAmt       = total - gemNew;
        Recalculate();
        if (Mode != EditMode.None) MarkDirty();
    }

    // ─────────────────────────────────────────────────────────────
    //  저장 — TCP SETG A/U
    // ─────────────────────────────────────────────────────────────
    private bool CanSavePerm() =>
        (_perm?.Has("세금.추가") ?? true) || (_perm?.Has("세금.수정") ?? true);

#pragma warning disable VDTHM010
    [RelayCommand(CanExecute = nameof(CanSavePerm))]
#pragma warning restore VDTHM010
    public async Task SaveAsync()
    {
        if (!RequireServer()) return;

        // 권한 체크 (신규=추가 / 기존=수정)
        if (_isNewMode)
        {
            if (_perm != null && !_perm.Has("세금.추가"))
            {
                StatusText = "세금계산서 추가 권한 없음";
                System.Windows.MessageBox.Show(
                    "세금계산서를 추가할 권한이 없습니다.",
                    "권한 없음",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }
        }
        else
        {
            if (_perm != null && !_perm.Has("세금.수정"))
            {
                StatusText = "세금계산서 수정 권한 없음";
                System.Windows.MessageBox.Show(
                    "세금계산서를 수정할 권한이 없습니다.",
                    "권한 없음",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }
        }
        if (!UseAlt && Code <= 0)
        {
            StatusText = "거래처를 선택하세요 (또는 고객임의등록 사용)";
            System.Windows.MessageBox.Show(
                "거래처를 선택하세요.\n거래처 없이 발행하려면 '고객임의등록'을 체크하세요.",
                "저장 취소", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (UseAlt && string.IsNullOrWhiteSpace(Cname))
        {
            StatusText = "임의등록 시 거래처명을 입력하세요";
            System.Windows.MessageBox.Show(
                "고객임의등록 시 거래처명을 입력하세요.",
                "저장 취소", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (_isNewMode)
        {
            string kno = string.IsNullOrEmpty(Kno) ? Mday.ToString("yyMM") : Kno;
            string maxSnoRaw;
            try
            {
                maxSnoRaw = await CalrirenDB.ScalarAsync(
                    "SELECT COALESCE(MAX(sno),0) FROM tvat WHERE mgu=@m AND kno=@k",
                    ("@m", Mgu), ("@k", kno));
            }
            catch (Exception ex) { StatusText = "저장 예외: " + ex.Message; return; }
            Sno = (int.TryParse(maxSnoRaw, out var maxSno) ? maxSno : 0) + 1;
        }

        string gu = _isNewMode ? "A" : "U";

        string packet = BuildSavePacket(gu);
        IsBusy = true;
        try
        {
            _pendingGu = gu;
            _pendingTcs = new System.Threading.Tasks.TaskCompletionSource<string>(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

            await _tcp.SendAsync(packet);

            var completed = await System.Threading.Tasks.Task.WhenAny(
                _pendingTcs.Task,
                System.Threading.Tasks.Task.Delay(8000));

            if (completed != _pendingTcs.Task)
            {
                StatusText = "서버 응답 시간초과";
                return;
            }

            string result = await _pendingTcs.Task;
            if (result.StartsWith("O:"))
            {
                // 서버 채번: O:kno-sno
                var parts = result[2..].Split('-');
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
                string msg = result.Length > 2 ? result[2..] : "오류";
                StatusText = "저장 실패: " + msg;
                System.Windows.MessageBox.Show(msg, "저장 실패",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            StatusText = "저장 예외: " + ex.Message;
        }
        finally
        {
            _pendingTcs = null;
            _pendingGu = "";
            IsBusy = false;
        }
    }

    // ─────────────────────────────────────────────────────────────
    //  삭제 — TCP SETG D
    // ─────────────────────────────────────────────────────────────
    private bool CanDelete() =>
        Mode == EditMode.Edit && (_perm?.Has("세금.삭제") != false);

#pragma warning disable VDTHM010
    [RelayCommand(CanExecute = nameof(CanDelete))]
#pragma warning restore VDTHM010
    public async Task DeleteAsync()
    {
        if (!RequireServer() || Sno <= 0) return;

        if (_perm != null && !_perm.Has("세금.삭제"))
        {
            StatusText = "세금계산서 삭제 권한 없음";
            System.Windows.MessageBox.Show(
                "세금계산서를 삭제할 권한이 없습니다.",
                "권한 없음",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }
        var r = System.Windows.MessageBox.Show(
            $"{Kno}/{Sno} 세금계산서를 삭제하시겠습니까?",
            "삭제 확인",
            MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (r != MessageBoxResult.OK) return;

        var packet = BuildDeletePacket();
        IsBusy = true;
        try
        {
            _pendingGu  = "D";
            _pendingTcs = new System.Threading.Tasks.TaskCompletionSource<string>(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

            await _tcp.SendAsync(packet);

            var completed = await System.Threading.Tasks.Task.WhenAny(
                _pendingTcs.Task, System.Threading.Tasks.Task.Delay(8000));

            if (completed != _pendingTcs.Task)
            {
                StatusText = "서버 응답 시간초과";
                return;
            }

            string result = await _pendingTcs.Task;
            if (result.StartsWith("O:"))
            {
                StatusText = $"삭제 완료 ({Kno}/{Sno})";
                if (IsEmbeddedEditor) { Mode = EditMode.None; CloseRequested?.Invoke(); }
                else await NewAsync();
            }
            else
            {
                string msg = result.Length > 2 ? result[2..] : "오류";
                StatusText = "삭제 실패: " + msg;
                System.Windows.MessageBox.Show(msg, "삭제 실패",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            StatusText = "삭제 예외: " + ex.Message;
        }
        finally
        {
            _pendingTcs = null;
            _pendingGu  = "";
            IsBusy      = false;
        }
    }

    // ─────────────────────────────────────────────────────────────
    //  인쇄 미리보기
    // ─────────────────────────────────────────────────────────────
    private bool CanPrintPerm() => _perm?.Has("세금.인쇄") != false;

#pragma warning disable VDTHM010
    [RelayCommand(CanExecute = nameof(CanPrintPerm))]
#pragma warning restore VDTHM010
    public void PrintPreview()
    {
        if (_perm != null && !_perm.Has("세금.인쇄"))
        {
            System.Windows.MessageBox.Show(
                "세금계산서를 인쇄할 권한이 없습니다.",
                "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 활성 창을 Owner 로 지정
        var win = new Alvolio.ERP.Views.Doc.SetgPrintWindow(this)
        {
            Owner = System.Windows.Application.Current?.Windows
                .OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive)
        };
        win.ShowDialog();
    }

    // 렌더러 결과를 공용 미리보기 창으로 표시
    public void Preview()
    {
        string title = IsVatDoc ? "세금계산서" : "계산서";
        string suf = Cname.Replace("(주)","").Replace("㈜","").Trim();
        if (suf.Length > 4) suf = suf[^4..];
        var win = new Alvolio.ERP.Views.Doc.PrintPreviewWindow(
            Alvolio.ERP.Views.Doc.SetgPrintRenderer.Render(this, PrintMarginLeft, PrintMarginTop), title, defaultFileBaseName: suf) {
            Owner = System.Windows.Application.Current?.Windows
                .OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive)
        };
        win.ShowDialog();
    }

    // ─────────────────────────────────────────────────────────────
    //  TCP 패킷 빌드: SAVE (A 신규 / U 수정)
    //
    //    SETG FS 550 FS A/U FS
    //    키(mgu·kno·sno·mday) RS insert 문 RS tvat 값 목록 RS
    //    FS tvat2 구문(임의등록 아닐 때 "D") FS
    // ─────────────────────────────────────────────────────────────
    private string BuildSavePacket(string opGu)
    {
        string mday = Mday.ToString("yyyy-MM-dd");
        string kno  = string.IsNullOrEmpty(Kno) ? Mday.ToString("yyMM") : Kno;

        int  tbcy    = IsVatDoc ? 0 : 1; // 0=세금계산서, 1=계산서
        int  xgu     = UseAlt          ? 1 : 0;

        // ── 키: mgu / kno / sno / mday ──────────────────────────
        string key = string.Join('\u0012', Mgu, kno, Sno, mday);

        // ── tvat 값 목록 ─────────────────────────────────────────
        var p1parts = new System.Collections.Generic.List<string>
        {
            "(",
            Mgu.ToString(), kno, Sno.ToString(), Com.ToString(), xgu.ToString(),
            mday, "0", "0", UseAlt ? "Null" : Code.ToString(),
            TotalGem.ToString("0.##"), TotalVat.ToString("0.##"),
            Esc(Bg), Gu.ToString(), Esc(PubCode), Esc(IssueId),
            "0", tbcy.ToString(), "0", "0", "0", ""
        };
        // 공급내역 4건
        foreach (var item in Items)
        {
            p1parts.Add(Esc(item.Mm));
            p1parts.Add(Esc(item.Dd));
            p1parts.Add(Esc(item.Sku));
            p1parts.Add(item.Su.ToString("0.###"));
            p1parts.Add(item.Dan.ToString("0.##"));
            p1parts.Add(item.Gem.ToString("0.##"));
            p1parts.Add(item.VatAmt.ToString("0.##"));
        }
        p1parts.Add(")");
        string sql1 = string.Join("\u0012", p1parts);

        // ── INSERT tvat2 (P2) ─────────────────────────────────
        // UseAlt=false → tvat2 구문 생략.
        string sql2;
        if (!UseAlt)
        {
            sql2 = "D";
        }
        else
        {
            var p2parts = new System.Collections.Generic.List<string>
            {
                "(",
                Mgu.ToString(), kno, Sno.ToString(),
                Esc(Cname),   Esc(Bname),   Esc(Bsaup),  Esc(Bdepo),
                Esc(But),    Esc(Buj),    Esc(Bjuso),   Esc(Bigo),
                Esc(TbCode), TbGu.ToString(), Esc(TbBus), Esc(TbName), Esc(TbTel), Esc(TbEmail),
                Esc(TbBus2), Esc(TbName2), Esc(TbTel2), Esc(TbEmail2),
                ")"
            };
            var sql2core = string.Join("\u0012", p2parts);
            sql2 = "R\u000Ereplace into tvat2 (mgu,kno,sno,name,bname,bsaup,bdepo,but,buj,bjuso,bigo,tb_code,tb_gu,tb_bus,tb_name,tb_tel,tb_email,tb_bus2,tb_name2,tb_tel2,tb_email2)\u000E" + sql2core;
        }

        // ── 전체 직렬화 ──────────────────────────────────────────
        var wdata = new StringBuilder();
        wdata.Append("SETG").Append(FS)
             .Append("550").Append(FS)
             .Append(opGu).Append(FS);
        wdata.Append(key).Append(RS);
        wdata.Append("insert into tvat (mgu,kno,sno,com,xgu,mday,no1,kcode,code,gem,vat,bg,gu,pubcode,issueid,tbcs,tbcy,tbkj,tbcc,tbgu,tbtxt,mm1,dd1,sku1,su1,dan1,gem1,vat1,mm2,dd2,sku2,su2,dan2,gem2,vat2,mm3,dd3,sku3,su3,dan3,gem3,vat3,mm4,dd4,sku4,su4,dan4,gem4,vat4)").Append(RS);
        wdata.Append(sql1).Append(RS);
        wdata.Append(FS);
        wdata.Append(sql2).Append(FS);
        return wdata.ToString();
    }

    private string BuildDeletePacket()
    {
        string kno = string.IsNullOrEmpty(Kno) ? Mday.ToString("yyMM") : Kno;

        var delParts = new System.Collections.Generic.List<string>
        {
            Mgu.ToString(), kno, Sno.ToString(), Mday.ToString("yyyy-MM-dd")
        };
        string delSql = string.Join("\u0012", delParts);

        return "SETG\u0011550\u0011D\u0011" + delSql + "\u000E";
    }

    // ─────────────────────────────────────────────────────────────
    //  TCP 응답 수신
    // ─────────────────────────────────────────────────────────────
    private void OnTcpPacket(string plain)
    {
        // FS(\u0011) 구분 응답 파싱
        if (_pendingTcs is null) return;
        var parts = plain.Split(FS);
        if (parts.Length < 4 || parts[0] != "SETG") return;
        // 현재 대기 중인 요청과 일치하는지 확인
        string gu = parts[2];
        if (gu == "O")
        {
            // 결과: [0]=gu, [2]=kno, [3]=sno
            var result = parts[3].Split('\u0012');
            string returnedGu = result.Length > 0 ? result[0] : "";
            string kno = result.Length > 2 ? result[2] : "";
            int sno = result.Length > 3 ? Calriren.CalrirenInt(result[3]) : 0;
            if (returnedGu == _pendingGu)
                _pendingTcs.TrySetResult("O:" + kno + "-" + sno);
        }
        else if (gu == "E")
        {
            // [3]=gu, [4]=메시지
            string returnedGu = parts.Length > 3 ? parts[3] : "";
            string msg = parts.Length > 4 ? parts[4] : "서버 오류";
            if (returnedGu == _pendingGu)
                _pendingTcs.TrySetResult("E:" + msg);
        }
    }

    // ─────────────────────────────────────────────────────────────
    //  헬퍼
    // ─────────────────────────────────────────────────────────────
    private bool RequireServer()
    {
        if (_connection.IsServerReady) return true;
        StatusText = "서버 미연결 — 저장/삭제 불가.";
        return false;
    }

    private static string Esc(string? s) => s?.Replace("'", "''") ?? "";

    private static DateTime ParseMday(string s)
        => DateTime.TryParse(s, out var d) ? d : DateTime.Today;
}
