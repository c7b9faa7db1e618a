/*
 * Holds the sign-in form state and keeps the company and warehouse name labels matched to their
 * codes. Every change to a code, including the constructor's seeding from settings, starts a name
 * lookup through the generated change hooks. LoadAsync runs both lookups in turn under the busy
 * flag. Each lookup writes only its own name and never throws.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Alvolio;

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

            try
            {
                string val = await CalrirenDB.ScalarAsync(
                    "SELECT cname FROM company WHERE com = @com", ("@com", (object)CompanyNo));
                // A null or empty query result counts as an unknown code.
                CompanyName = string.IsNullOrEmpty(val) ? "(없음)" : val;
            }
            catch
            {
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

            try
            {
                string val = await CalrirenDB.ScalarAsync(
                    "SELECT cname FROM scc WHERE cno = @cno", ("@cno", (object)StorageNo));
                StorageName = string.IsNullOrEmpty(val) ? "(없음)" : val;
            }
            catch
            {
                StorageName = "(DB 연결 대기)";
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
