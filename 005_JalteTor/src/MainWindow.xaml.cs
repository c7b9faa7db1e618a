/*
 * Hosts a WebView2 browser that shows a single-page app from the local Web folder through a
 * virtual host, and serves three.min.js from an embedded resource through a second virtual host.
 * Messages from the page go to a BridgeService, which can post JSON back and close the window. The
 * constructor only stores launch options; the Loaded event then runs InitWebAsync, which creates
 * the browser environment, applies settings and host mappings, wires the bridge and navigates
 * last. A process started without arguments also checks for updates on Loaded, and may download a
 * package, launch an external updater and shut the application down.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using JalteTor.Services;
using Alvolio;
using Microsoft.Web.WebView2.Core;
using Alvolio.House.Cad.Export;
using Alvolio.House.Cad.Link;
using Alvolio.License.Client.Models;

namespace JalteTor;

/// <summary>
/// alrezo 3D — WPF 셸(WebView2) + 문맥형 견적 생성 흐름
/// 화면은 Web/ 의 Three.js SPA.
/// </summary>
public partial class MainWindow : Window
{
    private const string AppHost = "app.jaltetor";   // SPA (로컬 디스크의 Web/ 폴더에서 제공)
    private const string LibHost = "lib.jaltetor";   // 번들 Three.js

    private readonly House3DRequest? _link;        // ERP 연결로 뜬 경우
    private readonly bool _argsInvalid;            // 링크 인자가 있었지만 파싱 실패
    private readonly bool _checkForUpdates;        // 이 프로세스가 직접 실행된 경우만 검사

    private BridgeService? _bridge;
    /// <summary>
    /// Stays null until the first request for the script, then holds the bytes for the life of the
    /// window.
    /// </summary>
    private byte[]? _threeJs;   // 내장 리소스 three.min.js — 최초 요청 시 1회만 읽음

    public MainWindow(House3DRequest? link, bool argsInvalid, bool checkForUpdates)
    {
        InitializeComponent();
        _link = link;
        _argsInvalid = argsInvalid;
        _checkForUpdates = checkForUpdates;
        if (_link != null) Title = "alrezo 3D — ERP 견적 연결";
        Loaded += async (_, _) => await InitWebAsync();
        // The returned task is discarded on purpose, but CheckForUpdatesAsync catches and logs
        // every exception, so none escapes unobserved.
        if (_checkForUpdates) Loaded += (_, _) => CheckForUpdatesAsync();   // fire-and-forget
    }

    private async Task InitWebAsync()
    {
        try
        {
            var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalteTor", "WebView2");
            // The user data folder must exist before CreateAsync; CreateDirectory does nothing
            // when it is already there.
            Directory.CreateDirectory(dataDir);
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir, null);
            // Web.CoreWebView2 is only usable after this completes, so every failure path closes
            // the window and returns before the code below touches it.
            await Web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            MessageBox.Show(this,
                "Microsoft Edge WebView2 런타임이 필요합니다.\n\n" +
                "윈도우 업데이트를 하시거나 Microsoft 누리집에서 \"WebView2 Runtime\" 을 설치한 뒤 다시 실행해 주세요.",
                "alrezo 3D", MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
            return;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"3D 화면을 준비하지 못했습니다.\n\n{ex.Message}",
                "alrezo 3D", MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
            return;
        }

        var core = Web.CoreWebView2;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.AreDevToolsEnabled = false;

        // 앱 자산(index.html 등) — Web/ 폴더를 가상 호스트로 매핑
        var webDir = Path.Combine(AppContext.BaseDirectory, "Web");
        // With Deny, pages from other origins cannot load files from this folder; only pages
        // served from the app host itself can.
        core.SetVirtualHostNameToFolderMapping(AppHost, webDir, CoreWebView2HostResourceAccessKind.Deny);

        // three.min.js — 라이브러리에 포함된 내장 리소스로 제공.
        core.AddWebResourceRequestedFilter($"https://{LibHost}/*", CoreWebView2WebResourceContext.All);
        // The filter uses context All, so scripts, fetches and every other request type for the
        // lib host reach OnLibRequested.
        core.WebResourceRequested += OnLibRequested;

        _bridge = new BridgeService(
            post: core.PostWebMessageAsJson,
            catalog: new HouseCatalogService(),
            link: _link,
            argsInvalid: _argsInvalid,
            closeWindow: () => Close());
        // Wired before navigation below, so messages the page sends while loading are not missed.
        core.WebMessageReceived += (_, e) => _bridge.OnMessage(e.WebMessageAsJson);

        Web.Source = new Uri($"https://{AppHost}/index.html");
    }

    /// <summary>"https://lib.jaltetor/three.min.js" → 내장 리소스를 응답으로.</summary>
    private void OnLibRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var core = Web.CoreWebView2;
        var path = new Uri(e.Request.Uri).AbsolutePath;
        if (path == "/three.min.js")
        {
            // Each response gets its own read-only stream over the shared cached array, so the
            // embedded resource is read at most once, however many requests arrive.
            _threeJs ??= ReadThreeJs();
            e.Response = core.Environment.CreateWebResourceResponse(
                new MemoryStream(_threeJs, false), 200, "OK",
                "Content-Type: application/javascript; charset=utf-8");
        }
        else
        {
            // Any other path on the lib host gets an empty 404 response.
            e.Response = core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
        }
    }

    private static byte[] ReadThreeJs()
    {
        using var stream = typeof(ThreeJsAsset).Assembly.GetManifestResourceStream("three.min.js");
        // A missing resource throws here, inside the resource event handler, on the first script
        // request.
        if (stream is null) throw new InvalidOperationException("내장 리소스 없음: three.min.js");
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    // ─────────────────────────────────────────────────────────────
    // 자동 업데이트 (Alvolio.License.Client)
    // ─────────────────────────────────────────────────────────────

    /// <summary>기동 시 최신 버전을 확인한다. 최신이면 조용히, 업데이트가 있으면 물어본다(강제면 안내만).</summary>
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            var svc = new UpdateService();
            var info = await svc.CheckAsync();
            // A null result is only logged, and the current version keeps running.
            if (info is null) { CalrirenLog.Write("[UPDATE] 서버 연결 실패 — 기존 버전으로 계속 실행"); return; }
            if (!info.HasUpdate) return;

            var notes = string.IsNullOrWhiteSpace(info.ReleaseNotes) ? "" : "\n\n" + info.ReleaseNotes;
            var msg = $"새 버전 {info.LatestVersion} 이 있습니다.\n(현재 {svc.GetCurrentVersion()}){notes}\n\n지금 업데이트 하시겠습니까?";
            // For a forced update, the dialog offers only OK, and the download follows whatever
            // the user does; otherwise any answer but Yes stops here.
            if (info.ForceUpdate)
                MessageBox.Show(this, msg, "alrezo 3D 업데이트", MessageBoxButton.OK, MessageBoxImage.Information);
            else if (MessageBox.Show(this, msg, "alrezo 3D 업데이트", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            await DownloadAndApplyUpdateAsync(svc, info);
        }
        catch (Exception ex) { CalrirenLog.Write("@Error [UPDATE] 확인 중 예외 " + ex.GetType().Name + ": " + ex.Message); }
    }

    private async Task DownloadAndApplyUpdateAsync(UpdateService svc, UpdateCheckResponse info)
    {
        ShowUpdateBar("다운로드 중... 0%  →  " + info.LatestVersion);
        string zipPath;
        try
        {
            // The Progress instance is created on the UI thread, so its callbacks run there and
            // can update the bar; a value such as 0.42 is formatted by P0 as 42 percent.
            var progress = new Progress<double>(p => ShowUpdateBar($"다운로드 중... {p:P0}  →  {info.LatestVersion}"));
            zipPath = await svc.DownloadAsync(info.PackageId, info.Sha256, progress);
        }
        catch (Exception ex)
        {
            HideUpdateBar();
            CalrirenLog.Write("@Error [UPDATE] 다운로드 예외 " + ex.GetType().Name + ": " + ex.Message);
            MessageBox.Show(this, "업데이트 다운로드에 실패했습니다. 기존 버전으로 계속 사용합니다.\n\n" + ex.Message,
                "alrezo 3D", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var installDir = AppContext.BaseDirectory;
        var exePath = Path.Combine(installDir, "JalteTor.exe");
        var updaterPath = Path.Combine(installDir, "CalrirenUpdater.exe");
        // The updater must sit in the install folder next to the executable; without it, the
        // downloaded package is left unused.
        if (!File.Exists(updaterPath))
        {
            HideUpdateBar();
            CalrirenLog.Write("[UPDATE] CalrirenUpdater.exe 없음 — 업데이트 건너뜀 (배포본에 포함 필요)");
            MessageBox.Show(this, "CalrirenUpdater.exe 가 없어 업데이트를 적용할 수 없습니다. 기존 버전으로 계속 사용합니다.",
                "alrezo 3D", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ShowUpdateBar("업데이트 적용 중... 잠시 후 다시 시작됩니다");
        var pid = Environment.ProcessId;
        CalrirenLog.Write($"[UPDATE] CalrirenUpdater 실행: zip={zipPath} installDir={installDir} pid={pid}");
        // ArgumentList passes the zip path, install folder, executable path and process id as four
        // separate arguments, so paths containing spaces stay whole.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(updaterPath)
        {
            UseShellExecute = false,
            ArgumentList = { zipPath, installDir, exePath, pid.ToString() },
        });
        // The application shuts down right after starting the updater, so this process exits
        // instead of continuing with the old version.
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Used both for download progress and for the final applying message.
    /// </summary>
    private void ShowUpdateBar(string text) { UpdateBarText.Text = text; UpdateBar.Visibility = System.Windows.Visibility.Visible; }
    private void HideUpdateBar() => UpdateBar.Visibility = System.Windows.Visibility.Collapsed;
}
