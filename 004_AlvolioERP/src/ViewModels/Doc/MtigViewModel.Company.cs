using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Alvolio.ERP.Models;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels.Code;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>
/// 거래명세서 뷰모델.
/// </summary>
public partial class MtigViewModel : DirtyTrackingViewModel
{
    // ───────────── 초기화 (combo 목록 채우기) ─────────────

    public static IReadOnlyList<string> PrintTitleOptions { get; } = new[]
        { "거래명세서", "납품서", "견적서", "청구서", "내역서", "영수증", "　" };

    /// <summary>거래명세서 양식 목록(키, 이름).</summary>
    private static readonly (string Key, string Label)[] _mtigCatalog =
    {
        ("M1", "거래명세서"), ("M2", "순백용지"), ("M3", "순백용지2"), ("M4", "순백용지3"),
        ("M5", "친환경"), ("M6", "친환경양식"), ("M7", "순백한장"), ("M8", "순백한장F12"),
        ("M9", "명세서(27)"), ("M10", "순백명세서(27)"),
    };

    // ───────────── 다른회사 화면보기 (회사변경) ─────────────

    [RelayCommand]
    public Task CompanyChangeAsync() => ChangeCompanyAsync();

    [RelayCommand]
    public Task SavePriceAsync() => SaveCompanyUnitPriceAsync();

