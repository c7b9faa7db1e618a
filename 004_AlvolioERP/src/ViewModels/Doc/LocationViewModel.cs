/*
 * Lists where goods are stored, for one product or for every line of an order, and marks those
 * spots on a zoomable floor-map picture. LoadAsync clears all shown state, fills Rows with the
 * query that Mode picks, and then loads the map of the first row, which rebuilds Markers at scale
 * 1. Marker positions are map pixels divided by ZoomScale, so a larger ZoomScale shows the map
 * smaller. Selecting a row fills the text panes and loads that product's picture. SelectedScode
 * highlights the matching rows and markers and asks the view to scroll to them.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Alvolio.ERP.Common;
using Alvolio.ERP.Models;
using Alvolio.ERP.Services;
using Alvolio.ERP.Views.Doc;
using Alvolio.Windows.WPF;
using System.Windows.Media.Imaging;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class LocationViewModel : ObservableObject
{
    private readonly AppState _appState;
    private readonly IFileService _fileService;
    /// <summary>
    /// Picks the query: Order mode reads the order lines matching XKey, and any other mode reads
    /// the single product Scode.
    /// </summary>
    [ObservableProperty] private LocationMode _mode;
    [ObservableProperty] private string _xKey = "";
    [ObservableProperty] private int _scode;
    [ObservableProperty] private string _title = "";
    /// <summary>
    /// SText holds either the selected row's details or the message LoadMapImageAsync sets when no
    /// map exists.
    /// </summary>
    [ObservableProperty] private string _sText = "";       // sText, lsuText
    [ObservableProperty] private string _lsuText = "";
    [ObservableProperty] private LocationRow? _selectedRow;
    [ObservableProperty] private BitmapSource? _mapImage;
    [ObservableProperty] private BitmapSource? _sangImage;
    /// <summary>
    /// Set only when a map loads, and LoadAsync does not clear them; the fit modes fall back to
    /// scale 1 while they are 0.
    /// </summary>
    [ObservableProperty] private int _imgW, _imgH;
    /// <summary>
    /// Divisor for marker coordinates: 1 is original size, 2 places markers as on a map drawn at
    /// half its pixel size.
    /// </summary>
    [ObservableProperty] private double _zoomScale = 1;
    [ObservableProperty] private ZoomMode _zoomMode;
    [ObservableProperty] private bool _showRightPanel = true;
    [ObservableProperty] private long? _selectedScode;
    /// <summary>
    /// Set by the view and called after every highlight change; when it is null, nothing is
    /// scrolled.
    /// </summary>
    public System.Action? RequestScrollToSelected { get; set; }

    public ObservableCollection<LocationRow> Rows { get; } = [];
    public ObservableCollection<LocationMarker> Markers { get; } = [];

    /// <summary>
    /// Half of each value is subtracted so that a marker is centred on its point instead of hanging
    /// from it.
    /// </summary>
    private const double MarkerW = 20, MarkerH = 20;

    public LocationViewModel(AppState appState, IFileService fileService)
    {
        _appState = appState;
        _fileService = fileService;
    }

    /// <summary>
    /// Mode and XKey or Scode must be set first; only the first row's map is loaded, so rows stored
    /// on other maps get no visible map.
    /// </summary>
    public async Task LoadAsync()
    {
        Rows.Clear(); Markers.Clear();
        MapImage = null; SangImage = null;
        SText = ""; LsuText = "";
        // The ZoomMode change handler runs only if the mode actually changes; ZoomScale is reset
        // directly so that it is 1 either way.
        ZoomScale = 1; ZoomMode = ZoomMode.Original;

        if (Mode == LocationMode.Order)
            await LoadOrderAsync();
        else
            await LoadSangAsync();

        // 첫 행 지도 로드
        if (Rows.Count > 0 && Rows[0].Mcode > 0)
            await LoadMapImageAsync(Rows[0].Mcode);
    }

    /// <summary>
    /// LEFT JOINs keep the product even with no slot in the current storage, giving one row with an
    /// empty cbo and mcode so that no marker is drawn.
    /// </summary>
    private async Task LoadSangAsync()
    {
        var dt = await CalrirenDB.DtAsync("""
            SELECT S.sname, S.kug, S.unit, S.scode,
                   C.cno, C.cbo, C.cjg,
                   P.mcode, P.xx, P.yy,
                   M.mname, M.fname, M.fsz
            FROM   ((sang S
                    LEFT JOIN sangc C ON S.scode = C.scode AND C.cno = @storage)
                    LEFT JOIN location P ON P.bo = C.cbo)
                    LEFT JOIN img_map M ON P.mcode = M.mcode
            WHERE  S.scode = @scode
            """,
            ("@storage", Calriren.CalrirenInt(_appState.StorageNo.ToString())),
            ("@scode", Scode));

        // The joins to location and img_map can repeat the same slot; only the first row per
        // product and slot is kept.
        HashSet<string> seen = [];
        foreach (DataRow r in dt.Rows)
        {
            string key = $"{r["scode"]}|{r["cbo"]}";
            if (!seen.Add(key)) continue;

            // Product mode has no order quantity, so Su is always 0 here.
            Rows.Add(new LocationRow
            {
                Cno = Calriren.CalrirenNull(r["cno"]),
                Cbo = Calriren.CalrirenNull(r["cbo"]),
                Sname = Calriren.CalrirenNull(r["sname"]),
                Kug = Calriren.CalrirenNull(r["kug"]),
                Unit = Calriren.CalrirenNull(r["unit"]),
                Cjg = Calriren.CalrirenVal(r["cjg"].ToString() ?? ""),
                Su = 0,
                Mcode = Calriren.CalrirenInt(r["mcode"].ToString()),
                Xx = Calriren.CalrirenInt(r["xx"].ToString()),
                Yy = Calriren.CalrirenInt(r["yy"].ToString()),
                Scode = Calriren.CalrirenInt(r["scode"].ToString()),
                Fname = Calriren.CalrirenNull(r["fname"]),
                Fsz = Calriren.CalrirenInt(r["fsz"].ToString()),
            });
        }
    }

    /// <summary>
    /// Rows come sorted by slot and then by order key, so lines stored in the same slot sit next to
    /// each other.
    /// </summary>
    private async Task LoadOrderAsync()
    {
        var dt = await CalrirenDB.DtAsync("""
            SELECT P.psu, P.ksc, P.sn,
                   T.okey, T.sg1, T.ock, T.cno,
                   S.sname, S.kug, S.unit,
                   C.cbo, C.cjg,
                   L.mcode, L.xx, L.yy,
                   M.mname, M.fname, M.fsz
            FROM   ((((osp P
                    LEFT JOIN osan T ON P.okey = T.okey)
                    LEFT JOIN sang S ON P.ksc = S.scode)
                    LEFT JOIN sangc C ON S.scode = C.scode AND T.cno = C.cno)
                    LEFT JOIN location L ON L.bo = C.cbo)
                    LEFT JOIN img_map M ON L.mcode = M.mcode
            WHERE  T.xkey = @xkey
            ORDER  BY C.cbo, T.okey
            """, ("@xkey", XKey));

        HashSet<string> seen = [];
        foreach (DataRow r in dt.Rows)
        {
            // One row per order line: if a line matches several location records, only the first
            // in sort order survives.
            string key = $"{r["okey"]}|{r["ksc"]}|{r["sn"]}";
            if (!seen.Add(key)) continue;

            Rows.Add(new LocationRow
            {
                Cno = Calriren.CalrirenNull(r["cno"]),
                Cbo = Calriren.CalrirenNull(r["cbo"]),
                Sname = Calriren.CalrirenNull(r["sname"]),
                Kug = Calriren.CalrirenNull(r["kug"]),
                Unit = Calriren.CalrirenNull(r["unit"]),
                Cjg = Calriren.CalrirenVal(r["cjg"].ToString() ?? ""),
                Su = Calriren.CalrirenVal(r["psu"].ToString() ?? ""),
                Mcode = Calriren.CalrirenInt(r["mcode"].ToString()),
                Xx = Calriren.CalrirenInt(r["xx"].ToString()),
                Yy = Calriren.CalrirenInt(r["yy"].ToString()),
                Scode = Calriren.CalrirenInt(r["ksc"].ToString()),
                Fname = Calriren.CalrirenNull(r["fname"]),
                Fsz = Calriren.CalrirenInt(r["fsz"].ToString()),
            });
        }
    }

    /// <summary>
    /// Called only from LoadAsync, after MapImage was cleared, so every early return leaves no map
    /// shown.
    /// </summary>
    private async Task LoadMapImageAsync(int mcode)
    {
        // A zero or negative mcode means the row has no storage spot, so the message replaces the
        // details text.
        if (mcode <= 0) { SText = "보관위치 존재안함"; return; }

        var dt = await CalrirenDB.DtAsync(
            "SELECT mname, fname, fsz FROM img_map WHERE mcode=@m",
            ("@m", mcode));

        if (dt.Rows.Count == 0) { SText = "보관위치 존재안함"; return; }

        // Server-side file size; 0 skips the size comparison below.
        long fsz = Calriren.CalrirenInt(dt.Rows[0]["fsz"].ToString());
        string cachePath = MapImageCache.GetCachePath(mcode);

        // ── 캐시 유효성 확인 (파일 크기 비교 + 손상 체크) ──
        bool needDownload;
        // A missing or unreadable cache file is downloaded without asking; only a size mismatch
        // asks, e.g. 120,000 bytes local against 125,000 on the server, and answering No keeps
        // showing the old file.
        if (!System.IO.File.Exists(cachePath))
        {
            needDownload = true;
        }
        else if (!MapImageCache.IsValidJpeg(cachePath))
        {
            needDownload = true; // 손상 파일
        }
        else if (fsz > 0 && new FileInfo(cachePath).Length != fsz)
        {
            needDownload = System.Windows.MessageBox.Show(
                $"지도 이미지가 변경되었습니다.\n" +
                $"로컬: {new FileInfo(cachePath).Length:N0} bytes\n" +
                $"서버: {fsz:N0} bytes\n\n" +
                $"다시 다운로드?",
                "이미지 캐시",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;
        }
        else
        {
            needDownload = false;
        }

        if (needDownload)
        {
            byte[]? data = await _fileService.DownloadMapImageAsync(mcode);
            // A failed or empty download returns before decoding, leaving the map and markers
            // empty.
            if (data is null || data.Length == 0)
            {
                return;
            }

            await MapImageCache.SaveAsync(mcode, data);
        }

        // 캐시 파일 읽기 → MemoryStream → BitmapImage
        byte[] bytes = await System.IO.File.ReadAllBytesAsync(cachePath);
        var bmp = new System.Windows.Media.Imaging.BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the memory stream is not needed
        // afterwards, and Freeze makes the bitmap read-only and usable from any thread.
        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bmp.StreamSource = new System.IO.MemoryStream(bytes);
        bmp.EndInit();
        bmp.Freeze();

        MapImage = bmp;
        ImgW = bmp.PixelWidth; ImgH = bmp.PixelHeight;
        // Scale 1 matches the ZoomScale that LoadAsync reset.
        RebuildMarkers(1);
    }

    // ── 마커 재계산 ────────────────────────────────────────
    public void RebuildMarkers(double p)
    {
        Markers.Clear();
        // Zero or negative values would divide by zero or mirror the markers, so they fall back to
        // 1.
        if (p <= 0) p = 1;

        foreach (var row in Rows)
        {
            if (row.Mcode <= 0 || row.Mcode != Rows[0].Mcode) continue;
            // A spot at (0,0) counts as unplaced, so that corner can never hold a marker.
            if (row.Xx == 0 && row.Yy == 0) continue;

            Markers.Add(new LocationMarker
            {
                Left = row.Xx / p - MarkerW / 2,
                Top = row.Yy / p - MarkerH / 2,
                Cbo = row.Cbo,
                Scode = row.Scode,
            });
        }
    }

    /// <summary>
    /// Runs fire-and-forget from row selection and shows the product's first picture, ordered by
    /// gu, using the same cache rules as the map.
    /// </summary>
    private async Task LoadSangImageAsync(int scode)
    {
        if (scode <= 0) { SangImage = null; return; }

        var dt = await CalrirenDB.DtAsync(
            "SELECT gu, fsz FROM img_sang WHERE scode=@s ORDER BY gu LIMIT 1",
            ("@s", scode));

        if (dt.Rows.Count == 0) { if (SelectedRow?.Scode == scode) SangImage = null; return; }

        string gu = Calriren.CalrirenNull(dt.Rows[0]["gu"]);
        long fsz = Calriren.CalrirenInt(dt.Rows[0]["fsz"].ToString());
        string cachePath = SangImageCache.GetCachePath(scode, gu);

        bool needDownload;
        if (!System.IO.File.Exists(cachePath))
            needDownload = true;
        else if (!SangImageCache.IsValidJpeg(cachePath))
            needDownload = true;
        else if (fsz > 0 && new System.IO.FileInfo(cachePath).Length != fsz)
            needDownload = System.Windows.MessageBox.Show(
                $"서버 이미지가 변경되었습니다.\n" +
                $"로컬: {new System.IO.FileInfo(cachePath).Length:N0} bytes\n" +
                $"서버: {fsz:N0} bytes\n\n" +
                $"다시 다운로드?",
                "이미지 캐시",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;
        else
            needDownload = false;

        if (needDownload)
        {
            // Cleared before downloading so the previous product's picture is not shown while the
            // new one arrives.
            if (SelectedRow?.Scode == scode) SangImage = null;
            byte[]? data = await _fileService.DownloadSangImageAsync(scode, gu);
            if (data is null || data.Length == 0) { if (SelectedRow?.Scode == scode) SangImage = null; return; }
            await SangImageCache.SaveAsync(scode, gu, data);
        }

        byte[] bytes = await System.IO.File.ReadAllBytesAsync(cachePath);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = new System.IO.MemoryStream(bytes);
        bmp.EndInit();
        bmp.Freeze();
        if (SelectedRow?.Scode == scode) SangImage = bmp;
    }

    // ── 줌 로직 (원본/폭맞춤/높이맞춤/축소/확대) ─────
    public void ApplyZoomWithSize(ZoomMode mode, double viewW, double viewH)
    {
        double p;
        switch (mode)
        {
            case ZoomMode.Original:
                p = 1; break;
            case ZoomMode.FitWidth:
                p = (ImgW > 0 && viewW > 0) ? ImgW / viewW : 1;
                break;
            case ZoomMode.FitHeight:
                p = (ImgH > 0 && viewH > 0) ? ImgH / viewH : 1;
                break;
            default:  // Zoom: ZoomScale 유지
                p = ZoomScale;
                break;
        }
        // Guards against a stored ZoomScale of 0 or less reaching the marker division.
        ZoomScale = p > 0 ? p : 1;
        RebuildMarkers(ZoomScale);
    }

    // 마우스 휠 줌: 확대 = /1.1, 축소 = ×1.1 (0.1 ~ 10 범위)
    public void OnMouseWheelZoom(bool zoomIn)
    {
        // Switching to Zoom stops the fit modes from being reapplied, and the change handler
        // ignores this mode.
        ZoomMode = ZoomMode.Zoom;
        double factor = zoomIn ? (1.0 / 1.1) : 1.1;
        // Zooming in once from 1 gives about 0.909; repeated wheel steps stop at 0.1 and 10.
        ZoomScale = Math.Max(0.1, Math.Min(10.0, ZoomScale * factor));
        RebuildMarkers(ZoomScale);
    }

    /// <summary>
    /// The picture load is not awaited, so the text updates at once and the picture follows later.
    /// </summary>
    partial void OnSelectedRowChanged(LocationRow? value)
    {
        if (value is null) { SText = ""; LsuText = ""; SangImage = null; return; }
        // The stored quantity Cjg is shown with thousands separators and its unit on the last
        // line.
        SText = $"{value.Sname}\n{value.Kug}\n{value.Cbo}\n{value.Cjg:N0} {value.Unit}";
        LsuText = value.Su.ToString("N0");
        _ = LoadSangImageAsync(value.Scode);
    }

    /// <summary>
    /// Only Original can act here; the fit modes need the viewport size, which only
    /// ApplyZoomWithSize receives.
    /// </summary>
    partial void OnZoomModeChanged(ZoomMode value)
    {
        // Original: ZoomScale=1, 마커 재계산
        if (value == ZoomMode.Original) { ZoomScale = 1; RebuildMarkers(1); }
    }

    partial void OnSelectedScodeChanged(long? value)
    {
        // Every row and marker with the same Scode lights up; a null value turns every highlight
        // off, because no long equals null.
        foreach (var r in Rows)
            r.IsHighlighted = (long)r.Scode == value;
        foreach (var m in Markers)
            m.IsHighlighted = (long)m.Scode == value;
        RequestScrollToSelected?.Invoke();  // View에서 scrollTo 처리
    }
}
