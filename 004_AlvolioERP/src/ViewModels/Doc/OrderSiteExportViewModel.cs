/*
 * Drives a staff screen that queries orders joined with their items, store, product and shipping
 * records. Staff check rows, then either write a store's shipment upload as a spreadsheet or CSV,
 * fill tracking numbers into a store's own order sheet, or send them one order at a time over HTTP
 * to a relay. Every path that finishes can flag the chosen shipping records as done (bex=3) and
 * then re-run the query, so the grid and its counts are rebuilt from the database. Server writes
 * go as text packets over a shared TCP client, and each send parks one TaskCompletionSource that
 * the packet handler completes, so only one server request may be waiting at a time. When the
 * server isn't ready, marking done falls back to a direct database update.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Net.Http;
using Microsoft.Win32;
using System.Text;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio;
using Alvolio.ERP.Models;
using Alvolio.ERP.Services;
using Alvolio.ERP.Views.Doc;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class OrderSiteExportViewModel : ObservableObject
{
    private readonly AppState             _appState;
    /// <summary>
    /// Optional. When null, saving is refused, no packet handler is attached, and marking done goes
    /// straight to the database.
    /// </summary>
    private readonly TcpClientService?    _tcp;
    /// <summary>
    /// IsServerReady on this decides between the packet path and the direct database path.
    /// </summary>
    private readonly ConnectionService?   _connection;
    /// <summary>
    /// When null, every permission check passes.
    /// </summary>
    private readonly PermissionService?   _perm;

    /// <summary>
    /// Shared by all instances. A tracking request that runs past 30 seconds throws and is counted
    /// as that order's error.
    /// </summary>
    private static readonly HttpClient _httpSiteExport = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Maps a row's trimmed Bgu4 value to the company code sent to the relay. Keys are ordinal, so
    /// only an exact match counts, and any other value skips the order.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> s_carrierMap =
        new Dictionary<string, string>(StringComparer.Ordinal) { ["8"] = "0039", ["4"] = "0006" };

    // TCP 응답 대기
    private TaskCompletionSource<string>? _pendingTcs;

    // Cafe24 인터넷 회신 (공식 운송장 등록 API, 중계서버 경유)
    private const string Cafe24TrackingBaseUrl = "https://tracking-relay.example/cafe24/send_tracking.php";

    /// <summary>
    /// Code 0 means no store filter in the query and blocks export. Code 31 enables the online
    /// tracking send, and code 34 switches export to filling an existing sheet.
    /// </summary>
    [ObservableProperty] private SiteMallItem? _selectedMall;
    [ObservableProperty] private bool _useShipDate;
    /// <summary>
    /// Switches the date filter from the order date (jdate) to the shipping record date (bdate).
    /// </summary>
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _checkedCount;
    /// <summary>Cafe24 인터넷 회신 진행 중 여부 (버튼 잠금용)</summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(SendTrackingOnlineCommand))] private bool _isTrackingProgress;
    /// <summary>Cafe24 인터넷 회신 진행률 (0~100)</summary>
    [ObservableProperty] private double _trackingProgress;

    /// <summary>
    /// Computed from SelectedMall, so it raises no change event of its own.
    /// </summary>
    public bool IsCafe24 => SelectedMall?.Code == 31;

    /// <summary>
    /// Generated toolkit hook that runs after SelectedMall changes. Without it, bindings to
    /// IsCafe24 would keep their first value.
    /// </summary>
    partial void OnSelectedMallChanged(SiteMallItem? value) => OnPropertyChanged(nameof(IsCafe24));

    // 주문배송창 플로팅 윈도우 (열려 있으면 재사용)
    private OrderManageFloatingWindow?  _floatingWin;
    /// <summary>
    /// Reused together with _floatingWin; the window's Closed handler clears both.
    /// </summary>
    private OrderManageViewModel?       _floatingVm;

    private string _pendingXkey = "";

    /// <summary>
    /// Rebuilt by every search. Export commands read only rows whose IsSelected is true.
    /// </summary>
    public ObservableCollection<OrdSiteRow>  Rows    { get; } = [];
    public ObservableCollection<SiteMallItem> Malls  { get; } = SiteMallItem.All();

    /// <summary>
    /// The first entry matches no case in BuildSearchSql, so with it the keyword adds no condition.
    /// </summary>
    public ObservableCollection<string> SearchFields { get; } =
        ["전체", "주문번호", "주문자명", "주문자전화", "받는자명", "받는자전화", "주소"];

    [ObservableProperty] private string   _selectedField        = "전체";
    [ObservableProperty] private string   _searchText           = "";
    [ObservableProperty] private DateTime _fromDate             = DateTime.Today.AddDays(-3);
    [ObservableProperty] private DateTime _toDate               = DateTime.Today;
    [ObservableProperty] private string   _statusText           = "쇼핑몰을 선택하고 조회 후 엑셀/CSV를 생성합니다.";
    /// <summary>Cafe24 인터넷 회신 진행 텍스트</summary>
    [ObservableProperty] private string   _trackingProgressText = "";

    /// <summary>
    /// Only appState is required; the other services may be absent and each path checks for them.
    /// </summary>
    public OrderSiteExportViewModel(AppState appState, TcpClientService? tcp = null, ConnectionService? connection = null, PermissionService? permissionService = null)
    {
        _appState   = appState;
        _tcp        = tcp;
        _connection = connection;
        _perm       = permissionService;

        if (_tcp != null)
        {
            // Server replies arrive through OnTcpPacket, which completes whatever request is
            // pending.
            _tcp.PacketReceived += OnTcpPacket;
        }

        // Setting the first store runs OnSelectedMallChanged, so IsCafe24 is current before the
        // first search.
        SelectedMall = Malls[0];
    }

    // ── 조회 ─────────────────────────────────────────────────────────────

    [RelayCommand]
    public async Task SearchAsync()
    {
        IsBusy     = true;
        StatusText = "조회 중...";
        try
        {
            // Cleared before the query runs, so a failing query leaves the grid empty and the
            // catch writes the error to StatusText.
            Rows.Clear();
            // The keyword is trimmed and wrapped in % for a contains match. It is always passed,
            // even when BuildSearchSql adds no condition that uses it.
            var dt = await CalrirenDB.DtAsync(BuildSearchSql(), ("@kw", "%" + (SearchText ?? "").Trim() + "%"));

            var noPromo = SelectedMall?.Code == 34;   // 11번가는 처리완료 행도 체크
            foreach (DataRow dr in dt.Rows)
            {
                // A row starts checked when it has a shipping record (no1), has a tracking number,
                // and is not yet done (bex 3); under code 34, done rows are checked too. Example:
                // no1 5, obno set and bex 3 is checked only under code 34, and a row with null no1
                // is never checked.
                Rows.Add(new OrdSiteRow
                {
                    Xkey   = dr.S("xkey"),
                    Bex    = dr.I("bex"),
                    Gcode  = dr.I("code"),
                    Jdate  = dr.S("jdate"),
                    Okey   = dr.S("okey"),
                    Obno   = dr.S("obno"),
                    GName  = dr.S("name"),
                    Jname  = dr.S("jname"),
                    Jtel   = dr.S("jtel"),
                    Bname  = dr.S("bname"),
                    Btel   = dr.S("btel"),
                    Bjuso  = dr.S("bjuso"),
                    Scode  = dr.LongOrNull("scode"),
                    Sname  = dr.S("sname"),
                    Kug    = dr.S("kug"),
                    Osc    = dr.S("osc"),
                    Osna   = dr.S("osna"),
                    Osku   = dr.S("osku"),
                    Ogu1   = dr.S("ogu1"),
                    Ogu2   = dr.S("ogu2"),
                    Ogu3   = dr.S("ogu3"),
                    No1    = dr.IntOrNull("no1"),
                    Bdate  = dr.S("bdate"),
                    Bgu4   = dr.S("bgu4"),
                    Sg1    = dr.S("sg1"),
                    Bsu    = dr.I("bsu"),
                    IsSelected = dr.IntOrNull("no1") != null
                        && !string.IsNullOrEmpty(dr.S("obno"))
                        && (noPromo || dr.I("bex") != 3)
                });
            }
            // Counts are set once here. Checkbox clicks must call RefreshCount to keep
            // CheckedCount in step.
            TotalCount   = Rows.Count;
            CheckedCount = Rows.Count(x => x.IsSelected);
            StatusText   = $"총 {TotalCount}건 조회 (체크 {CheckedCount}건)";
        }
        catch (Exception ex) { StatusText = "조회 오류: " + ex.Message; }
        finally { IsBusy = false; }
    }

    // ── 전체선택/해제 ────────────────────────────────────────────────────

    [RelayCommand]
    public void SelectAll()    { foreach (var r in Rows) r.IsSelected = true;  RefreshCount(); }

    [RelayCommand]
    public void SelectNone()   { foreach (var r in Rows) r.IsSelected = false; RefreshCount(); }

    /// <summary>
    /// Recounts from Rows and rewrites the same status text SearchAsync produces; TotalCount is
    /// left unchanged.
    /// </summary>
    public void RefreshCount()
    {
        CheckedCount = Rows.Count(x => x.IsSelected);
        StatusText   = $"총 {TotalCount}건 조회 (체크 {CheckedCount}건)";
    }

    // ── Cafe24 인터넷 회신 (공식 운송장 등록 API) ─────────────────────────

    private bool CanExportPerm() => _perm?.Has("주문배송.출력") ?? true;
    /// <summary>
    /// CanExecute of the send command. IsTrackingProgress notifies the command, so the button stays
    /// disabled for the whole run.
    /// </summary>
    private bool CanSendTrackingOnline() => !IsTrackingProgress;

    /// <summary>
    /// Cafe24 중계 API를 통해 선택된 주문의 운송장을 Cafe24 관리자에 등록.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSendTrackingOnline))]
    public async Task SendTrackingOnlineAsync()
    {
        if (SelectedMall?.Code != 31) return; // Cafe24만 지원

        // Sends only rows that are checked, have a shipping record and a tracking number, are not
        // yet done, and whose own store code (Gcode) is 31.
        var targets = Rows
            .Where(r => r.IsSelected && r.No1 != null && !string.IsNullOrEmpty(r.Obno) && r.Bex != 3
                        && r.Gcode == 31)
            .ToList();

        if (targets.Count == 0) { StatusText = "CAFE24 회신 대상이 없습니다."; return; }

        // One request per order key. The tracking number and carrier code come from the group's
        // first row, and on success every row of the group is marked done.
        var groups = targets.GroupBy(r => r.Xkey)
            .Select(g => (xkey: g.Key, obno: g.First().Obno, carrierCode: g.First().Bgu4, rows: g.ToList()))
            .ToList();

        // total counts orders, not rows. totalDone and totalSkip add up the relay's own done and
        // skip figures.
        int total = groups.Count, processedCnt = 0, okCnt = 0, carrierSkipCnt = 0, errCnt = 0;
        int totalDone = 0, totalSkip = 0;
        var okRows = new List<OrdSiteRow>();
        var warnMsgs = new List<string>();

        try
        {
            // Set before the loop so the command is locked; the outer finally always clears it.
            IsTrackingProgress = true;
            TrackingProgress = 0;
            TrackingProgressText = $"회신 중 0/{total}";

            foreach (var (xkey, obno, carrierCode, groupRows) in groups)
            {
                try
                {
                    // 1) 택배사코드 → company_number 매핑 체크
                    if (!s_carrierMap.TryGetValue((carrierCode ?? "").Trim(), out var company))
                    {
                        // An unmapped carrier skips the order without a request. continue still
                        // runs the finally, so progress advances.
                        carrierSkipCnt++;
                        warnMsgs.Add($"• {xkey}: 미지원 택배사코드 '{carrierCode}' — 스킵");
                        continue;
                    }

                    // 2) 중계 REST API 호출
                    var url = $"{Cafe24TrackingBaseUrl}"
                        + $"?mode=autoship"
                        + $"&order_id={Uri.EscapeDataString(xkey)}"
                        + $"&tracking={Uri.EscapeDataString(obno)}"
                        + $"&company={company}"
                        + "&fmt=json";

                    StatusText = $"Cafe24 회신 중 — {xkey} ({company}/{obno})...";
                    try
                    {
                        // A network failure or the 30-second timeout throws here. It lands in the
                        // inner catch as this order's error, and the loop goes on.
                        var resp = await _httpSiteExport.GetAsync(url);
                        var body = await resp.Content.ReadAsStringAsync();

                        // ok means the body parsed as JSON with a readable result, not that the
                        // store accepted it. A refusal is counted inside the parse block.
                        bool ok = false;
                        if (resp.IsSuccessStatusCode)
                        {
                            try
                            {
                                using var jdoc = System.Text.Json.JsonDocument.Parse(body);
                                var jroot = jdoc.RootElement;
                                // Success needs an ok property that is boolean true. A non-boolean
                                // ok makes GetBoolean throw, and the empty catch leaves ok false.
                                if (jroot.TryGetProperty("ok", out var jok) && jok.GetBoolean())
                                {
                                    // A missing done or skip count adds zero.
                                    int done = jroot.TryGetProperty("done", out var jdv) ? jdv.GetInt32() : 0;
                                    int skip = jroot.TryGetProperty("skip", out var jsv) ? jsv.GetInt32() : 0;
                                    okCnt++; totalDone += done; totalSkip += skip;
                                    okRows.AddRange(groupRows);
                                }
                                else
                                {
                                    // The error detail, or the whole body if there is none, is cut
                                    // to 100 characters; a 250-character detail keeps its first
                                    // 100.
                                    var detail = jroot.TryGetProperty("detail", out var jed) ? jed.ToString() : body;
                                    errCnt++;
                                    warnMsgs.Add("• " + xkey + ": " + detail[..Math.Min(detail.Length, 100)].Trim());
                                }
                                ok = true;
                            }
                            catch { }
                        }
                        // Reached on a non-success status or on a body that failed to parse. The
                        // body is cut to 80 characters.
                        if (!ok)
                        {
                            errCnt++;
                            warnMsgs.Add("• " + xkey + ": [응답파싱실패] " + body[..Math.Min(body.Length, 80)].Trim());
                        }
                    }
                    catch (Exception ex)
                    {
                        errCnt++;
                        warnMsgs.Add("• " + xkey + ": " + ex.Message);
                    }
                }
                finally
                {
                    // Runs for skipped, failed and sent orders alike. With 4 orders, the second
                    // one finished sets progress to 50.
                    processedCnt++;
                    TrackingProgress = total > 0 ? (processedCnt * 100.0 / total) : 0;
                    TrackingProgressText = $"회신 중 {processedCnt}/{total}";
                }
            }

            // 처리완료(bex=3) 마킹
            if (okRows.Count > 0)
            {
                TrackingProgressText = "완료처리 표시 중...";
                // setBusy false leaves IsBusy alone, because this run is tracked by
                // IsTrackingProgress.
                await MarkBex3Async(okRows, setBusy: false);
            }

            var summary = $"Cafe24 인터넷 회신 — 성공 {okCnt}건 (등록 {totalDone} / 건너뜀 {totalSkip}) / 미지원택배사 스킵 {carrierSkipCnt}건 / 오류 {errCnt}건";
            // A result box appears only when there are warnings, and it uses the warning icon if
            // any error occurred.
            if (warnMsgs.Count > 0)
                MessageBox.Show(summary + "\n\n" + string.Join("\n", warnMsgs),
                    "회신 결과", MessageBoxButton.OK, errCnt > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            StatusText = summary;
            // Re-queries only after a success, so marked rows show their new state. The search's
            // count text then replaces the summary in StatusText.
            if (okCnt > 0) await SearchAsync();
        }
        catch (Exception ex) { StatusText = "회신 오류: " + ex.Message; }
        finally { IsTrackingProgress = false; }
    }

    // ── 운송장번호 저장 (확인버튼) ────────────────────────────────────────

    [RelayCommand(CanExecute = nameof(CanExportPerm))]
    public async Task SaveSelectedAsync(OrdSiteRow? selected)
    {
        // Saves only the row passed in. There is no database fallback: only the server path
        // exists.
        if (selected is null) { StatusText = "선택된 행이 없습니다."; return; }
        if (string.IsNullOrEmpty(selected.Xkey)) { StatusText = "주문번호가 비어있습니다."; return; }
        // Checked again here, with a warning box, besides the command's CanExecute.
        if (!(_perm?.Has("주문배송.출력") ?? true)) { MessageBox.Show("택배 출력(사이트 회신) 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning); StatusText = "권한 없음: 사이트 회신"; return; }

        // Needs both a TCP client and a ready server; otherwise nothing is sent.
        if (_tcp == null || _connection?.IsServerReady != true)
        { StatusText = "서버 미연결 — 저장 불가 (Phase 2 TCP 사용)"; return; }

        // Separator characters used to build packets. The same ones appear in MarkBex3Async, and
        // RS also appears in OnTcpPacket, so changing one means changing all.
        var RS = '\x11'.ToString(); var US = '\x0E'.ToString(); var CAT = '\x12'.ToString();

        IsBusy = true;
        StatusText = $"저장 중 — {selected.Xkey} (no1={selected.No1})...";
        try
        {
            // ord-0109: UOBNO — no1 PK WHERE
            var uOobnoPacket = $"ORD{RS}412{RS}UOBNO{RS}{selected.Xkey}{CAT}{CAT}{selected.No1}{CAT}{selected.Obno}{CAT}{selected.Sg1}{CAT}{US}운송장번호업데이트";
            // A fresh completion source for each request. OnTcpPacket completes it with 'O:', or
            // with 'E:' plus a message.
            _pendingXkey = selected.Xkey;
            // RunContinuationsAsynchronously keeps the code after the await from running inside
            // the TCP client's callback that calls TrySetResult.
            _pendingTcs  = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _tcp.SendAsync(uOobnoPacket);
            // Waits up to 8 seconds. If the delay finishes first, the result is the 'E:' timeout
            // string.
            var resultObno = await Task.WhenAny(_pendingTcs.Task, Task.Delay(8000)) == _pendingTcs.Task
                ? await _pendingTcs.Task : "E:시간초과";
            // Cleared so that OnTcpPacket ignores packets arriving while no request is waiting.
            _pendingTcs = null;
            _pendingXkey = "";

            // [2..] strips the two-character 'E:' prefix before the message is shown. After a
            // failure, the second update is never sent.
            if (!resultObno.StartsWith("O:")) { StatusText = $"⚠ UOBNO 오류: {resultObno[2..]}"; return; }

            // ord-0109: no1 존재인 경우에만 ordbg UPDATE
            if (selected.No1 >= 0)
            {
                // Second step updates the shipping record's obno, bsu and bgu4, keyed by xkey and
                // no1. It runs only for a non-negative No1, because a null No1 makes the >=
                // comparison false.
                var ubPacket = $"ORD{RS}413{RS}UB{RS}{selected.Xkey}{CAT}{selected.No1}{CAT}{US}update ordbg (obno,bsu,bgu4){US}({CAT}{selected.Obno}{CAT}{selected.Bsu}{CAT}{selected.Bgu4}{CAT})";
                _pendingXkey = selected.Xkey;
                _pendingTcs  = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                await _tcp.SendAsync(ubPacket);
                var resultUb = await Task.WhenAny(_pendingTcs.Task, Task.Delay(8000)) == _pendingTcs.Task
                    ? await _pendingTcs.Task : "E:시간초과";
                _pendingTcs = null;
                _pendingXkey = "";

                if (!resultUb.StartsWith("O:")) { StatusText = $"⚠ UB 오류: {resultUb[2..]}"; return; }
            }

            StatusText = $"저장 완료 — {selected.Xkey} (no1={selected.No1})";
        }
        catch (Exception ex) { StatusText = "저장 오류: " + ex.Message; }
        finally { IsBusy = false; }
    }

    // ── 주문배송창 오픈 (행 더블클릭) ─────────────────────────────────────

    [RelayCommand]
    public async Task OpenOrderManageAsync(OrdSiteRow? row)
    {
        // Rows without an order key do nothing.
        if (row == null || string.IsNullOrEmpty(row.Xkey)) return;

        // A new window is built only when none exists or the last one is no longer loaded.
        // Otherwise the open window is reloaded for this order.
        if (_floatingWin == null || !_floatingWin.IsLoaded)
        {
            // GetService may return null, and then no window is created.
            _floatingVm = App.GetService<OrderManageViewModel>();
            if (_floatingVm == null) { StatusText = "OrderManageViewModel 인스턴스 생성 실패"; return; }
            _floatingWin = new OrderManageFloatingWindow
            {
                DataContext = _floatingVm,
                Owner       = System.Windows.Application.Current.MainWindow
            };
            // Clearing both fields on close makes the next call build a fresh window and view
            // model.
            _floatingWin.Closed += (_, _) => { _floatingWin = null; _floatingVm = null; };
            _floatingWin.Show();
        }

        // The window is shown before the load, and the title and focus are set once loading ends.
        await _floatingVm!.LoadAsync(row.Xkey);
        if (_floatingWin == null) return;
        _floatingWin.Title = $"주문배송 — {row.Xkey}";
        _floatingWin.Activate();
    }

    // ── 엑셀 생성 ────────────────────────────────────────────────────────

    [RelayCommand(CanExecute = nameof(CanExportPerm))]
    public async Task ExportXlsxAsync()
    {
        // Store code 0 (nothing selected) stops before anything is written.
        var code = SelectedMall?.Code ?? 0;
        if (!(_perm?.Has("주문배송.출력") ?? true)) { MessageBox.Show("택배 출력(사이트 회신) 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning); StatusText = "권한 없음: 사이트 회신"; return; }
        if (code == 0) { StatusText = "쇼핑몰을 선택하세요."; return; }

        // Code 34 leaves before the checked-row check, because that path fills a file the user
        // picks.
        if (code == 34) { await Export11stAsync(); return; }   // 11번가 = 엑셀 역기입 방식

        // Snapshot of checked rows taken on the UI thread. The background writer and the
        // done-marking both use this same list.
        var targets = Rows.Where(r => r.IsSelected).ToList();
        if (targets.Count == 0) { StatusText = "체크된 항목이 없습니다."; return; }

        var mallName = SelectedMall?.Name ?? "발송완료";
        // Fourteen-digit timestamp down to the second, so exports made in different seconds get
        // distinct suggested names.
        var now2     = DateTime.Now.ToString("yyyyMMddHHmmss");
        var dlg = new SaveFileDialog
        {
            Title    = $"{mallName} 발송완료 엑셀 저장",
            Filter   = "Excel (*.xlsx)|*.xlsx",
            FileName = $"{mallName}_발송완료_{now2}.xlsx"
        };
        // Cancelling the dialog returns before IsBusy is set.
        if (dlg.ShowDialog() != true) return;

        IsBusy     = true;
        StatusText = "엑셀 생성 중...";
        try
        {
            // The workbook is built and saved off the UI thread. A save failure surfaces in the
            // catch as the status message.
            await Task.Run(() =>
            {
                using var wb = new XLWorkbook();
                var ws = wb.Worksheets.Add("발송완료");
                WriteMallSheet(ws, code, targets);
                wb.SaveAs(dlg.FileName);
            });

            // Asked after the file exists, so declining still leaves the file on disk and the rows
            // unchanged.
            var doBex = MessageBox.Show(
                "발송완료 엑셀 생성 완료.\n처리완료(bex=3) 표시를 하시겠습니까?",
                "사이트엑셀생성", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (doBex == MessageBoxResult.Yes)
            {
                // Marks the same snapshot, then re-queries. The search's count text replaces the
                // marking result.
                await MarkBex3Async(targets, setBusy: true);
                await SearchAsync();
            }
            else
            {
                StatusText = "엑셀 저장 완료: " + dlg.FileName;
            }
        }
        catch (Exception ex) { StatusText = "엑셀 생성 오류: " + ex.Message; }
        finally { IsBusy = false; }
    }

    // ── CSV 생성 ─────────────────────────────────────────────────────────

    [RelayCommand(CanExecute = nameof(CanExportPerm))]
    public async Task ExportCsvAsync()
    {
        var code = SelectedMall?.Code ?? 0;
        if (!(_perm?.Has("주문배송.출력") ?? true)) { MessageBox.Show("택배 출력(사이트 회신) 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning); StatusText = "권한 없음: 사이트 회신"; return; }
        if (code == 0) { StatusText = "쇼핑몰을 선택하세요."; return; }
        // Code 34 has no CSV layout; its export fills an existing sheet instead.
        if (code == 34) { StatusText = "11번가는 엑셀 역기입 방식입니다. [엑셀 생성] 버튼을 사용하세요."; return; }

        var targets = Rows.Where(r => r.IsSelected).ToList();
        if (targets.Count == 0) { StatusText = "체크된 항목이 없습니다."; return; }

        var mallName = SelectedMall?.Name ?? "발송완료";
        var now3     = DateTime.Now.ToString("yyyyMMddHHmmss");
        var dlg = new SaveFileDialog
        {
            Title    = $"{mallName} CSV 저장",
            Filter   = "CSV (*.csv)|*.csv",
            FileName = $"{mallName}_발송완료_{now3}.csv"
        };
        if (dlg.ShowDialog() != true) return;

        IsBusy     = true;
        StatusText = "CSV 생성 중...";
        try
        {
            await Task.Run(() =>
            {
                // BuildCsv yields lazily, so the lines are produced inside this background task
                // while WriteAllLines enumerates them.
                var lines = BuildCsv(code, targets);
                // Encoding.UTF8 writes a byte-order mark, so readers can detect UTF-8 for the
                // Korean headers.
                System.IO.File.WriteAllLines(dlg.FileName, lines, Encoding.UTF8);
            });

            var doBex = MessageBox.Show(
                "CSV 생성 완료.\n처리완료(bex=3) 표시를 하시겠습니까?",
                "사이트엑셀생성", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (doBex == MessageBoxResult.Yes)
            {
                await MarkBex3Async(targets, setBusy: true);
                await SearchAsync();
            }
            else
            {
                StatusText = "CSV 저장 완료: " + dlg.FileName;
            }
        }
        catch (Exception ex) { StatusText = "CSV 생성 오류: " + ex.Message; }
        finally { IsBusy = false; }
    }

    // ── 11번가 전용 처리 ─────────────────────────────────────────────────

    private async Task Export11stAsync()
    {
        // 11번가: 원본 주문 파일에 택배사/운송장/배송방법 역기입
        var openDlg = new OpenFileDialog
        {
            Title  = "11번가 주문 엑셀 파일 선택",
            Filter = "Excel (*.xlsx)|*.xlsx"
        };
        // The chosen file is later overwritten in place by wb.Save.
        if (openDlg.ShowDialog() != true) return;

        IsBusy     = true;
        StatusText = "11번가 엑셀 역기입 중...";
        int matched = 0;

        try
        {
            await Task.Run(() =>
            {
                // Only the first worksheet is read.
                using var wb = new XLWorkbook(openDlg.FileName);
                var ws       = wb.Worksheet(1);
                // An empty sheet gives 1, so the loop below never runs.
                var lastRow  = ws.LastRowUsed()?.RowNumber() ?? 1;

                // xkey+Ogu1 조합 인덱스
                var sel = Rows.Where(r => r.IsSelected).ToLookup(
                    r => (r.Xkey.TrimStart('\''), OgU1: r.Ogu1),
                    r => r);

                // Rows 1 and 2 are skipped as headers. Column 4 holds the order number and column
                // 6 the value compared with a checked row's Ogu1. The lookup key trims a leading
                // apostrophe from Xkey, so a stored key 'A1 matches the sheet value A1.
                for (int row = 3; row <= lastRow; row++)
                {
                    var xkey  = ws.Cell(row, 4).GetValue<string>()?.Trim() ?? "";
                    var sg3   = ws.Cell(row, 6).GetValue<string>()?.Trim() ?? "";
                    // A lookup returns an empty sequence for a missing key, so unmatched sheet
                    // rows are skipped without throwing. With duplicate keys, the first checked
                    // row wins.
                    var match = sel[(xkey, sg3)].FirstOrDefault();
                    if (match == null) continue;

                    // Columns 7 to 9 get the carrier code, the tracking number with a leading
                    // apostrophe, and the fixed value 01.
                    ws.Cell(row, 7).SetValue(match.Bgu4);
                    ws.Cell(row, 8).SetValue("'" + match.Obno);
                    ws.Cell(row, 9).SetValue("01");
                    // matched counts filled sheet rows, which can differ from the number of
                    // checked rows.
                    matched++;
                }
                wb.Save();
            });

            var doBex = MessageBox.Show(
                $"11번가 엑셀 역기입 완료 ({matched}건).\n처리완료(bex=3) 표시를 하시겠습니까?",
                "사이트엑셀생성", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (doBex == MessageBoxResult.Yes)
            {
                // Marks every checked row, whether or not it matched a sheet row.
                await MarkBex3Async(Rows.Where(r => r.IsSelected).ToList(), setBusy: true);
                await SearchAsync();
            }
            else
            {
                StatusText = $"11번가 역기입 완료 — {matched}건";
            }
        }
        catch (Exception ex) { StatusText = "11번가 처리 오류: " + ex.Message; }
        finally { IsBusy = false; }
    }

    // ── 쇼핑몰별 엑셀 시트 작성 ──────────────────────────────────────────

    private void WriteMallSheet(IXLWorksheet ws, int code, List<OrdSiteRow> rows)
    {
        // Code 34 never reaches here. Any code without its own layout gets the generic sheet.
        switch (code)
        {
            case 31: WriteCafe24(ws, rows);    break;
            case 32: WriteCoupang(ws, rows);   break;
            case 33: WriteNaver(ws, rows);     break;
            case 35: WriteEbay(ws, rows);      break;
            default: WriteGenericMall(ws, rows); break;
        }
    }

    /// <summary>
    /// Code-31 upload layout: six headed columns and one row per checked item, with the fixed
    /// status 배송완료 in the first column.
    /// </summary>
    private static void WriteCafe24(IXLWorksheet ws, List<OrdSiteRow> rows)
    {
        WriteHdr(ws, "주문처리","주문처리번호","주문번호","상품 주문번호","배송번호","배송 옵션 번호");
        // Data starts on row 2, under the header written by WriteHdr.
        int r = 2;
        foreach (var d in rows)
        {
            ws.Cell(r,1).SetValue("배송완료");
            ws.Cell(r,2).SetValue(d.Ogu1);                      // 주문처리번호
            ws.Cell(r,3).SetValue("'" + d.Xkey);
            ws.Cell(r,4).SetValue("'" + d.Okey);                // 상품 주문번호
            ws.Cell(r,5).SetValue("'" + d.Obno);                // 배송번호
            ws.Cell(r,6).SetValue(d.GName);                     // 배송 옵션 번호
            r++;
        }
        ws.Columns().AdjustToContents();
    }

    /// <summary>
    /// Code-32 layout: headers in columns 1 to 6 and 15, with columns 7 to 14 left empty. It styles
    /// the whole header row instead of using WriteHdr.
    /// </summary>
    private static void WriteCoupang(IXLWorksheet ws, List<OrdSiteRow> rows)
    {
        ws.Cell(1,1).SetValue("번호");ws.Cell(1,2).SetValue("배송관리번호");
        ws.Cell(1,3).SetValue("주문번호");ws.Cell(1,4).SetValue("상품명");
        ws.Cell(1,5).SetValue("배송번호");ws.Cell(1,6).SetValue("배송여부 Y/N");
        ws.Cell(1,15).SetValue("선택ID");
        var hr = ws.Row(1); hr.Style.Font.Bold = true; hr.Style.Fill.BackgroundColor = XLColor.LightSteelBlue;
        // n is the running number written in column 1, starting at 1.
        int r=2, n=1;
        foreach (var d in rows)
        {
            ws.Cell(r,1).SetValue(n++);
            ws.Cell(r,2).SetValue("'" + d.Ogu1);                // 배송관리번호
            ws.Cell(r,3).SetValue("'" + d.Xkey);
            ws.Cell(r,4).SetValue(d.Sname);
            ws.Cell(r,5).SetValue("'" + d.Obno);
            // An empty Ogu2 is written as Y.
            ws.Cell(r,6).SetValue(string.IsNullOrEmpty(d.Ogu2) ? "Y" : d.Ogu2);  // 배송여부
            ws.Cell(r,15).SetValue(d.Ogu3);                     // 선택ID
            r++;
        }
        ws.Columns().AdjustToContents();
    }

    /// <summary>
    /// Code-33 layout writes the tracking number into both column 2 and column 4, matching its
    /// header pair.
    /// </summary>
    private static void WriteNaver(IXLWorksheet ws, List<OrdSiteRow> rows)
    {
        WriteHdr(ws, "상품주문번호","배송번호","배송명","배송번호");
        int r=2;
        foreach (var d in rows)
        {
            ws.Cell(r,1).SetValue("'" + d.Ogu1);    // 상품주문번호
            ws.Cell(r,2).SetValue("'" + d.Obno);    // 배송번호
            ws.Cell(r,3).SetValue(d.GName);          // 배송명
            ws.Cell(r,4).SetValue("'" + d.Obno);    // 배송번호
            r++;
        }
        ws.Columns().AdjustToContents();
    }

    /// <summary>
    /// Code-35 layout with four headed columns.
    /// </summary>
    private static void WriteEbay(IXLWorksheet ws, List<OrdSiteRow> rows)
    {
        WriteHdr(ws, "상품분류ID","주문번호","배송명(상품번호)","배송번호");
        int r=2;
        foreach (var d in rows)
        {
            // When Xkey has a hyphen at index 4, Okey is used as the order number instead. ABCD-12
            // gives Okey, ABC123 gives Xkey, and a null key or one shorter than 5 characters keeps
            // Xkey.
            var ord = d.Xkey?.Length >= 5 && d.Xkey[4] == '-' ? d.Okey : d.Xkey;
            ws.Cell(r,1).SetValue(d.Ogu3);                          // 상품분류ID
            ws.Cell(r,2).SetValue("'" + ord);                       // 주문번호
            ws.Cell(r,3).SetValue(d.GName);                          // 배송명
            ws.Cell(r,4).SetValue("'" + d.Obno);                    // 배송번호
            r++;
        }
        ws.Columns().AdjustToContents();
    }

    /// <summary>
    /// Seventeen headers; the c++ order below must follow them column for column.
    /// </summary>
    private static void WriteGenericMall(IXLWorksheet ws, List<OrdSiteRow> rows)
    {
        WriteHdr(ws,
            "주문번호","배송여부","쇼핑몰","주문일","상품주문번호","운송장번호","배송옵션",
            "주문자","주문자전화","받는분","수령자전화","배송주소","상품코드","상품명","주문1","주문2","주문3");
        int r = 2;
        foreach (var d in rows)
        {
            int c = 1;
            ws.Cell(r, c++).SetValue("'" + d.Xkey);
            ws.Cell(r, c++).SetValue(d.BexLabel);
            ws.Cell(r, c++).SetValue(d.GcodeLabel);
            ws.Cell(r, c++).SetValue(d.Jdate);
            ws.Cell(r, c++).SetValue("'" + d.Okey);
            ws.Cell(r, c++).SetValue("'" + d.Obno);
            ws.Cell(r, c++).SetValue(d.GName);
            ws.Cell(r, c++).SetValue(d.Jname);
            ws.Cell(r, c++).SetValue(d.Jtel);
            ws.Cell(r, c++).SetValue(d.Bname);
            ws.Cell(r, c++).SetValue(d.Btel);
            ws.Cell(r, c++).SetValue(d.Bjuso);
            // A null product code becomes an empty cell.
            ws.Cell(r, c++).SetValue(d.Scode?.ToString() ?? "");
            ws.Cell(r, c++).SetValue(d.Sname);
            ws.Cell(r, c++).SetValue(d.Ogu1);
            ws.Cell(r, c++).SetValue(d.Ogu2);
            ws.Cell(r, c++).SetValue(d.Ogu3);
            r++;
        }
        ws.Columns().AdjustToContents();
    }

    // ── CSV 쇼핑몰별 생성 ─────────────────────────────────────────────────

    private static IEnumerable<string> BuildCsv(int code, List<OrdSiteRow> rows) =>
        code switch
        {
            31 => Cafe24Csv(rows),
            32 => CoupangCsv(rows),
            33 => NaverCsv(rows),
            35 => EbayCsv(rows),
            _  => GenericCsv(rows),
        };

    /// <summary>
    /// Number-like fields are written as ="..." so a spreadsheet opening the file reads them as
    /// text formulas and keeps them as typed.
    /// </summary>
    private static IEnumerable<string> Cafe24Csv(List<OrdSiteRow> rows)
    {
        yield return "주문처리,주문처리번호,주문번호,상품 주문번호,배송번호,배송 옵션 번호";
        foreach (var d in rows)
            yield return $"배송완료,\"{d.Ogu1}\",=\"{d.Xkey}\",=\"{d.Okey}\",=\"{d.Obno}\",\"{d.GName}\"";
    }

    /// <summary>
    /// Code-32 CSV has no header line. The nine commas after column 6 put the selection ID in
    /// column 15, the same place as in the spreadsheet layout.
    /// </summary>
    private static IEnumerable<string> CoupangCsv(List<OrdSiteRow> rows)
    {
        int no = 1;
        foreach (var d in rows)
            yield return $"{no++}" +
                $",=\"{d.Ogu1}\",=\"{d.Xkey}\",\"{d.Sname}\",=\"{d.Obno}\"" +
                $",\"{(string.IsNullOrEmpty(d.Ogu2) ? "Y" : d.Ogu2)}\"" +
                ",,,,,,,,,\"" + d.Ogu3 + "\"";  // 선택ID
    }

    /// <summary>
    /// Same four columns as the code-33 sheet, with the tracking number twice.
    /// </summary>
    private static IEnumerable<string> NaverCsv(List<OrdSiteRow> rows)
    {
        yield return "상품주문번호,배송번호,배송명,배송번호";
        foreach (var d in rows)
            yield return $"=\"{d.Ogu1}\",=\"{d.Obno}\",\"{d.GName}\",=\"{d.Obno}\"";
    }

    /// <summary>
    /// Same four columns as the code-35 sheet.
    /// </summary>
    private static IEnumerable<string> EbayCsv(List<OrdSiteRow> rows)
    {
        yield return "상품분류ID,주문번호,배송명(상품번호),배송번호";
        foreach (var d in rows)
        {
            // Same hyphen-at-index-4 test as WriteEbay; keep the two in step.
            var ord = d.Xkey?.Length >= 5 && d.Xkey[4] == '-' ? d.Okey : d.Xkey;
            yield return $"\"{d.Ogu3}\",=\"{ord}\",\"{d.GName}\",=\"{d.Obno}\"";
        }
    }

    /// <summary>
    /// Keeps twelve of the generic sheet's columns and leaves out the status label, both phone
    /// numbers, the address and the product code.
    /// </summary>
    private static IEnumerable<string> GenericCsv(List<OrdSiteRow> rows)
    {
        yield return "주문번호,쇼핑몰,주문일,상품주문번호,운송장번호,배송옵션,주문자,받는분,상품명,주문1,주문2,주문3";
        foreach (var d in rows)
            yield return $"=\"{d.Xkey}\",\"{d.GcodeLabel}\",\"{d.Jdate}\",=\"{d.Okey}\",=\"{d.Obno}\",\"{d.GName}\"" +
                         $",\"{d.Jname}\",\"{d.Bname}\",\"{d.Sname}\",\"{d.Ogu1}\",\"{d.Ogu2}\",\"{d.Ogu3}\"";
    }

    // ── bex=3 일괄 업데이트 ───────────────────────────────────────────────

    private async Task MarkBex3Async(List<OrdSiteRow> rows, bool setBusy = true)
    {
        // setBusy false leaves IsBusy and the current status text alone.
        if (setBusy) { IsBusy = true; StatusText = "처리완료 표시 중..."; }
        int okCnt = 0, errCnt = 0;
        var RS  = '\x11'.ToString(); var US = '\x0E'.ToString(); var CAT = '\x12'.ToString();
        try
        {
            // ord-0109: no1 없는 행 스킵 — no1 PK WHERE 필수
            var targets = rows.Where(r => r.No1 >= 0 && r.Bex < 3).ToList();

            // Rows without no1, or already at bex 3 or above, were filtered out; a null No1 fails
            // the >= 0 test. Each remaining row gets its own request, one after another.
            foreach (var r in targets)
            {
                // Checked per row, so if the server drops mid-run, later rows take the database
                // path.
                if (_tcp != null && _connection?.IsServerReady == true)
                {
                    // ord-0109: no1 PK WHERE
                    var packet = $"ORD{RS}410{RS}UB{RS}{r.Xkey}{CAT}{r.No1}{CAT}{US}update ordbg (bex){US}({CAT}3{CAT})";
                    _pendingXkey = r.Xkey;
                    _pendingTcs  = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                    await _tcp.SendAsync(packet);

                    // Same 8-second wait as SaveSelectedAsync. A timeout counts one error and the
                    // loop moves to the next row.
                    var r410 = await Task.WhenAny(_pendingTcs.Task, Task.Delay(8000)) == _pendingTcs.Task
                        ? await _pendingTcs.Task : "E:시간초과";
                    _pendingTcs = null; _pendingXkey = "";

                    // On error, the status shows that row's message without the 'E:' prefix. Later
                    // errors overwrite it, and the summary below replaces it.
                    if (r410.StartsWith("O:")) okCnt++;
                    else { errCnt++; StatusText = $"⚠ {r.Xkey} 오류: {r410[2..]}"; }
                }
                else
                {
                    // 직접 DB 연결 폴백 (no1 PK WHERE)
                    await CalrirenDB.ExecuteAsync("UPDATE ordbg SET bex=3 WHERE xkey=@xkey AND no1=@no1",
                        ("@xkey", r.Xkey), ("@no1", r.No1));
                    // The direct update counts as a success once it returns. An exception leaves
                    // the loop and, with no catch here, reaches the caller.
                    okCnt++;
                }
            }
            // Example: 5 rows with one timeout gives 처리완료 표시: 4건 성공, 1건 오류.
            StatusText = $"처리완료 표시: {okCnt}건 성공{(errCnt > 0 ? $", {errCnt}건 오류" : "")}";
        }
        finally { if (setBusy) IsBusy = false; }
    }

    // ── TCP 응답 처리 ─────────────────────────────────────────────────────

    private void OnTcpPacket(string plain)
    {
        // Packets that arrive while no request is waiting are ignored.
        if (_pendingTcs == null) return;
        var RS = '\x11';
        // Fields are split on the same separator used to build packets. Field 0 must be ORD, and
        // field 2 is the result tag.
        var parts = plain.Split(RS);
        if (parts.Length < 3 || parts[0] != "ORD") return;

        var typeTag = parts[2];

        // Only tags O and E complete the wait; any other tag leaves it to time out.
        if (typeTag == "O") { _pendingTcs.TrySetResult("O:"); return; }
        // The error text is field 4 when present, otherwise a fixed server-error message. It gets
        // an 'E:' prefix so callers can slice it off with [2..].
        if (typeTag == "E") { var msg = parts.Length > 4 ? parts[4] : "서버 오류"; _pendingTcs.TrySetResult("E:" + msg); return; }
    }

    // ── SQL 빌드 ──────────────────────────────────────────────────────────

    private string BuildSearchSql()
    {
        // Both dates are formatted yyyy-MM-dd and compared as text.
        var fmtd = FromDate.ToString("yyyy-MM-dd");
        var fmtt = ToDate.ToString("yyyy-MM-dd");
        var mall = SelectedMall?.Code ?? 0;
        // Store code 0 drops the store condition, so every store is listed.
        var mallCond = mall > 0 ? $" AND A.code = {mall}" : "";
        // Ship-date mode filters on the shipping record's bdate, so orders without one drop out.
        // Order-date mode filters on jdate, with time text added to each bound.
        var dateCond = UseShipDate
            ? $"C.bdate BETWEEN '{fmtd}' AND '{fmtt}'"
            : $"A.jdate BETWEEN '{fmtd} 00:00' AND '{fmtt} 99:99'";

        var searchCond = "";
        // Blank search text adds no condition; otherwise the chosen field selects one LIKE on the
        // @kw parameter.
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            searchCond = SelectedField switch
            {
                "주문번호"   => " AND A.xkey LIKE @kw",
                "주문자명"   => " AND A.jname LIKE @kw",
                "주문자전화" => " AND A.jtel LIKE @kw",
                "받는자명"   => " AND A.bname LIKE @kw",
                "받는자전화" => " AND A.btel LIKE @kw",
                "주소"       => " AND A.bjuso LIKE @kw",
                _ => ""
            };
        }

        // The LEFT JOINs keep orders that lack items, a store, a product or shipping rows; those
        // columns come back null, which is why No1 can be null. A shipping record joins on order
        // key, on the item's sg1 as gcode, and on the same obno. Results sort by store code, order
        // key, then item key.
        return
@$"SELECT A.xkey, A.jdate, A.jname, A.jtel, A.bname, A.btel, A.bjuso, A.bmsg, A.bzip,
       A.code, G.name,
       B.okey, B.sg1, B.obno, B.osc, B.osna, B.osku,
       B.ogu1, B.ogu2, B.ogu3,
       S.scode, S.sname, S.kug,
       C.no1, C.bdate, C.bsgem, C.bex, C.bsu, C.bgu1, C.bgu2, C.bgu3, C.bgu4
FROM (ord A LEFT JOIN osan B ON A.xkey = B.xkey)
     LEFT JOIN gere G ON A.code = G.code
     LEFT JOIN sang S ON B.scode = S.scode
     LEFT JOIN ordbg C ON B.xkey = C.xkey AND B.sg1 = C.gcode AND B.obno = C.obno
WHERE {dateCond}
{mallCond}{searchCond}
ORDER BY A.code, A.xkey, B.okey";
    }

    /// <summary>
    /// Writes the headers into row 1 from column 1 onward (c + 1 turns the zero-based index into a
    /// column number), each bold with a light fill.
    /// </summary>
    private static void WriteHdr(IXLWorksheet ws, params string[] headers)
    {
        for (int c = 0; c < headers.Length; c++)
        {
            var cell = ws.Cell(1, c + 1);
            cell.SetValue(headers[c]);
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.LightSteelBlue;
        }
    }
}
