/*
 * Drives the update screen as a small state machine on Status. A check or a forced refetch stores
 * the package id and hash from the server. A download uses them to fetch the package into
 * _zipPath, and Install hands that file to an external updater and shuts the application down.
 * Every Status change re-raises the derived visibility and enable flags, so the view's buttons,
 * panel and progress bar follow the current step.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Setup;

public partial class SUpdateViewModel : ObservableObject
{
    private readonly UpdateService _updateSvc;

    /// <summary>
    /// Single source of truth for the screen; write it through the generated property, not the
    /// field, or OnStatusChanged and the derived flags will not fire.
    /// </summary>
    [ObservableProperty] private SUpdateStatus _status = SUpdateStatus.Idle;
    [ObservableProperty] private string        _currentVersion = "";
    [ObservableProperty] private string        _latestVersion  = "";
    [ObservableProperty] private string        _releaseNotes   = "";
    [ObservableProperty] private string        _updateType     = "";
    [ObservableProperty] private bool          _forceUpdate;
    [ObservableProperty] private int           _dbVersion;
    [ObservableProperty] private double        _downloadProgress;
    [ObservableProperty] private string        _statusMessage  = "";

    /// <summary>
    /// Shared by both download commands; only the check and forced-refetch paths fill these, so a
    /// download must follow one of them.
    /// </summary>
    private long   _packageId;
    private string _sha256 = "";
    /// <summary>
    /// Set only after a completed download; Install refuses to run when it is empty or the file no
    /// longer exists.
    /// </summary>
    private string _zipPath = "";

    public SUpdateViewModel(UpdateService updateSvc)
    {
        _updateSvc     = updateSvc;
        // Assigned to the backing field because no view is bound yet during construction, so no
        // change notification is needed.
        _currentVersion = _updateSvc.GetCurrentVersion();
        StatusMessage  = "업데이트 확인을 눌러주세요.";
    }

    // ── Computed properties for UI visibility ────────────────────────────

    public bool CanCheck    => Status is SUpdateStatus.Idle or SUpdateStatus.UpToDate or SUpdateStatus.UpdateAvailable or SUpdateStatus.Error;
    public bool CanInstall  => Status == SUpdateStatus.Ready;

    /// <summary>
    /// Unlike CanCheck, this stays true in Ready and UpToDate, so a package can be fetched again
    /// even when no newer version is reported.
    /// </summary>
    public bool CanForceRedownload => Status is not (SUpdateStatus.Checking or SUpdateStatus.Downloading);
    public bool ShowUpdatePanel => Status is SUpdateStatus.UpdateAvailable or SUpdateStatus.Downloading or SUpdateStatus.Ready;
    public bool ShowDownloadButton => Status == SUpdateStatus.UpdateAvailable;
    public bool ShowProgressBar    => Status == SUpdateStatus.Downloading;

    /// <summary>
    /// The computed flags have no backing fields, so they only refresh through this hook; any new
    /// Status-derived property must be raised here too.
    /// </summary>
    partial void OnStatusChanged(SUpdateStatus value)
    {
        OnPropertyChanged(nameof(CanCheck));
        OnPropertyChanged(nameof(CanInstall));
        OnPropertyChanged(nameof(CanForceRedownload));
        OnPropertyChanged(nameof(ShowUpdatePanel));
        OnPropertyChanged(nameof(ShowDownloadButton));
        OnPropertyChanged(nameof(ShowProgressBar));
    }

    // ── 강제 재다운로드 ──────────────────────────────────────────────────
    [RelayCommand]
    private async Task ForceRedownloadAsync()
    {
        Status        = SUpdateStatus.Checking;
        StatusMessage = "서버에서 최신 패키지 정보를 가져오는 중...";

        // Skips the HasUpdate test in CheckUpdateAsync and always takes the server's latest
        // package, so it can reinstall the current version; LatestVersion and ReleaseNotes are
        // left unchanged.
        var latest = await _updateSvc.GetLatestPackageAsync();
        if (latest is null)
        {
            Status        = SUpdateStatus.Error;
            StatusMessage = $"서버에 연결할 수 없습니다. ({_updateSvc.GetServerBaseUrl()})";
            return;
        }

        _packageId = latest.PackageId;
        _sha256    = latest.Sha256;

        Status           = SUpdateStatus.Downloading;
        DownloadProgress = 0;
        StatusMessage    = "다운로드 중...";

        try
        {
            // Progress captures the UI synchronization context at creation, so the callbacks that
            // set bound properties run on the UI thread.
            var progress = new Progress<double>(p =>
            {
                DownloadProgress = p;
                // P0 expects a fraction and rounds to a whole percent, so 0.42 displays as 42%.
                StatusMessage    = $"다운로드 중... {p:P0}";
            });

            var path = await _updateSvc.DownloadAsync(_packageId, _sha256, progress);
            _zipPath      = path;
            Status        = SUpdateStatus.Ready;
            StatusMessage = "다운로드 완료. 설치하려면 [설치 시작] 을 누르세요.";
        }
        catch (Exception ex)
        {
            Status        = SUpdateStatus.Error;
            StatusMessage = $"다운로드 실패: {ex.Message}";
        }
    }

    // ── 업데이트 확인 ────────────────────────────────────────────────────
    [RelayCommand]
    private async Task CheckUpdateAsync()
    {
        Status        = SUpdateStatus.Checking;
        StatusMessage = "서버에서 업데이트를 확인하는 중...";

        // A null result means the server could not be reached, which is distinct from a reply that
        // reports no update.
        var result = await _updateSvc.CheckAsync();

        if (result is null)
        {
            Status        = SUpdateStatus.Error;
            StatusMessage = $"서버에 연결할 수 없습니다. ({_updateSvc.GetServerBaseUrl()})";
            return;
        }

        if (!result.HasUpdate)
        {
            Status        = SUpdateStatus.UpToDate;
            StatusMessage = $"최신 버전입니다.  ({CurrentVersion})";
            return;
        }

        _packageId     = result.PackageId;
        _sha256        = result.Sha256;
        LatestVersion  = result.LatestVersion;
        ReleaseNotes   = result.ReleaseNotes ?? "";
        // Maps the server's codes to display labels; an unknown code is shown as received, so
        // "beta" would appear as "beta".
        UpdateType     = result.UpdateType switch
        {
            "normal"      => "일반 업데이트",
            "db_required" => "DB 변환 포함",
            "critical"    => "긴급 패치",
            _             => result.UpdateType,
        };
        ForceUpdate    = result.ForceUpdate;
        DbVersion      = result.DbVersion;
        Status         = SUpdateStatus.UpdateAvailable;
        StatusMessage  = result.ForceUpdate
            ? $"긴급 업데이트가 있습니다. 즉시 설치 권장: {result.LatestVersion}"
            : $"새 버전이 있습니다: {result.LatestVersion}";
    }

    // ── 다운로드 + 설치 ──────────────────────────────────────────────────
    [RelayCommand]
    private async Task DownloadAndInstallAsync()
    {
        // Relies on _packageId and _sha256 from an earlier check; the download button only shows
        // in UpdateAvailable, which CheckUpdateAsync sets after storing both.
        Status           = SUpdateStatus.Downloading;
        DownloadProgress = 0;
        StatusMessage    = "다운로드 중...";

        try
        {
            var progress = new Progress<double>(p =>
            {
                DownloadProgress = p;
                StatusMessage    = $"다운로드 중... {p:P0}";
            });

            var path = await _updateSvc.DownloadAsync(_packageId, _sha256, progress);
            _zipPath      = path;
            Status        = SUpdateStatus.Ready;
            StatusMessage = "다운로드 완료. 설치하려면 [설치 시작] 을 누르세요.";
        }
        catch (Exception ex)
        {
            Status        = SUpdateStatus.Error;
            StatusMessage = $"다운로드 실패: {ex.Message}";
        }
    }

    // ── 설치 시작 (CalrirenUpdater 실행 후 ERP 종료) ─────────────────────────
    [RelayCommand]
    private void Install()
    {
        // Returns to UpdateAvailable rather than Error so the download button reappears with the
        // stored package id and hash.
        if (string.IsNullOrEmpty(_zipPath) || !System.IO.File.Exists(_zipPath))
        {
            System.Windows.MessageBox.Show("다운로드 파일이 없습니다. 다시 다운로드해주세요.");
            Status = SUpdateStatus.UpdateAvailable;
            return;
        }

        var erpDir  = AppDomain.CurrentDomain.BaseDirectory;
        var erpExe  = Path.Combine(erpDir, "Alvolio.ERP.exe");
        var updater = Path.Combine(erpDir, "CalrirenUpdater.exe");

        if (!File.Exists(updater))
        {
            System.Windows.MessageBox.Show(
                $"CalrirenUpdater.exe 파일을 찾을 수 없습니다.\n경로: {updater}\n\n" +
                "C:\\claude\\Alvolio.License\\Alvolio.Updater\\bin\\Debug\\net10.0-windows\\CalrirenUpdater.exe 를\n" +
                "ERP 실행 폴더에 복사해주세요.",
                "업데이트 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var myPid = Process.GetCurrentProcess().Id;

        CalrirenLog.Write($"CalrirenUpdater 실행: zip={_zipPath} pid={myPid}");
        // ArgumentList with UseShellExecute off quotes each value separately, so paths with spaces
        // stay intact. The order is positional: package path, install directory, executable path,
        // then this process id.
        var psi = new System.Diagnostics.ProcessStartInfo(updater)
        {
            UseShellExecute = false,
            ArgumentList =
            {
                _zipPath,
                erpDir,
                erpExe,
                myPid.ToString(),
            }
        };
        Process.Start(psi);
        // Process.Start does not wait for the updater, so the application exits right away and
        // does not hold files in its own directory during installation.
        System.Windows.Application.Current.Shutdown();
    }
}
