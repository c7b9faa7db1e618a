/*
 * Two view models edit the supplier settings used on printed forms and on e-tax invoices. Each
 * SupplierPanelViewModel holds eleven string fields that are unpacked from and packed into a
 * single setx string through PrtSetService. SupplierEnvViewModel owns two such panels. It loads
 * them from the common rows (com=0) or from the current company's rows, and saves or deletes by
 * sending EXEC packets over TCP. Every write goes SendExec → BuildExecPacket → SendAndWaitAsync,
 * which parks a TaskCompletionSource that OnTcpPacket completes when the matching EXEC reply
 * arrives. After a save or delete, SupplierCache is reloaded for the company.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;
namespace Alvolio.ERP.ViewModels.Setup
{
    /// <summary>공급자설정 탭 1개의 11필드(A~K) 화면 상태.</summary>
    public partial class SupplierPanelViewModel : ObservableObject
    {
        public string Pgn { get; }           // 공급자 / 전자세금공급자
        public string TabTitle { get; }      // 거래명세서/견적서 … 등
        public bool SupportsLayout { get; }  // 문자IN Label 편집 여부 (2차 작업)

        /// <summary>
        /// The field order F0…F10 is the A~K position order used by both ToArray and Load, so
        /// reordering these changes what is stored where.
        /// </summary>
        [ObservableProperty]
        private string _f0 = "", _f1 = "", _f2 = "", _f3 = "", _f4 = "", _f5 = "";
        [ObservableProperty]
        private string _f6 = "", _f7 = "", _f8 = "", _f9 = "", _f10 = "";
        [ObservableProperty]
        private string _layoutSummary = "(양식 Label 편집은 2차 작업)";

        public SupplierPanelViewModel(string pgn, string title, bool supportsLayout)
        {
            Pgn = pgn;
            TabTitle = title;
            SupportsLayout = supportsLayout;
        }

        /// <summary>서버에 저장할 A~K 11필드.</summary>
        public string[] ToArray() => new[] { F0, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10 };

        /// <summary>setx → 11필드 로드.</summary>
        public void Load(string setx)
        {
            // Load indexes f[0] through f[10], so it relies on SplitSetx returning at least 11
            // elements.
            var f = PrtSetService.SplitSetx(setx, 11);
            F0 = f[0]; F1 = f[1]; F2 = f[2]; F3 = f[3]; F4 = f[4]; F5 = f[5];
            F6 = f[6]; F7 = f[7]; F8 = f[8]; F9 = f[9]; F10 = f[10];
        }

        /// <summary>다른 탭의 기본정보 6필드(F0~F5)로 덮어쓰기.</summary>
        public void CopyBasicFrom(SupplierPanelViewModel src)
        {
            // Only the six basic fields are copied; F6–F10 of this panel keep their current
            // values.
            F0 = src.F0; F1 = src.F1; F2 = src.F2; F3 = src.F3; F4 = src.F4; F5 = src.F5;
        }
    }

    /// <summary>
    /// 화면8-66 — 공급자 설정.
    /// 공급자 등록(CARD1PRN: PGN=공급자/전자세금공급자) 단일 레코드를 PrtSetService로 처리.
    /// 추가 기능: 회사전용 등록/삭제, 공급자 탭 → 전자세금 탭 기본정보 복사 버튼.
    /// </summary>
    public partial class SupplierEnvViewModel : ObservableObject
    {
        private readonly AppState _appState;
        private readonly ConnectionService _connection;
        private readonly TcpClientService _tcp;
        /// <summary>
        /// Set by SendAndWaitAsync, completed by OnTcpPacket and cleared in its finally, so only
        /// one outstanding request is tracked at a time.
        /// </summary>
        private TaskCompletionSource<string>? _pendingTcs;

        [ObservableProperty] private bool _useCompanyOverride;   // 회사전용 보기
        [ObservableProperty] private bool _hasCompanyOverride;   // 이 회사의 회사전용 존재 여부
        [ObservableProperty] private bool _isBusy;

        /// <summary>
        /// A non-numeric company number such as "" yields 0, the same key as the common rows;
        /// SaveAsync and DeleteCompanyAsync therefore reject values &lt;= 0 before touching company
        /// rows.
        /// </summary>
        public int CompanyNo => int.TryParse(_appState.CompanyNo, out var n) ? n : 0;
        public string CompanyLabel => $"회사 {_appState.CompanyNo} ({_appState.CompanyName})";

        public SupplierPanelViewModel Tab1 { get; } = new("공급자", "거래명세서/견적서 공급자", true);
        public SupplierPanelViewModel Tab2 { get; } = new("전자세금공급자", "전자세금계산서 공급자", false);

        [ObservableProperty]
        private string _statusText = "";

        public SupplierEnvViewModel(AppState appState, ConnectionService connection, TcpClientService tcp)
        {
            _appState = appState;
            _connection = connection;
            _tcp = tcp;
            // The handler returns at once unless a request is pending, so unrelated packets on the
            // shared client pass through untouched.
            _tcp.PacketReceived += OnTcpPacket;   // 전역 라우터 아님 — 요청-응답 매칭용 지역 구독
        }

        /// <summary>
        /// The reload task is discarded, so the property setter does not wait for the panels to
        /// refresh. LoadAsync also triggers this handler whenever it changes the flag.
        /// </summary>
        partial void OnUseCompanyOverrideChanged(bool value) => _ = ReloadPanelsAsync();

        // ── 서버 연결 사전 점검 (저장 경로) ──
        private bool RequireServer()
        {
            if (_connection.IsServerReady) return true;
            StatusText = "⛔ 서버에 연결되어 있지 않아 저장할 수 없습니다. 우측 상단 연결 상태를 확인한 뒤 다시 시도하세요.";
            return false;
        }

        // ── 로드 ────────────────────────────────────────────────
        public async Task LoadAsync()
        {
            IsBusy = true;
            try
            {
                // 두 탭 중 하나라도 회사전용이 있으면 체크 상태로 시작
                bool has1 = await PrtSetService.HasCompanyRowsAsync("공급자", CompanyNo);
                // The second query runs only when the first found no company rows.
                if (!has1) has1 = await PrtSetService.HasCompanyRowsAsync("전자세금공급자", CompanyNo);
                HasCompanyOverride = has1;
                UseCompanyOverride = HasCompanyOverride;   // 전용이 있으면 기본으로 전용을 보여줌
                await ReloadPanelsAsync();
            }
            finally { IsBusy = false; }
        }

        private async Task ReloadPanelsAsync()
        {
            int com = UseCompanyOverride ? CompanyNo : 0;
            await LoadPanelAsync(Tab1, com);
            await LoadPanelAsync(Tab2, com);
            // The status shows the requested mode even if a panel fell back to com=0 inside
            // LoadPanelAsync.
            StatusText = UseCompanyOverride ? $"🔵 현재 화면: 회사전용(com={com}) 값" : "🟢 현재 화면: 공통(com=0) 값";
        }

        /// <summary>
        /// 패널 로드.
        /// 회사전용 보기 체크여도, 해당 회사에 전용 행이 없으면 공통(com=0) 값으로 폴백.
        /// </summary>
        private async Task LoadPanelAsync(SupplierPanelViewModel panel, int com)
        {
            int effectiveCom = com;
            // A company request with no company rows for this Pgn reads the common record instead,
            // e.g. com=7 with no rows → effectiveCom=0.
            if (com > 0 && !await PrtSetService.HasCompanyRowsAsync(panel.Pgn, com))
                effectiveCom = 0;

            var rows = await PrtSetService.LoadAsync(panel.Pgn, effectiveCom);

            // Key 0 holds the A~K setx; a missing key loads an empty string into all fields.
            string setx = rows.TryGetValue(0, out var s) ? s : "";
            panel.Load(setx);
            if (panel.SupportsLayout)
            {
                int labels = 0;
                // Every key of 1 or more counts as one label, e.g. keys {0,1,2,5} give 3.
                foreach (int k in rows.Keys) if (k >= 1) labels++;
                panel.LayoutSummary = labels > 0 ? $"인쇄양식 Label {labels} 개 (편집은 2차 작업 예정)" : "등록된 인쇄양식 Label 없음 (편집은 2차 작업 예정)";
            }
        }

        // ── 저장 ──
        // 공통(com=0): 두 탭의 A~K만 저장.
        // 회사전용: 이 회사의 현재 레코드에서 라벨(키 1+)은 그대로 두고 A~K를 덮어
        //   com=<회사> 단일 레코드로 저장.
        [RelayCommand]
        public async Task SaveAsync()
        {
            if (!RequireServer()) return;
            IsBusy = true;
            try
            {
                // Both dictionaries start with key 0 only, so a common save writes no label keys.
                var rows1 = new Dictionary<int, string> { [0] = PrtSetService.JoinSetx(Tab1.ToArray()) };
                var rows2 = new Dictionary<int, string> { [0] = PrtSetService.JoinSetx(Tab2.ToArray()) };
                if (UseCompanyOverride)
                {
                    if (CompanyNo <= 0) { StatusText = "⚠️ 회사번호가 설정되지 않았습니다."; return; }
                    // 현재 레코드를 읽어 '라벨' 키(1+) 유지 위에 A~K 덮어씀
                    foreach (var kv in await PrtSetService.LoadAsync(Tab1.Pgn, CompanyNo))
                        if (kv.Key >= 1) rows1[kv.Key] = kv.Value;

                    // Tab2 is saved only if Tab1 succeeded, so a Tab2 failure leaves Tab1 already
                    // written.
                    bool ok = await PrtSetService.SaveCompanyAsync(Tab1.Pgn, CompanyNo, rows1, SendExec);
                    if (ok) ok = await PrtSetService.SaveCompanyAsync(Tab2.Pgn, CompanyNo, rows2, SendExec);
                    // On failure, StatusText already holds the error set by SendAndWaitAsync,
                    // which is appended after the prefix.
                    if (ok) { HasCompanyOverride = true; StatusText = $"✅ 회사전용(com={CompanyNo}) 저장 완료"; }
                    else StatusText = "❌ 회사전용 저장 실패 — " + StatusText;
                }
                else
                {
                    bool ok = await PrtSetService.SaveCommonAsync(Tab1.Pgn, rows1, SendExec);
                    if (ok) ok = await PrtSetService.SaveCommonAsync(Tab2.Pgn, rows2, SendExec);
                    StatusText = ok ? "✅ 공통(com=0) 저장 완료" : "❌ 공통 저장 실패 — " + StatusText;
                }
                // 인쇄 머리글(SupplierCache)은 이 회사가 쓰는 값으로 다시 읽음
                await SupplierCache.LoadAsync(CompanyNo);
                // Both caches are reloaded whether or not the save succeeded, but not after the
                // early company-number return.
                await SupplierCache.LoadPrtSetSupplierAsync(CompanyNo);
            }
            catch (Exception ex) { StatusText = "❌ 저장 실패: " + ex.Message; }
            finally { IsBusy = false; }
        }

        /// <summary>공급자 탭의 기본정보(F0~F5)를 전자세금 탭으로 복사 → '저장'으로 등록.</summary>
        [RelayCommand]
        public void CopyBasicToTax() => Tab2.CopyBasicFrom(Tab1);

        /// <summary>현재 회사의 회사전용 양쪽 모두 삭제 → 공통값 표시 상태로 전환.</summary>
        [RelayCommand]
        public async Task DeleteCompanyAsync()
        {
            if (CompanyNo <= 0) { StatusText = "회사번호 없음"; return; }
            if (!RequireServer()) return;
            // The blocking confirmation comes before IsBusy is set, so declining leaves the busy
            // state unchanged.
            var confirm = System.Windows.MessageBox.Show(
                $"회사 {CompanyNo} 전용 공급자 정보를 삭제하시겠습니까?\n" +
                "삭제 후 이 회사는 공통(com=0) 값을 사용하게 됩니다.",
                "회사전용 삭제", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
            if (confirm != System.Windows.MessageBoxResult.Yes) return;

            IsBusy = true;
            try
            {
                bool ok = await PrtSetService.DeleteCompanyAsync("공급자", CompanyNo, SendExec);
                // The e-tax record is deleted only after the supplier record was deleted
                // successfully.
                if (ok) ok = await PrtSetService.DeleteCompanyAsync("전자세금공급자", CompanyNo, SendExec);
                if (ok)
                { HasCompanyOverride = false; UseCompanyOverride = false; StatusText = $"🗑️ 회사전용 삭제 완료 — 이제 공통값을 표시합니다"; }
                else StatusText = "❌ 삭제 실패 — " + StatusText;
                // As in SaveAsync, the caches are reloaded even when the delete failed.
                await SupplierCache.LoadAsync(CompanyNo);
                await SupplierCache.LoadPrtSetSupplierAsync(CompanyNo);
            }
            catch (Exception ex) { StatusText = "❌ 삭제 실패: " + ex.Message; }
            finally { IsBusy = false; }
        }

        // ── EXEC 송수신 (요청-응답) ──────────────────────────────
        private async Task<bool> SendExec(string eMsg, string sql)
        {
            // eMsg travels as the packet's message field and is also the label shown in StatusText
            // while waiting.
            string pkt = BuildExecPacket("PRTSET_U", eMsg, "prtset", sql);
            return await SendAndWaitAsync(pkt, "PRTSET_U", eMsg);
        }

        // [Packet Framing] SEP_ROW(\x0E)=구문 / SEP_COL(\x11)=열 / SEP_TAG(\x12)=메시지·로그구분
        private string BuildExecPacket(string rc, string eMsg, string logGu, params string[] sqls)
        {
            var body = eMsg + "\x12" + logGu;
            foreach (var q in sqls) body += "\x0E" + q;
            return "EXEC\x11" + rc + "\u0011A\u0011" + body + "\x0E";
        }

        private async Task<bool> SendAndWaitAsync(string packet, string rc, string opLabel)
        {
            try
            {
                // The expected rc is set before the send so the reply handler can match it.
                _pendingRc = rc;
                // RunContinuationsAsynchronously keeps this method's continuation off the thread
                // that calls TrySetResult in OnTcpPacket.
                _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                await _tcp.SendAsync(packet);
                StatusText = opLabel + " 전송 중…";

                // After 5 seconds the call reports a timeout; the finally clears the pending
                // state, so a late reply is ignored.
                var delayTask = Task.Delay(5000);
                var completed = await Task.WhenAny(_pendingTcs.Task, delayTask);
                if (completed != _pendingTcs.Task)
                { StatusText = "⚠️ " + opLabel + " 서버 응답 시간초과"; return false; }

                var result = await _pendingTcs.Task;
                // OnTcpPacket produces "O:0" or "E:<text>", so Substring(2) strips the "E:" tag.
                if (result.StartsWith("O:")) return true;
                StatusText = "❌ " + result.Substring(2);
                return false;
            }
            catch (Exception ex)
            {
                StatusText = "❌ " + opLabel + " 실패: " + ex.Message;
                return false;
            }
            finally { _pendingTcs = null; _pendingRc = ""; }
        }

        private string _pendingRc = "";

        private void OnTcpPacket(string plain)
        {
            // The field is read once into a local so a concurrent clear in SendAndWaitAsync's
            // finally cannot null it between the check and TrySetResult.
            var tcs = _pendingTcs;
            if (tcs == null) return;
            var f = plain.Split('\x11');
            // Fields are split on \x11: 0 is "EXEC", 1 the rc, 2 the result code. Results other
            // than "O" or "E" leave the task pending until the timeout.
            if (f.Length < 3 || f[0] != "EXEC") return;
            if (f[1] != _pendingRc) return;
            var result = f[2];
            if (result == "O") tcs.TrySetResult("O:0");
            else if (result == "E")
            {
                // For "EXEC\x11PRTSET_U\x11E\x11x\x11dup" the error text is "dup"; with four or
                // fewer fields a generic server-error message is used.
                var err = f.Length > 4 ? f[4] : "서버 오류";
                tcs.TrySetResult("E:" + err);
            }
        }
    }
}
