/*
 * Backs the account and summary-line maintenance screen. The grids read the acco and jeak tables
 * directly through CalrirenDB, but every insert, update and delete is sent as an EXEC packet over
 * TcpClientService, and the screen then waits for the server's reply. Selecting an account row
 * fills the account form and starts a jeak query. Selecting a jeak row fills the summary form.
 * AccoMode and JeakMode record which panel is being edited, and each place that turns one on sets
 * the other to None. Save and delete commands check the connection, permissions and protected
 * codes, park one request in _pendingTcs, and OnTcpPacket completes it when a matching reply
 * arrives. Programmatic form fills run inside Loading so they never count as edits.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels;

namespace Alvolio.ERP.ViewModels.Code
{
    /// <summary>
    /// 적요 관리 — 계정 / 적요 마스터 (acco / jeak).
    ///
    /// 계정·적요 신규/수정/삭제는 EXEC 패킷으로 서버에 전송.
    ///  * 보호 계정(ProtectedCodes) — 수정/삭제 차단.
    ///  * 3자리 코드, 2자리 적요 id 검증.
    /// </summary>
    public partial class AccoViewModel : DirtyTrackingViewModel
    {
        // ─── 편집 모드 ────────────────────────────────────────────────────
        //   AccoMode = None/New/Edit, 계정 패널 활성
        //   JeakMode = None/New/Edit, 적요 패널 활성
        //   한쪽 모드가 켜지면 다른 쪽은 None 으로 해제.
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ModeLabel))]
        [NotifyPropertyChangedFor(nameof(ModeBrush))]
        [NotifyCanExecuteChangedFor(nameof(DeleteAccoCommand))]
        [NotifyCanExecuteChangedFor(nameof(NewJeakCommand))]
        [NotifyPropertyChangedFor(nameof(ModeBadgeVisibility))]
        private AccEditMode _accoMode = AccEditMode.None;

        /// <summary>
        /// Summary-panel edit state. DeleteJeakCommand is re-queried on each change because
        /// CanDeleteJeak depends only on this value.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ModeLabel))]
        [NotifyPropertyChangedFor(nameof(ModeBrush))]
        [NotifyCanExecuteChangedFor(nameof(DeleteJeakCommand))]
        [NotifyPropertyChangedFor(nameof(ModeBadgeVisibility))]
        private AccEditMode _jeakMode = AccEditMode.None;

        /// <summary>
        /// LoadJeakAsync 가 SelectedJeakRow 를 처음 선택(=계정 변경으로 인한 자동 첫 행 선택)
        /// 할 때는 Mode 자동 전환을 막는다. 사용자가 적요 그리드 행을 직접 클릭할 때만 Edit.
        /// </summary>
        private bool _suppressJeakAutoMode;

        // 가장 최근 적요 조회 요청 번호 — 늦게 끝난 이전 조회 결과는 버린다.
        private int _jeakLoadVersion;

        // ─── 상태 표시 ───────────────────────────────────────────────────────
        public string ModeLabel => AccoMode switch
        {
            AccEditMode.New  => "● 계정 신규 입력중",
            AccEditMode.Edit => "● 계정 수정중",
            _ when JeakMode == AccEditMode.New  => "● 적요 신규 입력중",
            _ when JeakMode == AccEditMode.Edit => "● 적요 수정중",
            _ => "",
        };

        /// <summary>
        /// The account mode takes priority, so JeakMode colors the badge only while AccoMode is
        /// None, the same order ModeLabel checks them in. A new brush is created on every read.
        /// </summary>
        public Brush ModeBrush => (AccoMode != AccEditMode.None ? AccoMode : JeakMode) switch
        {
            AccEditMode.New  => new SolidColorBrush(Color.FromRgb(0x19, 0x76, 0xD2)),  // 파랑
            AccEditMode.Edit => new SolidColorBrush(Color.FromRgb(0xF5, 0x7C, 0x00)),  // 주황
            _                => Brushes.Transparent,                                  // 비활성
        };

        /// <summary>
        /// The badge shows while either panel is in New or Edit, and collapses only when both modes
        /// are None.
        /// </summary>
        public Visibility ModeBadgeVisibility =>
            AccoMode != AccEditMode.None || JeakMode != AccEditMode.None
                ? Visibility.Visible
                : Visibility.Collapsed;

        /// <summary>
        /// IsCodeReadOnly is computed from AccoMode but gets no generated notification, so it is
        /// raised here to lock or unlock the code box whenever the account mode changes.
        /// </summary>
        partial void OnAccoModeChanged(AccEditMode value)
        {
            base.OnPropertyChanged(nameof(IsCodeReadOnly));
        }

        /// <summary>
        /// Accounts with these codes cannot be edited, deleted, or have summary lines added or
        /// deleted through NewJeakAsync and DeleteJeakAsync. While Code holds one of them, no
        /// change marks the form dirty.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> ProtectedCodes =
            new() { "001", "006", "100", "102", "110", "120", "200", "202" };

        /// <summary>
        /// Every property change passes through here. After the event is raised normally, this
        /// decides whether the change is a user edit that should set IsDirty.
        /// </summary>
        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Row selection, form resets and id pre-fills wrap their setters in Loading, so those
            // assignments never mark the form dirty.
            if (Loading) return;
            // A null name stands for all properties at once. It cannot match either field set, so
            // it is ignored.
            if (e.PropertyName == null) return;
            // Code is checked after the change has been applied, so typing a protected code into
            // the new-account form also stops further dirty marking.
            if (ProtectedCodes.Contains((Code ?? "").Trim())) return;

            // Dirty 트래킹 대상 속성을 모드에 따라 독립적으로 마크.
            // — Loading 중의 단순 setter 호출은 Loading 플래그가 차단.
            if (AccoMode != AccEditMode.None && _accoDirtyFields.Contains(e.PropertyName))
                MarkDirty();
            // The two checks are independent. An account field counts only while AccoMode is
            // active, and a summary field only while JeakMode is active. For example, editing
            // Jname while only the account panel is in Edit leaves IsDirty unchanged.
            if (JeakMode != AccEditMode.None && _jeakDirtyFields.Contains(e.PropertyName))
                MarkDirty();
        }

        // Dirty 트래킹 대상 속성 — 계정 폼
        static readonly System.Collections.Generic.HashSet<string> _accoDirtyFields = new()
        {
            nameof(Code), nameof(AccName), nameof(Name1),
            nameof(SelectedGubu), nameof(SelectedGubu1), nameof(Gubu2),
        };
        // Dirty 트래킹 대상 속성 — 적요 폼
        static readonly System.Collections.Generic.HashSet<string> _jeakDirtyFields = new()
        {
            nameof(JeakId), nameof(Jname),
        };

        // ─── 계정 폼 ────────────────────────────────────────────────────────
        [ObservableProperty] private string _code = "";
        [ObservableProperty] private string _accName = "";
        [ObservableProperty] private string _name1 = "";
        [ObservableProperty] private int _gubu2 = 1;     // 1=차변 / 2=대변
        /// <summary>
        /// Loaded from the row and written by the insert, but the update in SaveAccoAsync does not
        /// include gubu3, so edits keep the stored value.
        /// </summary>
        [ObservableProperty] private string _gubu3 = "0";

        // 대분류 콤보 (5개)
        public ObservableCollection<GubuItem> GubuItems { get; } = new()
        {
            new GubuItem { Code = 1, Name = "1. 자산" },
            new GubuItem { Code = 2, Name = "2. 부채" },
            new GubuItem { Code = 3, Name = "3. 자본" },
            new GubuItem { Code = 4, Name = "4. 수익" },
            new GubuItem { Code = 5, Name = "5. 비용" },
        };

        // 중분류 콤보 (대분류 변경 시 재구성)
        public ObservableCollection<Gubu1Item> Gubu1Items { get; } = new();

        /// <summary>
        /// A change here rebuilds Gubu1Items through OnSelectedGubuChanged, so the middle-class
        /// selection must be set after this one, as OnSelectedRowChanged and NewAcco do.
        /// </summary>
        [ObservableProperty] private GubuItem? _selectedGubu;
        /// <summary>
        /// SubIndex is zero-based. SaveAccoAsync stores the major code followed by SubIndex+1, so
        /// major 5 with SubIndex 1 gives gubu1 "52".
        /// </summary>
        [ObservableProperty] private Gubu1Item? _selectedGubu1;

        // ─── 적요 폼 ─────────────────────────────────────────────────────────
        [ObservableProperty] private string _jeakId = "";
        [ObservableProperty] private string _jname = "";

        // ─── 그리드 ─────────────────────────────────────────────────────────
        public ObservableCollection<AccoRow> Rows { get; } = new();
        /// <summary>
        /// Holds only the summary lines of the selected account, and is replaced as a whole by each
        /// LoadJeakAsync call.
        /// </summary>
        public ObservableCollection<JeakRow> JeakRows { get; } = new();

        /// <summary>
        /// Setting this fills the account form and loads its summary lines. SaveAccoAsync sets it
        /// after a refresh to reselect the saved code.
        /// </summary>
        [ObservableProperty] private AccoRow? _selectedRow;
        /// <summary>
        /// Set by the user in the grid or by LoadJeakAsync's first-row pick. Only the first case
        /// switches the summary panel into Edit.
        /// </summary>
        [ObservableProperty] private JeakRow? _selectedJeakRow;
        [ObservableProperty] private int _recordCount;
        [ObservableProperty] private int _jeakCount;

        // ─── 상태 ───────────────────────────────────────────────────────────
        [ObservableProperty] private string _statusText = "준비";
        /// <summary>
        /// Set by LoadAsync, RefreshAsync and SendAndWaitAsync. RefreshAsync clears it in its own
        /// finally, so when it is nested inside the other two, IsBusy is already false before the
        /// outer method ends.
        /// </summary>
        [ObservableProperty] private bool _isBusy;

        // ─── 서버 패킷 응답 처리 ────────────────────────────────────────────
        private readonly TcpClientService _tcp;
        /// <summary>
        /// Only IsServerReady is read, by RequireServer before each save or delete is sent.
        /// </summary>
        private readonly ConnectionService _connection;
        private readonly AppState _appState;
        /// <summary>
        /// May be null. Every check is written as Has(...) == false or falls back with ?? true, so
        /// with no permission service all actions are allowed.
        /// </summary>
        private readonly PermissionService? _perm;
        /// <summary>
        /// Holds the request that is currently waiting for a reply. SendAndWaitAsync creates it and
        /// clears it in finally, and OnTcpPacket completes it with a string starting with "O:" or
        /// "E:".
        /// </summary>
        private System.Threading.Tasks.TaskCompletionSource<string>? _pendingTcs;
        /// <summary>
        /// The rc code of the pending request. Replies carrying any other rc are ignored.
        /// </summary>
        private string _pendingRc = "";

        public AccoViewModel(
            TcpClientService tcp, ConnectionService connection, AppState appState,
            PermissionService? permissionService = null)
        {
            _tcp = tcp;
            _connection = connection;
            _appState = appState;
            _perm = permissionService;
            // Every packet the service raises is routed to OnTcpPacket, which looks only for the
            // EXEC reply to the pending request.
            _tcp.PacketReceived += OnTcpPacket;

            // Starts on major class 5. The SelectedGubu assignment below rebuilds the same list
            // again through OnSelectedGubuChanged. Because AccoMode is still None at that point,
            // Gubu2 keeps its default of 1.
            RebuildGubu1Items(5);
            SelectedGubu = GubuItems.First(g => g.Code == 5);
        }

        /// <summary>
        /// Middle-class options depend on the major code, and any code outside 1 to 5 gets the list
        /// for 5. Each item's SubIndex is its position in the list, starting at 0.
        /// </summary>
        private void RebuildGubu1Items(int gubu)
        {
            Gubu1Items.Clear();
            var names = gubu switch
            {
                1 => new[] { "유동자산", "투자와기타자산", "고정자산", "이연자산" },
                2 => new[] { "유동부채", "고정부채", "이연부채" },
                3 => new[] { "자본금", "자본잉여금", "이익잉여금" },
                4 => new[] { "수익", "영업외수익" },
                5 => new[] { "비용", "일반관리비", "영업외비용" },
                _ => new[] { "비용", "일반관리비", "영업외비용" },
            };
            for (int i = 0; i < names.Length; i++)
                Gubu1Items.Add(new Gubu1Item { SubIndex = i, Name = names[i] });
        }

        /// <summary>
        /// Runs on every major-class change, including those made under Loading, so Gubu1Items
        /// always follows SelectedGubu. A null value rebuilds the list for 5.
        /// </summary>
        partial void OnSelectedGubuChanged(GubuItem? value)
        {
            RebuildGubu1Items(value?.Code ?? 5);
            // 편집 중 대분류 변경 시 차변/대변 기본값 — 자산·비용=차변, 부채·자본·수익=대변
            if (value is not null && AccoMode != AccEditMode.None)
            {
                // The debit/credit default is applied only in New or Edit mode, so choosing class
                // 2 sets Gubu2 to 2. When OnSelectedRowChanged sets the class, a previous mode may
                // still be active, but Gubu2 is overwritten from the row right afterwards.
                Gubu2 = value.Code switch
                {
                    1 or 5 => 1,
                    2 or 3 or 4 => 2,
                    _ => Gubu2,
                };
            }
        }

        /// <summary>
        /// Opens the screen. It checks the view permission, then refreshes. Exceptions from
        /// RefreshAsync end up in StatusText here instead of propagating.
        /// </summary>
        public async System.Threading.Tasks.Task LoadAsync()
        {
            // Only an explicit false blocks the load, so a null permission service lets it run.
            if (_perm?.Has("계정.조회") == false) { StatusText = "계정 조회 권한 없음"; return; }
            IsBusy = true;
            try
            {
                await RefreshAsync();
                StatusText = $"로드 완료 — 계정 {RecordCount}건";
            }
            catch (System.Exception ex) { StatusText = "❌ 로드 실패: " + ex.Message; }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Reloads the whole acco table sorted by code. Unlike LoadAsync it catches nothing, so a
        /// query failure reaches the caller.
        /// </summary>
        [RelayCommand]
        public async System.Threading.Tasks.Task RefreshAsync()
        {
            IsBusy = true;
            try
            {
                var dt = await CalrirenDB.DtAsync(
                    "SELECT code, name, name1, gubu, gubu1, gubu2, gubu3 FROM acco ORDER BY code");
                // The grid is rebuilt with new AccoRow objects, so an earlier SelectedRow is no
                // longer in Rows. Callers that need a selection look the row up again by code.
                Rows.Clear();
                foreach (DataRow r in dt.Rows)
                {
                    Rows.Add(new AccoRow
                    {
                        Code  = Calriren.CalrirenNull(r["code"]),
                        Name  = Calriren.CalrirenNull(r["name"]),
                        Name1 = Calriren.CalrirenNull(r["name1"]),
                        Gubu  = Calriren.CalrirenNull(r["gubu"]),
                        Gubu1 = Calriren.CalrirenNull(r["gubu1"]),
                        Gubu2 = Calriren.CalrirenNull(r["gubu2"]),
                        Gubu3 = Calriren.CalrirenNull(r["gubu3"]),
                    });
                }
                RecordCount = Rows.Count;
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Replaces JeakRows with one account's summary lines ordered by id, then selects the first
        /// line without switching the summary panel into Edit. Query failures are shown in
        /// StatusText and not rethrown.
        /// </summary>
        private async System.Threading.Tasks.Task LoadJeakAsync(string accCode)
        {
            // Each call takes a new version number. If another call starts while this one is
            // awaiting the query, this call's result is dropped at the check below.
            var version = ++_jeakLoadVersion;
            try
            {
                var dt = await CalrirenDB.DtAsync(
                    "SELECT code, id, jname FROM jeak WHERE code = " + Calriren.CalrirenStr(accCode) +
                    " ORDER BY code, id");
                // For example, clicking account A and then B starts versions 1 and 2. If A's query
                // finishes last, its version 1 no longer equals 2, and A's rows are discarded.
                if (version != _jeakLoadVersion) return;
                JeakRows.Clear();
                foreach (DataRow r in dt.Rows)
                {
                    JeakRows.Add(new JeakRow
                    {
                        Code  = Calriren.CalrirenNull(r["code"]),
                        Id    = Calriren.CalrirenNull(r["id"]),
                        Jname = Calriren.CalrirenNull(r["jname"]),
                    });
                }
                JeakCount = JeakRows.Count;

                // 첫 번째 적요 자동 선택 — 적요 폼만 채우고 모드 자동 전환은 막는다.
                if (JeakRows.Count > 0)
                {
                    // With the flag set, OnSelectedJeakRowChanged fills JeakId and Jname but
                    // returns before changing modes, so an account stays in Edit after its row is
                    // clicked. The finally clears the flag even if the setter throws.
                    _suppressJeakAutoMode = true;
                    try { SelectedJeakRow = JeakRows[0]; }
                    finally { _suppressJeakAutoMode = false; }
                }
            }
            catch (System.Exception ex) { StatusText = "❌ 적요 조회 실패: " + ex.Message; }
        }

        /// <summary>
        /// Copies the chosen account into the form under Loading, switches to account Edit mode,
        /// and starts the summary query without awaiting it.
        /// </summary>
        partial void OnSelectedRowChanged(AccoRow? value)
        {
            // Deselecting only empties the summary grid. The account form and both modes keep
            // their values.
            if (value is null)
            {
                JeakRows.Clear();
                JeakCount = 0;
                return;
            }

            Loading = true;
            try
            {
                Code = value.Code;
                AccName = value.Name;
                Name1 = value.Name1;
                Gubu3 = value.Gubu3;

                int gubuN = Calriren.CalrirenInt(value.Gubu);
                // Whatever CalrirenInt returns outside 1 to 5 is shown as class 5.
                if (gubuN < 1 || gubuN > 5) gubuN = 5;
                SelectedGubu = GubuItems.First(g => g.Code == gubuN);

                // gubu1 의 마지막 자리 = 중분류 순번(1부터)
                int subIndex = 0;
                var gubu1 = value.Gubu1 ?? "";
                // For example, gubu1 "52" has last digit 2, which gives subIndex 1, the second
                // middle class. A value shorter than two characters or ending in a non-digit
                // leaves subIndex at 0 without a warning.
                if (gubu1.Length >= 2 && int.TryParse(gubu1.Substring(gubu1.Length - 1), out var last))
                    subIndex = last - 1;
                // A digit past the rebuilt list, such as "58" when class 5 has three items, or
                // "50", which gives -1, falls back to the first item and is reported in
                // StatusText.
                if (subIndex < 0 || subIndex >= Gubu1Items.Count)
                {
                    StatusText = "중분류 인덱스 오류 (gubu1=" + value.Gubu1 + "). 첫 번째 항목으로 대체됩니다.";
                    subIndex = 0;
                }
                SelectedGubu1 = Gubu1Items.Count > 0 ? Gubu1Items[subIndex] : null;

                // Any stored value other than 2 is shown as debit (1).
                Gubu2 = Calriren.CalrirenInt(value.Gubu2) == 2 ? 2 : 1;
            }
            finally { Loading = false; }

            // The mode switch and the IsDirty reset come after the fills, so selecting a row
            // always starts a clean Edit session.
            AccoMode = AccEditMode.Edit;
            JeakMode = AccEditMode.None;
            IsDirty = false;
            StatusText = $"[{value.Code}] {value.Name} — 수정 모드";
            // The task is discarded: LoadJeakAsync reports its own errors, and the version counter
            // drops stale results.
            _ = LoadJeakAsync(value.Code);
        }

        partial void OnSelectedJeakRowChanged(JeakRow? value)
        {
            // A null selection, for example when JeakRows is cleared, leaves the summary form as
            // it is.
            if (value is null) return;

            Loading = true;
            try
            {
                JeakId = value.Id;
                Jname = value.Jname;
            }
            finally { Loading = false; }

            // Only a direct user selection reaches the mode switch. LoadJeakAsync's automatic
            // first-row pick stops here.
            if (_suppressJeakAutoMode) return;

            // Turning on summary Edit turns account mode off, which disables DeleteAccoCommand and
            // keeps the account code box locked.
            JeakMode = AccEditMode.Edit;
            AccoMode = AccEditMode.None;
            IsDirty = false;
            StatusText = $"적요 [{value.Code}{value.Id}] {value.Jname} — 수정 모드";
        }

        // ─── 계정 ──────────────────────────────────────────────────────────

        /// <summary>
        /// 계정 신규 입력 — 적요 편집 모드도 함께 해제.
        /// </summary>
        [RelayCommand]
        public void NewAcco()
        {
            // Resets the account form to blank values, class 5 and its first middle class, debit,
            // and gubu3 "0".
            Loading = true;
            try
            {
                Code = "";
                AccName = "";
                Name1 = "";
                // Setting class 5 rebuilds the middle list before the first item is picked. Gubu2
                // is set explicitly because OnSelectedGubuChanged changes it only when a mode is
                // already active.
                SelectedGubu = GubuItems.First(g => g.Code == 5);
                if (Gubu1Items.Count > 0) SelectedGubu1 = Gubu1Items[0];
                Gubu2 = 1;
                Gubu3 = "0";
            }
            finally { Loading = false; }

            // 모드 활성화 — 코드 입력은 신규이므로 활성, 적요 행은 새로 만들 계정 미확정이라 비활성.
            AccoMode = AccEditMode.New;
            // New mode unlocks the code box through IsCodeReadOnly and disables NewJeakCommand
            // until the account has been saved.
            JeakMode = AccEditMode.None;
            IsDirty = false;
            StatusText = "계정 신규 입력 — 코드(3자리) 와 계정명을 입력하세요.";
        }

        [RelayCommand]
        public async System.Threading.Tasks.Task SaveAccoAsync()
        {
            // Guards run in this order: connection, mode, permission for the current mode, then
            // protected code. Only then is the form validated and turned into SQL. The grid
            // changes only after the server replies O.
            if (!RequireServer()) return;
            if (AccoMode == AccEditMode.None)
            {
                StatusText = "계정 신규/수정 상태가 아닙니다.";
                return;
            }
            // 권한 검증 — 신규는 추가 권한, 수정은 수정 권한.
            if (AccoMode == AccEditMode.New)
            {
                if (_perm?.Has("계정.추가") == false)
                {
                    StatusText = "계정 추가 권한 없음";
                    System.Windows.MessageBox.Show("계정을 추가할 권한이 없습니다.", "권한 없음",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
            }
            else if (_perm?.Has("계정.수정") == false)
            {
                StatusText = "계정 수정 권한 없음";
                System.Windows.MessageBox.Show("계정을 수정할 권한이 없습니다.", "권한 없음",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            // Protection applies only to edits. In New mode, an existing code, protected or not,
            // is rejected by the duplicate check below.
            if (AccoMode == AccEditMode.Edit && ProtectedCodes.Contains((Code ?? "").Trim()))
            {
                StatusText = Code + "계정은 수정이 불가능합니다.";
                return;
            }

            var code = (Code ?? "").Trim();
            // The code must be exactly three digits after trimming, so "105" passes while "05" or
            // "1a5" is rejected.
            if (code.Length != 3 || !code.All(char.IsDigit))
            { StatusText = "⚠️ 계정 코드는 3자리 숫자여야 합니다."; return; }
            if (string.IsNullOrWhiteSpace(AccName))
            { StatusText = "⚠️ 계정명을 입력하세요."; return; }
            if (SelectedGubu is null) { StatusText = "⚠️ 대분류를 선택하세요."; return; }
            if (SelectedGubu1 is null) { StatusText = "⚠️ 중분류를 선택하세요."; return; }

            int gubu = SelectedGubu.Code;
            // For example, major 2 with its third middle class (SubIndex 2) gives gubu1 "23".
            string gubu1 = $"{gubu}{SelectedGubu1.SubIndex + 1}";
            // An empty secondary name is saved as a copy of the account name.
            string name1 = string.IsNullOrWhiteSpace(Name1) ? AccName : Name1;

            var sqls = new System.Collections.Generic.List<string>();
            string rc;
            string opLabel;
            if (AccoMode == AccEditMode.New)
            {
                // 중복 코드 검증
                var dup = Calriren.CalrirenInt(await CalrirenDB.ScalarAsync(
                    "SELECT COUNT(*) FROM acco WHERE code = " + Calriren.CalrirenStr(code)));
                // The duplicate count comes from a direct database query and is checked before any
                // packet is built.
                if (dup > 0) { StatusText = "⚠️ 이미 존재하는 코드입니다."; return; }

                sqls.Add($"insert into acco (code,name,name1,gubu,gubu1,gubu2,gubu3) values " +
                         $"({Calriren.CalrirenStr(code)},{Calriren.CalrirenStr(AccName)},{Calriren.CalrirenStr(name1)}," +
                         $"{Calriren.CalrirenStr(gubu.ToString())},{Calriren.CalrirenStr(gubu1)}," +
                         $"{Calriren.CalrirenStr(Gubu2.ToString())},{Calriren.CalrirenStr(Gubu3)})");
                // 계정 등록 시 기본 적요 id=01 을 함께 insert
                sqls.Add($"insert into jeak (code,id,jname,gem) values " +
                         $"({Calriren.CalrirenStr(code)},'01',{Calriren.CalrirenStr(AccName + "-")},0)");
                // A new account goes out as two statements in one packet: the acco row, and a
                // default summary line with id 01 named after the account with a trailing hyphen.
                rc = "ACCO_A";
                opLabel = "계정 추가";
            }
            else
            {
                sqls.Add($"update acco set name={Calriren.CalrirenStr(AccName)},name1={Calriren.CalrirenStr(name1)}," +
                         $"gubu={Calriren.CalrirenStr(gubu.ToString())},gubu1={Calriren.CalrirenStr(gubu1)}," +
                         $"gubu2={Calriren.CalrirenStr(Gubu2.ToString())} where code = {Calriren.CalrirenStr(code)}");
                // The update is keyed on code and changes only the names, classes and debit/credit
                // side.
                rc = "ACCO_U";
                opLabel = "계정 수정";
            }

            var packet = BuildExecPacket(rc, opLabel, "ACCO", sqls.ToArray());
            // Runs only after an O reply. The panel leaves New/Edit, the grid reloads, and the
            // saved code is reselected, which puts it back into Edit through OnSelectedRowChanged
            // and reloads its summary lines.
            await SendAndWaitAsync(packet, rc, opLabel, async () =>
            {
                AccoMode = AccEditMode.None;
                IsDirty = false;
                await RefreshAsync();
                SelectedRow = Rows.FirstOrDefault(r => r.Code == code);
            });
        }

        /// <summary>
        /// Re-queried on every AccoMode change through the attribute on _accoMode, so delete is
        /// offered only while an existing account is being edited.
        /// </summary>
        private bool CanDeleteAcco() => AccoMode == AccEditMode.Edit;

        [RelayCommand(CanExecute = nameof(CanDeleteAcco))]
        public async System.Threading.Tasks.Task DeleteAccoAsync()
        {
            // 권한 재검증 — RelayCommand 가 명령을 도달시킨 뒤의 가드
            if (_perm?.Has("계정.삭제") == false)
            {
                StatusText = "계정 삭제 권한 없음";
                System.Windows.MessageBox.Show("계정을 삭제할 권한이 없습니다.", "권한 없음",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            // The permission is checked before the connection, so a user without the delete
            // permission gets that message even when offline.
            if (!RequireServer()) return;
            var code = (Code ?? "").Trim();
            if (code.Length == 0) { StatusText = "삭제할 계정이 없습니다."; return; }

            // 보호 계정은 삭제 차단.
            if (ProtectedCodes.Contains(code))
            {
                System.Windows.MessageBox.Show(
                    code + " 계정은 보호된 코드로 삭제할 수 없습니다.",
                    "삭제 불가", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Any jepo row with this code blocks the deletion. For example, 3 such rows produce a
            // message showing 3, and nothing is sent.
            var refCount = Calriren.CalrirenInt(await CalrirenDB.ScalarAsync(
                "SELECT COUNT(*) FROM jepo WHERE code = " + Calriren.CalrirenStr(code)));
            if (refCount > 0)
            {
                System.Windows.MessageBox.Show(
                    $"전표에 {refCount}건의 자료가 존재합니다.\n\n삭제할 수 없습니다.",
                    "삭제 불가", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // 최종 확인 — 명시적 Y/N.
            var question = code + "  " + AccName +
                "\n\n계정과 적요를 함께 삭제하시겠습니까?";
            if (System.Windows.MessageBox.Show(question, "계정 삭제",
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning)
                != System.Windows.MessageBoxResult.Yes)
                return;

            var sqls = new[]
            {
                "delete from acco where code = " + Calriren.CalrirenStr(code),
                "delete from jeak where code = " + Calriren.CalrirenStr(code),
            };
            // The account row and all of its summary lines are deleted in one packet, so the
            // server receives both statements together.
            var packet = BuildExecPacket("ACCO_D", "계정 삭제", "ACCO", sqls);
            await SendAndWaitAsync(packet, "ACCO_D", "계정 삭제", async () =>
            {
                AccoMode = AccEditMode.None;
                IsDirty = false;
                // The form is cleared directly because the deleted row no longer exists. Both
                // modes are None here, so these setters do not mark the form dirty.
                Code = AccName = Name1 = "";
                await RefreshAsync();
                JeakRows.Clear();
                JeakCount = 0;
            });
        }

        // ─── 적요 ──────────────────────────────────────────────────────────

        private bool CanNewJeak() => AccoMode != AccEditMode.New && !string.IsNullOrEmpty(Code);

        /// <summary>
        /// Prepares the summary form for a new line with the next free id. Nothing is written until
        /// SaveJeakAsync runs.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanNewJeak))]
        public async System.Threading.Tasks.Task NewJeakAsync()
        {
            // CanNewJeak is re-queried only when AccoMode changes, not when Code changes, so an
            // empty code is checked again here.
            if (string.IsNullOrEmpty(Code)) { StatusText = "계정을 먼저 선택하세요."; return; }
            // 보호 계정은 적요 추가 차단.
            if (ProtectedCodes.Contains((Code ?? "").Trim()))
            {
                StatusText = Code + "계정은 보호된 계정으로 적요 추가가 불가능합니다.";
                return;
            }

            // 다음 id 를 MAX+1 로 미리 계산해 JeakId 폼 필드에 채운다.
            string nextId = "02";
            // If this query fails, the id stays at "02".
            try
            {
                // Only ids starting with a digit count toward the maximum. With ids 01 and 07 the
                // next id is "08". After 99 it becomes "100", which SaveJeakAsync's two-digit
                // check rejects.
                var maxN = Calriren.CalrirenInt(await CalrirenDB.ScalarAsync(
                    "SELECT MAX(CAST(id AS UNSIGNED)) FROM jeak WHERE code = " + Calriren.CalrirenStr(Code) +
                    " AND id REGEXP '^[0-9]+'"));
                nextId = (maxN + 1).ToString("D2");
            }
            catch { /* fallback 02 */ }

            // Filled under Loading so the pre-filled id does not mark the new line dirty before
            // the user types.
            Loading = true;
            try
            {
                JeakId = nextId;
                Jname = "";
            }
            finally { Loading = false; }

            JeakMode = AccEditMode.New;
            AccoMode = AccEditMode.None;
            IsDirty = false;
            StatusText = "적요 신규 입력 — id " + nextId;
        }

        /// <summary>
        /// Follows the same pattern as SaveAccoAsync for summary lines. Adding uses the account add
        /// permission, and editing uses the account edit permission.
        /// </summary>
        [RelayCommand]
        public async System.Threading.Tasks.Task SaveJeakAsync()
        {
            if (!RequireServer()) return;
            if (JeakMode == AccEditMode.None)
            { StatusText = "적요 신규/수정 상태가 아닙니다."; return; }
            if (string.IsNullOrEmpty(Code)) { StatusText = "계정이 선택되지 않았습니다."; return; }
            // 권한 검증 — 적요도 계정 권한 적용.
            if (JeakMode == AccEditMode.New)
            {
                if (_perm?.Has("계정.추가") == false)
                {
                    StatusText = "적요 추가 권한 없음";
                    System.Windows.MessageBox.Show("적요를 추가할 권한이 없습니다.", "권한 없음",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
            }
            else if (_perm?.Has("계정.수정") == false)
            {
                StatusText = "적요 수정 권한 없음";
                System.Windows.MessageBox.Show("적요를 수정할 권한이 없습니다.", "권한 없음",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The id is trimmed and left-padded, so "7" becomes "07". "123" stays three characters
            // and fails the check.
            var jeak = (JeakId ?? "").Trim().PadLeft(2, '0');
            if (jeak.Length != 2 || !jeak.All(char.IsDigit))
            { StatusText = "⚠️ 적요 id 는 2자리 숫자여야 합니다."; return; }
            if (string.IsNullOrWhiteSpace(Jname))
            { StatusText = "⚠️ 적요명을 입력하세요."; return; }

            string[] sqls;
            string rc;
            string opLabel;
            if (JeakMode == AccEditMode.New)
            {
                var dup = Calriren.CalrirenInt(await CalrirenDB.ScalarAsync(
                    "SELECT COUNT(*) FROM jeak WHERE code = " + Calriren.CalrirenStr(Code)
                    + " AND id = " + Calriren.CalrirenStr(jeak)));
                // The duplicate check is per account and id, so the same id may exist under other
                // accounts.
                if (dup > 0) { StatusText = "⚠️ 이미 존재하는 적요 id 입니다."; return; }
                // jeak.gem 은 0 으로 insert.
                sqls = new[]
                {
                    $"insert into jeak (code,id,jname,gem) values " +
                    $"({Calriren.CalrirenStr(Code)},{Calriren.CalrirenStr(jeak)},{Calriren.CalrirenStr(Jname)},0)",
                };
                rc = "JEAK_A";
                opLabel = "적요 추가";
            }
            else
            {
                // In Edit mode only the name changes. The row is located by Code and the id
                // currently in JeakId.
                sqls = new[]
                {
                    $"update jeak set jname={Calriren.CalrirenStr(Jname)} " +
                    $"where code = {Calriren.CalrirenStr(Code)} AND id = {Calriren.CalrirenStr(jeak)}",
                };
                rc = "JEAK_U";
                opLabel = "적요 수정";
            }

            var packet = BuildExecPacket(rc, opLabel, "JEAK", sqls);
            await SendAndWaitAsync(packet, rc, opLabel, async () =>
            {
                JeakMode = AccEditMode.None;
                IsDirty = false;
                // After the reload, LoadJeakAsync has already selected the first line with the
                // flag set. If the saved line is that first line, the assignment below changes
                // nothing and JeakMode stays None. Any other line is set directly, which puts the
                // panel back into Edit.
                await LoadJeakAsync(Code ?? "");
                SelectedJeakRow = JeakRows.FirstOrDefault(j => j.Id == jeak);
            });
        }

        private bool CanDeleteJeak() => JeakMode == AccEditMode.Edit;

        /// <summary>
        /// Uses the same guard order as DeleteJeakAsync's account counterpart. In addition, the id
        /// 1 line, which SaveAccoAsync creates with every new account, cannot be deleted.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanDeleteJeak))]
        public async System.Threading.Tasks.Task DeleteJeakAsync()
        {
            if (_perm?.Has("계정.삭제") == false)
            {
                StatusText = "적요 삭제 권한 없음";
                System.Windows.MessageBox.Show("적요를 삭제할 권한이 없습니다.", "권한 없음",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            if (!RequireServer()) return;
            if (string.IsNullOrEmpty(Code) || string.IsNullOrEmpty(JeakId))
            { StatusText = "삭제할 적요가 없습니다."; return; }
            if (ProtectedCodes.Contains((Code ?? "").Trim()))
            {
                System.Windows.MessageBox.Show(Code + "계정은 보호된 계정으로 적요 삭제가 불가능합니다.",
                    "삭제 불가", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            // The id is compared after CalrirenInt conversion rather than as text.
            if (Calriren.CalrirenInt(JeakId) == 1) { System.Windows.MessageBox.Show("1번 적요는 삭제할 수 없습니다.",
                "삭제 불가", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); return; }

            // Usage is counted per account and id in jepo. Any referencing row blocks the
            // deletion.
            var refCount = Calriren.CalrirenInt(await CalrirenDB.ScalarAsync(
                "SELECT COUNT(*) FROM jepo WHERE code = " + Calriren.CalrirenStr(Code) +
                " AND id = " + Calriren.CalrirenStr(JeakId)));
            if (refCount > 0)
            {
                System.Windows.MessageBox.Show(
                    $"전표에 {refCount}건의 자료가 존재합니다.\n\n삭제할 수 없습니다.",
                    "삭제 불가", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            // 최종 확인 — 항상 묻기 (계정 삭제와 대칭).
            if (System.Windows.MessageBox.Show(
                    $"{Code}{JeakId}  {Jname}\n\n이 적요를 삭제하시겠습니까?",
                    "적요 삭제",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning)
                != System.Windows.MessageBoxResult.Yes)
                return;

            var sql = "delete from jeak where code = " + Calriren.CalrirenStr(Code) + " AND id = " + Calriren.CalrirenStr(JeakId);
            var packet = BuildExecPacket("JEAK_D", "적요 삭제", "JEAK", new[] { sql });
            // After the reload, the first remaining line is auto-selected without entering Edit,
            // so the summary panel stays in None mode.
            await SendAndWaitAsync(packet, "JEAK_D", "적요 삭제", async () =>
            {
                JeakMode = AccEditMode.None;
                IsDirty = false;
                await LoadJeakAsync(Code ?? "");
            });
        }

        // ─── 패킷 송수신 ───────────────────────────────────────────────────

        /// <summary>
        /// TCP 응답 (O/E) 을 기다리는 EXEC 패킷 송수신 — 5초 시간초과.
        /// onOk 는 서버 응답이 O (성공) 일 때만 실행 — 상태 표시 갱신 후에 await 된다.
        /// </summary>
        private async System.Threading.Tasks.Task SendAndWaitAsync(
            string packet, string rc, string opLabel, System.Func<System.Threading.Tasks.Task> onOk)
        {
            IsBusy = true;
            try
            {
                // The pending rc and completion source are set before sending, so a reply that
                // arrives immediately still finds them.
                _pendingRc  = rc;
                // RunContinuationsAsynchronously keeps the rest of this method from running inline
                // on the thread that raises PacketReceived when OnTcpPacket completes the task.
                _pendingTcs = new System.Threading.Tasks.TaskCompletionSource<string>(
                    System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

                await _tcp.SendAsync(packet);
                StatusText = opLabel + " 요청 전송";

                // A 5-second timer races the reply. On timeout the request is abandoned and onOk
                // never runs. A reply that arrives later finds _pendingTcs null and is dropped.
                var timeout = System.Threading.Tasks.Task.Delay(5000);
                if (await System.Threading.Tasks.Task.WhenAny(_pendingTcs.Task, timeout) != _pendingTcs.Task)
                {
                    StatusText = "⚠️ 서버 응답 시간초과";
                    return;
                }
                var result = await _pendingTcs.Task;
                // "O:0" means success. For an "E:" result, the text after the two-character prefix
                // is shown, so "E:xyz" shows "xyz".
                if (result.StartsWith("O:"))
                {
                    StatusText = "✅ " + opLabel + " 완료";
                    // An exception thrown by onOk is caught below and shown with this operation's
                    // failure text.
                    await onOk();
                }
                else
                {
                    StatusText = "❌ " + result.Substring(2);
                }
            }
            catch (System.Exception ex) { StatusText = "❌ " + opLabel + " 실패: " + ex.Message; }
            finally
            {
                // Cleared on every exit path, so OnTcpPacket ignores all packets until the next
                // request starts.
                _pendingTcs = null;
                _pendingRc = "";
                IsBusy = false;
            }
        }

        /// <summary>
        /// Runs for every packet from the TCP service. A reply is accepted only when a request is
        /// pending, the packet splits on U+0011 into at least three fields, the first field is
        /// EXEC, and the second equals the pending rc.
        /// </summary>
        private void OnTcpPacket(string plain)
        {
            if (_pendingTcs is null) return;
            var parts = plain.Split('\u0011');
            if (parts.Length < 3 || parts[0] != "EXEC") return;
            if (parts[1] != _pendingRc) return;
            var status = parts[2];
            // Status O completes with "O:0". For E, field index 4 becomes the message, or a fixed
            // server-error text when fewer than five fields arrive. Any other status is ignored,
            // and the wait ends by timeout.
            if (status == "O") _pendingTcs.TrySetResult("O:0");
            else if (status == "E")
            {
                var msg = parts.Length > 4 ? parts[4] : "서버 오류";
                // TrySetResult lets a second matching reply for the same request be ignored
                // instead of throwing.
                _pendingTcs.TrySetResult("E:" + msg);
            }
        }

        /// <summary>
        /// EXEC 패킷 조립 — rc 코드, 작업명, 로그 구분, SQL 목록.
        /// </summary>
        private string BuildExecPacket(string rc, string eMsg, string logGu, params string[] sqls)
        {
            // EXEC␑rc␑A␑eMsg␒logGu␎sql1␎sql2...␎
            var op = eMsg + "\u0012" + logGu;
            // Each statement is prefixed with U+000E, and one more U+000E closes the list. For
            // example, label L, log group G and one statement S give EXEC, rc and A separated by
            // U+0011, then L, U+0012, G, U+000E, S, U+000E.
            foreach (var s in sqls) op += "\u000E" + s;
            return "EXEC\u0011" + rc + "\u0011A\u0011" + op + "\u000E";
        }

        // ─── 폼 상태 도우미 ────────────────────────────────────────────────
        public bool IsCodeReadOnly => AccoMode != AccEditMode.New;
        /// <summary>
        /// These flags query the permission service each time they are read and raise no change
        /// notifications. With no service, each one is true.
        /// </summary>
        public bool CanNew    => _perm?.Has("계정.추가") ?? true;
        // 추가 또는 수정 권한 중 하나라도 있으면 저장 가능.
        public bool CanSave   => (_perm?.Has("계정.추가") == true ? true : (_perm?.Has("계정.수정") ?? true));
        public bool CanDelete => _perm?.Has("계정.삭제") ?? true;
        public bool CanPrint  => _perm?.Has("계정.인쇄") ?? true;

        /// <summary>
        /// 저장/삭제는 서버를 타는 작업이므로 미연결 상태면 거부 —
        /// 응답 시간초과를 기다리지 않고 사용자에게 즉시 알림.
        /// </summary>
        private bool RequireServer()
        {
            // Only IsServerReady is consulted. When it is false, the caller stops before any
            // validation, query or packet.
            if (_connection.IsServerReady) return true;
            StatusText = "⛔ 서버 미연결 — 저장/삭제 불가.";
            return false;
        }
    }
}
