/*
 * Edits one memo row of the umemo table. Rows are read directly from the database, while saves and
 * deletes go out as requests over the TCP service and wait for a matching reply. SaveAsync and
 * DeleteAsync each put a fresh TaskCompletionSource in _pendingTcs before sending. OnTcpPacket,
 * subscribed in the constructor, completes it when an UMEMO reply arrives, and the command gives
 * up after 10 seconds. Changes to the form fields call MarkDirty, and IsDirty together with IsNew
 * decides whether a save is sent. Callers learn of a successful save or delete through the
 * OnRecordSaved and OnRecordDeleted callbacks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;

namespace Alvolio.ERP.ViewModels.Doc
{
    public partial class UmemoViewModel : DirtyTrackingViewModel
    {
        // ── 필터 ──────────────────────────────────────────────────
        [ObservableProperty] private long _code;

        // ── 폼 ────────────────────────────────────────────────────
        [ObservableProperty] private long _no1;
        [ObservableProperty] private string _mday = "";
        [ObservableProperty] private string _jek  = "";
        [ObservableProperty] private string _txt  = "";
        [ObservableProperty] private int    _gu   = 0;
        [ObservableProperty] private string _gcode = "";
        [ObservableProperty] private bool _isNew = true;
        [ObservableProperty] private string _statusText = "준비";

        // ── 외부 콜백 ──
        public Action<long, string, string, int>? OnRecordSaved;
        /// <summary>
        /// Receives the no1 of the row that was just deleted; OnRecordSaved gets the saved no1, the
        /// date actually sent, the jek text and gu.
        /// </summary>
        public Action<long>? OnRecordDeleted;

        /// <summary>Umemo를 띄운 메인 사용자(로그인 사용자) 코드</summary>
        public long AppUserCode => _appState != null ? Calriren.CalrirenInt(_appState.UserCode) : 0;
        public bool IsEmbeddedEditor { get; set; }

        private readonly TcpClientService _tcp;
        private readonly ConnectionService _connection;
        internal readonly AppState _appState;
        /// <summary>
        /// Sent unchanged as the second \x11-separated field of every save and delete request.
        /// </summary>
        private const int RC = 312;
        private string _pendingGu = "";
        /// <summary>
        /// Holds a value only while a save or delete is waiting for its reply; OnTcpPacket ignores
        /// every packet while it is null.
        /// </summary>
        private TaskCompletionSource<string>? _pendingTcs;
        /// <summary>
        /// Stops a second SaveAsync from starting while one is still waiting for the server.
        /// </summary>
        private bool _isSaving;

        public UmemoViewModel(TcpClientService tcp, ConnectionService connection, AppState appState)
        {
            _tcp = tcp; _connection = connection; _appState = appState;
            if (_tcp != null) _tcp.PacketReceived += OnTcpPacket;
        }

        /// <summary>
        /// A no1 of 0 clears the form for a new memo dated today; any other value loads that one
        /// row. If no row matches, only StatusText changes, and the fields and IsNew keep their
        /// previous values.
        /// </summary>
        public async Task LoadRecordAsync(long code, long no1)
        {
            Loading = true;
            try
            {
                Code = code;
                if (no1 == 0)
                {
                    No1 = 0; Mday = DateTime.Today.ToString("yyyy-MM-dd");
                    Jek = ""; Txt = ""; Gu = 0; Gcode = "";
                    // IsDirty is reset after the field assignments because each of those
                    // assignments triggers a change hook that calls MarkDirty.
                    IsNew = true; IsDirty = false; StatusText = "신규";
                    return;
                }
                DataTable dt = await CalrirenDB.DtAsync(
                    "SELECT no1,mday,jek,txt,gu,gcode FROM umemo WHERE code=@c AND no1=@n",
                    ("@c", code), ("@n", no1));
                if (dt.Rows.Count == 0) { StatusText = "레코드 없음"; return; }
                var row = dt.Rows[0];
                No1 = Calriren.CalrirenInt(row["no1"]);
                Mday = Calriren.CalrirenNull(row["mday"]);
                Jek  = Calriren.CalrirenNull(row["jek"]);
                Txt  = Calriren.CalrirenNull(row["txt"]);
                Gu   = Calriren.CalrirenInt(row["gu"]);
                Gcode= Calriren.CalrirenNull(row["gcode"]);
                IsNew = false; IsDirty = false; StatusText = "로드 완료";
            }
            catch (Exception ex) { StatusText = "로드 오류: " + ex.Message; }
            finally { Loading = false; }
        }

        /// <summary>
        /// A new memo is owned by the logged-in user, so Code becomes that user's code.
        /// </summary>
        public Task NewAsync() => LoadRecordAsync(AppUserCode, 0);

        /// <summary>
        /// Reply layout: \x11-separated fields with "UMEMO" first and the result letter third. For
        /// example "UMEMO\x11312\x11O\x11a\x12b\x1215" yields "O:15", the third \x12 item of the
        /// payload. Replies with any other letter are ignored, so the caller keeps waiting until it
        /// times out.
        /// </summary>
        private void OnTcpPacket(string plain)
        {
            if (_pendingTcs == null) return;
            var parts = plain.Split('\x11');
            if (parts.Length < 3 || parts[0] != "UMEMO") return;
            string cmd = parts[2];
            if (cmd == "O")
            {
                var resp = parts.Length > 3 ? parts[3].Split('\x12') : [];
                // A short or missing payload gives "O:0"; SaveAsync then keeps its own computed
                // no1, because it only adopts values above zero.
                long no1 = resp.Length > 2 ? Calriren.CalrirenInt(resp[2]) : 0;
                _pendingTcs.TrySetResult("O:" + no1);
            }
            else if (cmd == "E")
            {
                // The error text is taken from the fifth field, or else the fourth, or else a
                // fixed message.
                string msg = parts.Length > 4 ? parts[4] : parts.Length > 3 ? parts[3] : "서버 오류";
                _pendingTcs.TrySetResult("E:" + msg);
            }
        }

        [RelayCommand]
        public async Task SaveAsync()
        {
            if (_isSaving) return;
            // Nothing is sent for an existing record that has no unsaved edits.
            if (!IsDirty && !IsNew) return;

            // When an app state is present the row is saved under the logged-in user's code, not
            // under the Code filter.
            long code = _appState != null ? Calriren.CalrirenInt(_appState.UserCode) : Code;
            if (code == 0) { StatusText = "로그인 필요"; return; }

            if (!(_connection?.IsServerReady ?? false))
            {
                StatusText = "서버 미연결";
                MessageBox.Show("서버 미연결 상태에서는 저장할 수 없습니다.", "저장 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _isSaving = true;
            try
            {
                // A requests an insert and U an update; both use the same row format built below.
                string gu_cmd = IsNew ? "A" : "U";

                long no1Use = No1;
                if (IsNew)
                {
                    DataTable dtMax = await CalrirenDB.DtAsync(
                        "SELECT MAX(no1) AS Mc FROM umemo WHERE code=@c",
                        ("@c", code));
                    // A new no1 is one above the user's current maximum; for example, a maximum of
                    // 7 gives 8.
                    no1Use = Calriren.CalrirenInt(dtMax.Rows.Count > 0 ? dtMax.Rows[0]["Mc"] : 0) + 1;
                }

                string mdayUse = string.IsNullOrWhiteSpace(Mday) ? DateTime.Today.ToString("yyyy-MM-dd") : Mday;
                var sbRecv = new System.Text.StringBuilder();
                // The request body has three \x0E-terminated sections: a header of code, no1 and
                // three zeros; the SQL column list; and the values, enclosed in "(" and ")"
                // tokens, all separated by \x12. Single quotes in text values are doubled.
                sbRecv.Append(code).Append('\x12').Append(no1Use).Append('\x12').Append(0).Append('\x12').Append(0).Append('\x12').Append(0).Append('\x0E');
                sbRecv.Append("insert into umemo (code,no1,mday,jek,txt,gu,gcode)").Append('\x0E');
                var jek = (Jek ?? "").Replace("'", "''");
                var txt = (Txt ?? "").Replace("'", "''");
                var gcode = (Gcode ?? "").Replace("'", "''");
                sbRecv.Append('(').Append('\x12').Append(code).Append('\x12').Append(no1Use).Append('\x12')
                      .Append(mdayUse.Replace("'", "''")).Append('\x12').Append(jek).Append('\x12')
                      .Append(txt).Append('\x12').Append(Gu).Append('\x12').Append(gcode)
                      .Append('\x12').Append(')').Append('\x0E');

                string recvRow = sbRecv.ToString();
                string req = $"UMEMO{'\x11'}{RC}{'\x11'}{gu_cmd}{'\x11'}{recvRow}";

                StatusText = "저장 중...";
                _pendingGu = gu_cmd;
                // RunContinuationsAsynchronously makes this method resume outside the packet
                // handler that calls TrySetResult.
                _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                await _tcp.SendAsync(req);

                // After 10 seconds the method returns, and the finally block clears _pendingTcs so
                // that a late reply is dropped.
                var cts = Task.Delay(10000);
                if (await Task.WhenAny(_pendingTcs.Task, cts) != _pendingTcs.Task)
                {
                    StatusText = "서버 응답 시간 초과";
                    return;
                }

                string result = await _pendingTcs.Task;

                if (result.StartsWith("O:"))
                {
                    // result[2..] removes the "O:" prefix; if the rest does not parse, the locally
                    // computed no1 is kept.
                    long newNo1 = long.TryParse(result[2..], out long r) ? r : no1Use;
                    if (newNo1 > 0) { No1 = newNo1; no1Use = newNo1; }
                    IsNew = false; IsDirty = false;
                    StatusText = $"저장 완료 ({DateTime.Now:HH:mm:ss})";
                    // The callback gets mdayUse, so a blank date is reported as the date that was
                    // actually sent.
                    OnRecordSaved?.Invoke(No1, mdayUse, Jek ?? "", Gu);
                }
                else
                {
                    // Error results carry the server's text after the "E:" prefix.
                    string msg = result.Length > 2 ? result[2..] : "저장 오류";
                    MessageBox.Show(msg, "저장 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    StatusText = "저장 실패";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "저장 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText = "오류";
            }
            finally { _pendingTcs = null; _pendingGu = ""; _isSaving = false; }
        }

        [RelayCommand]
        public async Task DeleteAsync()
        {
            // A record that was never saved is not sent to the server; the form is just reset.
            if (IsNew) { await NewAsync(); return; }
            var r = MessageBox.Show("이 메모를 삭제하시겠습니까?", "삭제 확인",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes) return;

            if (!(_connection?.IsServerReady ?? false))
            {
                MessageBox.Show("서버 미연결 상태에서는 삭제할 수 없습니다.", "삭제 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            long code    = Code;
            long no1     = No1;
            // The deleted number is saved before the success path sets No1 to 0, so the callback
            // still gets it.
            long delNo1  = no1;
            // The delete body holds code, no1 and two zeros in a single \x0E-terminated section.
            string recvRow = $"{code}{'\x12'}{no1}{'\x12'}0{'\x12'}0{'\x0E'}";
            string req = $"UMEMO{'\x11'}{RC}{'\x11'}D{'\x11'}{recvRow}";

            StatusText = "삭제 중...";
            _pendingGu = "D";
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                await _tcp.SendAsync(req);

                var cts = Task.Delay(10000);
                if (await Task.WhenAny(_pendingTcs.Task, cts) != _pendingTcs.Task)
                {
                    StatusText = "서버 응답 시간 초과";
                    return;
                }

                string result = await _pendingTcs.Task;

                if (result.StartsWith("O:"))
                {
                    // Only No1, Jek and Txt are cleared; the date, Gu and Gcode keep their values
                    // for the next new memo.
                    IsNew = true; No1 = 0; Jek = ""; Txt = ""; IsDirty = false;
                    StatusText = "삭제 완료";
                    OnRecordDeleted?.Invoke(delNo1);
                }
                else
                {
                    string msg = result.Length > 2 ? result[2..] : "삭제 오류";
                    MessageBox.Show(msg, "삭제 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    StatusText = "삭제 실패";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "삭제 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText = "오류";
            }
            finally { _pendingTcs = null; _pendingGu = ""; }
        }

        // ── MarkDirty 연결 ─────────────────────────────────────────
        partial void OnMdayChanged(string? value) { MarkDirty(); }
        /// <summary>
        /// These hooks run on each change to a form property, including changes made by
        /// LoadRecordAsync, which clears IsDirty afterwards.
        /// </summary>
        partial void OnJekChanged(string? value)  { MarkDirty(); }
        partial void OnTxtChanged(string? value)  { MarkDirty(); }
        partial void OnGuChanged(int value)      { MarkDirty(); }
        partial void OnGcodeChanged(string? value){ MarkDirty(); }
    }
}
