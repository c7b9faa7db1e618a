/*
 * Runs the startup sequence behind a rotating photo backdrop, then hands over to the login window.
 * On load it starts the photo cross-fade, and RunStartupAsync then walks fixed steps in order:
 * general startup checks mapped to 0–65%, the licence check at 68%, the update check from 72%, and
 * the database version check at 90%. Any step can stop the sequence. Startup failures show the
 * error panel, and the licence, update and database paths may shut the application down. Only
 * after every step passes is the login window shown and the splash closed.
 */
using Microsoft.Extensions.DependencyInjection;
using Alvolio.ERP.Data;
using Alvolio.ERP.Services;
using Alvolio.ERP.Services.License;
using Alvolio.License.Client.Models.Enums;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.Views.Login;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WpfUi = Wpf.Ui.Controls;
using Window = System.Windows.Window;

namespace Alvolio.ERP.Views.Splash
{
    public partial class SplashWindow : WpfUi.FluentWindow
    {
        private readonly SplashViewModel     _vm;
        private readonly StartupService      _startup;
        private readonly LoginWindow         _loginWindow;
        private readonly LicenseCheckService _licSvc;
        private readonly UpdateService       _updateSvc;

        /// <summary>
        /// This is the database version this build expects. Stored versions below it are converted,
        /// and versions above it go through the update path.
        /// </summary>
        private static double NEWVER => CalrirenDB.IsMdb ? 9.9 : DbMigrationService.NEWVER_D;
        private int    _photoIndex;
        /// <summary>
        /// Picks which of the two stacked image layers receives the next photo; the other layer
        /// fades out.
        /// </summary>
        private bool   _useA = true;
        private List<string> _photoFiles = new();
        private bool   _closed;

        public SplashWindow(
            SplashViewModel vm,
            StartupService startup,
            LoginWindow loginWindow,
            LicenseCheckService licSvc,
            UpdateService updateSvc)
        {
            InitializeComponent();
            _vm          = vm;
            _startup     = startup;
            _loginWindow = loginWindow;
            _licSvc      = licSvc;
            _updateSvc   = updateSvc;
            DataContext  = vm;

            var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Shows the assembly version as major.minor.build next to the update service's version
            // string; a missing assembly version shows as ?.
            string shortVer = ver is not null ? $"{ver.Major}.{ver.Minor}.{ver.Build}" : "?";
            _vm.VersionText = $"v{shortVer} ({updateSvc.GetCurrentVersion()})";
            Loaded += SplashWindow_Loaded;
            Closed += (_, _) => _closed = true;
        }

        private async void SplashWindow_Loaded(object sender, RoutedEventArgs e)
        {
            StartPhotoRotation();
            // The short await yields to the dispatcher, so the window and the first photo can
            // render before the startup work begins.
            await Task.Delay(200);
            await RunStartupAsync();
        }

        private void StartPhotoRotation()
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "image", "splash");
            if (Directory.Exists(dir))
            {
                // Both jpg and png files are collected and shuffled by sorting on fresh random
                // Guids, so the order changes on every launch.
                _photoFiles = Directory.GetFiles(dir, "*.jpg")
                     .Concat(Directory.GetFiles(dir, "*.png"))
                     .OrderBy(_ => Guid.NewGuid())
                     .ToList();
            }

