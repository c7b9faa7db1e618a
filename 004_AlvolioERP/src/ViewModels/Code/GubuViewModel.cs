/*
 * Edits one short lookup table at a time, chosen from the catalog's definitions, where each row is
 * a three-digit code plus a name. Reads query CalrirenDB directly, while inserts, updates and
 * deletes are wrapped in an EXEC packet, sent over the TCP service and confirmed by a matching
 * reply. SendAndWaitAsync and OnTcpPacket share _pendingRc and _pendingTcs to pair one outstanding
 * request with its reply. Mode ties the form together: New and row selection set it, Save and
 * Delete read it, and dirty tracking only counts while it is not None, with Loading suppressing
 * marks while code fills the form.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Code;

/// <summary>
/// 구분 관리 — 짧은 구분 테이블 통합 단일 화면.
/// 좌측 탭(테이블 선택)으로 골라 우측 폼+목록으로 C(코드 3자리)/N(이름) 관리.
/// 저장·삭제는 EXEC 패킷 → 서버 MySQL 직접 반영.
/// </summary>
public partial class GubuViewModel : DirtyTrackingViewModel
{
    private readonly TcpClientService _tcp;
    private readonly ConnectionService _connection;
    private readonly AppState _appState;
    private readonly PermissionService? _perm;

    /// <summary>
    /// The initial tab is the catalog's first entry, so the catalog must hold at least one
    /// definition or construction throws.
    /// </summary>
    public IReadOnlyList<GubuDef> Tabs { get; } = GubuCatalog.All;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NameHeader))]
    private GubuDef _selectedTab = GubuCatalog.All[0];

    /// <summary>탭 전환 시 폼·목록 갱신.</summary>
    partial void OnSelectedTabChanged(GubuDef value)
    {
        // Switching tabs discards any unsaved edit without asking, then starts a fire-and-forget
        // load; LoadAsync catches its own failures, so nothing escapes here.
        ResetEditor();
        Rows.Clear();
        RecordCount = 0;
        _ = LoadAsync();
    }

    /// <summary>폼 이름 필드 라벨 (탭별).</summary>
    public string NameHeader => SelectedTab.NameHeader;

    // ── 폼 필드 ──
    [ObservableProperty] private string _code = "";
    [ObservableProperty] private string _name = "";

    // 신규/수정 중 Dirty 추적 필드 — Code(주키라 dirty 표시는 의미 적지만 동일 처리), Name.
    private static readonly HashSet<string> _dirtyFields = new() { "Code", "Name" };

    /// <summary>
    /// Besides the badge properties, Mode re-evaluates DeleteCommand, since deletion is only
    /// possible in Edit mode.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ModeLabel)),
     NotifyPropertyChangedFor(nameof(ModeBrush)),
     NotifyPropertyChangedFor(nameof(ModeBadgeVisibility)),
     NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    private GubuEditMode _mode = GubuEditMode.None;

    /// <summary>기준정보(거래처코드 등)와 동일한 신규/수정 상태 뱃지 텍스트.</summary>
    public string ModeLabel => Mode switch
    {
        GubuEditMode.New => "● 신규 입력중",
        GubuEditMode.Edit => "● 수정중",
        _ => "",
    };

    /// <summary>신규=청색, 수정=주황, 그 외 투명. (기준정보와 동일)</summary>
    public System.Windows.Media.Brush ModeBrush => Mode switch
    {
        GubuEditMode.New => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x19, 0x76, 0xD2)),
        GubuEditMode.Edit => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0x7C, 0x00)),
        _ => System.Windows.Media.Brushes.Transparent,
    };

    /// <summary>신규/수정 입력 중일 때만 표시 (기준정보와 동일).</summary>
    public System.Windows.Visibility ModeBadgeVisibility =>
        Mode == GubuEditMode.None ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

    /// <summary>기준정보와 동일한 자동 Dirty 추적 (폼 필드 모두).</summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // Base notification runs first so bindings update even while Loading; only changes to Code
        // or Name during New or Edit then mark the form dirty, so status, busy or list changes
        // never do.
        base.OnPropertyChanged(e);
        if (Loading) return;
        if (e.PropertyName is null) return;
        if (Mode != GubuEditMode.None && _dirtyFields.Contains(e.PropertyName))
            MarkDirty();
    }

    public ObservableCollection<GubuRow> Rows { get; } = new();

    [ObservableProperty]
    private GubuRow? _selectedRow;

    [ObservableProperty] private string _statusText = "준비";
    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private bool _isBusy;

    // ── RC 응답 대기 ──
    private string _pendingRc = "";
    /// <summary>
    /// Set by SendAndWaitAsync and cleared in its finally; OnTcpPacket completes the task only
    /// while it exists and the reply code equals _pendingRc.
    /// </summary>
    private TaskCompletionSource<string>? _pendingTcs;

    public GubuViewModel(TcpClientService tcp, ConnectionService connection, AppState appState, PermissionService? permissionService = null)
    {
        _tcp = tcp;
        _connection = connection;
        _appState = appState;
        _perm = permissionService;
        // The event delivers every packet the service receives, so OnTcpPacket filters out
        // anything that is not this screen's pending reply.
        _tcp.PacketReceived += OnTcpPacket;
    }

    public async Task LoadAsync()
    {
        // With no permission service injected, `?? true` makes every permission check in this
        // class pass.
        if (!(_perm?.Has("구분.조회") ?? true)) { StatusText = "구분 조회 권한 없음"; return; }
        IsBusy = true;
        try
        {
            // RefreshAsync lets query exceptions propagate; this wrapper adds the permission check
            // and turns failures into status text.
            await RefreshAsync();
            StatusText = $"로드 완료 — {SelectedTab.TabLabel} {RecordCount}건";
        }
        catch (Exception ex)
        {
            StatusText = "❌ 로드 실패: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            var def = SelectedTab;
            // Table and column names come from the selected definition, and ORDER BY keeps the
            // list in code order.
            var dt = await CalrirenDB.DtAsync(
                $"SELECT {def.CodeColumn}, {def.NameColumn} FROM {def.Table} " +
                $"ORDER BY {def.CodeColumn}");
            Rows.Clear();
            foreach (DataRow r in dt.Rows)
            {
                Rows.Add(new GubuRow
                {
                    Gcode = Calriren.CalrirenNull(r[def.CodeColumn]),
                    Gname = Calriren.CalrirenNull(r[def.NameColumn]),
                });
            }
            RecordCount = Rows.Count;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanNewPerm() => _perm?.Has("구분.추가") ?? true;

    [RelayCommand(CanExecute = nameof(CanNewPerm))]
    public void New()
    {
        // Loading wraps the reset so clearing the fields does not mark dirty; Mode and IsDirty are
        // set only after it ends.
        Loading = true;
        try
        {
            Code = ""; Name = "";
        }
        finally { Loading = false; }
        Mode = GubuEditMode.New;
        IsDirty = false;
        StatusText = SelectedTab.TabLabel + " 신규 입력 — 코드(3자리)와 이름을 입력하세요.";
    }

    /// <summary>
    /// The command is enabled if either add or update is permitted; SaveAsync rechecks the exact
    /// permission for the current mode.
    /// </summary>
    private bool CanSavePerm() => (_perm?.Has("구분.추가") ?? true) || (_perm?.Has("구분.수정") ?? true);

    [RelayCommand(CanExecute = nameof(CanSavePerm))]
    public async Task SaveAsync()
    {
        if (!RequireServer()) return;
        if (Mode == GubuEditMode.None) { StatusText = "신규/수정 상태가 아닙니다."; return; }
        var isNew = Mode == GubuEditMode.New;
        if (isNew)
        {
            if (!(_perm?.Has("구분.추가") ?? true))
            {
                StatusText = "구분 추가 권한 없음";
                MessageBox.Show("구분을 추가할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        else if (!(_perm?.Has("구분.수정") ?? true))
        {
            StatusText = "구분 수정 권한 없음";
            MessageBox.Show("구분을 수정할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var def = SelectedTab;
        // Codes are left-padded before validation: "7" becomes "007", " 12 " becomes "012", "1234"
        // stays four long and is rejected, "ab" becomes "0ab" and fails the digit check, and an
        // empty code becomes "000" and passes.
        var code = (Code ?? "").Trim().PadLeft(3, '0');
        if (code.Length != 3 || !code.All(char.IsDigit))
        {
            StatusText = "⚠️ 코드는 3자리 숫자여야 합니다."; return;
        }
        if (string.IsNullOrWhiteSpace(Name))
        {
            StatusText = "⚠️ 이름을 입력하세요."; return;
        }

        string sqlText;
        if (isNew)
        {
            // Duplicates are checked only for new rows, by a separate count query before anything
            // is sent; an update keeps the code and changes only the name.
            var dup = Calriren.CalrirenInt(await CalrirenDB.ScalarAsync(
                $"SELECT COUNT(*) FROM {def.Table} WHERE {def.CodeColumn}={Calriren.CalrirenStr(code)}"));
            if (dup > 0) { StatusText = "⚠️ 이미 존재하는 코드입니다."; return; }
            sqlText = $"INSERT INTO {def.Table} ({def.CodeColumn},{def.NameColumn}) " +
                      $"VALUES ({Calriren.CalrirenStr(code)},{Calriren.CalrirenStr(Name)})";
        }
        else
        {
            // In Edit mode Code was filled from the selected row, so the padded code points at
            // that existing row.
            sqlText = $"UPDATE {def.Table} SET {def.NameColumn}={Calriren.CalrirenStr(Name)} " +
                      $"WHERE {def.CodeColumn}={Calriren.CalrirenStr(code)}";
        }

        // The reply code is built from the operation and the definition key, e.g. key X gives
        // GUBU_A_X for an insert and GUBU_U_X for an update; OnTcpPacket compares replies to this
        // exact string.
        var rc = "GUBU_" + (isNew ? "A_" : "U_") + def.Key;
        var opLabel = def.TabLabel + (isNew ? "-추가" : "-수정");
        var packet = BuildExecPacket(rc, opLabel, def.Table, sqlText);
        // Runs only after an O reply. Reselecting the saved row by code fires OnSelectedRowChanged
        // and returns the form to Edit mode for it; if no row matches, the selection becomes null
        // and the mode stays None.
        await SendAndWaitAsync(packet, rc, opLabel, async () =>
        {
            // 신규/수정 성공 → Dirty 해제 후 목록 갱신, 방금 저장한 Code 의 행 선택
            Mode = GubuEditMode.None;
            IsDirty = false;
            await RefreshAsync();
            SelectedRow = Rows.FirstOrDefault(r => r.Gcode == code);
        });
    }

    private bool CanDelete() => Mode == GubuEditMode.Edit && (_perm?.Has("구분.삭제") ?? true);

    [RelayCommand(CanExecute = nameof(CanDelete))]
    public async Task DeleteAsync()
    {
        if (!RequireServer()) return;
        if (!(_perm?.Has("구분.삭제") ?? true)) { StatusText = "구분 삭제 권한 없음"; MessageBox.Show("구분을 삭제할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        var def = SelectedTab;
        // Unlike SaveAsync the code is not padded here; it normally holds a value taken from a
        // listed row.
        var code = (Code ?? "").Trim();
        if (code.Length == 0) { StatusText = "삭제할 구분이 없습니다."; return; }

        // 참조 카운트 사전검사 — 실제 자료에서 사용 중이면 삭제 차단.
        foreach (var entry in def.RelatedMoves ?? Array.Empty<string>())
        {
            // Each entry is expected as "table:column"; others are skipped. For "T:C" the rows of
            // T whose C equals the code are counted, and any count above zero stops deletion
            // before the confirmation prompt.
            var parts = entry.Split(':');
            if (parts.Length != 2) continue;
            var refTbl = parts[0];
            var refCol = parts[1];
            var used = Calriren.CalrirenInt(await CalrirenDB.ScalarAsync(
                $"SELECT COUNT(*) FROM {refTbl} WHERE {refCol}={Calriren.CalrirenStr(code)}"));
            if (used > 0)
            {
                MessageBox.Show(
                    $"{refTbl}.{refCol} 에 이 구분을 사용하는 자료가 {used}건 있습니다.\n\n" +
                    $"삭제할 수 없습니다. (먼저 해당 자료의 구분을 변경하세요)",
                    "삭제 불가", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // Confirmation comes only after every reference check passes; Cancel returns without
        // sending anything.
        if (MessageBox.Show($"[{code}] {Name}\n\n삭제하시겠습니까?",
            def.TabLabel + " 삭제", MessageBoxButton.OKCancel, MessageBoxImage.Warning)
            != MessageBoxResult.OK) return;

        var sqlText = $"DELETE FROM {def.Table} WHERE {def.CodeColumn}={Calriren.CalrirenStr(code)}";
        var rc = "GUBU_D_" + def.Key;
        var opLabel = def.TabLabel + "-삭제";
        var packet = BuildExecPacket(rc, opLabel, def.Table, sqlText);
        // On success the form is cleared before refreshing, so no row is reselected and the mode
        // stays None.
        await SendAndWaitAsync(packet, rc, opLabel, async () =>
        {
            Mode = GubuEditMode.None;
            IsDirty = false;
            ResetEditor();
            await RefreshAsync();
        });
    }

    private void ResetEditor()
    {
        Loading = true;
        try
        {
            Code = ""; Name = "";
        }
        finally { Loading = false; }
        Mode = GubuEditMode.None;
        IsDirty = false;
    }

    // 목록에서 행 선택 → 폼에 채움 (수정 모드). 폼 채우기는 Loading 으로 Dirty 방지.
    partial void OnSelectedRowChanged(GubuRow? value)
    {
        // A null selection leaves the form and mode as they are.
        if (value is null) return;
        Loading = true;
        try
        {
            Code = value.Gcode;
            Name = value.Gname;
        }
        finally { Loading = false; }
        // Mode is set after Loading ends; the field writes above were suppressed, and Mode itself
        // is not a tracked field, so the form starts clean.
        Mode = GubuEditMode.Edit;
        IsDirty = false;
        StatusText = $"[{value.Gcode}] {value.Gname} — 수정 모드";
    }

    /// <summary>
    /// Header fields are joined by 0x11 and the body ends with a 0x0E, e.g. one statement gives
    /// "EXEC", rc, "A", then eMsg 0x12 logGu 0x0E sql 0x0E.
    /// </summary>
    private string BuildExecPacket(string rc, string eMsg, string logGu, params string[] sqls)
    {
        // 본문: eMsg + 0x12 + logGu + 0x0E + sql1 [+ 0x0E sql2 ...]
        var body = eMsg + "\x12" + logGu;
        foreach (var s in sqls) body += "\x0E" + s;
        return "EXEC" + "\x11" + rc + "\x11" + "A" + "\x11" + body + "\x0E";
    }

    private async Task SendAndWaitAsync(string packet, string rc, string opLabel, Func<Task> onOk)
    {
        IsBusy = true;
        try
        {
            // Pending state is set before sending so that a reply arriving before SendAsync
            // returns is still matched.
            _pendingRc = rc;
            // Asynchronous continuations keep TrySetResult in the packet handler from running the
            // rest of this method inline on the receiving thread.
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            await _tcp.SendAsync(packet);
            StatusText = opLabel + " 요청 전송";

            // After five seconds without a reply the method returns without running onOk; the
            // finally then clears the pending state, so a late reply is ignored.
            var timeout = Task.Delay(5000);
            var finished = await Task.WhenAny(_pendingTcs.Task, timeout);
            if (finished != _pendingTcs.Task)
            {
                StatusText = "⚠️ 서버 응답 시간초과";
                return;
            }

            var result = await _pendingTcs.Task;
            // OnTcpPacket produces either "O:0" or "E:" plus a message; Substring(2) strips that
            // prefix for display.
            if (result.StartsWith("O:"))
            {
                StatusText = "✅ " + opLabel + " 완료";
                await onOk();
            }
            else
            {
                StatusText = "❌ " + result.Substring(2);
            }
        }
        catch (Exception ex)
        {
            StatusText = "❌ " + opLabel + " 실패: " + ex.Message;
        }
        finally
        {
            _pendingTcs = null;
            _pendingRc = "";
            IsBusy = false;
        }
    }

    private void OnTcpPacket(string plain)
    {
        if (_pendingTcs is null) return;
        var parts = plain.Split('\x11');
        // A reply splits on 0x11 into "EXEC", the request code and a kind; for E the message is
        // the fifth field when present. Any other kind leaves the wait running until the timeout.
        if (parts.Length < 3 || parts[0] != "EXEC") return;
        if (parts[1] != _pendingRc) return;

        var kind = parts[2];
        if (kind == "O")
        {
            _pendingTcs.TrySetResult("O:0");
        }
        else if (kind == "E")
        {
            var msg = parts.Length > 4 ? parts[4] : "서버 오류";
            _pendingTcs.TrySetResult("E:" + msg);
        }
    }

    private bool RequireServer()
    {
        // Only save and delete call this gate; loading queries CalrirenDB without checking server
        // readiness.
        if (_connection.IsServerReady) return true;
        StatusText = "⛔ 서버 미연결 — 저장/삭제 불가.";
        return false;
    }
}
