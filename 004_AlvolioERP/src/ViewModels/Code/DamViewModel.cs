/*
 * Keeps an edit form over rows of the dam table. It lists and searches rows straight from the
 * database, but sends inserts, updates and deletes as SQL text over the TCP service and waits for
 * the server's reply. Selecting a row fills the form in Edit mode, and NewAsync fills it with the
 * next number in New mode. SaveAsync and DeleteAsync then build an EXEC packet and hand it to
 * SendAndWaitAsync, which parks one pending TaskCompletionSource that OnTcpPacket completes when a
 * reply with the same request code arrives. A missing PermissionService makes every permission
 * check pass.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio;

namespace Alvolio.ERP.ViewModels.Code
{

    public partial class DamViewModel : Services.DirtyTrackingViewModel
    {
        /// <summary>
        /// Drives the badge properties and Delete's CanExecute; while it is None, OnPropertyChanged
        /// marks nothing dirty.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ModeLabel),
            nameof(ModeBrush), nameof(ModeBadgeVisibility)),
         NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
        private DamEditMode _mode = DamEditMode.None;

        private readonly TcpClientService _tcp;
        private readonly Services.ConnectionService _connection;
        private readonly Services.AppState _appState;
        /// <summary>
        /// Optional; every check reads it with ?? true, so without a service all actions are
        /// allowed.
        /// </summary>
        private readonly Services.PermissionService? _perm;

        // SearchMode 0=번호, 1=이름
        [ObservableProperty] private int _searchMode = 0;

        /// <summary>
        /// Code holds the row number as text and is parsed with CalrirenInt on save and delete.
        /// </summary>
        [ObservableProperty] private string _code = "";
        [ObservableProperty] private string _dname = "";
        [ObservableProperty] private string _djumu = "";
        [ObservableProperty] private string _dtel = "";
        [ObservableProperty] private string _dhtel = "";
        [ObservableProperty] private string _djuso = "";
        [ObservableProperty] private string _dupn = "";
        [ObservableProperty] private string _dbg = "";
        [ObservableProperty] private string _searchText = "";

        /// <summary>
        /// Refilled in place by RefreshAsync, so bindings keep the same collection instance.
        /// </summary>
        public ObservableCollection<DamRow> Rows { get; } = new();
        [ObservableProperty]
        private DamRow? _selectedRow;
        [ObservableProperty] private string _statusText = "준비";
        [ObservableProperty] private int _recordCount;
        [ObservableProperty] private bool _isBusy;

        /// <summary>
        /// Set by NewAsync and cleared by a successful save or a row selection; it chooses insert
        /// versus update and which permission SaveAsync checks.
        /// </summary>
        private bool _isNewMode;
        /// <summary>
        /// Request code and completion source of the single in-flight EXEC request; set by
        /// SendAndWaitAsync and cleared in its finally.
        /// </summary>
        private string _pendingRc = "";
        private System.Threading.Tasks.TaskCompletionSource<string>? _pendingTcs;

        public string ModeLabel => Mode switch
        {
            DamEditMode.New  => "● 신규 입력중",
            DamEditMode.Edit => "● 수정중",
            _                => ""
        };

        /// <summary>
        /// Builds a new brush on each read: blue for New, orange for Edit, transparent otherwise.
        /// </summary>
        public Brush ModeBrush => Mode switch
        {
            DamEditMode.New  => new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x19, 0x76, 0xD2)),
            DamEditMode.Edit => new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0x7C, 0x00)),
            _                => Brushes.Transparent
        };

        public Visibility ModeBadgeVisibility =>
            Mode != DamEditMode.None ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The base call runs first so bindings are always notified; the Loading guard keeps the
        /// programmatic fills in NewAsync and OnSelectedRowChanged from marking the form dirty, so
        /// only edits made in New or Edit mode reach MarkDirty.
        /// </summary>
        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (Loading) return;
            if (Mode == DamEditMode.None) return;
            if (e.PropertyName is not null && _dirtyFields.Contains(e.PropertyName))
                MarkDirty();
        }

        /// <summary>
        /// The eight editable fields; SearchText, StatusText and the other properties never mark
        /// the form dirty.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _dirtyFields = new()
        {
            nameof(Code), nameof(Dname), nameof(Djumu), nameof(Dtel),
            nameof(Dhtel), nameof(Djuso), nameof(Dupn), nameof(Dbg),
        };

        public DamViewModel(
            TcpClientService                  tcp,
            Services.ConnectionService        connection,
            Services.AppState                 appState,
            Services.PermissionService?       permissionService = null)
        {
            _tcp        = tcp;
            _connection = connection;
            _appState   = appState;
            _perm       = permissionService;

            // OnTcpPacket ignores every packet unless a request is pending.
            _tcp.PacketReceived += OnTcpPacket;
        }

        public async Task LoadAsync()
        {
            // With no permission service, the null result falls back to true and loading proceeds.
            if (!(_perm?.Has("담당자.조회") ?? true))
            {
                StatusText = "담당자 조회 권한 없음";
                return;
            }
            IsBusy = true;
            try
            {
                await RefreshAsync();
                StatusText = $"로드 완료 — {RecordCount}건";
            }
            catch (Exception ex) { StatusText = "❌ 로드 실패: " + ex.Message; }
            finally { IsBusy = false; }
        }

        [RelayCommand]
        public async Task RefreshAsync()
        {
            IsBusy = true;
            try
            {
                string filter = "";
                (string, object)[] args = Array.Empty<(string, object)>();
                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    string kw  = SearchText.Trim();
                    // Builds the LIKE pattern: "12" becomes "12%" for a prefix match, and "*kim"
                    // becomes "%kim%" for a contains match.
                    string pat = kw.StartsWith("*") ? "%" + kw[1..] + "%" : kw + "%";
                    // In number mode, a keyword that parses as a number matches dam exactly, so
                    // "12" gives WHERE dam = 12 and the pattern is unused. "*12" does not parse,
                    // so it takes the LIKE branch below.
                    if (SearchMode == 0 && long.TryParse(kw, out _))
                        filter = $" WHERE dam = {long.Parse(kw)}";
                    else if (SearchMode == 0)
                    {
                        filter = " WHERE CAST(dam AS CHAR) LIKE @pat";
                        args = new (string, object)[] { ("@pat", pat) };
                    }
                    else
                    {
                        filter = " WHERE dname LIKE @pat";
                        args = new (string, object)[] { ("@pat", pat) };
                    }
                }

                // BINARY makes the name ordering compare raw bytes.
                DataTable dt = await CalrirenDB.DtAsync(
                    "SELECT dam, dname, djumu, dtel, dhtel, djuso, dupn, dbg " +
                    "FROM dam" + filter + " ORDER BY BINARY dname", args);
                // Cleared only after the query returns; if the query throws, the old rows stay and
                // the exception reaches the caller.
                Rows.Clear();
                foreach (DataRow r in dt.Rows)
                    Rows.Add(new DamRow
                    {
                        Dam    = Calriren.CalrirenInt(r["dam"]),
                        Dname  = Calriren.CalrirenNull(r["dname"]),
                        Djumu  = Calriren.CalrirenNull(r["djumu"]),
                        Dtel   = Calriren.CalrirenNull(r["dtel"]),
                        Dhtel  = Calriren.CalrirenNull(r["dhtel"]),
                        Djuso  = Calriren.CalrirenNull(r["djuso"]),
                        Dupn   = Calriren.CalrirenNull(r["dupn"]),
                        Dbg    = Calriren.CalrirenNull(r["dbg"]),
                    });
                RecordCount = Rows.Count;
            }
            finally { IsBusy = false; }
        }

        private bool CanNewPerm() => _perm?.Has("담당자.추가") ?? true;

        [RelayCommand(CanExecute = nameof(CanNewPerm))]
        public async Task NewAsync()
        {
            // MAX over an empty table yields one row holding NULL, so next stays 1; with a maximum
            // of 57, next becomes 58.
            long next = 1;
            try
            {
                DataTable mx = await CalrirenDB.DtAsync("SELECT MAX(dam) AS Mc FROM dam");
                if (mx.Rows.Count > 0 && mx.Rows[0]["Mc"] != DBNull.Value)
                    next = Convert.ToInt64(mx.Rows[0]["Mc"]) + 1;
            }
            catch (Exception ex)
            {
                StatusText = "❌ 번호 조회 실패: " + ex.Message;
                return;
            }

            // Suppresses dirty marking while the form is cleared.
            Loading = true;
            try
            {
                Code  = next.ToString();
                Dname = Djumu = Dtel = Dhtel = Djuso = Dupn = Dbg = "";
            }
            finally { Loading = false; }

            // The mode is set only after the fields are filled, and IsDirty is reset so the fresh
            // form starts clean.
            _isNewMode = true;
            Mode       = DamEditMode.New;
            IsDirty    = false;
            StatusText = $"신규 입력 — 번호 {next}";
        }

        /// <summary>
        /// Enables Save when either permission is held; SaveAsync then checks the one that matches
        /// _isNewMode.
        /// </summary>
        private bool CanSavePerm() =>
            (_perm?.Has("담당자.추가") ?? true) || (_perm?.Has("담당자.수정") ?? true);

        [RelayCommand(CanExecute = nameof(CanSavePerm))]
        public async Task SaveAsync()
        {
            if (!RequireServer()) return;
            if (_isNewMode && !(_perm?.Has("담당자.추가") ?? true))
            {
                StatusText = "담당자 추가 권한 없음";
                System.Windows.MessageBox.Show("담당자를 추가할 권한이 없습니다.", "권한 없음",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!_isNewMode && !(_perm?.Has("담당자.수정") ?? true))
            {
                StatusText = "담당자 수정 권한 없음";
                System.Windows.MessageBox.Show("담당자를 수정할 권한이 없습니다.", "권한 없음",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(Dname))
            {
                StatusText = "이름을 입력하세요.";
                return;
            }

            // A non-positive result, including text that does not parse as a number, stops the
            // save.
            long curCode = Calriren.CalrirenInt(Code);
            if (curCode <= 0) { StatusText = "번호가 올바르지 않습니다."; return; }

            // For a new row, myCode 0 makes any existing row with the name a duplicate; for an
            // edit, the row's own number is excluded.
            long myCode = _isNewMode ? 0 : curCode;
            if (await IsNameDuplicateAsync(Dname, myCode))
            {
                StatusText = "⚠️ 담당자 이름이 중복됩니다.";
                System.Windows.MessageBox.Show(
                    "같은 이름의 담당자가 있습니다.", "저장 취소",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string sql; string rc; string label;
            if (_isNewMode)
            {
                // Text values go through S with a per-column character limit, and the number is
                // written unquoted.
                sql = "insert into dam (dam,dname,djumu,dtel,dhtel,djuso,dupn,dbg) values " +
                      $"({curCode}," +
                      $"{S(Dname, 40)},{S(Djumu, 20)},{S(Dtel, 30)},{S(Dhtel, 30)}," +
                      $"{S(Djuso, 150)},{S(Dupn, 30)},{S(Dbg, 255)})";
                rc = "DAM_A"; label = "담당자 추가";
            }
            else
            {
                sql = "update dam set " +
                      $"dname={S(Dname, 40)},djumu={S(Djumu, 20)},dtel={S(Dtel, 30)}," +
                      $"dhtel={S(Dhtel, 30)},djuso={S(Djuso, 150)},dupn={S(Dupn, 30)}," +
                      $"dbg={S(Dbg, 255)} " +
                      $"where dam = {curCode}";
                rc = "DAM_U"; label = "담당자 수정";
            }

            string packet = BuildExecPacket(rc, label, "DAM", sql);
            // onOk runs only after an O reply. Reselecting the saved row fires
            // OnSelectedRowChanged, which puts the form back into Edit mode on that row.
            await SendAndWaitAsync(packet, rc, label, async () =>
            {
                _isNewMode = false;
                Mode = DamEditMode.None;
                IsDirty = false;
                await RefreshAsync();
                SelectedRow = Rows.FirstOrDefault(r => r.Dam == curCode);
            });
        }

        /// <summary>
        /// Mode's NotifyCanExecuteChangedFor re-evaluates this whenever the mode changes.
        /// </summary>
        private bool CanDelete() => Mode == DamEditMode.Edit && (_perm?.Has("담당자.삭제") ?? true);
        [RelayCommand(CanExecute = nameof(CanDelete))]
        public async Task DeleteAsync()
        {
            long code = Calriren.CalrirenInt(Code);
            if (code <= 0) { StatusText = "삭제할 번호가 없습니다."; return; }
            if (!RequireServer()) return;
            if (!(_perm?.Has("담당자.삭제") ?? true))
            {
                StatusText = "담당자 삭제 권한 없음";
                System.Windows.MessageBox.Show("담당자를 삭제할 권한이 없습니다.", "권한 없음",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            MessageBoxResult mr = System.Windows.MessageBox.Show(
                $"[{code}] {Dname} 을(를) 삭제하시겠습니까?",
                "담당자 삭제", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (mr != MessageBoxResult.OK) return;

            // The number was parsed and checked positive above, so only a numeric value reaches
            // the SQL.
            string sql = $"delete from dam where dam = {code}";
            string packet = BuildExecPacket("DAM_D", "담당자 삭제", "DAM", sql);
            // On success, NewAsync clears the form into New mode with the next number, then
            // RefreshAsync reloads the list.
            await SendAndWaitAsync(packet, "DAM_D", "담당자 삭제", async () =>
            {
                Mode = DamEditMode.None;
                IsDirty = false;
                await NewAsync();
                await RefreshAsync();
            });
        }

        /// <summary>
        /// Layout: "EXEC", rc and "A" separated by \x11, then the body. The body is the label and
        /// log group joined by \x12, with each SQL preceded by \x0E and one closing \x0E. A delete
        /// therefore yields EXEC, DAM_D, A, then "label\x12DAM\x0Esql\x0E".
        /// </summary>
        private string BuildExecPacket(string rc, string eMsg, string logGu, params string[] sqls)
        {
            string body = eMsg + '\x12' + logGu;
            foreach (string sql in sqls) body += '\x0E' + sql;
            return "EXEC\x11" + rc + '\x11' + "A" + '\x11' + body + '\x0E';
        }

        /// <summary>
        /// Empty or null input gives an empty quoted literal. Otherwise the text passes through
        /// CalrirenHMax with the column limit, then backslashes and single quotes are doubled
        /// before wrapping, so O'Neil becomes 'O''Neil'.
        /// </summary>
        private static string S(string? s, int maxChars)
        {
            if (string.IsNullOrEmpty(s)) return "''";
            string truncated = Calriren.CalrirenHMax(s, maxChars);
            return "'" + truncated.Replace("\\", "\\\\").Replace("'", "''") + "'";
        }

        private async Task SendAndWaitAsync(string packet, string rc,
            string opLabel, Func<Task> onOk)
        {
            IsBusy = true;
            try
            {
                // The pending state is set before sending so that a reply arriving right after the
                // send finds it. RunContinuationsAsynchronously keeps the awaiting code off the
                // thread that raises PacketReceived.
                _pendingRc  = rc;
                _pendingTcs = new System.Threading.Tasks.TaskCompletionSource<string>(
                    System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

                await _tcp.SendAsync(packet);
                StatusText = opLabel + " 요청 전송";

                // Waits at most 5000 ms; on timeout onOk is skipped, and the finally clears the
                // pending state so a late reply is dropped.
                System.Threading.Tasks.Task winner = await System.Threading.Tasks.Task.WhenAny(
                    _pendingTcs.Task, System.Threading.Tasks.Task.Delay(5000));
                if (winner != _pendingTcs.Task)
                {
                    StatusText = "⚠️ 서버 응답 시간초과";
                    return;
                }

                // The result is "O:0" or "E:" plus a message; [2..] strips that two-character
                // prefix.
                string result = await _pendingTcs.Task;
                if (result.StartsWith("O:"))
                {
                    StatusText = "✅ " + opLabel + " 완료";
                    await onOk();
                }
                else
                {
                    StatusText = "❌ " + result[2..];
                }
            }
            catch (Exception ex) { StatusText = "❌ " + opLabel + " 실패: " + ex.Message; }
            finally
            {
                _pendingTcs = null;
                _pendingRc  = "";
                IsBusy      = false;
            }
        }

        /// <summary>
        /// Zero matches, or one match that is the row being edited, count as no duplicate; two or
        /// more matches always count. A failing query returns false and the save continues.
        /// </summary>
        private async Task<bool> IsNameDuplicateAsync(string name, long myCode)
        {
            try
            {
                DataTable dt = await CalrirenDB.DtAsync(
                    "SELECT dam FROM dam WHERE dname = @name", ("@name", (object)name));
                if (dt.Rows.Count == 0) return false;
                if (dt.Rows.Count == 1 && Calriren.CalrirenInt(dt.Rows[0]["dam"]) == myCode) return false;
                return true;
            }
            catch { return false; }
        }

        private void OnTcpPacket(string plain)
        {
            // Copied once so that the finally in SendAndWaitAsync clearing the field cannot null
            // it mid-method.
            var tcs = _pendingTcs;
            if (tcs == null) return;
            string[] parts = plain.Split('\x11');
            // Replies need at least three \x11-separated fields, EXEC first, and the same request
            // code as the pending one.
            if (parts.Length < 3 || parts[0] != "EXEC") return;
            if (parts[1] != _pendingRc) return;

            string status = parts[2];
            if (status == "O") { tcs.TrySetResult("O:0"); return; }
            // For E, the fifth field is the message when present, otherwise a fixed text. Other
            // status values complete nothing, so the wait runs to its timeout.
            if (status == "E")
            {
                string err = parts.Length > 4 ? parts[4] : "서버 오류";
                tcs.TrySetResult("E:" + err);
            }
        }

        private bool RequireServer()
        {
            if (_connection.IsServerReady) return true;
            StatusText = "⛔ 서버 미연결 — 저장/삭제 불가.";
            return false;
        }

        /// <summary>
        /// A null selection leaves the form and mode unchanged.
        /// </summary>
        partial void OnSelectedRowChanged(DamRow? value)
        {
            if (value == null) return;
            Loading = true;
            try
            {
                Code  = value.Dam.ToString();
                Dname = value.Dname; Djumu = value.Djumu; Dtel = value.Dtel;
                Dhtel = value.Dhtel; Djuso = value.Djuso; Dupn = value.Dupn;
                Dbg   = value.Dbg;
            }
            finally { Loading = false; }
            // A selected row always means updating an existing row, so any pending new entry is
            // dropped.
            _isNewMode = false;
            Mode       = DamEditMode.Edit;
            IsDirty    = false;
            StatusText = $"[{value.Dam}] {value.Dname} — 수정 모드";
        }
    }
}
