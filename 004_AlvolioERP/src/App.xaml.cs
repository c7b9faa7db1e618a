/*
 * Boots the WPF application. Static helpers first set up the INI defaults, paths, database and
 * theme. Then a generic host is built and started; it holds every service, view model and window.
 * Next the saved style preset is applied and the splash window is shown. Anything registered is
 * later fetched through GetService. Licence status events run on the UI thread and either close
 * the program or toggle the shared read-only flag on AppState. On exit the licence check,
 * listeners, socket client and host are stopped in that order, with two-second limits on the last
 * two.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Alvolio.ERP.Data;
using Alvolio.ERP.Services;
using Microsoft.Extensions.Hosting;
using Alvolio.ERP.Services.License;
using Alvolio.ERP.Views.Code;
using Alvolio.ERP.Views.Dialogs;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Etc;
using Alvolio.ERP.ViewModels.Dev;
using Alvolio.ERP.ViewModels.Setup;
using Alvolio.ERP.ViewModels.Code;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.ViewModels.Report;
using Alvolio.ERP.ViewModels.House;
using Alvolio.ERP.Views.Shell;
using Alvolio.ERP.Views.Splash;
using Alvolio.ERP.Views.Login;

namespace Alvolio.ERP;

/// <summary>
/// App.xaml 기반 동작
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Set only in OnStartup once the container is built, so GetService and the licence handler
    /// work only after that point.
    /// </summary>
    public static IHost Host { get; private set; } = null!;

    /// <summary>
    /// Resolves from the root provider, so singletons are shared app-wide and each transient
    /// request yields a new instance. An unregistered type throws an InvalidOperationException
    /// naming the type instead of returning null.
    /// </summary>
    public static T GetService<T>() where T : class
        => Host.Services.GetService(typeof(T)) as T
           ?? throw new InvalidOperationException($"{typeof(T).Name} not registered");

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // INI 기본값 생성 + 단일 PC 경로 초기화 + DB 분기
        CalrirenIni.CreateDefault();
        CalrirenPath.Init();
        CalrirenDB.Init();

        // 저장된 테마 적용
        ThemeService.ApplyFromIni();

        // Built only after the INI, path, database and theme steps above, so every object the
        // container creates is constructed after them.
        Host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .ConfigureServices((_, s) =>
            {
                // Services
                s.AddSingleton<AppState>();
                // Singletons live as long as the host and, if disposable, are disposed with it in
                // OnExit.
                s.AddSingleton<PermissionService>();
                s.AddSingleton<UserService>();
                s.AddSingleton<ConnectionService>();
                // A factory is used instead of plain constructor injection. It hands the client
                // delegates that read AppState's user code and name each time they are called, not
                // values captured at registration. It also wires the client's events to AppState
                // and the UI before the instance is returned.
                s.AddSingleton<TcpClientService>(sp =>
                {
                    var appState = sp.GetRequiredService<AppState>();
                    var svc = new TcpClientService(
                        () => appState.UserCode,
                        () => appState.UserName);
                    // Each mall code the client raises overwrites AppState.MallCode, so the latest
                    // one received wins.
                    svc.MallCodeReceived += mc => appState.MallCode = mc;
                    svc.ServerEnded += msg =>
                    {
                        // Invoke runs the message box and Shutdown on the UI thread, whatever
                        // thread raised ServerEnded. The null-conditional skips both if there is
                        // no current application.
                        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                        {
                            System.Windows.MessageBox.Show(msg,
                                "서버 연결 종료",
                                System.Windows.MessageBoxButton.OK,
                                System.Windows.MessageBoxImage.Warning);
                            // Runs only after the user closes the warning, because MessageBox.Show
                            // blocks until then.
                            System.Windows.Application.Current?.Shutdown();
                        });
                    };
                    return svc;
                });
                s.AddSingleton<LicenseCheckService>();
                s.AddSingleton<UpdateService>();
                s.AddSingleton<StartupService>();
                s.AddSingleton<StylePresetService>();		
                s.AddSingleton<HouseDbService>();
                s.AddSingleton<CidListenerService>();
                s.AddSingleton<CmdListenerService>();

                // ViewModels
                s.AddSingleton<SplashViewModel>();
                s.AddSingleton<LoginViewModel>();
                s.AddSingleton<MainViewModel>();
                // Transient view models give each screen a fresh instance, unlike the splash,
                // login and main view models above, which are shared.
                s.AddTransient<TabPlaceholderViewModel>();
				
				// etc
				s.AddTransient<OrderStatsViewModel>();
				s.AddTransient<PackStatsViewModel>();
				
				// setup
				s.AddTransient<PasswordChangeViewModel>();
				s.AddTransient<PasswordAdminViewModel>();
				s.AddTransient<SUpdateViewModel>();
				s.AddTransient<SupplierEnvViewModel>();
                s.AddTransient<PgSetViewModel>();
				s.AddTransient<PermissionViewModel>();
				s.AddTransient<PrintFormManageViewModel>();
				
				// code
				s.AddTransient<CustomerViewModel>();
				s.AddTransient<GgssEditViewModel>();
				s.AddTransient<ProductHubViewModel>();
				// Interface-to-implementation mappings, so anyone asking for the interface gets a
				// new concrete instance each time.
				s.AddTransient<IImgSangRepository, ImgSangRepository>();
				s.AddTransient<IFileService, FileService>();
				s.AddTransient<ProductViewModel>();
				s.AddTransient<DamViewModel>();
				s.AddTransient<AccoViewModel>();
				s.AddTransient<GubuViewModel>();

				// doc
				s.AddTransient<KenfViewModel>();
				s.AddTransient<KenfSearchViewModel>();
				s.AddTransient<JumuViewModel>();
				s.AddTransient<JumuSearchViewModel>();
				s.AddTransient<MtigViewModel>();
				s.AddTransient<MtigSearchViewModel>();
				s.AddTransient<MitgViewModel>();
				s.AddTransient<MitgSearchViewModel>();
				s.AddTransient<HenViewModel>();
				s.AddTransient<Hen2ViewModel>();
				s.AddTransient<MssgViewModel>();
				s.AddTransient<MssgSearchViewModel>();
				s.AddTransient<MsccViewModel>();
				s.AddTransient<MsccSearchViewModel>();
				s.AddTransient<SetgViewModel>();
				s.AddTransient<SetgSearchViewModel>();
				s.AddTransient<SetaViewModel>();
				s.AddTransient<SetaSearchViewModel>();

				// reports
				s.AddTransient<TsangReportViewModel>();
				s.AddTransient<Gemt2ReportViewModel>();
				s.AddTransient<BsuReportViewModel>();
				s.AddTransient<SitReportViewModel>();
				s.AddTransient<WegaReportViewModel>();
				s.AddTransient<JegoReportViewModel>();
				s.AddTransient<JjgReportViewModel>();
				s.AddTransient<JanReportViewModel>();
				s.AddTransient<HanReportViewModel>();
				s.AddTransient<GejungReportViewModel>();
				s.AddTransient<JlistReportViewModel>();
				s.AddTransient<Hen2ReportViewModel>();
				s.AddTransient<DsumReportViewModel>();
				s.AddTransient<HsumReportViewModel>();
				s.AddTransient<PnlReportViewModel>();
				s.AddTransient<BsReportViewModel>();
				s.AddTransient<GemiReportViewModel>();
				s.AddTransient<VatReportViewModel>();
				s.AddTransient<SgemReportViewModel>();
				s.AddTransient<SiguReportViewModel>();
				s.AddTransient<SuReportViewModel>();
				s.AddTransient<IboReportViewModel>();
				
				// order
				s.AddTransient<OrderExcelImportViewModel>();
				s.AddTransient<OrderManageViewModel>();
				s.AddTransient<OrderManageSearchViewModel>();
				s.AddTransient<OrderInvoiceExportViewModel>();
				s.AddTransient<OrderTrackingImportViewModel>();
				s.AddTransient<OrderSiteExportViewModel>();
				s.AddTransient<OrderShippingFeeViewModel>();
				s.AddTransient<PCallViewModel>();
				s.AddTransient<BarPrintViewModel>();
				s.AddTransient<BoPrintViewModel>();
				s.AddTransient<ProductOrderViewModel>();
				
				// dev
				s.AddTransient<UiSamplerViewModel>();
				
				// setup
				s.AddTransient<StyleSettingsViewModel>();
				
				// store
				s.AddTransient<LocationViewModel>();
				
				s.AddTransient<StorageStockViewModel>();

				// product
				s.AddTransient<ProductEditViewModel>();

				// customer
				s.AddTransient<CustomerEditViewModel>();
				
				// Lookup
				s.AddTransient<LookupMainViewModel>();

				// OpsDashboard
				s.AddTransient<OpsDashboardViewModel>();

				s.AddTransient<VserEditorViewModel>();				
				s.AddTransient<VserSearchViewModel>();				
				s.AddTransient<UmemoViewModel>();				
				s.AddTransient<UmemoSearchViewModel>();				
				s.AddTransient<CalendarViewModel>();				

				// House
				s.AddTransient<HouseViewModel>();

                // Views
                s.AddSingleton<SplashWindow>();
                // Singleton windows return the same object on every resolve, and a WPF window
                // cannot be shown again after it is closed. SangJJAnalysisWindow is transient, so
                // each resolve creates a new window.
                s.AddSingleton<LoginWindow>();
                s.AddSingleton<MainWindow>();
				s.AddTransient<SangJJAnalysisWindow>();
            })
            .Build();

        // Starting the host runs any hosted services before the steps below. The rest of this
        // method resumes on the UI thread after the await.
        await Host.StartAsync();

        // 스타일 프리셋을 메인 창 표시 전에 선반영 (팔레트 깜빡임 방지)
        var preset = GetService<StylePresetService>();
        preset.Load();
        // Load must run before Current is read. If Current is still null afterwards, nothing is
        // applied and the theme set from the INI stays in effect.
        if (preset.Current != null) preset.Apply(preset.Current);

        // 라이선스 주기 검사
        GetService<LicenseCheckService>().StatusChanged += OnPeriodicLicenseCheck;

        // The licence handler is attached before the splash appears, so status changes raised from
        // here on reach OnPeriodicLicenseCheck.
        GetService<SplashWindow>().Show();
    }

    /// <summary>
    /// Reacts to a status code and message on the UI thread. A status of 8 or 9 shows an error and
    /// shuts down. A 4 turns read-only on and warns, but a repeated 4 while already read-only does
    /// nothing. A 1 clears read-only only if it was set, and any other code changes nothing. For
    /// example, the sequence 4, 4, 1 shows one warning and then restores write access.
    /// </summary>
    private static void OnPeriodicLicenseCheck(int status, string message)
    {
        // Invoke blocks the caller until this work, including any message box, is finished.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            if (status is 8 or 9) // Expired / Invalid
            {
                MessageBox.Show(message, "라이선스 오류 — 프로그램 종료",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // Shutdown leads to OnExit, which stops the licence check, listeners and host.
                Application.Current?.Shutdown();
            }
            else
            {
                var appState = GetService<AppState>();
                if (status == 4 && !appState.IsLicenseReadOnly) // GracePeriod
                {
                    // The flag is set before the modal box, so the state is already read-only
                    // while the warning is on screen.
                    appState.IsLicenseReadOnly = true;
                    MessageBox.Show(message, "라이선스 경고 — 읽기전용 전환",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (status == 1 && appState.IsLicenseReadOnly) // Valid (복구)
                {
                    appState.IsLicenseReadOnly = false;
                }
            }
        });
    }

    /// <summary>
    /// Tears down in order: licence check, then listeners and connection, then the socket client,
    /// then the host. Each lookup uses GetService with a null-conditional call, so a missing
    /// service is skipped instead of throwing.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        if (Host != null)
        {
            var services = Host.Services;
            // 주기 라이선스 검사 중지
            services.GetService<LicenseCheckService>()?.StopPeriodicCheck();
            // 리스너 종료
            services.GetService<CidListenerService>()?.Stop();
            services.GetService<CmdListenerService>()?.Stop();
            services.GetService<ConnectionService>()?.Stop();
            // 소켓 서버 종료 (graceful shutdown)
            var client = services.GetService<TcpClientService>();
            if (client is not null)
            {
                // WaitAsync caps the client's stop at two seconds and throws TimeoutException when
                // the limit passes. The catch takes that and any stop error, so the host is still
                // stopped.
                try { Task.Run(() => client.StopAsync()).WaitAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult(); }
                catch { /* timeout — 강제 종료 */ }
            }
            // Hosted services get at most two seconds to stop; Dispose then releases the
            // singletons the container created.
            Task.Run(() => Host.StopAsync(TimeSpan.FromSeconds(2))).GetAwaiter().GetResult();
            Host.Dispose();
        }
        base.OnExit(e);
    }
}
