/*
 * Backs a customer edit form: it reads customer rows from the gere table into observable fields,
 * tracks which of those fields the user has changed, and sends add, update, delete and code-change
 * requests to a server over TCP. Reads go straight to the database through CalrirenDB, while all
 * three write commands build a delimited packet, send it through TcpClientService and wait for a
 * reply that arrives through the PacketReceived handler. Before sending, each write command stores
 * its request kind in _pendingGu and a fresh TaskCompletionSource in _pendingTcs; OnTcpPacket
 * completes that source when a reply echoing the same kind arrives, and the command waits at most
 * five seconds for it. InitializeAsync should run before the form is used, because it fills the
 * group list that loading and clearing select from.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Alvolio.ERP.Models.Messages;
using Alvolio.ERP.Services;
using System.Data;

#pragma warning disable CA1416

namespace Alvolio.ERP.ViewModels.Code
{
    public partial class CustomerEditViewModel : DirtyTrackingViewModel, ICustomerEditAutoCopy
    {
        private readonly AppState _appState;
        /// <summary>
        /// Source of server replies; the constructor subscribes OnTcpPacket to its PacketReceived
        /// event.
        /// </summary>
        private readonly TcpClientService _tcp;
        /// <summary>
        /// Read only by RequireServer, which every write command calls before sending.
        /// </summary>
        private readonly ConnectionService _connection;

        // ── 패킷 구분자 ─────────────────────────────────
        private const char STX = '\u0011';
        /// <summary>
        /// STX separates the top-level fields of a packet, and SKIP separates the subfields inside
        /// one field, such as the four parts of oscom or the values list in BuildSavePacket.
        /// </summary>
        private const char SKIP = '\u0012';
        /// <summary>
        /// Ends each block of a packet: BuildSavePacket closes oscom, the caption and the values
        /// with it, and ChangeCodeAsync places it between the old-code and new-code blocks.
        /// </summary>
        private const string EOB = "\u000E";

        // ── 서버 응답 대기용 ───────────────────────────
        private TaskCompletionSource<string>? _pendingTcs;
        /// <summary>
        /// Only one reply is awaited at a time. _pendingTcs is the source that reply completes, and
        /// _pendingGu is the request kind ("A", "U", "D" or "B") that the reply must echo. Each
        /// command resets both in its finally block, so a reply that arrives after a timeout finds
        /// _pendingTcs null and is ignored.
        /// </summary>
        private string _pendingGu = "";

        /// <summary>
        /// True for the duration of InitializeAsync and of each write command's send-and-wait.
        /// </summary>
        [ObservableProperty] private bool _isBusy = false;
        /// <summary>
        /// Changing Mode refreshes the label, brush and badge, and it re-queries the Delete and
        /// ChangeCode commands, because CanDelete and CanChangeCode both require Edit mode.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ModeLabel), nameof(ModeBrush), nameof(ModeBadgeVisibility)),
                             NotifyCanExecuteChangedFor(nameof(DeleteCommand), nameof(ChangeCodeCommand))]
        private CustEditMode _mode = CustEditMode.New;

        /// <summary>
        /// Rebuilt by LoadGubunAsync with a placeholder entry whose Gcode is 0 placed first, so
        /// every FirstOrDefault fallback selects that placeholder.
        /// </summary>
        public ObservableCollection<GubunItem> GubunItems { get; } = new();
        /// <summary>
        /// Filled once in the constructor with eight entries whose Sg values run from 0 to 7. The
        /// shown code never clears or reloads it.
        /// </summary>
        public ObservableCollection<SgItem>    SgItems    { get; } = new();

        /// <summary>
        /// Both selections are listed in _dirtyFields, and BuildSavePacket writes them into the
        /// gcode and sg columns.
        /// </summary>
        [ObservableProperty] private GubunItem? _selectedGubun;
        [ObservableProperty] private SgItem?    _selectedSg;

        // CanEdit / CanDelete / CanChangeCode 는 AppState를 참조하므로 ObservableProperty source generator 선언 외 별도 property
        // (Read-only property는 [ObservableProperty] 안 쓰고 그냥 property로)

        [ObservableProperty] private string _statusText = "";
        /// <summary>
        /// IsExpanded also notifies ShowMembership, which combines it with
        /// CalrirenPgSet.TbCalriren.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowMembership))] private bool _isExpanded = true;

        // Main fields
        [ObservableProperty] private string _code = "", _name = "", _bname = "", _daepyo = "";
        [ObservableProperty] private string _tel = "", _htel = "", _fax = "";
        [ObservableProperty] private string _juso = "", _zip = "";
        [ObservableProperty] private string _bsaup = "", _but = "", _buj = "", _bjuso = "";
        [ObservableProperty] private string _bigo = "";
        /// <summary>
        /// Loaded with CalrirenInt and saved with ToString; a missing bvx column loads as 0.
        /// </summary>
        [ObservableProperty] private int _bvx = 0;
        [ObservableProperty] private string _tbCode = "", _tbBus = "", _tbName = "", _tbTel = "", _tbEmail = "";
        [ObservableProperty] private string _tbBus2 = "", _tbName2 = "", _tbTel2 = "", _tbEmail2 = "";
        [ObservableProperty] private string _tbGu = "";
        /// <summary>
        /// Loads as true only when SMS_ck equals 1, and is saved as "1" or "0".
        /// </summary>
        [ObservableProperty] private bool _smsCk = false;
        [ObservableProperty] private string _dgcode = "";
        /// <summary>
        /// The eleven Em fields have no columns of their own: LoadEmail11 splits the single email
        /// column on '/' into them, and BuildEmail11 joins them back in the same order.
        /// </summary>
        [ObservableProperty] private string _emMemberId = "", _emPassword = "", _emAccountNo = "", _emHolder = "";
        [ObservableProperty] private string _emIdNo = "", _emBank = "", _emFeeType = "";
        [ObservableProperty] private string _emJoinJik = "", _emJoinName = "", _emCheckJik = "", _emCheckName = "";

        // ── 변경 추적 대상 속성 ─────────────────────────
        private static readonly HashSet<string> _dirtyFields = new()
        {
            "Code", "Name", "Bname", "Daepyo", "Tel", "Htel", "Fax", "Juso", "Zip",
            "Bsaup", "But", "Buj", "Bjuso", "Bigo", "Bvx", "SelectedGubun", "SelectedSg",
            "TbBus", "TbName", "TbTel", "TbEmail", "TbCode", "TbBus2", "TbName2", "TbTel2", "TbEmail2",
            "TbGu", "SmsCk", "Dgcode",
            "EmMemberId", "EmPassword", "EmAccountNo", "EmHolder", "EmIdNo", "EmBank", "EmFeeType",
            "EmJoinJik", "EmJoinName", "EmCheckJik", "EmCheckName"
        };

        // ── 거래처명 중복 여부 ──────────────────────────
        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        private bool _isNameDuplicate = false;

        /// <summary>
        /// Generated hook that runs on every Name change. It is skipped while Loading, so
        /// programmatic fills do not query the database. Otherwise it starts the debounced check
        /// without awaiting it.
        /// </summary>
        partial void OnNameChanged(string value)
        {
            if (Loading) return;
            _ = CheckNameDupAsync();
        }

        /// <summary>
        /// Each new check cancels the token held here by the previous check, so only the most
        /// recent keystroke can reach the query.
        /// </summary>
        private CancellationTokenSource? _dupCts;

        /// <summary>
        /// Worked example: typing "A", "AB" and "ABC" within 500 ms starts three checks. The first
        /// two are cancelled during their delay, so only the check for "ABC" runs
        /// IsNameDuplicateAsync.
        /// </summary>
        private async Task CheckNameDupAsync()
        {
            // The previous source is cancelled before it is replaced, so that check's pending
            // Task.Delay throws OperationCanceledException and ends quietly in the catch below.
            _dupCts?.Cancel();
            _dupCts = new CancellationTokenSource();
            try
            {
                await Task.Delay(500, _dupCts.Token); // 타이핑 중 debounce
                // A blank name clears the flag without querying the database.
                if (string.IsNullOrWhiteSpace(Name)) { IsNameDuplicate = false; return; }
                // In Edit mode the record's own code is passed so that its own row does not count
                // as a duplicate; in New mode 0 is passed instead.
                long myCode = Mode == CustEditMode.Edit ? Calriren.CalrirenInt(Code) : 0;
                // Setting IsNameDuplicate re-queries SaveCommand, whose CanSave blocks saving
                // while the flag is true.
                IsNameDuplicate = await IsNameDuplicateAsync(Name, myCode);
                // Only a status that begins with ⚠ is cleared, so any other message in StatusText
                // stays when the name becomes unique.
                if (IsNameDuplicate)
                    StatusText = "⚠ 동일한 거래처명이 이미 존재합니다.";
                else if (StatusText.StartsWith("⚠"))
                    StatusText = "";
            }
            catch (OperationCanceledException) { }
        }

        // ── 가맹점 자동 복사 위임 콜백 (CustomerEditView에서 설정) ──
        public event EventHandler<long>? SaveCompleted;  // 저장완료(sno) 이벤트
        /// <summary>
        /// ChangeCodeAsync awaits this delegate with a prompt string. When the delegate is null, or
        /// it returns a blank value, the code change is cancelled.
        /// </summary>
        public Func<string, Task<string?>>? RequestNewCodeInput { get; set; }  // View에서 설정

        // ── CanEdit / CanDelete / CanChangeCode ──
        public bool CanEdit => _appState.CanEditCustomer;
        /// <summary>
        /// CanDelete and CanChangeCode each combine an AppState permission with Edit mode, which is
        /// why Mode raises CanExecuteChanged for the matching commands.
        /// </summary>
        public bool CanDelete => _appState.CanDeleteCustomer && Mode == CustEditMode.Edit;
        public bool CanChangeCode => _appState.CanChangeCustomerCode && Mode == CustEditMode.Edit;

        // ── ShowMembership ──
        public bool ShowMembership => IsExpanded && CalrirenPgSet.TbCalriren != 0;

        public CustomerEditViewModel(AppState appState, TcpClientService tcp, ConnectionService connection)
        {
            _appState   = appState;
            _tcp        = tcp;
            _connection = connection;
            // Every packet that TcpClientService reports reaches OnTcpPacket, which then filters
            // for GERE replies that match the pending request.
            _tcp.PacketReceived += OnTcpPacket;

            // 단가 1~7 (vbDropDownList — 미지정 항목 제거)
            SgItems.Add(new SgItem { Sg = 0, Name = "표 준" });
            SgItems.Add(new SgItem { Sg = 1, Name = "단가(1)" });
            SgItems.Add(new SgItem { Sg = 2, Name = "단가(2)" });
            SgItems.Add(new SgItem { Sg = 3, Name = "단가(3)" });
            SgItems.Add(new SgItem { Sg = 4, Name = "단가(4)" });
            SgItems.Add(new SgItem { Sg = 5, Name = "단가(5)" });
            SgItems.Add(new SgItem { Sg = 6, Name = "단가(6)" });
            SgItems.Add(new SgItem { Sg = 7, Name = "단가(7)" });
            // Starts on the first entry, whose Sg value is 0, until a load or clear changes it.
            SelectedSg = SgItems[0];
        }

        // ── 모드 라벨 ──────────────────────────────────
        public string ModeLabel => Mode switch
        {
            CustEditMode.New  => "● 신규 입력중",
            CustEditMode.Edit => "● 수정중",
            _ => ""
        };

        /// <summary>
        /// Builds a new brush each time the property is read, with one colour for New and another
        /// for Edit.
        /// </summary>
        public Brush ModeBrush => Mode switch
        {
            CustEditMode.New  => new SolidColorBrush(Color.FromRgb(46,  125, 50)),
            CustEditMode.Edit => new SolidColorBrush(Color.FromRgb(25,  118, 210)),
            _ => Brushes.Transparent
        };

        /// <summary>
        /// Always Visible in every mode, even though Mode raises a change notification for this
        /// property.
        /// </summary>
        public Visibility ModeBadgeVisibility => Visibility.Visible;

        /// <summary>
        /// Every property change passes through here. Changes made while Loading, and those with a
        /// null name (an all-properties notification), are ignored. Only names in _dirtyFields call
        /// MarkDirty, so changes to StatusText, IsBusy, Mode, IsExpanded and IsNameDuplicate never
        /// mark the form dirty.
        /// </summary>
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (Loading) return;
            if (e.PropertyName == null) return;
            if (_dirtyFields.Contains(e.PropertyName)) MarkDirty();
        }

        // ── 초기화 ──
        public async Task InitializeAsync(string app, long sno)
        {
            IsBusy = true;
            IsNameDuplicate = false;
            try
            {
                // The groups are loaded first so that LoadCustomerAsync and ClearForm have entries
                // in GubunItems to select.
                await LoadGubunAsync();
                // Only app equal to "수정" together with a positive sno opens an existing record;
                // every other combination starts a new one.
                if (app == "수정" && sno > 0)
                {
                    Mode = CustEditMode.Edit;
                    await LoadCustomerAsync(sno);
                }
                else
                {
                    Mode = CustEditMode.New;
                    long next = 1;
                    try
                    {
                        // The next code is the highest existing code plus one. For example, with
                        // 41 as the highest code the result is 42, and an empty table gives
                        // COALESCE 0 + 1 = 1. When the query fails or returns a value of 0 or
                        // less, next stays 1.
                        var v = await CalrirenDB.ScalarAsync("SELECT COALESCE(MAX(code), 0) + 1 FROM gere");
                        next = Calriren.CalrirenInt(v);
                        if (next <= 0) next = 1;
                    }
                    catch { }
                    // Loading is set around ClearForm so the resets neither mark the form dirty
                    // nor trigger name checks, and the finally block restores it even if a setter
                    // throws.
                    Loading = true;
                    try
                    {
                        ClearForm();
                        Code = next.ToString();
                    }
                    finally { Loading = false; }
                }
                // Clears the dirty state after whichever branch ran.
                IsDirty = false;
            }
            catch (Exception ex) { StatusText = "초기화 오류: " + ex.Message; }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Resets every field, including the Em fields through LoadEmail11(""). The callers shown
        /// wrap it in Loading so the resets do not mark the form dirty.
        /// </summary>
        private void ClearForm()
        {
            Code = ""; Name = ""; Bname = ""; Daepyo = "";
            Tel = ""; Htel = ""; Fax = "";
            Juso = ""; Zip = "";
            Bsaup = ""; But = ""; Buj = ""; Bjuso = "";
            Bigo = ""; Bvx = 0;
            TbCode = ""; TbBus = ""; TbName = ""; TbTel = ""; TbEmail = "";
            TbBus2 = ""; TbName2 = ""; TbTel2 = ""; TbEmail2 = "";
            TbGu = ""; SmsCk = false; Dgcode = "";
            // "".Split('/') yields one empty part, so EmMemberId gets "" and the ten remaining
            // fields fall through their length checks to "".
            LoadEmail11("");
            // Selects the placeholder group and the first SgItems entry.
            SelectedGubun = GubunItems.FirstOrDefault();
            SelectedSg    = SgItems.FirstOrDefault();
        }

        /// <summary>
        /// Rebuilds GubunItems from the gegu table in gcode order.
        /// </summary>
        private async Task LoadGubunAsync()
        {
            GubunItems.Clear();
            // The placeholder with Gcode 0 is always added first. If the query fails, the error is
            // swallowed and the placeholder is the only entry.
            GubunItems.Add(new GubunItem { Gcode = 0, Name = "(미지정)" });
            try
            {
                var dt = await CalrirenDB.DtAsync("SELECT gcode, gname FROM gegu ORDER BY gcode");
                foreach (DataRow r in dt.Rows)
                {
                    int gc = Calriren.CalrirenInt(r["gcode"]);
                    string gn = Calriren.CalrirenNull(r["gname"]);
                    // Builds the label from the code padded to three digits: gcode 7 with name "X"
                    // becomes "007 X".
                    GubunItems.Add(new GubunItem { Gcode = gc, Name = $"{gc:D3} {gn}" });
                }
            }
            catch { }
            // Resets the selection, since Clear removed the entry that was selected before.
            SelectedGubun = GubunItems.FirstOrDefault();
        }

        private async Task LoadCustomerAsync(long code)
        {
            try
            {
                // Uses SELECT g.*, so each optional column is checked with Columns.Contains before
                // it is read. A missing column yields "", 0 or false.
                var dt = await CalrirenDB.DtAsync($"SELECT g.* FROM gere g WHERE g.code = {code}");
                // When no row is found, the method sets the status and returns without changing
                // any field or IsDirty.
                if (dt.Rows.Count == 0) { StatusText = $"코드 {code} 를 찾을 수 없습니다."; return; }
                var r = dt.Rows[0];
                // Loading stays on for the whole fill so the assignments neither mark the form
                // dirty nor start name checks.
                Loading = true;
                try
                {
                    // Code is taken from the argument rather than from the row.
                    Code   = code.ToString();
                    Name   = Calriren.CalrirenNull(r["name"]);
                    Bname  = r.Table.Columns.Contains("bname")  ? Calriren.CalrirenNull(r["bname"])  : "";
                    // Daepyo is read from the bdepo column, and BuildSavePacket writes it back to
                    // bdepo.
                    Daepyo = r.Table.Columns.Contains("bdepo")  ? Calriren.CalrirenNull(r["bdepo"])  : "";
                    Tel    = Calriren.CalrirenNull(r["tel"]);
                    Htel   = r.Table.Columns.Contains("htel")   ? Calriren.CalrirenNull(r["htel"])   : "";
                    Fax    = r.Table.Columns.Contains("fax")    ? Calriren.CalrirenNull(r["fax"])    : "";
                    Juso   = r.Table.Columns.Contains("juso")   ? Calriren.CalrirenNull(r["juso"])   : "";
                    Zip    = r.Table.Columns.Contains("zip")    ? Calriren.CalrirenNull(r["zip"])    : "";
                    Bsaup  = r.Table.Columns.Contains("bsaup")  ? Calriren.CalrirenNull(r["bsaup"])  : "";
                    But    = r.Table.Columns.Contains("but")    ? Calriren.CalrirenNull(r["but"])    : "";
                    Buj    = r.Table.Columns.Contains("buj")    ? Calriren.CalrirenNull(r["buj"])    : "";
                    Bjuso  = r.Table.Columns.Contains("bjuso")  ? Calriren.CalrirenNull(r["bjuso"])  : "";
                    Bigo   = r.Table.Columns.Contains("bigo")   ? Calriren.CalrirenNull(r["bigo"])   : "";
                    Bvx    = r.Table.Columns.Contains("bvx")    ? Calriren.CalrirenInt(r["bvx"])     : 0;
                    TbCode = r.Table.Columns.Contains("tb_code") ? Calriren.CalrirenNull(r["tb_code"]) : "";
                    TbBus  = r.Table.Columns.Contains("TB_BUS")  ? Calriren.CalrirenNull(r["TB_BUS"])  : "";
                    TbName = r.Table.Columns.Contains("TB_Name") ? Calriren.CalrirenNull(r["TB_Name"]) : "";
                    TbTel  = r.Table.Columns.Contains("TB_Tel")  ? Calriren.CalrirenNull(r["TB_Tel"])  : "";
                    TbEmail= r.Table.Columns.Contains("TB_Email")? Calriren.CalrirenNull(r["TB_Email"]): "";
                    TbBus2 = r.Table.Columns.Contains("tb_bus2") ? Calriren.CalrirenNull(r["tb_bus2"]) : "";
                    TbName2= r.Table.Columns.Contains("tb_name2")? Calriren.CalrirenNull(r["tb_name2"]): "";
                    TbTel2 = r.Table.Columns.Contains("tb_tel2") ? Calriren.CalrirenNull(r["tb_tel2"]) : "";
                    TbEmail2=r.Table.Columns.Contains("tb_email2")? Calriren.CalrirenNull(r["tb_email2"]): "";
                    TbGu   = r.Table.Columns.Contains("tb_gu")   ? Calriren.CalrirenNull(r["tb_gu"])   : "";
                    SmsCk  = r.Table.Columns.Contains("SMS_ck")  ? (Calriren.CalrirenInt(r["SMS_ck"]) == 1) : false;
                    Dgcode = r.Table.Columns.Contains("dgcode")  ? Calriren.CalrirenNull(r["dgcode"])  : "";
                    int gc = r.Table.Columns.Contains("gcode") ? Calriren.CalrirenInt(r["gcode"]) : 0;
                    int sg = r.Table.Columns.Contains("sg")    ? Calriren.CalrirenInt(r["sg"])    : 0;
                    // A gcode or sg value that matches no list entry falls back to the first entry
                    // of that list.
                    SelectedGubun = GubunItems.FirstOrDefault(g => g.Gcode == gc) ?? GubunItems.FirstOrDefault();
                    SelectedSg    = SgItems.FirstOrDefault(s => s.Sg == sg)       ?? SgItems.FirstOrDefault();
                    string raw = r.Table.Columns.Contains("email") ? Calriren.CalrirenNull(r["email"]) : "";
                    LoadEmail11(raw);
                }
                finally { Loading = false; }
                // Cleared only after Loading is off, as the last step of a successful load.
                IsDirty = false;
                StatusText = $"[{code}] {Name}";
            }
            catch (Exception ex) { StatusText = "로드 오류: " + ex.Message; }
        }

        /// <summary>
        /// Fills the eleven Em fields from the '/'-separated parts in order. For example,
        /// "id/pw/acct" fills EmMemberId, EmPassword and EmAccountNo and leaves the other eight
        /// fields empty. Parts after the eleventh are ignored.
        /// </summary>
        private void LoadEmail11(string rawEmail)
        {
            // A null value is treated as "".
            var parts = (rawEmail ?? "").Split('/');
            EmMemberId  = parts.Length > 0  ? parts[0] : "";
            EmPassword  = parts.Length > 1  ? parts[1] : "";
            EmAccountNo = parts.Length > 2  ? parts[2] : "";
            EmHolder    = parts.Length > 3  ? parts[3] : "";
            EmIdNo      = parts.Length > 4  ? parts[4] : "";
            EmBank      = parts.Length > 5  ? parts[5] : "";
            EmFeeType   = parts.Length > 6  ? parts[6] : "";
            EmJoinJik   = parts.Length > 7  ? parts[7] : "";
            EmJoinName  = parts.Length > 8  ? parts[8] : "";
            EmCheckJik  = parts.Length > 9  ? parts[9] : "";
            EmCheckName = parts.Length > 10 ? parts[10]: "";
        }

        /// <summary>
        /// Always produces eleven parts joined by ten slashes, even when every field is empty,
        /// which gives "//////////". That is the layout LoadEmail11 reads back.
        /// </summary>
        private string BuildEmail11() => string.Join("/",
            EmMemberId, EmPassword, EmAccountNo, EmHolder,
            EmIdNo, EmBank, EmFeeType, EmJoinJik, EmJoinName, EmCheckJik, EmCheckName);

        // ── 지시 2.3: New ──────────────────────────────────────────
        [RelayCommand]
        private async Task NewAsync()
        {
            // Follows the same steps as the New branch of InitializeAsync but does not reload the
            // groups. The status calls the code expected because SaveAsync replaces Code with the
            // code in the server's reply when that code is positive.
            Mode = CustEditMode.New;
            long next = 1;
            try
            {
                var v = await CalrirenDB.ScalarAsync("SELECT COALESCE(MAX(code), 0) + 1 FROM gere");
                next = Calriren.CalrirenInt(v);
                if (next <= 0) next = 1;
            }
            catch { }
            Loading = true;
            try { ClearForm(); Code = next.ToString(); } finally { Loading = false; }
            IsDirty = false;
            StatusText = $"신규 입력 — 예상 코드 {next}";
        }

        // ── 지시 2.3: SaveCommand CanExecute ──────────────────────
        private bool CanSave() => CanEdit && !IsNameDuplicate;
        // ── 지시 2.4: 저장 ────────────────────────────────────────
        [RelayCommand(CanExecute = nameof(CanSave))]
        public async Task SaveAsync()
        {
            // The steps run in this order: server check, required name, a final duplicate check,
            // packet build, send, then wait for the reply.
            if (!RequireServer()) return;
            if (string.IsNullOrWhiteSpace(Name))
            {
                StatusText = "거래처명을 입력하세요."; return;
            }

            // The code is read from the Code text, which in New mode holds the predicted next
            // code.
            long curCode = Calriren.CalrirenInt(Code);

            // ⭐ 저장 직전 중복 최종 검증 (신규/수정 모두)
            long myCode = Mode == CustEditMode.New ? 0 : curCode;
            // Checks again just before sending, with the same own-code rule as CheckNameDupAsync,
            // which also covers a save issued inside the 500 ms debounce window.
            if (await IsNameDuplicateAsync(Name, myCode))
            {
                StatusText = "거래처명이 중복됩니다. 저장 취소.";
                MessageBox.Show("거래처명이 중복되어 있습니다.", "저장 취소",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // "A" is used in New mode and "U" otherwise; OnTcpPacket completes the wait only for a
            // reply that echoes the same letter.
            string gu = Mode == CustEditMode.New ? "A" : "U";
            string rpk = BuildSavePacket(gu, curCode);

            IsBusy = true;

            try
            {
                // The pending state is set before SendAsync, so a reply that arrives immediately
                // still finds it.
                _pendingGu = gu;
                // RunContinuationsAsynchronously keeps TrySetResult in OnTcpPacket from running
                // the rest of this method inline on the thread that raised PacketReceived.
                _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

                await _tcp.SendAsync(rpk);
                StatusText = gu == "A" ? "저장 요청 전송 (추가)" : "저장 요청 전송 (수정)";

                // Waits 5000 ms. If no reply arrives, WhenAny returns the delay task, the method
                // reports the timeout, and the finally block discards the pending source.
                var timeoutTask = Task.Delay(5000);
                var completed = await Task.WhenAny(_pendingTcs.Task, timeoutTask);

                if (completed != _pendingTcs.Task)
                {
                    StatusText = "서버 응답 시간초과";
                    return;
                }

                // The task has already completed at this point, so this await returns at once.
                string result = await _pendingTcs.Task;

                // The result is "O:<code>" or "E:<message>", as built by OnTcpPacket.
                if (result.StartsWith("O:"))
                {
                    // For example, "O:57" gives 57, which replaces Code. A code of 0 or less
                    // leaves Code unchanged, and curCode is used in the notifications instead.
                    long ssno = Calriren.CalrirenInt(result.Substring(2));
                    if (ssno > 0) Code = ssno.ToString();
                    StatusText = gu == "A"
                        ? $"추가 완료 — 코드 {ssno}"
                        : "수정 완료";
                    // After an add the form switches to Edit, so the next save sends "U" and the
                    // Delete and ChangeCode commands become available.
                    Mode = CustEditMode.Edit;
                    // Reset after Code is assigned, because Code is in _dirtyFields and that
                    // assignment, made outside Loading, marks the form dirty.
                    IsDirty = false;
                    SaveCompleted?.Invoke(this, ssno > 0 ? ssno : curCode);
                    // Besides the direct SaveCompleted event, the saved code is broadcast through
                    // WeakReferenceMessenger to any other recipient registered for
                    // CustomerSavedMessage.
                    WeakReferenceMessenger.Default.Send(new CustomerSavedMessage(ssno > 0 ? ssno : curCode));
                }
                else
                {
                    // Removes the two-character "E:" prefix and shows the server message.
                    StatusText = result.Substring(2);
                }
            }
            catch (Exception ex)
            {
                StatusText = "저장 실패: " + ex.Message;
            }
            finally
            {
                // Runs on success, failure and timeout, so the next command starts with no pending
                // request.
                _pendingTcs = null;
                _pendingGu = "";
                IsBusy = false;
            }
        }

        // ── 지시 2.5: 삭제 ────────────────────────────────────────
        private bool CanDelete2() => CanDelete;
        [RelayCommand(CanExecute = nameof(CanDelete2))]
        public async Task DeleteAsync()
        {
            // A code that is empty, non-numeric or not positive is rejected before anything else
            // happens.
            long curCode = Calriren.CalrirenInt(Code);
            if (curCode <= 0) { StatusText = "삭제할 코드가 없습니다."; return; }

            if (!RequireServer()) return;

            // 거래 존재 체크: mtig, kenf, jumu (확인 실패 -1 이면 삭제 안 함)
            int tradeCount = await GetTradeCountAsync(curCode);
            // A result of -1 means the count query failed, and deletion is refused. Any positive
            // count is also refused, with a message showing the number of trades.
            if (tradeCount < 0) { StatusText = "거래 확인 실패 — 삭제 불가합니다."; return; }
            if (tradeCount > 0)
            {
                MessageBox.Show($"거래 {tradeCount}건 존재 — 삭제 불가합니다.",
                    "삭제 불가", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var r = MessageBox.Show($"[{curCode}] {Name} 을(를) 삭제하시겠습니까?",
                "거래처 삭제", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (r != MessageBoxResult.Yes) return;

            // The delete payload is the code followed by three SKIP-separated zeros, the same
            // layout as oscom in BuildSavePacket.
            string rpk = MsgProto.Rpk("GERE", MsgProto.M_PROC, "D",
                $"{curCode}{SKIP}0{SKIP}0{SKIP}0", "");

            IsBusy = true;

            try
            {
                _pendingGu = "D";
                _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

                await _tcp.SendAsync(rpk);

                var timeoutTask = Task.Delay(5000);
                var completed = await Task.WhenAny(_pendingTcs.Task, timeoutTask);

                if (completed != _pendingTcs.Task)
                {
                    StatusText = "서버 응답 시간초과";
                    return;
                }

                string result = await _pendingTcs.Task;

                if (result.StartsWith("O:"))
                {
                    StatusText = $"삭제 완료 [{curCode}]";
                    IsDirty = false;
                    // Passes 0 instead of a code, which tells SaveCompleted handlers that the
                    // record was deleted.
                    SaveCompleted?.Invoke(this, 0);

                    // Leaves the form as a blank new record with the next predicted code.
                    await NewAsync();
                }
                else
                {
                    StatusText = result.Substring(2);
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

        // ── 지시 2.6: GereNewCodeFromTb — 코드변경 ───────────────
        private bool CanChangeCode2() => CanChangeCode;
        [RelayCommand(CanExecute = nameof(CanChangeCode2))]
        public async Task ChangeCodeAsync()
        {
            long oldCode = Calriren.CalrirenInt(Code);
            if (oldCode <= 0) { StatusText = "변경할 코드가 없습니다."; return; }
            if (!RequireServer()) return;

            // View에서 등록한 입력 콜백을 통해 신코드 입력 받음
            string? input = RequestNewCodeInput != null
                ? await RequestNewCodeInput("새 코드를 입력하세요:")
                : null;

            // Covers both a null delegate and a cancelled or blank input.
            if (string.IsNullOrWhiteSpace(input)) { StatusText = "코드 변경 취소"; return; }
            // The trimmed input must parse as a positive long; for example, " 120 " becomes 120.
            if (!long.TryParse(input.Trim(), out long newCode) || newCode <= 0)
            {
                StatusText = "유효하지 않은 코드입니다."; return;
            }
            if (newCode == oldCode) { StatusText = "동일한 코드입니다."; return; }

            // 신코드 중복 확인
            try
            {
                // Rejects a new code that already exists in gere before asking for confirmation.
                var chk = await CalrirenDB.DtAsync($"SELECT code FROM gere WHERE code = {newCode}");
                if (chk.Rows.Count > 0)
                {
                    MessageBox.Show($"코드 {newCode}는 이미 사용 중입니다.",
                        "중복 코드", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            catch (Exception ex) { StatusText = "중복 확인 오류: " + ex.Message; return; }

            var r = MessageBox.Show(
                $"코드 {oldCode} → {newCode} 으로 변경합니다.\n\n관련 테이블이 일괄 갱신됩니다.\n계속하시겠습니까?",
                "거래처 코드변경", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes) return;

            // GereNewCodeFromTb: oscom[0]=oldCode, oscom[1]=newCode
            string rpk = MsgProto.Rpk("GERE", MsgProto.M_PROC, "B",
                $"{oldCode}{SKIP}0{SKIP}0{SKIP}0" + EOB +
                $"{newCode}{SKIP}0{SKIP}0{SKIP}0", "");

            // The request above carries two EOB-separated blocks, the old code first and the new
            // code second, each followed by three SKIP-separated zeros.
            IsBusy = true;

            try
            {
                _pendingGu = "B";
                _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

                await _tcp.SendAsync(rpk);
                StatusText = $"코드 변경 요청 전송 [{oldCode} → {newCode}]";

                var timeoutTask = Task.Delay(5000);
                var completed = await Task.WhenAny(_pendingTcs.Task, timeoutTask);

                if (completed != _pendingTcs.Task)
                {
                    StatusText = "서버 응답 시간초과";
                    return;
                }

                string result = await _pendingTcs.Task;

                if (result.StartsWith("O:"))
                {
                    // Code is set from newCode; the code number inside the reply is not used here.
                    // IsDirty is cleared afterwards because assigning Code marks the form dirty.
                    Code = newCode.ToString();
                    StatusText = $"코드 변경 완료 [{oldCode} → {newCode}]";
                    IsDirty = false;
                    // Raises SaveCompleted with the new code; unlike SaveAsync, this method sends
                    // no CustomerSavedMessage.
                    SaveCompleted?.Invoke(this, newCode);
                }
                else
                {
                    StatusText = result.Substring(2);
                }
            }
            catch (Exception ex)
            {
                StatusText = "코드 변경 실패: " + ex.Message;
            }
            finally
            {
                _pendingTcs = null;
                _pendingGu = "";
                IsBusy = false;
            }
        }

        // ── 저장 패킷 구성 ────────────────────────────────────────
        private string BuildSavePacket(string gu, long curCode)
        {
            // The header block holds the current code followed by three SKIP-separated zeros. In
            // New mode that code is the predicted one.
            string oscom = $"{curCode}{SKIP}0{SKIP}0{SKIP}0";

            // INSERT: caption + value 목록 (추가/수정 구분은 gu로 서버에 전달)
            string caption = "insert into gere (code,gcode,sg,name,bname,tel,htel,fax," +
                             "juso,zip,bsaup,bdepo,but,buj,bjuso,bigo,bvx," +
                             "dgcode,SMS_ck,SMS_snd," +
                             "tb_code,TB_BUS,TB_Name,TB_Tel,TB_Email," +
                             "tb_bus2,tb_name2,tb_tel2,tb_email2,tb_gu,email)";

            // Gubun 0, which is the placeholder or no selection, is written as the literal Null.
            // Any other value is padded to three digits, so 7 becomes "007".
            int gc = SelectedGubun?.Gcode ?? 0;
            int sg = SelectedSg?.Sg ?? 0;

            // The values between "(" and ")" match the 31 caption columns one to one, so adding a
            // column means inserting it at the same position in both lists. SMS_snd is always "0",
            // and Bigo goes through CalrirenCnvtMemo instead of EscVal.
            string[] vals =
            {
                "(",
                curCode.ToString(),
                gc > 0 ? gc.ToString("D3") : "Null",
                sg.ToString(),
                EscVal(Calriren.CalrirenHMax(Name, 40)),
                EscVal(Calriren.CalrirenHMax(Bname, 40)),
                EscVal(Calriren.CalrirenHMax(Tel, 30)),
                EscVal(Calriren.CalrirenHMax(Htel, 30)),
                EscVal(Calriren.CalrirenHMax(Fax, 30)),
                EscVal(Calriren.CalrirenHMax(Juso, 150)),
                EscVal(Calriren.CalrirenHMax(Zip, 20)),
                EscVal(Calriren.CalrirenHMax(Bsaup, 14)),
                EscVal(Calriren.CalrirenHMax(Daepyo, 30)),
                EscVal(Calriren.CalrirenHMax(But, 40)),
                EscVal(Calriren.CalrirenHMax(Buj, 40)),
                EscVal(Calriren.CalrirenHMax(Bjuso, 150)),
                Calriren.CalrirenCnvtMemo(Bigo),
                Bvx.ToString(),
                EscVal(Calriren.CalrirenHMax(Dgcode, 30)),
                SmsCk ? "1" : "0",
                "0",
                EscVal(Calriren.CalrirenHMax(TbCode, 20)),
                EscVal(Calriren.CalrirenHMax(TbBus, 40)),
                EscVal(Calriren.CalrirenHMax(TbName, 30)),
                EscVal(Calriren.CalrirenHMax(TbTel, 30)),
                EscVal(Calriren.CalrirenHMax(TbEmail, 80)),
                EscVal(Calriren.CalrirenHMax(TbBus2, 40)),
                EscVal(Calriren.CalrirenHMax(TbName2, 30)),
                EscVal(Calriren.CalrirenHMax(TbTel2, 30)),
                EscVal(Calriren.CalrirenHMax(TbEmail2, 80)),
                EscVal(Calriren.CalrirenHMax(TbGu, 10)),
                EscVal(Calriren.CalrirenHMax(BuildEmail11(), 255)),
                ")"
            };

            // Joining with SKIP makes "(" and ")" fields of their own, giving "(" SKIP code SKIP …
            // SKIP ")".
            string val = string.Join(SKIP.ToString(), vals);

            // The packet layout is "GERE", "310" and the request kind separated by STX, followed
            // by oscom, the caption and the values, each ended by EOB.
            return "GERE" + STX + "310" + STX + gu + STX + oscom + EOB + caption + EOB + val + EOB;
        }

        // ── 유틸: SQL 값 이스케이프 ───────────────────────────────
        private static string EscVal(string s)
        {
            // Null and empty text both become "".
            if (string.IsNullOrEmpty(s)) return "";
            // Doubles each single quote, so it's becomes it''s.
            return s.Replace("'", "''");
        }

        // ── 거래처명 중복 체크 (CalrirenChkSPName 대응) ──────────────
        private async Task<bool> IsNameDuplicateAsync(string name, long myCode)
        {
            // Zero rows with the name, or exactly one row whose code equals myCode, means the name
            // is not a duplicate. Any other result is a duplicate, for example two rows with the
            // name even when one of them is the record's own.
            try
            {
                var dt = await CalrirenDB.DtAsync(
                    "SELECT code FROM gere WHERE name = @name", ("@name", (object)name));
                if (dt.Rows.Count == 0) return false;
                if (dt.Rows.Count == 1 && Calriren.CalrirenInt(dt.Rows[0]["code"]) == myCode) return false;
                return true;
            }
            catch { return false; }
        }

        private async Task<int> GetTradeCountAsync(long code)
        {
            try
            {
                // Adds the row counts for the code from mtig, kenf and jumu into one number. Any
                // failure returns -1, which DeleteAsync treats as a reason to refuse deletion.
                var v = await CalrirenDB.ScalarAsync($@"
                SELECT
                  (SELECT COUNT(*) FROM mtig WHERE code={code}) +
                  (SELECT COUNT(*) FROM kenf WHERE code={code}) +
                  (SELECT COUNT(*) FROM jumu WHERE code={code}) AS cnt");
                return Calriren.CalrirenInt(v);
            }
            catch { return -1; }
        }

        // ── TCP 응답 처리 ─────────────────────────────────────────
        private void OnTcpPacket(string plain)
        {
            // Packets that arrive while no request is pending are ignored.
            if (_pendingTcs == null) return;

            var parts = plain.Split(STX);
            // Only STX-split packets with at least four fields and "GERE" as the first field are
            // handled.
            if (parts.Length < 4 || parts[0] != "GERE") return;

            // The third field selects the reply type: "O" for success, "E" for an error. Any other
            // value is ignored.
            string handler = parts[2];

            if (handler == "O")
            {
                // For "O", the fourth field splits on SKIP into the echoed request kind and a
                // code. For example, "A" SKIP "57" while "A" is pending completes the wait with
                // "O:57".
                string[] saParam = parts[3].Split(SKIP);
                string cmd = saParam.Length > 0 ? saParam[0] : "";
                long ssno  = saParam.Length > 1 ? Calriren.CalrirenInt(saParam[1]) : 0;

                if (cmd == _pendingGu)
                    _pendingTcs.TrySetResult("O:" + ssno);
            }
            else if (handler == "E")
            {
                // For "E", the fourth field is the echoed request kind and the fifth field is the
                // message, with a default text when the fifth field is missing.
                string cmd = parts.Length > 3 ? parts[3] : "";
                string msg = parts.Length > 4 ? parts[4] : "서버 오류";

                if (cmd == _pendingGu)
                    _pendingTcs.TrySetResult("E:" + msg);
            }
        }

        // ── RequireServer ─────────────────────────────────────────
        private bool RequireServer()
        {
            // Every write command calls this first; it returns false and sets the status when the
            // connection is not ready.
            if (_connection.IsServerReady) return true;
            StatusText = "서버 미연결 — 저장/삭제 불가.";
            return false;
        }
    }
}
