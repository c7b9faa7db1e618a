/*
 * Imports shopping-mall orders into order boxes and sends the chosen boxes to the server over TCP.
 * Rows come from a parsed spreadsheet (LoadExcelAsync) or from a JSON download for one mall
 * (DownloadFromInternetAsync), and both paths feed BatchMatchAndBuildAsync. That method looks up
 * osan, sang and ord rows with chunked IN queries, marks each row and groups rows by Xkey into
 * OrderBoxModel entries. DetermineHeaderStateInMemory compares each box header with its ord row to
 * choose New, Match or Mismatch and the default selection. SaveAllAsync then sends one ORD packet
 * per selected box and waits until OnTcpPacket completes the shared _pendingTcs for that Xkey, one
 * box at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Alvolio.ERP.Models;
using Alvolio.ERP.Services;
using Alvolio.ERP.Services.Parsers;
using Alvolio.ERP.Views.Common;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>
/// 공용 — 쇼핑몰 주문 엑셀 불러오기 (모든 쇼핑몰 지원).
/// </summary>
public partial class OrderExcelImportViewModel : ObservableObject
{
    /// <summary>
    /// Supplies CompanyNo for the packet header line and StorageNo for the cno value of each osan
    /// line.
    /// </summary>
    private readonly AppState _appState;

    // ─── TCP 연결 (OrderView 에서 전달받음) ──────
    private readonly TcpClientService? _tcp;
    /// <summary>
    /// Checked by RequireServer; when this is null, saving is refused.
    /// </summary>
    private readonly ConnectionService? _connection;
    /// <summary>
    /// When null, both permission checks fall back to true, so saving is allowed.
    /// </summary>
    private readonly PermissionService? _perm;

    // 메뉴 권한 "주문배송.등록" — 저장(주문 등록)에만 사용 (조회는 전체 허용)

    // ORD 응답 대기용 TCS (SaveAllAsync 에서 설정, OnTcpPacket 에서 완료)
    private System.Threading.Tasks.TaskCompletionSource<string>? _pendingTcs;
    /// <summary>
    /// Xkey of the box whose reply is awaited. OnTcpPacket drops success replies for any other
    /// Xkey. It is empty between sends.
    /// </summary>
    private string _pendingXkey = "";

    // ─── Cafe24 주문 다운로드 endpoint (서버 조회) ───────────
    private const string Cafe24DownloadUrl =
        "https://orders.example/cafe24/download.php?format=json";

    private const int OSAN_BATCH_SIZE = 1000;
    private const int SANG_BATCH_SIZE = 2000;
    private const int ORD_BATCH_SIZE = 1000;

    // ─── 쇼핑몰 옵션 (Mall + GereCode 쌍) ─────
    public record MallItem(
        ShoppingMall Mall,
        string Name,
        int GereCode)
    {
        /// <summary>
        /// A control that shows the item without a template displays the name followed by the code,
        /// e.g. "11번가  (34)".
        /// </summary>
        public override string ToString() => $"{Name}  ({GereCode})";
    }

    /// <summary>
    /// BatchMatchAndBuildAsync replaces the whole collection, and Clear empties it.
    /// </summary>
    public ObservableCollection<OrderBoxModel> Boxes { get; } = [];

    /// <summary>
    /// GereCode is the shop code written into the packet. The last two entries share 35 and differ
    /// only in Mall, and so in the parser chosen.
    /// </summary>
    public ObservableCollection<MallItem> Malls { get; } =
    [
        new(ShoppingMall.Cafe24,           "CAFE24",                 31),
        new(ShoppingMall.Coupang,          "쿠팡",                   32),
        new(ShoppingMall.Naver,            "네이버 스마트스토어",     33),
        new(ShoppingMall.Eleven,           "11번가",                  34),
        new(ShoppingMall.AuctionGmarketNew, "옥션·지마켓 _신규주문",  35),
        new(ShoppingMall.AuctionGmarketShip,"옥션·지마켓 _발송처리",  35),
    ];

    /// <summary>
    /// A change re-evaluates the download command's CanExecute through OnSelectedMallChanged.
    /// </summary>
    [ObservableProperty] private MallItem? _selectedMall;

    /// <summary>
    /// true = 엑셀의 스마트스토어 상품코드(J열)를 우선 사용 / false = 기존 osan 조회값(U) 우선.
    /// </summary>
    [ObservableProperty] private bool _useExcelScode;

    /// <summary>
    /// Set by load, download and save, and cleared in each one's finally block.
    /// </summary>
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusText = "쇼핑몰을 선택하고 엑셀 파일을 불러오세요.";
    /// <summary>
    /// These counters change only when UpdateCounts runs.
    /// </summary>
    [ObservableProperty] private int _totalBoxes;
    [ObservableProperty] private int _selectedBoxes;
    [ObservableProperty] private int _newBoxes;
    [ObservableProperty] private int _matchBoxes;
    [ObservableProperty] private int _mismatchBoxes;
    // 저장소 번호 설정값
    [ObservableProperty] private int _storageCno = 1;
    // 0~100, 저장 진행률 (SaveProgressBar 와 바인딩, IsBusy=true 일 때만 표시)
    [ObservableProperty] private int _saveProgress;

    /// <summary>
    /// All services except AppState are optional. Without a TCP service no reply handler is
    /// attached.
    /// </summary>
    public OrderExcelImportViewModel(AppState appState,
        TcpClientService? tcp = null,
        ConnectionService? connection = null,
        PermissionService? permissionService = null)
    {
        _appState = appState;
        _tcp = tcp;
        _connection = connection;
        _perm = permissionService;

        // ORD 응답 수신용 (SaveAllAsync 는 TCP 대기 방식)
        if (_tcp != null)
            _tcp.PacketReceived += OnTcpPacket;

        // Setting the first mall also runs OnSelectedMallChanged, so the download command starts
        // enabled for that mall.
        SelectedMall = Malls[0];
    }

    partial void OnSelectedMallChanged(MallItem? value)
        => DownloadFromInternetCommand.NotifyCanExecuteChanged();

    // ✅ OrderView (또는 다른 MVVM 상위)이 두루 참조할 GereCode 노출
    public int CurrentGereCode => SelectedMall?.GereCode ?? 0;

    /// <summary>엑셀 파일 선택 후 파싱.</summary>
    [RelayCommand]
    public async Task LoadExcelAsync()
    {
        if (SelectedMall == null) { StatusText = "쇼핑몰을 선택하세요."; return; }

        // The suggested file name comes from ShoppingMallInfo for the chosen mall.
        var dlg = new OpenFileDialog
        {
            Title = $"{SelectedMall.Name} 엑셀 파일 선택",
            Filter = "엑셀/CSV (*.xlsx;*.xls;*.csv)|*.xlsx;*.xls;*.csv|모든파일 (*.*)|*.*",
            FileName = ShoppingMallInfo.DefaultFileName(SelectedMall.Mall),
        };
        // Cancelling the dialog returns before IsBusy is set, so the status text stays as it was.
        if (dlg.ShowDialog() != true) return;

        IsBusy = true;
        StatusText = $"파일 분석 중: {Path.GetFileName(dlg.FileName)}";

        try
        {
            // One stopwatch times both phases. parseMs is taken after parsing, and the match time
            // is reported as matchMs minus parseMs.
            var sw = Stopwatch.StartNew();

            var parser = ShoppingMallParserFactory.Create(SelectedMall.Mall);
            List<OrderRow> rows;
            string? password = null;
            // The first attempt passes a null password. Each ExcelPasswordRequiredException
            // prompts again, and WasAttempted picks the wrong-password message. The loop ends on
            // success, on an empty answer, or on any other exception.
            while (true)
            {
                try
                {
                    var pw = password;
                    // Parsing runs on the thread pool so the window stays responsive. pw is
                    // declared inside the loop, so each attempt captures its own value.
                    rows = await Task.Run(() => parser.Parse(dlg.FileName, pw));
                    break;
                }
                catch (ExcelPasswordRequiredException pex)
                {
                    password = PasswordPromptWindow.Prompt(
                        pex.WasAttempted ? "비밀번호가 일치하지 않습니다. 다시 입력해 주세요."
                                         : "비밀번호(암호)가 걸린 엑셀입니다.\n비밀번호를 입력해 주세요.");
                    // Returning here still passes through the finally block, which clears IsBusy.
                    if (string.IsNullOrEmpty(password)) { StatusText = "취소됨: 비밀번호 미입력"; return; }
                }
            }
            var parseMs = sw.ElapsedMilliseconds;

            StatusText = $"{rows.Count}건 읽음 — 배치 매칭 중...";

            // DB 일괄 조회로 매칭
            await BatchMatchAndBuildAsync(rows);

            var matchMs = sw.ElapsedMilliseconds;

            // Must run before the status text below, which reads SelectedBoxes and the state
            // counters.
            UpdateCounts();
            StatusText =
                $"✅ {Boxes.Count} 박스 / {SelectedBoxes} 자동선택됨" +
                $"  (A 신규={NewBoxes}, U-OK={MatchBoxes}, U 주의={MismatchBoxes})" +
                $"  | 파싱 {parseMs}ms / 매칭+생성 {matchMs - parseMs}ms";
        }
        catch (Exception ex)
        {
            // A failure in the batch lookups happens before Boxes is replaced, so the boxes shown
            // earlier remain.
            StatusText = $"❌ 읽기 실패: {ex.Message}";
            MessageBox.Show(ex.Message, "엑셀 읽기 오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ─── 인터넷 다운로드 (Cafe24 전용) ─────────────────────
    private bool CanDownloadFromInternet() => SelectedMall?.Mall == ShoppingMall.Cafe24;

    /// <summary>
    /// Enabled only while the selected mall is the one this download serves.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDownloadFromInternet))]
    public async Task DownloadFromInternetAsync()
    {
        IsBusy = true;
        StatusText = "Cafe24 주문 수신 중...";
        try
        {
            var sw = Stopwatch.StartNew();

            // 서버에서 Cafe24 주문 JSON 수신 (60초 타임아웃)
            string json;
            try
            {
                // The shared client's 60-second Timeout surfaces as TaskCanceledException, handled
                // below without a message box.
                json = await _http.GetStringAsync(Cafe24DownloadUrl);
            }
            catch (TaskCanceledException)
            {
                StatusText = "❌ 수신 타임아웃 (60초 초과)";
                return;
            }
            catch (Exception ex)
            {
                // Returns inside the try still reach the finally block, so IsBusy is cleared on
                // every exit.
                StatusText = $"❌ 통신 오류: {ex.Message}";
                MessageBox.Show(ex.Message, "인터넷 다운로드 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // An empty or whitespace body stops before parsing, and Boxes is left unchanged.
            if (string.IsNullOrWhiteSpace(json))
            {
                StatusText = "❌ 수신 실패: 빈 응답";
                return;
            }

            // JSON 파싱 (Cafe24ApiParser)
            List<OrderRow> rows;
            try
            {
                // Parse errors get their own message, so the outer catch is reached only by
                // matching and building errors.
                var parser = new Cafe24ApiParser();
                rows = parser.ParseJson(json);
            }
            catch (Exception ex)
            {
                StatusText = $"❌ JSON 파싱 실패: {ex.Message}";
                MessageBox.Show(ex.Message, "JSON 파싱 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // fetchMs covers both the download and the JSON parse.
            var fetchMs = sw.ElapsedMilliseconds;

            // With zero rows Boxes is not touched, so an earlier result stays on screen.
            if (rows.Count == 0)
            {
                StatusText = "수신 완료 — 주문 없음 (0건)";
                return;
            }

            StatusText = $"{rows.Count}행 수신 — 배치 매칭 중...";
            await BatchMatchAndBuildAsync(rows);

            var matchMs = sw.ElapsedMilliseconds;

            UpdateCounts();
            StatusText =
                $"✅ {Boxes.Count} 박스 / {SelectedBoxes} 자동선택됨" +
                $"  (A 신규={NewBoxes}, U-OK={MatchBoxes}, U 주의={MismatchBoxes})" +
                $"  | 수신 {fetchMs}ms / 매칭+생성 {matchMs - fetchMs}ms";
        }
        catch (Exception ex)
        {
            StatusText = $"❌ 매칭 실패: {ex.Message}";
            MessageBox.Show(ex.Message, "DB 조회 오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// 파싱된 행 리스트에 대해 배치(DB 에서 한방에 조회)로 스캔·상품·주문 상태를 판별하고 박스 리스트를 구성.
    /// </summary>
    private async Task BatchMatchAndBuildAsync(List<OrderRow> rows)
    {
        // 1. Batch Select 대상 수집
        var okeys = rows.Where(r => !string.IsNullOrWhiteSpace(r.Okey)).Select(r => r.Okey).Distinct().ToList();
        // Only non-blank Xkeys are queried. A box whose Xkey is not in the ord result becomes New.
        var xkeys = rows.Select(r => r.Xkey).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();

        // 2. DB Batch 조회 (순차)
        // osan: okey별 {scode, sg1} 일괄 반환
        // sang: scode별 {sname, kug, unit, gc1} 일괄 반환
        // ord:  xkey별 {gu, 고객정보} 일괄 반환
        var osanMap = await BatchSelectOsanAsync(okeys);

        // 3. 각 행에 osan 정보 매칭 + 상품코드·주문상태 결정
        foreach (var r in rows)
        {
            // Rows without an Okey get Ck "X". They skip the osan match and the SelfCode fallback,
            // but still go through the product lookup below.
            if (string.IsNullOrWhiteSpace(r.Okey)) { r.Ck = "X"; continue; }

            // A hit marks the row "U" (existing osan row), otherwise "A". With UseExcelScode off,
            // non-empty osan scode and sg1 replace the values read from the file; with it on, the
            // file values stay.
            if (osanMap.TryGetValue(r.Okey, out var osan))
            {
                r.Ck = "U";
                if (!UseExcelScode)
                {
                    if (!string.IsNullOrEmpty(osan.scode)) r.SCode = osan.scode;
                    if (!string.IsNullOrEmpty(osan.sg1))   r.Gubun = osan.sg1;
                }
            }
            else r.Ck = "A";

            // Still blank after the file and osan, e.g. a new row with no code, so SelfCode is
            // used.
            if (string.IsNullOrWhiteSpace(r.SCode)) r.SCode = r.SelfCode;
        }

        // Non-numeric or non-positive codes become 0 and are dropped: "A12" and "0" are not
        // queried, and "00123" is queried as 123.
        var scodes = rows
            .Select(r => long.TryParse(r.SCode, out var v) ? v : 0L)
            .Where(s => s > 0).Distinct().ToList();
        var sangMap = await BatchSelectSangAsync(scodes);

        foreach (var r in rows)
        {
            // Ignored rows keep whatever ProductStatus they already had.
            if (r.IsIgnored) continue;

            // NoScode covers blank, non-numeric and non-positive codes. A valid number missing
            // from sang gets NoMaster below.
            if (string.IsNullOrWhiteSpace(r.SCode)
                || !long.TryParse(r.SCode, out var sc) || sc <= 0)
            {
                r.ProductStatus = ProductStatus.NoScode;
                continue;
            }

            if (sangMap.TryGetValue(sc, out var info))
            {
                r.SName = info.sname;
                r.Kug = info.kug;
                r.Unit = info.unit;
                // Gubun falls back to sang's gc1 only when neither the file nor osan supplied one.
                if (string.IsNullOrWhiteSpace(r.Gubun)) r.Gubun = info.gc1;
                r.ProductStatus = ProductStatus.Ok;
            }
            else
            {
                r.ProductStatus = ProductStatus.NoMaster;
            }
        }

        // 4. ord 연관 정보 일괄 취득
        var ordMap = await BatchSelectOrdAsync(xkeys);

        // 5. 박스 구성, 헤더 상태 확정(in-memory), 기본 선택
        var newBoxes = new List<OrderBoxModel>();
        // GroupBy keeps the order in which each Xkey first appears and the file order inside a
        // box. Ignored rows are excluded, so a box whose rows are all ignored is not created.
        foreach (var group in rows.Where(r => !r.IsIgnored).GroupBy(r => r.Xkey))
        {
            var box = new OrderBoxModel { Xkey = group.Key };
            foreach (var row in group) box.Items.Add(row);
            
            // Header state is decided from the box's first row only.
            DetermineHeaderStateInMemory(box, ordMap);
            newBoxes.Add(box);
        }

        // 6. 한 번에 갱신
        Boxes.Clear();
        // The list is cleared and refilled only after every lookup has succeeded, so a failed
        // query leaves the previous boxes intact.
        foreach (var b in newBoxes) Boxes.Add(b);
    }

    /// <summary>
    /// Holds one ord row: Gu and the six header fields that DetermineHeaderStateInMemory compares.
    /// </summary>
    private class OrdInfo
    {
        public int Gu { get; init; }
        public string Jname { get; init; } = "";
        public string Jtel { get; init; } = "";
        public string Bname { get; init; } = "";
        public string Btel { get; init; } = "";
        public string Bzip { get; init; } = "";
        public string Bjuso { get; init; } = "";
    }

    /// <summary>
    /// Keys compare ordinally, so okeys differing only in case stay distinct. If the table returns
    /// the same okey twice, the later row overwrites the earlier one.
    /// </summary>
    private static async Task<Dictionary<string, (string scode, string sg1)>> BatchSelectOsanAsync(List<string> okeys)
    {
        var map = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
        // An empty key list returns an empty map without querying.
        if (okeys.Count == 0) return map;

        for (int i = 0; i < okeys.Count; i += OSAN_BATCH_SIZE)
        {
            // Parameter names restart in each chunk. For example, 2500 okeys run as three queries
            // of 1000, 1000 and 500 keys, each named from @p0.
            var chunk = okeys.Skip(i).Take(OSAN_BATCH_SIZE).Select((k, j) => ($"@p{j}", (object)k)).ToArray();
            var inList = string.Join(",", chunk.Select(p => p.Item1));
            try
            {
                // Any query error is rethrown, so it reaches the outer catch of the load or
                // download command.
                var dt = await CalrirenDB.DtAsync($"SELECT okey, scode, sg1 FROM osan WHERE okey IN ({inList})", chunk);
                foreach (DataRow r in dt.Rows)
                    map[Calriren.CalrirenNull(r["okey"])] = (Calriren.CalrirenNull(r["scode"]), Calriren.CalrirenNull(r["sg1"]));
            }
            catch { /* 조회 실패는 호출자에게 전달 */ throw; }
        }
        return map;
    }

    /// <summary>
    /// Codes are longs, so they are joined straight into the SQL: [101, 205] becomes "IN
    /// (101,205)". Up to 2000 codes go in one query.
    /// </summary>
    private static async Task<Dictionary<long, (string sname, string kug, string unit, string gc1)>> BatchSelectSangAsync(List<long> scodes)
    {
        var map = new Dictionary<long, (string, string, string, string)>();
        if (scodes.Count == 0) return map;

        for (int i = 0; i < scodes.Count; i += SANG_BATCH_SIZE)
        {
            var chunk = scodes.Skip(i).Take(SANG_BATCH_SIZE);
            var inList = string.Join(",", chunk);
            try
            {
                var dt = await CalrirenDB.DtAsync($"SELECT scode, sname, kug, unit, gc1 FROM sang WHERE scode IN ({inList})");
                foreach (DataRow r in dt.Rows)
                {
                    // Converted to long so the keys match the long values parsed from the rows'
                    // SCode.
                    long sc = Convert.ToInt64(r["scode"]);
                    map[sc] = (Calriren.CalrirenNull(r["sname"]), Calriren.CalrirenNull(r["kug"]), Calriren.CalrirenNull(r["unit"]), Calriren.CalrirenNull(r["gc1"]));
                }
            }
            catch { /* 조회 실패는 호출자에게 전달 */ throw; }
        }
        return map;
    }

    /// <summary>
    /// Same chunking and parameter naming as the osan lookup, keyed by xkey.
    /// </summary>
    private static async Task<Dictionary<string, OrdInfo>> BatchSelectOrdAsync(List<string> xkeys)
    {
        var map = new Dictionary<string, OrdInfo>(StringComparer.Ordinal);
        if (xkeys.Count == 0) return map;

        for (int i = 0; i < xkeys.Count; i += ORD_BATCH_SIZE)
        {
            var chunk = xkeys.Skip(i).Take(ORD_BATCH_SIZE).Select((k, j) => ($"@p{j}", (object)k)).ToArray();
            var inList = string.Join(",", chunk.Select(p => p.Item1));
            try
            {
                var dt = await CalrirenDB.DtAsync($"SELECT xkey, gu, jname, jtel, bname, btel, bzip, bjuso FROM ord WHERE xkey IN ({inList})", chunk);
                foreach (DataRow r in dt.Rows)
                {
                    // Gu becomes 0 when the column is DBNull; otherwise Convert.ToInt32 converts
                    // it.
                    map[Calriren.CalrirenNull(r["xkey"])] = new OrdInfo
                    {
                        Gu    = Convert.ToInt32(r["gu"] is DBNull ? 0 : r["gu"]),
                        Jname = Calriren.CalrirenNull(r["jname"]),
                        Jtel  = Calriren.CalrirenNull(r["jtel"]),
                        Bname = Calriren.CalrirenNull(r["bname"]),
                        Btel  = Calriren.CalrirenNull(r["btel"]),
                        Bzip  = Calriren.CalrirenNull(r["bzip"]),
                        Bjuso = Calriren.CalrirenNull(r["bjuso"]),
                    };
                }
            }
            catch { /* 조회 실패는 호출자에게 전달 */ throw; }
        }
        return map;
    }

    /// <summary>
    /// A box with no ord row is New: OrdGu -1, selected and expanded. Otherwise the six header
    /// fields are compared. Any difference makes it Mismatch (expanded, not selected); none makes
    /// it Match (collapsed, not selected). Only New boxes start selected.
    /// </summary>
    private static void DetermineHeaderStateInMemory(OrderBoxModel box, Dictionary<string, OrdInfo> ordMap)
    {
        void Cmp(string field, string excel, string db)
        {
            // Both sides are trimmed and null is treated as empty, so "  12345" equals "12345" and
            // null equals "".
            var d = (db ?? "").Trim();
            var e = (excel ?? "").Trim();
            if (e != d)
                box.HeaderDiffs.Add(new HeaderDiff { FieldName = field, ExcelValue = e, DbValue = d });
        }

        if (!ordMap.TryGetValue(box.Xkey, out var info))
        {
            box.HeaderState = OrderHeaderState.New;
            box.OrdGu = -1;
            box.SaveSelected = true;
            box.IsExpanded = true;
            return;
        }

        box.OrdGu = info.Gu;
        // Header fields of the other rows in the box are not compared.
        var row = box.Items.First();

        Cmp("주문자명", row.Jname, info.Jname);
        Cmp("주문자전화", row.Jtel, info.Jtel);
        Cmp("수령인", row.Bname, info.Bname);
        Cmp("수령인전화", row.Btel, info.Btel);
        Cmp("우편번호", row.Bzip, info.Bzip);
        Cmp("수령인주소", row.Bjuso, info.Bjuso);

        if (box.HeaderDiffs.Count > 0)
        {
            box.HeaderState = OrderHeaderState.Mismatch;
            box.SaveSelected = false;
            box.IsExpanded = true;
        }
        else
        {
            box.HeaderState = OrderHeaderState.Match;
            box.SaveSelected = false;
            box.IsExpanded = false;
        }
    }

    private void UpdateCounts()
    {
        TotalBoxes = Boxes.Count;
        SelectedBoxes = Boxes.Count(b => b.SaveSelected);
        NewBoxes = Boxes.Count(b => b.HeaderState == OrderHeaderState.New);
        MatchBoxes = Boxes.Count(b => b.HeaderState == OrderHeaderState.Match);
        MismatchBoxes = Boxes.Count(b => b.HeaderState == OrderHeaderState.Mismatch);
    }

    // ─── 전체 저장 ─────────────────────────────────

    // ✅ 메뉴 권한에 따라 '저장' 버튼 활성/비활성
    private bool CanSaveAllPerm() => _perm?.Has("주문배송.등록") ?? true;

    /// <summary>
    /// The command is disabled without permission. SaveAllAsync repeats the check in case it is
    /// invoked directly.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSaveAllPerm))]
    public async Task SaveAllAsync()
    {
        if (Boxes.Count == 0) { StatusText = "불러온 자료가 없습니다."; return; }

        // ✅ 메뉴 권한 "주문배송.등록" 이 없으면 주문 등록 차단
        if (!(_perm?.Has("주문배송.등록") ?? true)) { MessageBox.Show("주문을 등록할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning);
            StatusText = "권한 없음: 주문 등록";
            return;
        }

        // 쇼핑몰 콤보에서 샵코드(gere_code) 읽기
        if (SelectedMall == null) return;

        // RequireServer writes the refusal status itself.
        if (!RequireServer()) return;

        IsBusy = true;
        SaveProgress = 0;
        int okCnt = 0, errCnt = 0;
        // The shop code is read once, so changing the mall during a save does not affect the boxes
        // still being sent.
        int gereCode = SelectedMall.GereCode; 

        // A snapshot list keeps the set fixed even if selections change while saving. The loop
        // body runs only when it is non-empty, so total is never 0 inside it.
        var selected = Boxes.Where(b => b.SaveSelected).ToList();
        int total = selected.Count;
        int processed = 0;
        try
        {
            foreach (var box in selected)
            {
                // processed is incremented first and the division is integer. Three boxes report
                // 33, 66 and 100.
                int pct = ++processed * 100 / total;
                SaveProgress = pct;
                StatusText = $"전송 중 {processed}/{total} ({pct}%) — {box.Xkey}";

                try
                {
                    // ① TCP ORD 패킷 전송 — 서버가 ord + osan 처리
                    var packet = BuildOrdPacket(box, gereCode);
                    // The Xkey and a fresh completion source are set before sending, so a reply
                    // that arrives straight after SendAsync finds them.
                    // RunContinuationsAsynchronously keeps this loop from resuming on the packet
                    // handler's thread.
                    _pendingXkey = box.Xkey;
                    _pendingTcs = new System.Threading.Tasks.TaskCompletionSource<string>(
                        System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

                    await _tcp!.SendAsync(packet);

                    // 서버 응답 대기 (최대 8초)
                    var timeout = System.Threading.Tasks.Task.Delay(8000);
                    // On a timeout the box counts as an error and the loop stops. Boxes already
                    // sent stay sent, and the rest are not attempted.
                    if (await System.Threading.Tasks.Task.WhenAny(_pendingTcs.Task, timeout) != _pendingTcs.Task)
                    {
                        errCnt++;
                        StatusText = $"⚠️ 서버 응답 시간초과 ({box.Xkey})";
                        break;
                    }

                    // The task has already completed, so this returns at once. "E:dup" yields
                    // "dup" after the two-character prefix is cut.
                    var resultTag = await _pendingTcs.Task;
                    if (resultTag.StartsWith("O:")) { okCnt++; }
                    else
                    {
                        // 서버 오류
                        errCnt++;
                        StatusText = $"❌ 저장 실패 ({box.Xkey}): {resultTag[2..]}";
                    }
                }
                catch (Exception) { errCnt++; }
                finally
                {
                    // Clearing in finally makes OnTcpPacket drop late replies that arrive after a
                    // timeout.
                    _pendingTcs = null; _pendingXkey = "";
                }

                // UI 갱신을 위해 양보
                if (processed < total) await System.Threading.Tasks.Task.Delay(1);
            }

            // errCnt includes a timeout that stopped the loop early.
            StatusText = errCnt == 0
                ? $"✅ {okCnt}박스 저장 완료"
                : $"저장 완료 {okCnt}건 / 실패 {errCnt}건";
        }
        finally
        {
            IsBusy = false;
            SaveProgress = 0;
        }
    }

    // ✅ ORD 프로토콜 패킷 — 서버가 ord + osan 처리

    private string BuildOrdPacket(OrderBoxModel box, int gereCode)
    {
        // The header fields all come from the first row. When BuyAmt is zero, osg sums
        // Round(Su*Tg) over non-ignored rows: 2×1500 plus 1×990.4 gives 3000+990 = 3990, and
        // midpoints round to even (2.5 becomes 2).
        var first      = box.Items.First();
        // Only the Cafe24 sheets give an order total; for the others it is the sum of the line
        // amounts.
        decimal osg = first.BuyAmt != 0 ? first.BuyAmt : box.Items.Where(r => !r.IsIgnored).Sum(r => System.Math.Round(r.Su * r.Tg, 0));
        // sep splits the top-level fields, lineSp separates lines and csep separates values within
        // a line. OnTcpPacket splits replies on the same sep and csep characters.
        const string sep    = "\x11";  // 필드 구분
        const string lineSp = "\x0e";  // 줄 구분
        const string csep   = "\x12";  // 컬럼 구분

        // H 라인: 주문내용(ord) 등록용 SQL — 서버가 수신 후 실행
        var hFields = $"{box.Xkey}{csep}{gereCode}{csep}{_appState.CompanyNo}";

        // The 17 values between "(" and ")" line up with the ord column list. gu is fixed at 1,
        // kgu comes from PayKind, and bgu is 1 only when ShipFee converts to 0 ("3000" gives 0).
        // Null strings are sent empty through V.
        string hInsert =
            $"({csep}{V(box.Xkey)}{csep}1{csep}{V(first.Jdate)}{csep}{V(first.Kdate)}{csep}{ParseKgu(first.PayKind)}"
            + $"{csep}{V(first.Jname)}{csep}{V(first.Jtel)}{csep}{V(first.Bname)}{csep}{V(first.Btel)}"
            + $"{csep}{V(first.Bzip)}{csep}{V(first.Bjuso)}"
            + $"{csep}{osg}{csep}{first.ShipFee}{csep}{(Calriren.CalrirenDec(first.ShipFee) == 0 ? 1 : 0)}"
            + $"{csep}{V(first.Bmsg)}{csep}{V(first.Bno)}{csep}{gereCode}"
            + $"{csep})";

        // storage_no → int 변환 (실패 시 1 기본값)
        int storageCno = int.TryParse(_appState.StorageNo, out var cno) ? cno : 1;

        // D 라인: 상품(osan) 등록용 SQL 목록 — 서버가 수신 후 순서대로 실행
        var ckOrU = (first.Ck == "U") ? "UX" : "AX";
        // Packet layout: ORD, 410, the mode and the header fields, then the ord column list, the
        // ord tuple and the osan column list, each on its own line. The mode comes from the first
        // row only: "U" gives "UX", and anything else, "X" included, gives "AX".
        var sb = new StringBuilder();
        sb.Append("ORD").Append(sep)
          .Append("410").Append(sep)
          .Append(ckOrU).Append(sep)
          .Append(hFields).Append(lineSp)
          .Append("INSERT INTO ord (xkey,gu,jdate,kdate,kgu,jname,jtel,bname,btel,bzip,bjuso,osg,obg1,bgu,bmsg,bno,code)").Append(lineSp)
          .Append(hInsert).Append(lineSp)
          .Append("INSERT INTO osan (ck,okey,xkey,osna,osku,osu,otg,otgem,osc,scode,sg1,cno,obno,ogu1,ogu2,ogu3)");

        // Each non-ignored row adds one 16-value tuple in the order of the osan column list.
        foreach (var row in box.Items)
        {
            if (row.IsIgnored) continue;
            // The line amount is rounded to a whole number, e.g. 3 × 1333.4 = 4000.2 becomes 4000.
            long otgem = (long)System.Math.Round(row.Su * row.Tg, 0);
            // A blank or "0" code and a blank gubun are sent as the text Null, while other empty
            // values are sent as empty strings.
            string scode = string.IsNullOrEmpty(row.SCode) || row.SCode == "0" ? "Null" : row.SCode;
            string gubun = string.IsNullOrEmpty(row.Gubun) ? "Null" : row.Gubun;
            sb.Append(lineSp)
              .Append("(").Append(csep)
              .Append(row.Ck).Append(csep)
              .Append(V(row.Okey)).Append(csep)
              .Append(V(box.Xkey)).Append(csep)
              .Append(V(row.OrderProductName)).Append(csep)
              .Append(V(row.OrderProductSpec)).Append(csep)
              .Append(row.Su).Append(csep)
              .Append(row.Tg).Append(csep)
              .Append(otgem).Append(csep)
              .Append(V(row.MallCode)).Append(csep)
              .Append(scode).Append(csep)
              .Append(gubun).Append(csep)
              .Append(storageCno).Append(csep)
              .Append(V(row.Bno)).Append(csep)
              .Append(V(row.Ogu1)).Append(csep)
              .Append(V(row.Ogu2)).Append(csep)
              .Append(V(row.Ogu3)).Append(csep)
              .Append(")");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Maps null to an empty string so no packet field shows as missing text.
    /// </summary>
    private static string V(string s) => s ?? "";

    // ✅ ORD 서버 응답 수신 처리
    private void OnTcpPacket(string plain)
    {
        // With no save in progress, every reply is ignored.
        if (_pendingTcs == null) return;

        // 형식 (구분자 \x11): ORD | 410 | O | gu␒xkey␒…   (성공)
        //                     ORD | 410 | E | gu | msg    (실패)
        var parts = plain.Split('\x11');
        // Packets with fewer than three fields or another command name are not ORD replies to this
        // screen.
        if (parts.Length < 3 || parts[0] != "ORD") return;
        // A success counts only when the second csep value of the fourth field, e.g. "X100" in
        // "5"+csep+"X100", equals the pending Xkey. Error replies are not checked against the
        // Xkey.
        if (parts[2] == "O" && parts.ElementAtOrDefault(3)?.Split('\x12').ElementAtOrDefault(1) != _pendingXkey) return;

        var flag = parts[2];
        if (flag == "O")
        {
            // TrySetResult does not throw if a duplicate reply arrives after the wait has already
            // completed.
            _pendingTcs.TrySetResult("O:");
        }
        else if (flag == "E")
        {
            // The fifth field carries the server message. Any flag other than O or E leaves the
            // wait pending until the timeout.
            var msg = parts.Length > 4 ? parts[4] : "서버 오류";
            _pendingTcs.TrySetResult("E:" + msg);
        }
    }

    // ✅ 가테웨이(서버) 통신 필수 검증
    private bool RequireServer()
    {
        // A null connection counts as not ready.
        if (_connection?.IsServerReady == true) return true;
        StatusText = "⛔ 서버 미연결 — 저장 불가.";
        return false;
    }

    // ─── Helpers ──────────────────────────────────

    /// <summary>결제방법 코드 → kgu(int) 변환 (T=1, 그 외 0)</summary>
    private static int ParseKgu(string tx) =>
        tx?.Trim() == "T" ? 1 : 0;

    /// <summary>배송 상태 텍스트(발송대기/배송중/배송완료 등) → bgu(int) 변환</summary>
    private static int ParseBgu(string tx)
    {
        // Checks run in order and the first match wins, so text containing both "배송중" and "배송완료"
        // yields 8. Unrecognised text yields 0.
        if (string.IsNullOrEmpty(tx)) return 0;
        if (tx.Contains("배송전") || tx.Contains("발송대기")) return 1;
        if (tx.Contains("배송중")) return 8;
        if (tx.Contains("배송완료")) return 9;
        return 0;
    }

    [RelayCommand]
    public void Clear()
    {
        Boxes.Clear();
        // Recounting after the clear sets every counter back to zero.
        UpdateCounts();
        StatusText = "초기화됨";
    }

    [RelayCommand]
    public void SelectAllSafe()
    {
        // Selects only New boxes and deselects Match and Mismatch ones, the same as the default
        // after loading.
        foreach (var b in Boxes) b.SaveSelected = b.HeaderState == OrderHeaderState.New;
        UpdateCounts();
    }

    [RelayCommand]
    public void DeselectAll()
    {
        // Counters are refreshed right after, so SelectedBoxes drops to zero.
        foreach (var b in Boxes) b.SaveSelected = false;
        UpdateCounts();
    }

    /// <summary>
    /// One client is shared by every download. Its 60-second timeout is what
    /// DownloadFromInternetAsync reports as a receive timeout.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };
}
