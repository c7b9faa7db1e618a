/*
 * Drives the staff password screen. It loads all users, edits a user's name and login ID, and
 * resets one user's password to a new hash. Only a master account may regenerate hashes for every
 * user at once. Each operation clears or sets StatusText, marks IsBusy while it works, reports the
 * outcome in StatusText, and reloads the list after a successful write.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Setup;

public partial class PasswordAdminViewModel : ObservableObject
{
    private readonly AppState    _app;
    private readonly UserService _userSvc;

    [ObservableProperty] private ObservableCollection<RbacUserInfo> _users = [];
    [ObservableProperty] private RbacUserInfo? _selectedUser;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool   _isBusy;

    /// <summary>CALRIREN 마스터 여부 (AppState 프록시)</summary>
    public bool IsCalrirenMaster => _app.IsCalrirenMaster;

    public PasswordAdminViewModel(AppState app, UserService userSvc)
    {
        _app     = app;
        _userSvc = userSvc;
        // The first load starts without being awaited. Its errors surface only through LoadAsync's
        // own catch, as a StatusText message.
        _ = LoadAsync();
    }

    // ── 직원 목록 새로고침 ───────────────────────────────────
    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy     = true;
        StatusText = "";
        try
        {
            var list = await _userSvc.GetAllUsersAsync();
            // The whole collection is replaced instead of being refilled item by item, so the view
            // sees one change on Users. SelectedUser is left as it was.
            Users      = new ObservableCollection<RbacUserInfo>(list);
            StatusText = $"직원 {list.Count}명 로드됨";
        }
        catch (Exception ex)
        {
            StatusText = $"로드 실패: {ex.Message}";
        }
        finally { IsBusy = false; }
    }

    // ── 직원 정보(이름/ID) 수정 ──────────────────────────────
    public async Task<bool> UpdateUserInfoAsync(RbacUserInfo user, string name, string loginId)
    {
        // Both fields are checked before IsBusy is set, so a validation failure returns without
        // toggling the busy state. A whitespace-only value counts as empty.
        StatusText = "";
        if (string.IsNullOrWhiteSpace(name))
        {
            StatusText = "이름을 입력하세요.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(loginId))
        {
            StatusText = "아이디를 입력하세요.";
            return false;
        }

        IsBusy = true;
        try
        {
            // Name and login ID are trimmed before saving, so " kim " is stored as "kim".
            await _userSvc.UpdateUserInfoAsync(user.UserCode, name.Trim(), loginId.Trim());
            StatusText = $"[{name}] 정보가 수정되었습니다.";
            await LoadAsync();
            return true;
        }
        catch (Exception ex)
        {
            StatusText = $"수정 실패: {ex.Message}";
            return false;
        }
        finally { IsBusy = false; }
    }

    // ── 단일 직원 암호 재설정 ────────────────────────────────
    public async Task<bool> ResetUserPwdAsync(RbacUserInfo user, string newPw, string confirmPw)
    {
        StatusText = "";
        // The checks run in order, so the message names the first rule broken. A 3-character
        // password fails the length check even when the confirmation differs.
        if (string.IsNullOrEmpty(newPw))      { StatusText = "새 암호를 입력하세요."; return false; }
        // Length counts UTF-16 characters, so "abcd" passes and "abc" fails.
        if (newPw.Length < 4)                 { StatusText = "새 암호는 4자 이상이어야 합니다."; return false; }
        if (newPw != confirmPw)               { StatusText = "새 암호와 확인 암호가 일치하지 않습니다."; return false; }

        IsBusy = true;
        try
        {
            // The plain password is only handed to CryptoService.Hash. Only the hash goes to the
            // user service.
            var hash = CryptoService.Hash(newPw);
            await _userSvc.SetPwdHashAsync(user.UserCode, hash);
            StatusText = $"[{user.Name}] 암호가 재설정되었습니다.";
            await LoadAsync();
            return true;
        }
        catch (Exception ex)
        {
            StatusText = $"재설정 실패: {ex.Message}";
            return false;
        }
        finally { IsBusy = false; }
    }

    // ── 전체 직원 일괄 해시 생성 ─────────────────────────────
    [RelayCommand]
    private async Task BulkGenerateAsync()
    {
        // A non-master caller returns silently here, with no status message and no busy toggle.
        if (!_app.IsCalrirenMaster) return;

        IsBusy     = true;
        // This text stays visible for the whole bulk call and is replaced by the success or error
        // message afterwards.
        StatusText = "전체 해시 생성 중...";
        try
        {
            await _userSvc.BulkGenerateHashAsync();
            StatusText = "모든 직원의 암호 해시가 생성되었습니다.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusText = $"일괄 생성 실패: {ex.Message}";
        }
        finally { IsBusy = false; }
    }
}
