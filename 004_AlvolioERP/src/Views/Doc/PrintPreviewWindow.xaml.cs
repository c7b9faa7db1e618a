/*
 * Previews and prints either a fixed document or a flow document, and which constructor ran
 * decides the path, because exactly one of _doc and _flowDoc is set. Print and PNG save branch on
 * that field. The flow path paginates the document into an in-memory XPS package when the window
 * loads, registers it under a unique pack URI for the viewer, and releases it in reverse order on
 * close. Printing a flow document paginates it again with the same page size and repeating header,
 * so paper matches the preview. F9 and F12 give keyboard print and close.
 */
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

namespace Alvolio.ERP.Views.Doc;

/// <summary>
/// 인쇄 미리보기 윈도우 — 프린트 버튼으로 실인쇄 또는 PNG 저장 가능.
///   1) FixedDocument 기반  → DocumentPaginator 흐름
///   2) FlowDocument 기반   → XpsDocumentWriter 경유 XPS 변환
/// 인쇄 페이지 크기는 항상 DocumentPaginator.PageSize 에 위임.
/// </summary>
public partial class PrintPreviewWindow : Window
{
    /// <summary>
    /// Set only by the fixed-document constructor, and its being non-null is what selects the fixed
    /// path in printing and PNG save.
    /// </summary>
    private readonly FixedDocument? _doc;
    private readonly Func<Task>? _onPrinted;
    private readonly string? _defaultFileBaseName;

    /// <summary>
    /// Set only by the flow-document constructor, and read both when building the preview and when
    /// printing.
    /// </summary>
    private readonly FlowDocument? _flowDoc;
    private readonly string? _flowJobName;
    private readonly DrawingGroup? _repeatHeader;
    private readonly Point _repeatHeaderOffset;

    /// <summary>
    /// These three are created in the Loaded handler and released in the Closed handler; they stay
    /// null if preview creation fails early.
    /// </summary>
    private Uri? _flowPkgUri;
    private System.IO.Packaging.Package? _flowPkg;
    private System.Windows.Xps.Packaging.XpsDocument? _flowXps;

    public string TitleText { get; }
    /// <summary>
    /// Matched against queue full names by TryGetPreferredQueue, ignoring case, and used only on
    /// the fixed path; blank means the print dialog is always shown.
    /// </summary>
    public string? PreferredPrinter { get; set; }

    /// <param name="defaultFileBaseName">PNG 저장 시 기본 파일명(확장자 제외). null 이면 TitleText 사용.</param>
    public PrintPreviewWindow(FixedDocument doc, string title, string? preferredPrinter = null,
        Func<Task>? onPrinted = null, string? defaultFileBaseName = null)
    {
        InitializeComponent();
        _doc = doc;
        TitleText = title;
        PreferredPrinter = preferredPrinter;
        _onPrinted = onPrinted;
        _defaultFileBaseName = defaultFileBaseName;
        // The viewer gets the paginator's source document, falling back to the FixedDocument
        // itself.
        Viewer.Document = _doc.DocumentPaginator.Source ?? (IDocumentPaginatorSource)_doc;

        // A preview event tunnels from the window first, so F9 and F12 are caught before the
        // DocumentViewer handles keys itself.
        PreviewKeyDown += (_, e) =>
        {
            // F9 = 인쇄
            if (e.Key == System.Windows.Input.Key.F9)
            {
                OnPrintClick(this, new RoutedEventArgs());
                e.Handled = true;
            }
            // F12 = 닫기
            else if (e.Key == System.Windows.Input.Key.F12)
            {
                Close();
                e.Handled = true;
            }
        };
    }