            // With no folder or no images, the black background stays and no rotation is
            // scheduled.
            if (_photoFiles.Count == 0) return;
            ShowNextPhoto();
        }

        private void ShowNextPhoto()
        {
            if (_photoFiles.Count == 0 || _closed) return;
            // The modulo wraps the index: with three files the sequence runs 0, 1, 2, 0, and so
            // on.
            var file = _photoFiles[_photoIndex % _photoFiles.Count];
            _photoIndex++;

            var img = new System.Windows.Media.Imaging.BitmapImage();
            img.BeginInit();
            // OnLoad decodes the whole file during EndInit so the file is not kept open, and
            // Freeze makes the bitmap read-only so it can be used across threads.
            img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            img.UriSource = new Uri(file);
            img.EndInit();
            img.Freeze();

            var incoming = _useA ? PhotoA : PhotoB;
            var outgoing = _useA ? PhotoB : PhotoA;
            var needzoom = _useA ? ScaleA : ScaleB;
            _useA = !_useA;

            incoming.Source = img;

            var fadeIn  = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(1.5));
            // Fading out from the layer's current opacity avoids a visible jump when the previous
            // fade has not finished.
            var fadeOut = new DoubleAnimation(outgoing.Opacity, 0, TimeSpan.FromSeconds(1.5));
            // The six-second zoom outlasts the five-second interval, so the picture is still
            // growing when the next cross-fade starts; each new zoom begins again at 1.0.
            var zoomX   = new DoubleAnimation(1.0, 1.12, TimeSpan.FromSeconds(6.0));
            var zoomY   = new DoubleAnimation(1.0, 1.12, TimeSpan.FromSeconds(6.0));

            incoming.BeginAnimation(OpacityProperty, fadeIn);
            outgoing.BeginAnimation(OpacityProperty, fadeOut);
            needzoom.BeginAnimation(ScaleTransform.ScaleXProperty, zoomX);
            // The next photo is scheduled on a thread-pool continuation and sent back through the
            // dispatcher, because it touches UI elements.
            needzoom.BeginAnimation(ScaleTransform.ScaleYProperty, zoomY);

            // 5초 후 다음 사진
            Task.Delay(5000).ContinueWith(_ =>
                Dispatcher.BeginInvoke(new Action(ShowNextPhoto)));
        }

        private async Task RunStartupAsync()
        {
            // Clearing the error state first lets the retry button rerun the whole sequence from a
            // clean display.
            _vm.HasError = false;
            _vm.Percent   = 0;

            // Progress created here posts its reports back to the UI thread. The service's 0–100
            // scale is squeezed into 0–65 with integer arithmetic; for example, 50 becomes 3250 /
            // 100 = 32.
            var progress = new Progress<(int Percent, string Status)>(t =>
            {
                _vm.Percent    = t.Percent * 65 / 100;
                _vm.StatusText = t.Status;
            });

            var report = await _startup.RunAsync(progress);

            if (report.Result != StartupResult.Ok)
            {
                _vm.HasError  = true;
                _vm.ErrorText = report.Message;
                // Retry is offered only for DbBlocked; any other failure leaves just the exit
                // button.
                _vm.ShowRetry = report.Result == StartupResult.DbBlocked;
                return;
            }

            // 라이선스 확인 (68~72%)
            _vm.Percent    = 68;
            _vm.StatusText = "라이선스 확인 중...";
            var curVer = _updateSvc.GetCurrentVersion();
            var (licOk, licStatus, licMsg) = await _licSvc.CheckAsync(curVer);
            // A refused licence shows the message and then stops the application.
            if (!licOk)
            {
                System.Windows.MessageBox.Show(licMsg, "라이선스 오류",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                System.Windows.Application.Current.Shutdown();
                return;
            }
            // Grace lets startup continue but first marks the shared AppState as read-only.
            if (licStatus == (int)LicenseStatus.Grace)
            {
                App.GetService<AppState>().IsLicenseReadOnly = true;
                System.Windows.MessageBox.Show(
                    licMsg,
                    "라이선스 경고 — 읽기전용 모드",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // Periodic checks start only after the licence has passed this gate.
            _licSvc.StartPeriodicCheck(curVer);

            // 업데이트 확인 (72~90%)
            _vm.Percent    = 72;
            _vm.StatusText = "업데이트 확인 중...";
            bool ok = await CheckUpdateAsync();
            // A false result means the updater was launched and shutdown has been requested, so
            // nothing more runs here.
            if (!ok) return;

            // DB 버전 확인 및 변환 (90~100%)
            _vm.Percent = 90;
            bool dbOk = await CheckDbVersionAsync();
            if (!dbOk) return;

            await Task.Delay(400);
            // The splash closes only after the login window is shown.
            _loginWindow.Show();
            Close();
        }

        /// <summary>
        /// Returns false only after the external updater has been started and shutdown requested.
        /// Every other outcome, errors included, returns true so the caller carries on.
        /// </summary>
        private async Task<bool> CheckUpdateAsync()
        {
            try
            {
                var result = await _updateSvc.CheckAsync();
                // A null result and a result without an update both let startup continue.
                if (result?.HasUpdate != true) return true;

                var notes   = result.ReleaseNotes is { Length: > 0 }
                    ? ($"\n\n{result.ReleaseNotes}")
                    : "";
                var title   = result.ForceUpdate ? "필수 업데이트" : "업데이트 알림";
                var message = result.ForceUpdate
                    ? $"필수 업데이트(v{result.LatestVersion})가 있습니다.{notes}\n\n지금 설치합니다."
                    : $"새 버전 v{result.LatestVersion}이 있습니다.{notes}\n\n지금 업데이트하시겠습니까?";

                var buttons = result.ForceUpdate
                    ? MessageBoxButton.OK
                    : MessageBoxButton.YesNo;
                var response = MessageBox.Show(message, title, buttons, MessageBoxImage.Information);
                // A forced update offers only OK, so it goes ahead whatever the response; an
                // optional update goes ahead only on Yes.
                if (!result.ForceUpdate && response != MessageBoxResult.Yes) return true;

                var progress = new Progress<double>(p =>
                {
                    // Download progress p runs from 0 to 1 and fills 72–86%. At p = 0.5 the bar
                    // shows 72 + 7 = 79 and the text shows 50%.
                    _vm.Percent    = 72 + (int)(p * 14);   // 72~86%
                    _vm.StatusText = $"다운로드 중... {(int)(p * 100)}%";
                });

                string zipPath;
                try
                {
                    zipPath = await _updateSvc.DownloadAsync(result.PackageId, result.Sha256, progress);
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(
                        "업데이트 다운로드 실패: " + ex.Message + "\n\n환경관리 > 업그레이드에서 수동으로 업데이트해주세요.",
                        "다운로드 실패",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return true; // 다운로드 실패 시 업데이트 없이 계속 실행
                }

                // CalrirenUpdater 실행 후 현재 앱 종료
                var exeDir  = AppDomain.CurrentDomain.BaseDirectory;
                var exePath = System.IO.Path.Combine(exeDir, "Alvolio.ERP.exe");
                var updater = System.IO.Path.Combine(exeDir, "CalrirenUpdater.exe");

                // If the updater executable is not next to the app, the update is dropped and
                // startup goes on.
                if (!System.IO.File.Exists(updater))
                {
                    MessageBox.Show($"CalrirenUpdater.exe를 찾을 수 없습니다.\n경로: {updater}\n\n배포 폴더에 CalrirenUpdater.exe 파일을 복사해주세요.",
                        "업데이트 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                    return true;
                }

                // The updater receives the archive path, the app folder, the app exe path and this
                // process id, in that order. ArgumentList quotes each item, so paths with spaces
                // stay intact.
                var pid = System.Diagnostics.Process.GetCurrentProcess().Id;
                CalrirenLog.Write($"CalrirenUpdater 실행: zip={zipPath} pid={pid}");

                // 인수: zip경로 앱폴더 exe경로 PID (경로는 공백 있으면 자동 따옴표 처리)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(updater)
                {
                    UseShellExecute  = false,
                    ArgumentList = { zipPath, exeDir, exePath, pid.ToString() }
                });

                Application.Current.Shutdown();
                // Returning false tells both callers to stop their own flow.
                return false;
            }
            catch (Exception ex)
            {
                CalrirenLog.Write("업데이트 확인 예외: " + ex.Message);
                return true;
            }
        }

        private async Task<bool> CheckDbVersionAsync()
        {
            _vm.StatusText = "DB 버전 확인 중...";
            double ver = 0;
            try
            {
                // The Mdb database reads the row with code=1; the other database takes the first
                // row returned.
                var dt = CalrirenDB.IsMdb
                    ? await CalrirenDB.MdbDtAsync("SELECT ver FROM ver WHERE code=1")
                    : await CalrirenDB.DtAsync("SELECT ver FROM ver");

                // An empty ver table, or an error while reading it (no ver table), is version 1.0
                // on MySQL, as DbMigrationService reads it, so a fresh database is converted. On
                // MDB it skips the version check and lets startup continue.
                if (dt.Rows.Count == 0)
                {
                    if (CalrirenDB.IsMdb) return true;
                    ver = 1.0;
                }
                // A value that does not parse leaves ver at 0, which skips both the conversion
                // branch and the newer-version branch.
                else double.TryParse(dt.Rows[0]["ver"]?.ToString() ?? "0",
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out ver);
            }
            catch
            {
                if (CalrirenDB.IsMdb) return true;
                ver = 1.0;
            }

            // ver < NEWVER 이면 DB 구조 변환
            if (ver < NEWVER && ver > 0)
            {
                _vm.StatusText = $"DB 구조 변경 필요 (현재 {ver} → {NEWVER})";
                // After the conversion window, the version is read again to decide success. A
                // failed read leaves ver2 at 0, which counts as not converted.
                DbConvertDispatcher.Show(this);
                // 성공 여부는 ver가 NEWVER로 갱신됐는지로 재확인
                double ver2 = 0;
                try
                {
                    var dt2 = CalrirenDB.IsMdb
                        ? await CalrirenDB.MdbDtAsync("SELECT ver FROM ver WHERE code=1")
                        : await CalrirenDB.DtAsync("SELECT ver FROM ver");
                    if (dt2.Rows.Count > 0)
                        double.TryParse(dt2.Rows[0]["ver"]?.ToString() ?? "0",
                            System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out ver2);
                }
                catch { /* 익셉션 등으로 읽기 실패 시 ver2=0 그대로 */ }

                // The small tolerance absorbs floating-point rounding: a stored 9.8995 still
                // passes, because the threshold is 9.899.
                if (ver2 >= NEWVER - 0.001)
                {
                    _vm.StatusText = $"DB 변환 완료 (v{ver2})";
                    return true;
                }
                // 변환 미완료 — 종료
                MessageBox.Show(
                    $"DB 구조변경이 완료되지 않았습니다 (현재 v{ver2}).\n\n" +
                    "서버/네트워크 상태를 확인하고 프로그램을 다시 실행하십시오.",
                    "DB 구조변경",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                Application.Current.Shutdown();
                return false;
            }

            if (ver > NEWVER)
            {
                // DB 버전이 프로그램보다 높음 → 업데이터 확인
                _vm.StatusText = $"프로그램 업데이트 필요 (DB v{ver} > v{NEWVER})";
                CalrirenLog.Write($"[SPLASH] DB 버전 {ver} > NEWVER {NEWVER} → 업데이터 확인");
                // 업데이터가 실행되면 즉시 반환
                if (!await CheckUpdateAsync()) return false;
                // Reached only when no updater was started; the user is warned and startup
                // continues on the current build.
                MessageBox.Show(
                    $"데이터베이스 버전({ver})이 프로그램 버전({NEWVER})보다 높습니다.\n\n" +
                    "최신 프로그램을 설치하거나 관리자에게 문의하세요.\n\n" +
                    "현재 버전으로 계속 실행합니다.",
                    "버전 불일치",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            // Equal versions and skipped checks end here and continue.
            return true;
        }

        /// <summary>
        /// Retry reruns the entire sequence, including the licence and update checks, not just the
        /// step that failed.
        /// </summary>
        private async void BtnRetry_Click(object sender, RoutedEventArgs e) => await RunStartupAsync();
        private void BtnExit_Click(object sender, RoutedEventArgs e) => System.Windows.Application.Current.Shutdown();
    }
}
