/*
 * Lists shipment lines for a date range and filters, pre-ticks the ones not yet marked printed,
 * and writes the ticked ones to an xlsx sheet or CSV file whose layout follows the selected kind's
 * code. SearchAsync gets its query from BuildSearchSql and fills Rows. The two export commands
 * copy the ticked rows, check permission and pay mode, ask for a file name, and write the file on
 * a worker thread through WriteSheetByCode or BuildCsvByCode. After the user confirms,
 * MarkBexAsync sets bex to 1 for the rows still at 0, then the search runs again. Over TCP it
 * sends one request at a time, and OnTcpPacket pairs each reply with it through the shared
 * _pendingTcs; without a TCP client it runs direct UPDATE statements.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Alvolio.ERP.Models;
using Alvolio.ERP.Services;
using af = Alvolio.ERP.ViewModels.Doc.DataRowExtensions;

namespace Alvolio.ERP.ViewModels.Doc;

// ── ViewModel ─────────────────────────────────────────────────────

public partial class OrderInvoiceExportViewModel : ObservableObject
{
    private readonly AppState         _appState;
    /// <summary>
    /// When set, bex updates go out through this connection and replies come back via
    /// PacketReceived; when null, MarkBexAsync writes to the database directly.
    /// </summary>
    private readonly TcpClientService? _tcp;
    private readonly ConnectionService? _connection;
    /// <summary>
    /// Null means every permission check passes, so both export commands stay enabled.
    /// </summary>
    private readonly PermissionService? _perm;

    // bex 갱신 TCP 응답 대기용
    private System.Threading.Tasks.TaskCompletionSource<string>? _pendingTcs;

    // ── 택배 종류 목록 ─────────────────────────────────────────────
    public ObservableCollection<OrdbgSearchRow> Rows { get; } = [];
    /// <summary>
    /// The constructor selects the first entry, so this collection must not be empty.
    /// </summary>
    public ObservableCollection<ShipExportKind> ShipKinds { get; } = ShipExportKind.All();

    /// <summary>
    /// Marked default! because the constructor assigns ShipKinds[0] before any command can read it.
    /// </summary>
    [ObservableProperty] private ShipExportKind _selectedShipKind = default!;
    // 송장별 의미 다름: 경동 현택/착택, 그 외 선불/착불
    public ObservableCollection<string> PayModes { get; } = ["전체", "현택", "착택"];
    /// <summary>
    /// "전체" means no pay filter in the search, and the export commands refuse it for the codes that
    /// require a pay mode. For codes outside the isPre set, "현택" and "착택" map to 선불 and 착불 in both
    /// the query and the file name.
    /// </summary>
    [ObservableProperty] private string _selectedPayMode = "전체";

    // ── 검색 필드 ────────────────────────────────────────────────
    public ObservableCollection<string> SearchFields { get; } =
    [
        "전체", "주문번호", "주문자명", "주문자전화", "받는자명", "받는자전화", "주소", "운송장번호"
    ];
    /// <summary>
    /// Picks the column that SearchText is matched against; "전체" adds no condition, so the text is
    /// then ignored.
    /// </summary>
    [ObservableProperty] private string _selectedField = "전체";
    [ObservableProperty] private string _searchText = "";

    // ── 날짜 ────────────────────────────────────────────────────
    [ObservableProperty] private DateTime _fromDate = DateTime.Today.AddDays(-3);
    /// <summary>
    /// Only the date part is sent, formatted yyyy-MM-dd, and BETWEEN includes both ends.
    /// </summary>
    [ObservableProperty] private DateTime _toDate   = DateTime.Today;

    // ── 상태 ─────────────────────────────────────────────────────
    [ObservableProperty] private bool   _isBusy;
    [ObservableProperty] private string _statusText = "조회 후 체크된 항목을 엑셀/CSV로 생성합니다.";
    /// <summary>
    /// Updated only after a successful search.
    /// </summary>
    [ObservableProperty] private int    _totalCount;
    /// <summary>
    /// Recomputed from Rows after a search and by RefreshCheckedCount.
    /// </summary>
    [ObservableProperty] private int    _checkedCount;

    public OrderInvoiceExportViewModel(
        AppState               appState,
        TcpClientService?      tcp               = null,
        ConnectionService?     connection        = null,
        PermissionService?     permissionService = null)
    {
        _appState   = appState;
        _tcp        = tcp;
        _connection = connection;
        _perm       = permissionService;
        // Subscribing here lets OnTcpPacket complete the pending bex request; packets that arrive
        // while nothing is waiting are dropped there.
        if (_tcp is not null)
            _tcp.PacketReceived += OnTcpPacket;
        // Indexing ShipKinds[0] throws if the collection is empty.
        SelectedShipKind = ShipKinds[0];
    }

    // ── 조회 ──────────────────────────────────────────────────────
    [RelayCommand]
    public async Task SearchAsync()
    {
        // Rows is cleared before the query runs, so after a failed query the grid stays empty and
        // only StatusText shows the error.
        IsBusy = true;
        StatusText = "조회 중...";
        try
        {
            Rows.Clear();
            var (sql, args) = BuildSearchSql();
            var dt = await CalrirenDB.DtAsync(sql, args);
            // Each result row becomes one shipment line. IsSelected is true exactly when bex is 0,
            // so unprinted lines start ticked, and the query's ORDER BY A.bex lists them first.
            foreach (System.Data.DataRow r in dt.Rows)
                Rows.Add(new OrdbgSearchRow
                {
                    Xkey   = af.S(r, "xkey"),
                    Bex    = af.I(r, "bex"),
                    Gcode  = af.S(r, "gcode"),
                    Bdate  = af.S(r, "bdate"),
                    Bsgem  = af.D(r, "bsgem"),
                    Bsu    = af.D(r, "bsu"),
                    Bgu1   = af.S(r, "bgu1"),
                    Bgu2   = af.S(r, "bgu2"),
                    Bgem1  = af.D(r, "bgem1"),
                    Bgem2  = af.D(r, "bgem2"),
                    Bgem   = af.D(r, "bgem"),
                    Igu    = af.I(r, "igu") != 0,
                    No1    = af.I(r, "no1"),
                    Bzip   = af.S(r, "bzip"),
                    Obno   = af.S(r, "obno"),
                    Bigo   = af.S(r, "bigo"),
                    Gu     = af.I(r, "gu"),
                    Jname  = af.S(r, "jname"),
                    Jtel   = af.S(r, "jtel"),
                    Bname  = af.S(r, "bname"),
                    Btel   = af.S(r, "btel"),
                    Bjuso  = af.S(r, "bjuso"),
                    Bmsg   = af.S(r, "bmsg"),
                    Gname  = af.S(r, "name"),
                    Scode  = af.LongOrNull(r, "scode"),
                    Sname  = af.S(r, "sname"),
                    Cn     = af.I(r, "cn"),
                    IsSelected = af.I(r, "bex") == 0,
                });

            // Both counts come from Rows, so they match what the grid shows.
            TotalCount   = Rows.Count;
            CheckedCount = Rows.Count(r => r.IsSelected);
            StatusText   = $"총 {TotalCount}건 조회 (체크 {CheckedCount}건)";
        }
        catch (Exception ex) { StatusText = $"조회 오류: {ex.Message}"; }
        finally { IsBusy = false; }
    }

    // ── 선택 ──────────────────────────────────────────────────────
    [RelayCommand] public void SelectAll()  { foreach (var r in Rows) r.IsSelected = true;  RefreshCheckedCount(); }
    [RelayCommand] public void SelectNone() { foreach (var r in Rows) r.IsSelected = false; RefreshCheckedCount(); }
    /// <summary>
    /// CheckedCount is recomputed only here and after a search, so code that changes IsSelected
    /// elsewhere must call this to keep the count and status current.
    /// </summary>
    public void RefreshCheckedCount()
    {
        CheckedCount = Rows.Count(r => r.IsSelected);
        StatusText   = $"총 {TotalCount}건 조회 (체크 {CheckedCount}건)";
    }

    /// <summary>
    /// Serves as CanExecute for both export commands; without a PermissionService it returns true.
    /// </summary>
    private bool CanExportPerm() => _perm?.Has("주문배송.출력") ?? true;

    // ── 엑셀 출력 ─────────────────────────────────────────────────
    [RelayCommand(CanExecute = nameof(CanExportPerm))]
    public async Task ExportXlsxAsync()
    {
        // The ticked rows are copied before any dialog opens. Later changes to Rows, such as the
        // re-search after marking, do not change what is exported or marked.
        var targets = Rows.Where(r => r.IsSelected).ToList();
        if (targets.Count == 0) { StatusText = "체크된 항목이 없습니다."; return; }

        // The check is repeated because the method is public and can be called directly, bypassing
        // the command's CanExecute.
        if (!(_perm?.Has("주문배송.출력") ?? true))
        {
            System.Windows.MessageBox.Show("택배 출력(송장 생성) 권한이 없습니다.", "권한 없음",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            StatusText = "권한 없음: 송장 생성";
            return;
        }

        // An empty code selects the generic layout and gives no file-name suffix.
        string code = SelectedShipKind?.Code ?? "";

        // 경동은 현택·착택 구분 필수
        bool needsPayMode = code is "101" or "211" or "221";
        // Export stops here, before the save dialog, when the code needs a pay mode and "전체" is
        // chosen.
        if (needsPayMode && SelectedPayMode == "전체")
        {
            System.Windows.MessageBox.Show("경동택배는 현택 또는 착택을 선택해 생성하세요.",
                "구분 선택 필요", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        string baseName = !string.IsNullOrEmpty(code) ? (SelectedShipKind?.Name ?? "송장") : "송장";
        // isPre only decides the suffix wording, not which rows are written. For example, code
        // "101" with "현택" gives "_현택", code "201" with "현택" gives "_선불", and code "201" with "착택"
        // gives "_착불"; "전체" or an empty code gives no suffix.
        bool isPre = code is "101" or "211" or "221" or "102";
        string suffix = string.IsNullOrEmpty(code) || SelectedPayMode == "전체" ? ""
                      : SelectedPayMode == "현택" ? (isPre ? "_현택" : "_선불")
                      : (isPre ? "_착택" : "_착불");
        string baseName2  = baseName + suffix;
        // Local time down to the second, so repeated exports of one kind get distinct default
        // names.
        string ts = DateTime.Now.ToString("yyyyMMddHHmmss");

        var dlg = new SaveFileDialog
        {
            Title      = $"{baseName2} 엑셀 저장",
            Filter     = "Excel (*.xlsx)|*.xlsx",
            FileName   = $"{baseName2}_{ts}.xlsx",
        };
        // Cancelling the dialog returns before IsBusy or StatusText change.
        if (dlg.ShowDialog() != true) return;

        IsBusy = true;
        StatusText = "엑셀 생성 중...";
        try
        {
            // The workbook is built and saved on a thread-pool thread so the window stays
            // responsive; the work only reads the copied list and dlg.FileName.
            await System.Threading.Tasks.Task.Run(() =>
            {
                using var wb = new XLWorkbook();
                var ws = wb.Worksheets.Add("송장");
                WriteSheetByCode(ws, code, targets);
                wb.SaveAs(dlg.FileName);
            });

            // The question appears only after a successful save; if writing throws, the catch
            // reports it and nothing is marked.
            var confirm = System.Windows.MessageBox.Show(
                "엑셀 생성 완료.\n배송완료 표시(bex=1)를 하시겠습니까?",
                "송장엑셀생성",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (confirm == System.Windows.MessageBoxResult.Yes)
            {
                // MarkBexAsync clears IsBusy in its own finally, and SearchAsync then sets it
                // again and reloads the grid, so the rows just marked come back unticked. An
                // exception from the direct database path propagates to this method's catch and is
                // reported as a generation error.
                await MarkBexAsync(targets);
                await SearchAsync();
            }
            else
            {
                StatusText = $"엑셀 저장 완료: {dlg.FileName}";
            }
        }
        catch (Exception ex) { StatusText = $"엑셀 생성 오류: {ex.Message}"; }
        finally { IsBusy = false; }
    }

    // ── CSV 출력 ──────────────────────────────────────────────────
    [RelayCommand(CanExecute = nameof(CanExportPerm))]
    public async Task ExportCsvAsync()
    {
        // Runs the same sequence as ExportXlsxAsync: copy the ticked rows, check permission, check
        // pay mode, build the file name, write, then optionally mark.
        var targets = Rows.Where(r => r.IsSelected).ToList();
        if (targets.Count == 0) { StatusText = "체크된 항목이 없습니다."; return; }

        if (!(_perm?.Has("주문배송.출력") ?? true))
        {
            System.Windows.MessageBox.Show("택배 출력(송장 생성) 권한이 없습니다.", "권한 없음",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            StatusText = "권한 없음: 송장 생성";
            return;
        }

        string code = SelectedShipKind?.Code ?? "";

        // 경동은 현택·착택 구분 필수
        bool needsPayMode = code is "101" or "211" or "221";
        if (needsPayMode && SelectedPayMode == "전체")
        {
            System.Windows.MessageBox.Show("경동택배는 현택 또는 착택을 선택해 생성하세요.",
                "구분 선택 필요", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        string baseName = !string.IsNullOrEmpty(code) ? (SelectedShipKind?.Name ?? "송장") : "송장";
        bool isPre = code is "101" or "211" or "221" or "102";
        string suffix = string.IsNullOrEmpty(code) || SelectedPayMode == "전체" ? ""
                      : SelectedPayMode == "현택" ? (isPre ? "_현택" : "_선불")
                      : (isPre ? "_착택" : "_착불");
        string baseName2  = baseName + suffix;
        string ts = DateTime.Now.ToString("yyyyMMddHHmmss");

        var dlg = new SaveFileDialog
        {
            Title    = $"{baseName2} CSV 저장",
            Filter   = "CSV (*.csv)|*.csv",
            FileName = $"{baseName2}_{ts}.csv",
        };
        if (dlg.ShowDialog() != true) return;

        IsBusy = true;
        StatusText = "CSV 생성 중...";
        try
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                // BuildCsvByCode is lazy, so WriteAllLines enumerates it here on the worker
                // thread. Encoding.UTF8 writes a byte-order mark at the start of the file.
                var lines = BuildCsvByCode(code, targets);
                File.WriteAllLines(dlg.FileName, lines, Encoding.UTF8);
            });

            var confirm = System.Windows.MessageBox.Show(
                "CSV 생성 완료.\n배송완료 표시(bex=1)를 하시겠습니까?",
                "송장엑셀생성",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (confirm == System.Windows.MessageBoxResult.Yes)
            {
                await MarkBexAsync(targets);
                await SearchAsync();
            }
            else
            {
                StatusText = $"CSV 저장 완료: {dlg.FileName}";
            }
        }
        catch (Exception ex) { StatusText = $"CSV 생성 오류: {ex.Message}"; }
        finally { IsBusy = false; }
    }

    // ── 코드별 시트 작성 ──────────────────────────────────────────

    private void WriteSheetByCode(IXLWorksheet ws, string gcode, List<OrdbgSearchRow> rows)
    {
        // Codes are compared as strings, and "101", "211" and "221" share one layout. Any other
        // code, including an empty one, gets the generic layout.
        switch (gcode)
        {
            case "101": case "211": case "221": WriteKyongdongSmall(ws, rows); break;
            case "201":                          WriteCj(ws, rows);            break;
            default:                             WriteGeneric(ws, rows);       break;
        }
    }

    // 경동소량
    private void WriteKyongdongSmall(IXLWorksheet ws, List<OrdbgSearchRow> rows)
    {
        // The header order defines the sheet layout. The row loop writes exactly one value per
        // header in the same order (24 in all), so adding a column means changing both.
        string[] headers = ["받는분","주소","상세주소","우편번호","사이트주문번호","발송자번호",
            "발송자(사업자)","전화번호","기타전화번호","배송분류","품명","금액","배송타입",
            "중량","부피무게","기타","기타","상품단가","배송요금","기타사항","적재유형","기타","기타","메모"];
        WriteHeader(ws, headers);
        int r = 2;
        foreach (var o in rows)
        {
            // Addresses longer than 30 characters are split across the 주소 and 상세주소 columns.
            var (addr1, addr2) = SplitAddress(o.Bjuso, 30);
            int c = 1;
            ws.Cell(r,c++).SetValue(o.Bname);
            ws.Cell(r,c++).SetValue(addr1);
            ws.Cell(r,c++).SetValue(addr2);
            // Zip and order number are written as strings that start with an apostrophe.
            ws.Cell(r,c++).SetValue($"'{o.Bzip:00000}");
            ws.Cell(r,c++).SetValue($"'{o.Xkey}");
            ws.Cell(r,c++).SetValue("");        // 발송자번호
            ws.Cell(r,c++).SetValue("");        // 발송자
            ws.Cell(r,c++).SetValue(o.Btel);
            ws.Cell(r,c++).SetValue(o.Jtel);
            ws.Cell(r,c++).SetValue(o.Bgu1);   // 배송분류
            ws.Cell(r,c++).SetValue(o.Sname);
            ws.Cell(r,c++).SetValue(o.Bsu);    // 금액
            ws.Cell(r,c++).SetValue(o.Bgu2);   // 배송타입
            ws.Cell(r,c++).SetValue(o.Bsgem);  // 중량
            // From here to the memo, every column gets a fixed value that does not depend on the
            // order.
            ws.Cell(r,c++).SetValue(0);         // 부피무게
            ws.Cell(r,c++).SetValue("");        // 기타
            ws.Cell(r,c++).SetValue("");        // 기타
            ws.Cell(r,c++).SetValue(10);        // 상품단가
            ws.Cell(r,c++).SetValue(0);         // 배송요금
            ws.Cell(r,c++).SetValue(100);       // 기타사항
            ws.Cell(r,c++).SetValue("");        // 적재유형
            ws.Cell(r,c++).SetValue("");        // 기타
            ws.Cell(r,c++).SetValue("");        // 기타
            ws.Cell(r,c++).SetValue(o.Bmsg);    // 메모
            r++;
        }
        // Column widths are fitted after all rows are written, so every value is taken into
        // account.
        AutoFitColumns(ws);
    }

    // CJ대한통운
    private void WriteCj(IXLWorksheet ws, List<OrdbgSearchRow> rows)
    {
        // Nine columns; each row below writes one value per header in the same order.
        string[] headers = ["받는분명","전화번호","주소","품명","금액","배송구분","박스타입","배송메시지","주문번호"];
        WriteHeader(ws, headers);
        int r = 2;
        foreach (var o in rows)
        {
            int c = 1;
            ws.Cell(r,c++).SetValue(o.Bname);
            ws.Cell(r,c++).SetValue(o.Btel);
            ws.Cell(r,c++).SetValue(o.Bjuso);
            ws.Cell(r,c++).SetValue(o.Sname);
            ws.Cell(r,c++).SetValue(o.Bsu);
            ws.Cell(r,c++).SetValue(o.Bgu1);
            ws.Cell(r,c++).SetValue(o.Bgu2);
            // When Bmsg is empty, this column holds only the recipient name; otherwise it holds
            // the message, a space, then the name.
            ws.Cell(r,c++).SetValue(string.IsNullOrEmpty(o.Bmsg) ? o.Bname : o.Bmsg + " " + o.Bname);
            ws.Cell(r,c++).SetValue($"'{o.Xkey}");
            r++;
        }
        AutoFitColumns(ws);
    }

    // 일반
    private void WriteGeneric(IXLWorksheet ws, List<OrdbgSearchRow> rows)
    {
        // 21 columns, written by the row loop in the same order.
        string[] headers = ["주문번호","출력","택배사","배송일","배송중량","배송비","선불착불",
            "배송방법","상품명","받는분","수령자전화","배송주소","운송장번호",
            "주문자","주문자전화","메시지","비고","우편번호","주문상태","쇼핑몰","상품수"];
        WriteHeader(ws, headers);
        int r = 2;
        foreach (var o in rows)
        {
            int c = 1;
            // Order and waybill numbers get an apostrophe prefix, while Bzip is written as it is
            // in this layout.
            ws.Cell(r,c++).SetValue($"'{o.Xkey}");
            ws.Cell(r,c++).SetValue(o.BexLabel);
            ws.Cell(r,c++).SetValue(o.Gcode);
            ws.Cell(r,c++).SetValue(o.Bdate);
            ws.Cell(r,c++).SetValue(o.Bsgem);
            ws.Cell(r,c++).SetValue(o.Bsu);
            ws.Cell(r,c++).SetValue(o.Bgu1);
            ws.Cell(r,c++).SetValue(o.Bgu2);
            ws.Cell(r,c++).SetValue(o.Sname);
            ws.Cell(r,c++).SetValue(o.Bname);
            ws.Cell(r,c++).SetValue(o.Btel);
            ws.Cell(r,c++).SetValue(o.Bjuso);
            ws.Cell(r,c++).SetValue($"'{o.Obno}");
            ws.Cell(r,c++).SetValue(o.Jname);
            ws.Cell(r,c++).SetValue(o.Jtel);
            ws.Cell(r,c++).SetValue(o.Bmsg);
            ws.Cell(r,c++).SetValue(o.Bigo);
            ws.Cell(r,c++).SetValue(o.Bzip);
            ws.Cell(r,c++).SetValue(o.GuLabel);
            ws.Cell(r,c++).SetValue(o.Gname);
            // Cn is the count of osan rows matched to this line by the search query.
            ws.Cell(r,c++).SetValue(o.Cn);
            r++;
        }
        AutoFitColumns(ws);
    }

    // ── CSV 빌드 ──────────────────────────────────────────────────

    private IEnumerable<string> BuildCsvByCode(string gcode, List<OrdbgSearchRow> rows)
    {
        // Uses the same code-to-layout mapping as WriteSheetByCode, so the CSV and the xlsx of one
        // kind share a column set.
        return gcode switch
        {
            "101" or "211" or "221" => BuildKyongdongSmallCsv(rows),
            "201"                   => BuildCjCsv(rows),
            _                       => BuildGenericCsv(rows),
        };
    }

    private IEnumerable<string> BuildKyongdongSmallCsv(List<OrdbgSearchRow> rows)
    {
        // A fixed header string with 24 fields, matching the xlsx header list.
        yield return "받는분,주소,상세주소,우편번호,사이트주문번호,발송자번호,발송자(사업자),전화번호,기타전화번호,배송분류,품명,금액,배송타입,중량,부피무게,기타,기타,상품단가,배송요금,기타사항,적재유형,기타,기타,메모";
        foreach (var o in rows)
        {
            // The same 30-character address split as in the xlsx sheet.
            var (addr1, addr2) = SplitAddress(o.Bjuso, 30);
            var sb = new StringBuilder();
            // Text fields go through CsvText. Zip and order number are written as ="..." so that a
            // spreadsheet keeps them as text with their leading zeros.
            sb.Append($"{CsvText(o.Bname)},{CsvText(addr1)},{CsvText(addr2)},=\"{o.Bzip:00000}\",=\"{o.Xkey}\"");
            sb.Append($",,,{CsvText(o.Btel)},{CsvText(o.Jtel)},{CsvText(o.Bgu1)},{CsvText(o.Sname)},{o.Bsu},{CsvText(o.Bgu2)}");
            // Fixed values and empty fields fill the columns that have no source field; Bsgem,
            // like Bsu above, is written unquoted.
            sb.Append($",{o.Bsgem},0,,,10,0,100,,,");
            sb.Append($",{CsvText(o.Bmsg)}");
            yield return sb.ToString();
        }
    }

    /// <summary>
    /// Yields data rows only, one per order, with no header line.
    /// </summary>
    private IEnumerable<string> BuildCjCsv(List<OrdbgSearchRow> rows)
    {
        foreach (var o in rows)
        {
            // The same message rule as the xlsx layout: the name alone, or the message, a space
            // and the name.
            string msg = string.IsNullOrEmpty(o.Bmsg) ? o.Bname : o.Bmsg + " " + o.Bname;
            yield return $"{CsvText(o.Bname)},{CsvText(o.Btel)},{CsvText(o.Bjuso)},{CsvText(o.Sname)},{o.Bsu},{CsvText(o.Bgu1)},{CsvText(o.Bgu2)},{CsvText(msg)},=\"{o.Xkey}\"";
        }
    }

    private IEnumerable<string> BuildGenericCsv(List<OrdbgSearchRow> rows)
    {
        yield return "주문번호,출력,택배사,배송일,배송중량,배송비,선불착불,배송방법,상품명,받는분,수령자전화,배송주소,운송장번호,주문자,주문자전화,메시지,비고,우편번호,주문상태,쇼핑몰,상품수";
        // One line per order. The two key columns use the ="..." form, every other text value goes
        // through CsvText, and the numeric Bsgem, Bsu and Cn are written bare.
        foreach (var o in rows)
            yield return $"=\"{o.Xkey}\",{CsvText(o.BexLabel)},{CsvText(o.Gcode)},{CsvText(o.Bdate)}" +
                         $",{o.Bsgem},{o.Bsu},{CsvText(o.Bgu1)},{CsvText(o.Bgu2)},{CsvText(o.Sname)}" +
                         $",{CsvText(o.Bname)},{CsvText(o.Btel)},{CsvText(o.Bjuso)},=\"{o.Obno}\"" +
                         $",{CsvText(o.Jname)},{CsvText(o.Jtel)},{CsvText(o.Bmsg)},{CsvText(o.Bigo)}" +
                         $",{CsvText(o.Bzip)},{CsvText(o.GuLabel)},{CsvText(o.Gname)},{o.Cn}";
    }

    /// <summary>CSV 텍스트 필드: 따옴표로 감싸고 내부 따옴표는 두 번 씀, 수식 시작 문자는 텍스트로 유지</summary>
    private static string CsvText(string? value)
    {
        // Null becomes an empty quoted field.
        var s = value ?? "";
        // A leading =, +, -, @, tab or carriage return gets an apostrophe in front so that
        // spreadsheets do not read the field as a formula; for example =SUM(A1) becomes
        // "'=SUM(A1)".
        if (s.Length > 0 && s[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
            s = "'" + s;
        // Every field is quoted, so commas and line breaks inside it stay in one field, and a"b
        // becomes "a""b".
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    // ── TCP 수신 핸들러 ───────────────────────────────────────────
    private void OnTcpPacket(string plain)
    {
        // Packets that arrive while no bex request is waiting are dropped.
        if (_pendingTcs is null) return;
        // Fields are split on the 0x11 character, the same separator that MarkBexAsync puts
        // between its leading fields.
        var tokens = plain.Split('\u0011');
        // Only packets whose first field is ORD and that have at least three fields are
        // considered. Any third field other than O or E leaves the request waiting until its
        // timeout.
        if (tokens.Length < 3 || tokens[0] != "ORD") return;
        // "O" completes the request as a success, with the "O:" prefix that MarkBexAsync checks.
        if (tokens[2] == "O")
            _pendingTcs.TrySetResult("O:");
        else if (tokens[2] == "E")
        {
            // The error text is the fifth field when present, else a fixed message. TrySetResult
            // ignores a second reply to a request that is already completed.
            string msg = tokens.Length > 4 ? tokens[4] : "서버 오류";
            _pendingTcs.TrySetResult("E:" + msg);
        }
    }

    // ── bex=1 업데이트 (TCP 서버 또는 직접 DB) ───────────────────
    private string _pendingXkey = "";
    /// <summary>
    /// Marks the given rows as printed and skips any whose Bex is already nonzero. The path taken
    /// depends only on whether a TcpClientService was supplied.
    /// </summary>
    private async Task MarkBexAsync(List<OrdbgSearchRow> rows)
    {
        IsBusy = true;
        StatusText = "출력 표시 업데이트 중...";
        int okCnt = 0, errCnt = 0;
        try
        {
            if (_tcp is not null)
            {
                const char SEP_CAT = (char)0x11, SEP_ARG = (char)0x0E, SEP_INF = (char)0x12;
                // Requests go strictly one at a time. OnTcpPacket completes whichever single
                // _pendingTcs is current, so each request waits for its reply or the timeout
                // before the next is sent.
                foreach (var o in rows.Where(r => r.Bex == 0))
                {
                    // The message is built with the 0x11, 0x12 and 0x0E separators and carries the
                    // order key, the line number no1 and the value 1. A reply is matched only by
                    // its ORD prefix, not by key.
                    string raw = $"ORD{SEP_CAT}410{SEP_CAT}UB{SEP_CAT}{o.Xkey}{SEP_INF}{o.No1}{SEP_INF}{SEP_ARG}update ordbg (bex){SEP_ARG}({SEP_INF}1{SEP_INF})";
                    _pendingXkey = o.Xkey;
                    // A new source is made for each request. RunContinuationsAsynchronously keeps
                    // the code after the await from running inline on the thread that raised
                    // PacketReceived.
                    _pendingTcs  = new System.Threading.Tasks.TaskCompletionSource<string>(
                        System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
                    await _tcp.SendAsync(raw);

                    // UI 스레드를 block하지 않고 최대 8초 대기
                    var completed = await System.Threading.Tasks.Task.WhenAny(
                        _pendingTcs.Task,
                        System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(8)));
                    // If the 8-second delay finishes first, the row counts as an error with the
                    // text 시간초과; otherwise the reply string is used.
                    string ack = completed == _pendingTcs.Task
                        ? await _pendingTcs.Task
                        : "E:시간초과";
                    // Cleared before the next request, so any packet that arrives in between is
                    // dropped.
                    _pendingTcs = null;
                    _pendingXkey = "";
                    // ack[2..] removes the two-character prefix. The error status shows only the
                    // latest failure and is replaced by the summary when the loop ends.
                    if (ack.StartsWith("O:")) okCnt++;
                    else { errCnt++; StatusText = $"⚠ {o.Xkey} bex 오류: {ack[2..]}"; }
                }
                // For example, 5 unprinted rows with one timeout give "송장발행 표시 완료 — 4건 (1건 오류)".
                StatusText = $"송장발행 표시 완료 — {okCnt}건" + (errCnt > 0 ? $" ({errCnt}건 오류)" : "");
            }
            else
            {
                // The direct path runs one UPDATE per row, keyed by xkey and no1. No row has its
                // own catch, so an exception ends the loop after the earlier rows are already
                // updated and reaches the calling export's catch.
                foreach (var o in rows.Where(r => r.Bex == 0))
                {
                    await CalrirenDB.ExecuteAsync("UPDATE ordbg SET bex=1 WHERE xkey=@xkey AND no1=@no1",
                        ("@xkey", o.Xkey), ("@no1", o.No1));
                    okCnt++;
                }
                StatusText = $"송장발행 표시 완료 — {okCnt}건";
            }
        }
        finally { IsBusy = false; }
    }

    // ── 검색 SQL ──────────────────────────────────────────────────

    private (string sql, (string, object)[] args) BuildSearchSql()
    {
        // Dates and the courier and pay values are placed into the SQL text; only the search text
        // is passed as a parameter.
        string fromD   = FromDate.ToString("yyyy-MM-dd");
        string toD     = ToDate.ToString("yyyy-MM-dd");
        // A kind with a null or empty code adds no courier filter, so all couriers are listed.
        string shipClause = SelectedShipKind?.Code is { Length: > 0 } c
            ? $" AND A.gcode = '{c}'" : "";
        string payClause  = "";
        // The pay filter applies only when a courier is chosen and the mode is not "전체". For
        // example, code "201" with "착택" gives bgu1 = '착불', while code "101" with "착택" gives bgu1 =
        // '착택'.
        if (!string.IsNullOrEmpty(SelectedShipKind?.Code) && SelectedPayMode != "전체")
        {
            var code = SelectedShipKind.Code;
            bool isPre = code is "101" or "211" or "221" or "102";
            var guVal = SelectedPayMode == "현택" ? (isPre ? "현택" : "선불")
                                                  : (isPre ? "착택" : "착불");
            payClause = $" AND A.bgu1 = '{guVal}'";
        }
        var args = new List<(string, object)>();
        string searchClause = "";
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // The trimmed text is wrapped in % on both sides, so it matches anywhere in the
            // column; 1234 becomes %1234%.
            var v = SearchText.Trim();
            searchClause = SelectedField switch
            {
                "주문번호"    => " AND A.xkey LIKE @search",
                "주문자명"    => " AND B.jname LIKE @search",
                "주문자전화"  => " AND B.jtel LIKE @search",
                "받는자명"    => " AND B.bname LIKE @search",
                "받는자전화"  => " AND B.btel LIKE @search",
                "주소"        => " AND B.bjuso LIKE @search",
                "운송장번호"  => " AND A.obno LIKE @search",
                _             => "",
            };
            // The parameter is added only when a clause refers to it, so field "전체" with text
            // sends no parameter.
            if (searchClause.Length > 0)
                args.Add(("@search", $"%{v}%"));
        }
        // Rows from ordbg drive the result, and the left joins add order details from ord, the
        // gere name, and osan rows matched on key and courier code. Grouping by xkey, gcode and
        // no1 gives one row per shipment line, where cn counts the matched osan rows (0 when there
        // are none).
        return (
            $"SELECT A.*, B.jname, B.jtel, B.bname, B.btel, B.bjuso, B.bmsg, B.gu,\n" +
            $"       G.name, count(C.okey) cn, S.scode, S.sname\n" +
            $"FROM (ordbg A LEFT JOIN ord B ON A.xkey = B.xkey)\n" +
            $"     LEFT JOIN gere G ON B.code = G.code\n" +
            $"     LEFT JOIN osan C ON A.xkey = C.xkey AND A.gcode = C.sg1\n" +
            $"     LEFT JOIN sang S ON C.scode = S.scode\n" +
            $"WHERE A.bdate BETWEEN '{fromD}' AND '{toD}'\n" +
            $"{shipClause}{payClause}{searchClause}\n" +
            $"GROUP BY A.xkey, A.gcode, A.no1\n" +
            $"ORDER BY A.bex, A.bdate, A.xkey, A.no1",
            args.ToArray());
    }

    // ── 공통 유틸 ────────────────────────────────────────────────
    private static void WriteHeader(IXLWorksheet ws, string[] headers)
    {
        // Headers fill row 1, which is why every sheet writer starts its data at row 2.
        for (int i = 0; i < headers.Length; i++)
        {
            var cell = ws.Cell(1, i + 1);
            cell.SetValue(headers[i]);
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.LightSteelBlue;
        }
    }

    private static void AutoFitColumns(IXLWorksheet ws) =>
        ws.Columns().AdjustToContents();

    /// <summary>주소를 maxLen 기준으로 두 줄(addr1, addr2)로 분리</summary>
    private static (string addr1, string addr2) SplitAddress(string bjuso, int maxLen)
    {
        // A null or empty address gives two empty strings.
        if (string.IsNullOrEmpty(bjuso)) return ("", "");
        if (bjuso.Length <= maxLen) return (bjuso, "");
        // The split counts UTF-16 characters. For example, a 45-character address with maxLen 30
        // gives the first 30 characters and the remaining 15, while an address of 30 characters or
        // fewer goes wholly into addr1.
        return (bjuso[..maxLen], bjuso[maxLen..]);
    }
}