    /// <param name="repeatHeader">모든 페이지에 반복해서 그릴 머리글(DrawingGroup). null 이면 반복하지 않음.</param>
    /// <param name="repeatHeaderOffset">머리글을 그릴 페이지 좌표. 기본값 (0,0).</param>
    public PrintPreviewWindow(FlowDocument doc, string title, string? jobName = null,
        string? info = null, DrawingGroup? repeatHeader = null, Point? repeatHeaderOffset = null)
    {
        InitializeComponent();
        _flowDoc = doc;
        TitleText = title;
        _flowJobName = jobName ?? title;
        _repeatHeader = repeatHeader;
        _repeatHeaderOffset = repeatHeaderOffset ?? new Point(0, 0);

        // PNG 저장은 FixedDocument 경로에서만 지원 — Flow 경로는 비활성
        BtnSavePng.IsEnabled = false;

        // 뷰어용 문서는 Loaded 시점에 생성한다.
        Loaded += (_, _) =>
        {
            try
            {
                // FlowDocument 는 뷰어 표시를 위해 XPS(FixedDocumentSequence)로 변환한다.
                // XPS 패키지는 메모리에 생성한다.
                MemoryStream ms = new MemoryStream();
                _flowPkg = System.IO.Packaging.Package.Open(ms, FileMode.Create, FileAccess.ReadWrite);
                // A new GUID per window keeps the pack URI unique, since PackageStore refuses a
                // URI that is already registered when two previews are open.
                _flowPkgUri = new Uri($"pack://alvolio_report_{Guid.NewGuid():N}.xps");
                System.IO.Packaging.PackageStore.AddPackage(_flowPkgUri, _flowPkg);
                _flowXps = new System.Windows.Xps.Packaging.XpsDocument(_flowPkg,
                    System.IO.Packaging.CompressionOption.NotCompressed, _flowPkgUri.ToString());
                var xpsWriter = System.Windows.Xps.Packaging.XpsDocument.CreateXpsDocumentWriter(_flowXps);
                DocumentPaginator paginator = ((IDocumentPaginatorSource)_flowDoc).DocumentPaginator;
                // Pages are cut to the FlowDocument's own PageWidth and PageHeight; OnPrintClick
                // repeats this step so printed pages match the preview.
                paginator.PageSize = new Size(_flowDoc.PageWidth, _flowDoc.PageHeight);
                if (_repeatHeader != null)
                    paginator = new Alvolio.ERP.Services.RepeatingHeaderPaginator(paginator, _repeatHeader, _repeatHeaderOffset);
                xpsWriter.Write(paginator);
                // The viewer shows the fixed-document sequence read back from the package that was
                // just written.
                Viewer.Document = _flowXps.GetFixedDocumentSequence();

                if (!string.IsNullOrEmpty(info))
                    InfoText.Text = info;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "미리보기 생성 실패: " + ex.Message, "오류",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };

        // 윈도우 종료 시 메모리 XPS 패키지 정리
        Closed += (_, _) =>
        {
            try
            {
                // Cleanup reverses creation: the viewer is detached, the XPS document is closed,
                // the URI is unregistered, then the package is closed; any failure is swallowed so
                // closing never shows an error.
                Viewer.Document = null;
                _flowXps?.Close();
                if (_flowPkgUri != null)
                    System.IO.Packaging.PackageStore.RemovePackage(_flowPkgUri);
                _flowPkg?.Close();
            }
            catch { /* ignore */ }
        };

        // A preview event tunnels from the window first, so F9 and F12 are caught before the
        // DocumentViewer handles keys itself.
        PreviewKeyDown += (_, e) =>
        {
            // F9 = 인쇄
            if (e.Key == System.Windows.Input.Key.F9)
            {
                OnPrintClick(this, new RoutedEventArgs());
                e.Handled = true;
            }
            // F12 = 닫기
            else if (e.Key == System.Windows.Input.Key.F12)
            {
                Close();
                e.Handled = true;
            }
        };
    }

    private async void OnPrintClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // 1) FixedDocument 기반 → DocumentPaginator 흐름
            if (_doc is not null)
            {
                // A preferred printer that is found prints at once with no dialog; a blank or
                // unknown name falls through to the print dialog.
                PrintQueue? queue = TryGetPreferredQueue();
                if (queue is not null)
                {
                    var writer = PrintQueue.CreateXpsDocumentWriter(queue);
                    writer.Write(_doc.DocumentPaginator);
                    // The callback runs only after a job was sent, never when the dialog is
                    // cancelled.
                    if (_onPrinted != null) await _onPrinted();
                    return;
                }

                PrintDialog dlg = new PrintDialog();
                if (dlg.ShowDialog() != true) return;
                dlg.PrintDocument(_doc.DocumentPaginator, TitleText);
                if (_onPrinted != null) await _onPrinted();
                return;
            }

            // 2) FlowDocument 기반
            //    PrintDocument 가 페이지 분할→XPS 변환→인쇄까지 한 번에 처리.
            //    in-memory XPS 중계는 하지 않으므로 대용량 리포트도 가볍게 인쇄된다.
            if (_flowDoc is not null)
            {
                PrintDialog dlg = new PrintDialog();
                if (dlg.ShowDialog() != true) return;
                DocumentPaginator p = ((IDocumentPaginatorSource)_flowDoc).DocumentPaginator;
                // Page size and repeating header mirror the Loaded handler so the printed
                // pagination matches what the preview showed.
                p.PageSize = new Size(_flowDoc.PageWidth, _flowDoc.PageHeight);
                if (_repeatHeader != null)
                    p = new Alvolio.ERP.Services.RepeatingHeaderPaginator(p, _repeatHeader, _repeatHeaderOffset);
                dlg.PrintDocument(p, _flowJobName ?? TitleText);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "인쇄 실패: " + ex.Message, "인쇄",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnSavePngClick(object sender, RoutedEventArgs e)
    {
        if (_doc is null) return;  // FlowDocument 경로는 지원 안 함
        try
        {
            // 기본 파일명: defaultFileBaseName 또는 TitleText + 타임스탬프(_yyyyMMdd_HHmmss)
            string base0 = !string.IsNullOrWhiteSpace(_defaultFileBaseName) ? _defaultFileBaseName! : TitleText;
            string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // The timestamp is added before cleaning, so a title "A/B" gives "A_B_" followed by
            // the yyyyMMdd_HHmmss stamp.
            string defaultName = MakeSafeFileName($"{base0}_{ts}");

            // _p1, _p2 등은 PrintExport 가 페이지마다 자동 부여.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PNG 이미지 (*.png)|*.png|모든 파일 (*.*)|*.*",
                DefaultExt = ".png",
                FileName = defaultName,
                Title = "PNG 저장 (파일명만 입력 — _p1, _p2 자동 부여)",
                AddExtension = true,
            };
            if (dlg.ShowDialog(this) != true) return;

            // Only the folder and the name without its extension are kept: choosing report.png
            // gives report_p1.png, report_p2.png and so on in that folder, and existing files with
            // those names are overwritten.
            string folder = Path.GetDirectoryName(dlg.FileName) ?? "";
            string baseName = Path.GetFileNameWithoutExtension(dlg.FileName);
            int n = PrintExport.SaveAsPng(_doc, folder, baseName);
            MessageBox.Show(this, $"{n}장 PNG 저장 완료\n{folder}\\{baseName}_p1~p{n}.png", "PNG 저장",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "PNG 저장 실패: " + ex.Message, "PNG 저장",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>윈도우 파일명에 허용 안 되는 문자 제거 → _로 치환.</summary>
    private static string MakeSafeFileName(string s)
    {
        // Blank input yields "print"; otherwise each invalid character is replaced one for one, so
        // "a:b?c" becomes "a_b_c" and the length never changes.
        if (string.IsNullOrWhiteSpace(s)) return "print";
        char[] invalid = Path.GetInvalidFileNameChars();
        return new string(s.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    private PrintQueue? TryGetPreferredQueue()
    {
        if (string.IsNullOrWhiteSpace(PreferredPrinter)) return null;
        try
        {
            using LocalPrintServer server = new LocalPrintServer();
            // Both local queues and connections to shared printers are searched.
            PrintQueueCollection queues = server.GetPrintQueues(
                new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });
            return queues.FirstOrDefault(q => string.Equals(q.FullName, PreferredPrinter, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            // Any failure while listing printers counts as no preferred printer, so the caller
            // falls back to the print dialog.
            return null;
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
