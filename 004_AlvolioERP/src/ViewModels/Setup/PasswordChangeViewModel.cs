/*
 * Lets the signed-in user change their own password. It validates the three inputs and resolves
 * the user's numeric code. It then reads the stored hash straight from the database and checks the
 * current password against it. Only then does it store a hash of the new password. Every failure
 * writes a message to StatusText and returns false; only a completed update returns true.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Setup;

public partial class PasswordChangeViewModel : ObservableObject
{
    private readonly AppState    _app;
    private readonly UserService _userSvc;

    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool   _isBusy;

    public PasswordChangeViewModel(AppState app, UserService userSvc)
    {
        _app     = app;
        _userSvc = userSvc;
    }

    /// <summary>암호 변경 실행 — 성공 true, 실패 false</summary>
    public async Task<bool> ConfirmAsync(string currentPw, string newPw, string confirmPw)
    {
        StatusText = "";
        // These are the same new-password rules as the admin reset, plus a required current
        // password. They are checked in order, before any database access.
        if (string.IsNullOrEmpty(currentPw))
        {
            StatusText = "현재 암호를 입력하세요.";
            return false;
        }
        if (string.IsNullOrEmpty(newPw))
        {
            StatusText = "새 암호를 입력하세요.";
            return false;
        }
        if (newPw.Length < 4)
        {
            StatusText = "새 암호는 4자 이상이어야 합니다.";
            return false;
        }
        if (newPw != confirmPw)
        {
            StatusText = "새 암호와 확인 암호가 일치하지 않습니다.";
            return false;
        }

        // AppState holds the user code as a string. A non-numeric value stops the change here,
        // before any query runs.
        if (!int.TryParse(_app.UserCode, out int userCode))
        {
            StatusText = "사용자 코드 오류.";
            return false;
        }

        IsBusy = true;
        try
        {
            // IFNULL turns a NULL hash into an empty string, which the next check reports as no
            // stored password.
            string storedHash = await CalrirenDB.ScalarAsync(
                "SELECT IFNULL(pwd_hash,'') FROM rbac_users WHERE user_code = @userCode",
                ("@userCode", (object)userCode));

            if (string.IsNullOrEmpty(storedHash))
            {
                StatusText = "비밀번호 정보가 없습니다. 관리자에게 재설정을 요청하세요.";
                return false;
            }

            // The new hash is written only after the current password matches the stored hash. A
            // wrong current password changes nothing.
            if (!CryptoService.Verify(currentPw, storedHash))
            {
                StatusText = "현재 암호가 올바르지 않습니다.";
                return false;
            }

            string newHash = CryptoService.Hash(newPw);
            await _userSvc.SetPwdHashAsync(userCode, newHash);
            StatusText = "암호가 변경되었습니다.";
            return true;
        }
        catch (Exception ex)
        {
            StatusText = $"오류: {ex.Message}";
            return false;
        }
        finally { IsBusy = false; }
    }
}
