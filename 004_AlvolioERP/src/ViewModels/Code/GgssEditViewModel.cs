/*
 * Creates, updates or deletes one ggss row keyed by Code and Scode by sending SQL over the TCP
 * service and waiting for a reply. Load must run first: it fills the fields and picks INSERT or
 * UPDATE. SaveAsync and DeleteAsync check permission, build the statement and call SendAsync.
 * SendAsync parks a TaskCompletionSource that OnTcpPacket completes from PacketReceived. A reply
 * of "O" raises CloseRequested, and anything else goes to Status.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Code
{
    public partial class GgssEditViewModel : ObservableObject
    {
        private readonly TcpClientService _tcp;
        private readonly AppState _appState;
        private readonly PermissionService _perm;

        public long Code { get; private set; }
        public int Scode { get; private set; }
        private bool _isNew;
        private int _sg;
        [ObservableProperty] private string _gereName = "";
        [ObservableProperty] private string _sname    = "";
        [ObservableProperty] private string _kug      = "";
        [ObservableProperty] private decimal _gem;

        // 날짜 ↔ 문자열 바인딩용 헬퍼
        public DateTime? MdayDate
        {
            // An empty or unparseable Mday yields null, so a bound date picker shows no date.
            get => DateTime.TryParse(Mday, out var d) ? d : null;
            // Clearing the date writes today's date rather than an empty string.
            set => Mday = value?.ToString("yyyy-MM-dd") ?? DateTime.Today.ToString("yyyy-MM-dd");
        }
        /// <summary>
        /// MdayDate is computed from Mday, so each Mday change must also notify MdayDate.
        /// </summary>
        [NotifyPropertyChangedFor(nameof(MdayDate))]
        [ObservableProperty] private string _mday    = "";
        [ObservableProperty] private string _status  = "";

        /// <summary>
        /// Non-null only while SendAsync waits for a reply; OnTcpPacket drops packets otherwise.
        /// </summary>
        private TaskCompletionSource<string>? _pendingTcs;

        public event Action? CloseRequested;

        public GgssEditViewModel(TcpClientService tcp, AppState? appState = null, PermissionService? permissionService = null)
        {
            _tcp     = tcp;
            _appState = appState;
            _perm    = permissionService;
            // The handler stays attached until Dispose is called.
            _tcp.PacketReceived += OnTcpPacket;
        }

        /// <summary>
        /// Masters always pass; otherwise PermMode must differ from "none" and the named permission
        /// must be granted.
        /// </summary>
        private bool CanEditPrice()
            => (_appState?.IsMaster ?? false)
               || (_appState?.PermMode != "none" && (_perm?.Has("거래처단가") ?? false));

        // 편집 모드로 초기화
        public void Load(long code, int scode, string gereName, string sname,
                         string kug, decimal gem, string mday, bool isNew = false, int sg = 0)
        {
            Code     = code;
            Scode    = scode;
            GereName = gereName;
            Sname    = sname;
            Kug      = kug;
            Gem      = gem;
            // A blank date defaults to today.
            Mday     = string.IsNullOrWhiteSpace(mday)
                       ? DateTime.Today.ToString("yyyy-MM-dd")
                       : mday;
            Status   = "";
            // Decides INSERT versus UPDATE in SaveAsync, and makes DeleteAsync just close.
            _isNew   = isNew;
            _sg      = sg;
        }

        [RelayCommand]
        public async Task SaveAsync()
        {
            if (!CanEditPrice()) { Status = "관리자만 단가를 수정/삭제할 수 있습니다."; return; }
            if (Gem < 0) { Status = "단가는 0 이상이어야 합니다."; return; }

            // Normalizes to yyyy-MM-dd; an unparseable value falls back to today.
            var mday = DateTime.TryParse(Mday, out var md)
                       ? md.ToString("yyyy-MM-dd")
                       : DateTime.Today.ToString("yyyy-MM-dd");
            // Invariant culture keeps '.' as the decimal separator in the SQL whatever the locale,
            // so 1234.5 never becomes 1234,5.
            var gem = Gem.ToString(System.Globalization.CultureInfo.InvariantCulture);

            string sql;
            if (_isNew)
            {
                // New rows get up=1, while the UPDATE branch writes up=0.
                sql = $"INSERT INTO ggss (code,scode,mday,gem,pe,gu,sg,pi,up) VALUES " +
                      $"({Code},{Scode},'{mday}',{gem},1,0,{_sg},0,1)";
            }
            else
            {
                sql = $"UPDATE ggss SET mday='{mday}',gem={gem}," +
                      $"pe=1,gu=0,sg={_sg},pi=0,up=0 " +
                      $"WHERE code={Code} AND scode={Scode}";
            }

            var packet = "EXEC\u0011320\u0011A\u0011단가세팅\u0012ggss\u000E" + sql + "\u000E";
            // Replies are matched only by their EXEC and 320 fields, not to a specific request.
            var resp   = await SendAsync(packet);

            // For "E:"-prefixed replies the text after the prefix is shown, e.g. "E:timeout" shows
            // "timeout".
            if (resp == "O") CloseRequested?.Invoke();
            else Status = resp.StartsWith("E:") ? resp[2..] : "저장 실패";
        }

        [RelayCommand]
        public async Task DeleteAsync()
        {
            // A row that was never saved has nothing to delete, so this closes without a
            // permission check or confirmation.
            if (_isNew) { CloseRequested?.Invoke(); return; }
            if (!CanEditPrice()) { Status = "관리자만 단가를 수정/삭제할 수 있습니다."; return; }

            var ma = System.Windows.MessageBox.Show(
                $"[{Sname}] 약정단가를 삭제하시겠습니까?",
                "행 삭제", System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Question);
            // Any answer other than OK aborts before anything is sent.
            if (ma != System.Windows.MessageBoxResult.OK) return;

            var sql  = $"DELETE FROM ggss WHERE code={Code} AND scode={Scode}";
            var packet = "EXEC\u0011320\u0011A\u0011단가세팅삭제\u0012ggss\u000E" + sql + "\u000E";
            var resp   = await SendAsync(packet);

            if (resp == "O") CloseRequested?.Invoke();
            else Status = resp.StartsWith("E:") ? resp[2..] : "삭제 실패";
        }

        [RelayCommand]
        public void Close() => CloseRequested?.Invoke();

        // 공통 응답 수신
        private async Task<string> SendAsync(string packet)
        {
            try
            {
                // RunContinuationsAsynchronously keeps the awaiting code from running inline
                // inside TrySetResult on the thread that raises PacketReceived.
                _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                await _tcp.SendAsync(packet);

                // Only the wait for a reply is limited to 5000 ms; the send itself is not.
                var task = await Task.WhenAny(_pendingTcs.Task, Task.Delay(5000));
                if (task != _pendingTcs.Task) { Status = "서버 응답 시간초과"; return "E:timeout"; }
                return await _pendingTcs.Task;
            }
            catch (Exception ex) { return "E:" + ex.Message; }
            finally { _pendingTcs = null; }
        }

        private void OnTcpPacket(string raw)
        {
            if (_pendingTcs == null) return;
            var p = raw.Split('\u0011');
            if (p.Length < 3) return;
            // Only EXEC/320 replies are handled; other traffic is ignored.
            if (p[0] != "EXEC" || p[1] != "320") return;

            if (p[2] == "O")
            {
                // If the third '/'-separated segment of field 5 parses above zero, the reply
                // becomes an error carrying the whole text: "a/b/2" gives "E:SQL오류(a/b/2)", while
                // "a/b/0" or fewer segments give "O".
                var res  = p.Length > 5 ? p[5] : "";
                var segs = res.Split('/');
                var rows = segs.Length > 2 ? Calriren.CalrirenInt(segs[2]) : 0;
                _pendingTcs.TrySetResult(rows > 0 ? "E:SQL오류(" + res + ")" : "O");
            }
            else if (p[2] == "E")
            {
                // A missing message field falls back to a generic server-error text.
                var msg = p.Length > 4 ? p[4] : "서버 오류";
                _pendingTcs.TrySetResult("E:" + msg);
            }
        }

        /// <summary>
        /// Detaches the handler so this instance stops receiving packets.
        /// </summary>
        public void Dispose() => _tcp.PacketReceived -= OnTcpPacket;
    }
}