    private async Task ChangeCompanyAsync()
    {
        if (!RequireServer()) return;

        // Masters are always allowed; anyone else needs PermMode other than "none" and the granted
        // right, and a null app state or permission object denies.
        bool allowed = (_appState?.IsMaster ?? false)
            || (_appState?.PermMode != "none" && (_perm?.Has("매출.회사변경") ?? false));
        if (!allowed)
        {
            MessageBox.Show("관리자만 회사를 변경할 수 있습니다.", "회사변경", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A new slip, or one with no number yet, cannot be moved.
        if (Mode != EditMode.Edit || No1 <= 0)
        {
            MessageBox.Show("변경할 전표를 먼저 선택하세요.", "회사변경", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (IsDirty)
        {
            MessageBox.Show("저장되지 않은 내용이 있습니다. 저장 후 다시 시도하세요.", "회사변경", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The company list is loaded only when it is still empty.
        if (Companies.Count == 0)
            await LoadCompaniesAsync();

        // The current company is left out; cancelling the picker or picking the same company ends
        // without a message.
        var others = Companies.Where(c => c.Com != Com).ToList();
        if (others.Count == 0)
        {
            MessageBox.Show("변경 가능한 다른 회사가 없습니다.", "회사변경", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // When the current company is not in the list, its number is shown instead of a name.
        var fromName = Companies.FirstOrDefault(c => c.Com == Com)?.CName ?? Com.ToString();
        var target = ShowCompanyPickerDialog(others);
        if (target == null || target.Com == Com) return;

        if (MessageBox.Show($"[{fromName}] → [{target.CName}] 으로 회사를 변경합니다.\n전표 no1이 대상 회사 범위로 재채번됩니다.\n계속하시겠습니까?",
                "회사변경 확인", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        var mday = Mday.ToString("yyyy-MM-dd");
        // The body fields are "21", the date, no1, "0", the customer code, the escaped Xkey, the
        // target company and the warehouse.
        var body = string.Join("\u0012", "21", mday, No1.ToString(), "0",
            Calriren.CalrirenInt(CodeText).ToString(), EscVal(Xkey), target.Com.ToString(), Cno.ToString());
        var packet = "MTIG\u0011410\u0011C\u0011" + body + "\u000E";

        IsBusy = true;
        try
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on
            // whichever thread completes the task.
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingGu = "C";
            await _tcp.SendAsync(packet);

            // On timeout, only the status text changes, and the finally still clears the pending
            // state.
            var done = await Task.WhenAny(_pendingTcs.Task, Task.Delay(8000));
            if (done != _pendingTcs.Task)
            {
                StatusText = "⚠\uFE0F 서버 응답 시간초과 (회사변경)";
                return;
            }

            var reply = await _pendingTcs.Task;
            if (reply.StartsWith("O:"))
            {
                // The text after "O:" is the slip's new number; after the refresh, the row with
                // the same date and that number is selected, or null if none matches.
                long newNo1 = Calriren.CalrirenInt(reply.Substring(2));
                StatusText = $"✅ 회사변경 완료 ({fromName} → {target.CName}, no1={newNo1})";
                await RefreshAsync();
                SelectedRow = Rows.FirstOrDefault(r => r.Mday == mday && r.No1 == newNo1);
            }
            else
            {
                // The message is the reply without its two-character prefix, or "오류" when the
                // reply is two characters or shorter.
                var msg = reply.Length > 2 ? reply.Substring(2) : "오류";
                StatusText = "❌ 회사변경 실패: " + msg;
                MessageBox.Show(msg, "회사변경 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            // Send failures are reported only in the status text, with no dialog.
            StatusText = "회사변경 예외: " + ex.Message;
        }
        finally
        {
            _pendingTcs = null;
            _pendingGu = "";
            IsBusy = false;
        }
    }

    // ───────────── 업체단가저장 ─────────────

    private async Task SaveCompanyUnitPriceAsync()
    {
        if (!RequireServer()) return;

        bool allowed = (_appState?.IsMaster ?? false)
            || (_appState?.PermMode != "none" && (_perm?.Has("거래처단가") ?? false));
        if (!allowed)
        {
            MessageBox.Show("관리자만 단가를 수정/삭제할 수 있습니다.", "업체단가저장", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (Mode != EditMode.Edit || No1 <= 0)
        {
            MessageBox.Show("단가를 저장할 전표를 먼저 선택하세요.", "업체단가저장", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (IsDirty)
        {
            MessageBox.Show("저장되지 않은 내용이 있습니다. 저장 후 다시 시도하세요.", "업체단가저장", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // An empty or non-numeric customer code converts to a value of zero or less and stops
        // here.
        long code = Calriren.CalrirenInt(CodeText);
        if (code <= 0)
        {
            MessageBox.Show("거래처가 선택되지 않았습니다.", "업체단가저장", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The dialog's default button is No, so pressing Enter cancels.
        if (MessageBox.Show("현재 명세 단가를 [" + Cname + "] 업체단가(ggss)로 저장하시겠습니까?",
                "업체단가저장", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        var mday = Mday.ToString("yyyy-MM-dd");
        // This has the same layout as the company-change body, but the seventh field is the slip's
        // own company.
        var body = string.Join("\u0012", "21", mday, No1.ToString(), "0",
            code.ToString(), EscVal(Xkey), Com.ToString(), Cno.ToString());
        var packet = "MTIG\u0011410\u0011G\u0011" + body + "\u000E";

        IsBusy = true;
        try
        {
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingGu = "G";
            await _tcp.SendAsync(packet);

            var done = await Task.WhenAny(_pendingTcs.Task, Task.Delay(8000));
            if (done != _pendingTcs.Task)
            {
                StatusText = "⚠\uFE0F 서버 응답 시간초과 (업체단가저장)";
                return;
            }

            var reply = await _pendingTcs.Task;
            // A successful save only updates the status text; the grid is not refreshed.
            if (reply.StartsWith("O:"))
            {
                StatusText = $"✅ 업체단가저장 완료 — [{Cname}] {mday}/{No1}";
            }
            else
            {
                // Unlike the company change, a failure here shows a dialog but leaves the status
                // text unchanged.
                var msg = reply.Length > 2 ? reply.Substring(2) : "오류";
                MessageBox.Show("업체단가저장 실패: " + msg, "업체단가저장", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            StatusText = "업체단가저장 예외: " + ex.Message;
        }
        finally
        {
            _pendingTcs = null;
            _pendingGu = "";
            IsBusy = false;
        }
    }
}
