/*
 * Holds the sign-in form state and keeps the company and warehouse name labels matched to their
 * codes. Every change to a code, including the constructor's seeding from settings, starts a name
 * lookup through the generated change hooks. LoadAsync runs both lookups in turn under the busy
 * flag. Each lookup writes only its own name and never throws.
 */
using System.Data;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Alvolio;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels
{
    public partial class LoginViewModel : ObservableObject
    {
        [ObservableProperty] private bool _showPassword;
        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private string _userId = "";
        [ObservableProperty] private string _password = "";
        [ObservableProperty] private bool _rememberId = true;
        [ObservableProperty] private string _errorMessage = "";
        [ObservableProperty] private string _companyNo = "";
        [ObservableProperty] private string _companyName = "";
        [ObservableProperty] private string _storageNo = "";
        [ObservableProperty] private string _storageName = "";

        public LoginViewModel()
        {
            // 저장된 설정 로드
            UserId = CalrirenIni.Get("USER", "LAST_ID", "");
            // Setting the property, not the field, raises the change hook, so a name lookup
            // already begins here.
            CompanyNo = CalrirenIni.Get("DATABASE", "Company", "01");
            StorageNo = CalrirenIni.Get("DATABASE", "Storage", "01");
        }

        public async Task LoadAsync()
        {
            IsBusy = true;
            try
            {
                // Awaited in turn, so the storage query starts only after the company query ends.
                await LoadCompanyNameAsync();
                await LoadStorageNameAsync();
            }
            finally
            {
                // Runs even if a lookup throws, so the busy flag never stays set.
                IsBusy = false;
            }
        }

        public async Task LoadCompanyNameAsync()
        {
            // A blank or whitespace-only code skips the query and clears the name.
            if (string.IsNullOrWhiteSpace(CompanyNo))
            {
                CompanyName = "";
                return;
            }

            string code = CompanyNo;
            try
            {
                string val = await CalrirenDB.ScalarAsync(
                    "SELECT cname FROM company WHERE com = @com", ("@com", (object)code));
                if (code != CompanyNo) return;
                // A null or empty query result counts as an unknown code.
                CompanyName = string.IsNullOrEmpty(val) ? "(없음)" : val;
            }
            catch
            {
                if (code != CompanyNo) return;
                // Any exception from the query lands here, not only a lost connection.
                CompanyName = "(DB 연결 대기)";
            }
        }

        public async Task LoadStorageNameAsync()
        {
            if (string.IsNullOrWhiteSpace(StorageNo))
            {
                StorageName = "";
                return;
            }

            string code = StorageNo;
            try
            {
                string val = await CalrirenDB.ScalarAsync(
                    "SELECT cname FROM scc WHERE cno = @cno", ("@cno", (object)code));
                if (code != StorageNo) return;
                StorageName = string.IsNullOrEmpty(val) ? "(없음)" : val;
            }
            catch
            {
                if (code != StorageNo) return;
                StorageName = "(DB 연결 대기)";
            }
        }

        /// <summary>
        /// Checks UserId/Password against rbac_users (login_id, pwd_hash via CryptoService.Verify)
        /// or, for a user not mirrored yet, userpass (id/pw stored WCnvt-encoded). On success fills
        /// AppState, saves the INI keys read by the constructor, mirrors the user into rbac_users,
        /// loads its permissions and the company's supplier values (SupplierCache); on failure sets
        /// ErrorMessage and returns false.
        /// </summary>
        public async Task<bool> LoginAsync(AppState appState, UserService users, PermissionService perm)
        {
            ErrorMessage = "";
            if (string.IsNullOrWhiteSpace(UserId)) { ErrorMessage = "사용자 ID를 입력하세요."; return false; }
            IsBusy = true;
            try
            {
                int code = -1;
                string name = "", gu = "", hash = "", pw = "";
                var rb = await CalrirenDB.DtAsync(
                    "SELECT user_code, name, IFNULL(pwd_hash,'') AS pwd_hash, is_master FROM rbac_users WHERE login_id = @id AND enabled = 1",
                    ("@id", (object)UserId));
                if (rb.Rows.Count > 0)
                {
                    code = Calriren.CalrirenInt(rb.Rows[0]["user_code"]);
                    name = Calriren.CalrirenNull(rb.Rows[0]["name"]);
                    hash = Calriren.CalrirenNull(rb.Rows[0]["pwd_hash"]);
                    if (Calriren.CalrirenInt(rb.Rows[0]["is_master"]) == 1) gu = "M";
                }
                foreach (DataRow r in (await CalrirenDB.DtAsync("SELECT code, id, pw, name, gu FROM userpass")).Rows)
                {
                    int c = Calriren.CalrirenInt(r["code"]);
                    if (code >= 0 ? c != code : Calriren.WCnvt(Calriren.CalrirenNull(r["id"])) != UserId) continue;
                    code = c;
                    name = Calriren.CalrirenNull(r["name"]);
                    gu = Calriren.CalrirenNull(r["gu"]);
                    pw = Calriren.WCnvt(Calriren.CalrirenNull(r["pw"]));
                    break;
                }
                if (code >= 0 && hash == "" && rb.Rows.Count == 0)
                    hash = await CalrirenDB.ScalarAsync(
                        "SELECT IFNULL(pwd_hash,'') FROM rbac_users WHERE user_code = @c", ("@c", (object)code));

                bool ok = code >= 0 && (hash != ""
                    ? CryptoService.Verify(Password, hash)
                    : pw != "Err" && pw != "" && pw == Password);
                if (!ok) { ErrorMessage = "ID 또는 비밀번호가 올바르지 않습니다."; return false; }

                appState.UserId      = UserId;
                appState.UserCode    = code.ToString();
                appState.UserName    = name;
                appState.CompanyNo   = CompanyNo;
                appState.CompanyName = CompanyName;
                appState.StorageNo   = StorageNo;
                appState.StorageName = StorageName;
                appState.PassGu      = gu;
                appState.AuthFlag    = gu;
                appState.IsMaster    = gu is "M" or "m" or "ⓜ";

                CalrirenIni.Set("USER", "LAST_ID", RememberId ? UserId : "");
                CalrirenIni.Set("DATABASE", "Company", CompanyNo);
                CalrirenIni.Set("DATABASE", "Storage", StorageNo);

                int rbacUserId = await users.EnsureRbacUserAsync(code, name, gu, UserId);
                await perm.LoadAsync(rbacUserId);
                await perm.RefreshLockBaseDateAsync();
                int com = Calriren.CalrirenInt(CompanyNo);
                await SupplierCache.LoadAsync(com);
                await SupplierCache.LoadPrtSetSupplierAsync(com);
                Password = "";
                return true;
            }
            catch (Exception ex)
            {
                ErrorMessage = "로그인 오류: " + ex.Message;
                return false;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The task is discarded so the setter stays synchronous; the name is written when the
        /// lookup finishes.
        /// </summary>
        partial void OnCompanyNoChanged(string value) => _ = LoadCompanyNameAsync();
        partial void OnStorageNoChanged(string value) => _ = LoadStorageNameAsync();
    }
}
