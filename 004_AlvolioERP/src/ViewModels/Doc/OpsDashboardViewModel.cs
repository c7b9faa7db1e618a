/*
 * Gathers everything the operations board shows, and drives its floating editors and panel
 * enlargement. LoadAsync runs six reads one after another, each clearing and refilling one bound
 * collection, while CalendarVm loads its own month; IsBusy and StatusText frame the whole run. Row
 * commands pass an item's keys to one reused editor window per kind, which is created on first use
 * and dropped when it closes. ExpandedPaneIndex is the single state behind the per-panel
 * visibility and expanded flags, which views bind to and change through ToggleExpand.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;
using Alvolio.ERP.Views.Doc;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>상황판 ViewModel — MDI Window에서 DI 주입 (탭 전환에도 데이터 유지)</summary>
public partial class OpsDashboardViewModel : ObservableObject
{
    private readonly AppState                _appState;

    /// <summary>
    /// Set this through the generated ExpandedPaneIndex property, which raises change notices for
    /// every Pane and Splitter property listed. Those are computed getters with no notification of
    /// their own, so writing the field directly would leave the bindings stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Pane0Visible), nameof(Pane0Expanded),
                              nameof(Pane1Visible), nameof(Pane1Expanded),
                              nameof(Pane2Visible), nameof(Pane2Expanded),
                              nameof(Pane3Visible), nameof(Pane3Expanded),
                              nameof(Pane4Visible), nameof(Pane4Expanded),
                              nameof(Pane5Visible), nameof(Pane5Expanded),
                              nameof(SplitterVisible))]
    private int  _expandedPaneIndex = -1;  // -1=전체 표시, 0~5=해당 패널만 크게

    // ── 대기 지시 팝업 창 필드 ───────────────────────────────
    private SerEditorFloatWindow? _serFloat;
    /// <summary>
    /// Set together with _serFloat when a window is created and nulled with it in the Closed
    /// handler, so the pair is non-null only while one order editor is alive and being reused.
    /// </summary>
    private VserEditorViewModel?  _serFloatVm;

    // ── 지시 공지 팝업 창 필드 ───────────────────────────────
    private UmemoEditorFloatWindow? _umemoFloat;
    /// <summary>
    /// Same pairing as the order editor fields: created with _umemoFloat and cleared when that
    /// window closes.
    /// </summary>
    private UmemoViewModel?         _umemoFloatVm;

    // ── 달력 ViewModel (DI 주입, 계산 로직 분리) ───────────
    public CalendarViewModel CalendarVm { get; }

    // ── 컬렉션 ──────────────────────────────────────────────
    public ObservableCollection<OpsNoticeItem> Notices         { get; } = new();
    public ObservableCollection<OpsSerItem>    PendingServices { get; } = new();
    public ObservableCollection<OpsMemoItem>   TodayMemos      { get; } = new();
    public ObservableCollection<OpsSerItem>    TodayServices   { get; } = new();
    public ObservableCollection<OpsSegCountItem> SegCounts     { get; } = new();

    // ── 상태 ────────────────────────────────────────────────
    [ObservableProperty] private bool   _isBusy;
    [ObservableProperty] private string _statusText = "준비";    // CS8618 경고 방지 초기값

    public OpsDashboardViewModel(AppState appState, CalendarViewModel calendarVm)
    {
        _appState  = appState;
        CalendarVm = calendarVm;
    }

    // ── 새로고침 ─────────────────────────────────────────────
    [RelayCommand]
    public async Task Refresh() => await LoadAsync();

    // ── 전체 데이터 조회 ─────────────────────────────────────
    public async Task LoadAsync()
    {
        IsBusy     = true;
        StatusText = "조회 중...";

        try
        {
            // Today's date as yyyy-MM-dd text, bound as @d for both the memo query and the
            // schedule query.
            var today   = DateTime.Today.ToString("yyyy-MM-dd");
            // Bound as @pd so the memo query also returns the current user's personal rows; it is
            // 0 when _appState is null.
            long passdam = _appState != null ? Calriren.CalrirenInt(_appState.UserCode) : 0;

            // ① 전사 공지 (umemo code=0 AND no1=0)
            var dtN = await CalrirenDB.DtAsync(
                "SELECT no1, gu, jek, txt FROM umemo WHERE code=0 AND no1=0");
            // Each section clears its collection only after its own query returns. If a later
            // query throws, sections already loaded show fresh rows and the rest keep what the
            // previous load left.
            Notices.Clear();
            foreach (System.Data.DataRow r in dtN.Rows)
                Notices.Add(new OpsNoticeItem(
                    No1  : Calriren.CalrirenInt(r["no1"]),
                    Gu   : Calriren.CalrirenInt(r["gu"]),
                    Jek  : Calriren.CalrirenNull(r["jek"]),
                    Txt  : Calriren.CalrirenNull(r["txt"])));

            // ② 대기(미완료) 서비스 — gu=1 (최대 30건)
            var dtP = await CalrirenDB.DtAsync(
                @"SELECT S.code,S.no1,S.mday,S.gu,S.jek,G.name AS gname, D.dname, SG.gname AS segname
                    FROM ser S
               LEFT JOIN gere G  ON G.code  = S.code
                      LEFT JOIN dam  D  ON D.dam   = S.dam
                       LEFT JOIN segu SG ON SG.gcode = S.gcode
                   WHERE S.gu = 1
                ORDER BY S.mday ASC LIMIT 30");
            // Rows are ordered by oldest mday first and capped at 30, so the panel shows the 30
            // oldest open orders, not all of them.
            PendingServices.Clear();
            foreach (System.Data.DataRow r in dtP.Rows)
                PendingServices.Add(ToSerItem(r));

            // ③ 오늘 팀공유메모 (gu=0) + 내 개인메모 (code=내UserCode)
            var dtM = await CalrirenDB.DtAsync(
                @"SELECT S.code,S.no1,S.gu,S.jek,S.txt, U.name AS dname
                    FROM umemo S
               LEFT JOIN rbac_users U ON U.user_code = S.code
                   WHERE S.mday = @d
                     AND (S.gu = 0 OR S.code = @pd)
                     AND S.no1 > 0
                ORDER BY S.u_tm",
                ("@d",  today),
                ("@pd", passdam));
            // The no1 > 0 filter keeps notice rows (no1 = 0) out of this list, so a notice never
            // also appears as a memo.
            TodayMemos.Clear();
            foreach (System.Data.DataRow r in dtM.Rows)
                TodayMemos.Add(new OpsMemoItem(
                    Code : Calriren.CalrirenInt(r["code"]),
                    No1  : Calriren.CalrirenInt(r["no1"]),
                    Gu   : Calriren.CalrirenInt(r["gu"]),
                    Jek  : Calriren.CalrirenNull(r["jek"]),
                    Txt  : Calriren.CalrirenNull(r["txt"]),
                    DnameName: Calriren.CalrirenNull(r["dname"])));

            // ④ 오늘 전체 일정
            var dtS = await CalrirenDB.DtAsync(
                @"SELECT S.code,S.no1,S.mday,S.gu,S.jek,G.name AS gname, D.dname, SG.gname AS segname
                    FROM ser S
               LEFT JOIN gere G  ON G.code  = S.code
                      LEFT JOIN dam  D  ON D.dam   = S.dam
                       LEFT JOIN segu SG ON SG.gcode = S.gcode
                   WHERE S.mday = @d
                ORDER BY S.gu, S.no1",
                ("@d", today));
            // Includes rows of every gu value for today, ordered by gu then no1, and reuses
            // ToSerItem because the column list matches the pending query.
            TodayServices.Clear();
            foreach (System.Data.DataRow r in dtS.Rows)
                TodayServices.Add(ToSerItem(r));

            // ⑤ 달력 데이터 조회 (CalendarVm으로 위임)
            await CalendarVm.LoadMonthAsync(DateTime.Today.Year, DateTime.Today.Month);

            // ⑥ 구분별 미완료 건수
            var dtSc = await CalrirenDB.DtAsync(
                @"SELECT G.gcode, G.gname, COUNT(S.no1) AS cnt
                    FROM segu G
               LEFT JOIN ser S ON S.gcode = G.gcode AND S.gu = 1
                GROUP BY G.gcode, G.gname
                ORDER BY cnt DESC");
            // The gu = 1 test sits in the join condition rather than a WHERE, so every category is
            // kept, and COUNT(S.no1) counts only matched rows. For example, a category with no
            // open orders appears with 0 and sorts last.
            SegCounts.Clear();
            foreach (System.Data.DataRow r in dtSc.Rows)
                SegCounts.Add(new OpsSegCountItem(Calriren.CalrirenNull(r["gcode"]), Calriren.CalrirenNull(r["gname"]), Calriren.CalrirenInt(r["cnt"])));

            StatusText = $"갱신: {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex)
        {
            // Any failing query ends the run here; its message replaces the status and nothing is
            // rethrown.
            StatusText = $"조회 오류: {ex.Message}";
        }
        finally
        {
            // Runs on success and on error alike, so the busy flag never stays set after a load.
            IsBusy = false;
        }
    }

    // ── 헬퍼 ────────────────────────────────────────────────
    private static OpsSerItem ToSerItem(System.Data.DataRow r) =>
        new(
            Code    : Calriren.CalrirenInt(r["code"]),
            No1     : Calriren.CalrirenInt(r["no1"]),
            Mday    : Calriren.CalrirenNull(r["mday"]),
            GereName   : Calriren.CalrirenNull(r["gname"]),
            SegName : Calriren.CalrirenNull(r["segname"]),
            Jek     : Calriren.CalrirenNull(r["jek"]),
            DamName   : Calriren.CalrirenNull(r["dname"]),
            Gu      : Calriren.CalrirenInt(r["gu"])
        );

    // ── 전사 공지 우클릭 → 팝업 편집 (2026-04-24) ──────────
    [RelayCommand]
    private async Task EditNotice(OpsNoticeItem? item)
    {
        // 전사 공지: code=0, no1=해당 no1 (userCode=0)
        await OpenUmemoFloatAsync(0, item?.No1 ?? 0);
    }

    // ── 대기 지시 팝업 (2026-04-24) ──────────────────────────

    [RelayCommand]
    private async Task OpenSerFloat(OpsSerItem? item)
    {
        // With no item selected, no window is opened.
        if (item == null) return;
        await OpenSerFloatAsync(item.Code, item.No1);
        // The title is set after the load, and only if the window is still open; a window closed
        // during the await has already nulled this field.
        if (_serFloat != null)
            _serFloat.Title = $"서비스 — [{item.GereName}] {item.Jek}";
    }

    // ── 오늘 메모 팝업 (2026-04-24) ──────────────────────────

    [RelayCommand]
    private async Task OpenMemoFloat(OpsMemoItem? item)
    {
        if (item == null) return;
        await OpenUmemoFloatAsync(item.Code, item.No1);
    }

    // ── 지시 팝업 창 열기 ────────────────────────────────────
    private async Task OpenSerFloatAsync(int code, int no1)
    {
        // A new ViewModel and window are built when none is held or the held window is not loaded;
        // otherwise the open window is reused and only reloaded.
        if (_serFloat == null || !_serFloat.IsLoaded)
        {
            _serFloatVm = App.GetService<VserEditorViewModel>();
            // InitAsync completes before the window is created and shown, so the editor is
            // prepared before it first binds.
            await _serFloatVm.InitAsync();
            _serFloat = new SerEditorFloatWindow
            {
                DataContext = _serFloatVm,
                Owner       = System.Windows.Application.Current.MainWindow
            };
            // Clearing both fields on close makes the next open build a new pair instead of
            // reusing a closed window.
            _serFloat.Closed += (_, _) => { _serFloat = null; _serFloatVm = null; };
            _serFloat.Show();
        }
        // The record loads for both new and reused windows, then Activate brings the editor to the
        // front.
        await _serFloatVm!.LoadAsync(code, no1);
        _serFloat?.Activate();
    }

    // ── 공지 팝업 창 열기 ────────────────────────────────────
    private async Task OpenUmemoFloatAsync(long code, long no1)
    {
        // Same reuse rule as the order editor, except that the memo ViewModel has no init step
        // before the window is shown.
        if (_umemoFloat == null || !_umemoFloat.IsLoaded)
        {
            _umemoFloatVm = App.GetService<UmemoViewModel>();
            _umemoFloat = new UmemoEditorFloatWindow
            {
                DataContext = _umemoFloatVm,
                Owner       = System.Windows.Application.Current.MainWindow
            };
            _umemoFloat.Closed += (_, _) => { _umemoFloat = null; _umemoFloatVm = null; };
            _umemoFloat.Show();
        }
        // code and no1 select the record: EditNotice passes code 0, and memo rows pass their own
        // code.
        await _umemoFloatVm!.LoadRecordAsync(code, no1);
        _umemoFloat?.Activate();
    }

    // ── 패널 확대/축소 ──────────────────────────────────────
    private Visibility PaneVis(int idx) =>
        (_expandedPaneIndex >= 0 && _expandedPaneIndex != idx) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// At index -1 every pane is Visible; at index 2, only Pane2Visible stays Visible and the other
    /// five are Collapsed.
    /// </summary>
    public Visibility Pane0Visible => PaneVis(0);
    public Visibility Pane1Visible => PaneVis(1);
    public Visibility Pane2Visible => PaneVis(2);
    public Visibility Pane3Visible => PaneVis(3);
    public Visibility Pane4Visible => PaneVis(4);
    public Visibility Pane5Visible => PaneVis(5);

    /// <summary>
    /// True only for the enlarged pane. For example, index 4 makes Pane4Expanded true and the rest
    /// false, and all are false at -1.
    /// </summary>
    public bool Pane0Expanded => _expandedPaneIndex == 0;
    public bool Pane1Expanded => _expandedPaneIndex == 1;
    public bool Pane2Expanded => _expandedPaneIndex == 2;
    public bool Pane3Expanded => _expandedPaneIndex == 3;
    public bool Pane4Expanded => _expandedPaneIndex == 4;
    public bool Pane5Expanded => _expandedPaneIndex == 5;

    /// <summary>
    /// The splitter shows only in the full layout, since a single enlarged pane leaves nothing to
    /// split.
    /// </summary>
    public Visibility SplitterVisible =>
        _expandedPaneIndex >= 0 ? Visibility.Collapsed : Visibility.Visible;

    [RelayCommand]
    private void ToggleExpand(string? paneIndexStr)
    {
        // The pane number arrives as command parameter text, and text that does not parse is
        // ignored. Repeating a pane's number restores the full layout: from -1, "3" gives 3, "3"
        // again gives -1, and "1" while at 3 switches straight to 1.
        if (int.TryParse(paneIndexStr, out int idx))
            ExpandedPaneIndex = ExpandedPaneIndex == idx ? -1 : idx;
    }
}
