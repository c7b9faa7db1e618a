/*
 * Reads one carrier's waybill spreadsheet into Rows, checks each row against ordbg, and writes the
 * chosen waybill numbers back. LoadExcelAsync picks a file, and ParseExcel hands the first sheet
 * to a parser chosen by the carrier's Index. VerifyWithDbAsync then sets each row's Ck code,
 * selection, No1 and BsgemDb, and RefreshCounts tallies the codes. SaveAsync sends checked rows
 * one at a time, either as a server packet whose reply arrives through OnTcpPacket via
 * _pendingTcs, or as direct UPDATEs. Verification must run before saving, since it fills the No1
 * that both save paths use.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Alvolio.ERP.Models;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class OrderTrackingImportViewModel : ObservableObject
{
    private readonly AppState _appState;
    private readonly TcpClientService? _tcp;
    private readonly ConnectionService? _connection;
    private readonly PermissionService? _perm;
    /// <summary>
    /// Holds the single outstanding server request. SaveAsync creates it before sending and clears
    /// it after a reply or timeout, and OnTcpPacket ignores every packet while it is null. Only one
    /// request is ever pending, because the save loop awaits each reply before sending the next.
    /// </summary>
    private TaskCompletionSource<string>? _pendingTcs;

    // ── 택배사 목록 (인덱스 매핑 포함) ───────────────────────────
    public ObservableCollection<TrackingCarrier> Carriers { get; } = TrackingCarrier.All();

    [ObservableProperty]
    private TrackingCarrier? _selectedCarrier;

    [ObservableProperty]
    private DateTime _fromDate = DateTime.Today.AddDays(-7);

    [ObservableProperty]
    private DateTime _toDate = DateTime.Today;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusText = "택배사를 선택하고 엑셀 파일을 불러오세요.";

    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    private int _newCount;

    [ObservableProperty]
    private int _doneCount;

    [ObservableProperty]
    private int _noneCount;

    public ObservableCollection<OrdbgTrackRow> Rows { get; } = new();
    private string _pendingXkey = "";

    public OrderTrackingImportViewModel(AppState appState, TcpClientService? tcp = null,
        ConnectionService? connection = null, PermissionService? permissionService = null)
    {
        _appState = appState;
        _tcp = tcp;
        _connection = connection;
        _perm = permissionService;
        // Replies are received only when a TCP service is supplied. Without one, SaveAsync always
        // takes the direct database path.
        if (_tcp != null)
            _tcp.PacketReceived += OnTcpPacket;
        // Defaults to the first carrier, so a file can be loaded without choosing one.
        SelectedCarrier = Carriers[0];
    }

    // ── 엑셀 파일 선택 및 파싱 ───────────────────────────────────
    [RelayCommand]
    public async Task LoadExcelAsync()
    {
        if (SelectedCarrier is null) { StatusText = "택배사를 선택하세요."; return; }

        var dlg = new OpenFileDialog
        {
            Title = $"{SelectedCarrier.Name} 운송장 엑셀 파일 선택",
            Filter = "Excel (*.xlsx;*.xls)|*.xlsx;*.xls|모든 파일|*.*",
        };
        if (dlg.ShowDialog() != true) return;

        IsBusy = true;
        StatusText = "파일 읽는 중...";
        try
        {
            // Parsing runs on a worker thread, and Rows is replaced only after it succeeds, so a
            // failed parse leaves the previous rows in place.
            var rows = await Task.Run(() => ParseExcel(dlg.FileName, SelectedCarrier.Index));
            Rows.Clear();
            foreach (var r in rows) Rows.Add(r);

            // DB 교차 검증: xkey + gcode + 날짜
            await VerifyWithDbAsync();
            // Counts are refreshed after verification because the Ck codes they tally are set
            // there.
            RefreshCounts();
            StatusText = $"파일 읽기 완료 — 총 {TotalCount}건 (신규 {NewCount}건 / 완료 {DoneCount}건 / 없음 {NoneCount}건)";
        }
        catch (Exception ex)
        {
            StatusText = $"파일 읽기 오류: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ── CanSave 권한 ──────────────────────────────────────
    private bool CanSavePerm() => _perm?.Has("주문배송.출력") ?? true;

    // ── 저장 (체크된 A/B/U 행) ─────────────────────────────────
    [RelayCommand(CanExecute = nameof(CanSavePerm))]
    public async Task SaveAsync()
    {
        // The permission is checked again when the command runs. With no PermissionService, both
        // this check and CanSavePerm allow saving.
        if (!(_perm?.Has("주문배송.출력") ?? true))
        {
            System.Windows.MessageBox.Show("택배 출력(운송장 저장) 권한이 없습니다.", "권한 없음",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            StatusText = "권한 없음: 운송장 저장";
            return;
        }
        // Only checked rows coded A (empty obno), B (assigned a duplicate-order slot) or U
        // (already matching) are sent. N, E and X rows are skipped even if the user checks them.
        var toSave = Rows.Where(r => r.IsSelected && (r.Ck == "A" || r.Ck == "B" || r.Ck == "U")).ToList();

        if (toSave.Count == 0)
        {
            StatusText = "저장할 항목이 없습니다. (체크된 행 없음)";
            return;
        }

        int clerkA  = toSave.Count(t => t.Ck == "A");
        int clerkB  = toSave.Count(t => t.Ck == "B");
        int clerkU  = toSave.Count(t => t.Ck == "U");
        var confirm = System.Windows.MessageBox.Show(
            $"운송장번호 저장 — 신규 {clerkA}건 / 중복분배 {clerkB}건" +
            (clerkU > 0 ? $" / U 재처리 {clerkU}건" : "") + ". 진행하시겠습니까?",
            "엑셀운송장번호",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        IsBusy = true;
        StatusText = "저장 중...";
        int saved = 0, errCnt = 0;
        // Separator characters for the packet built below. OnTcpPacket splits replies on the same
        // character as FS.
        string FS  = ((char)17).ToString();
        string RS  = ((char)14).ToString();
        string US  = ((char)18).ToString();
        string gcode = SelectedCarrier?.Code ?? "";
        try
        {
            foreach (var r in toSave)
            {
                // Rows with a blank waybill number are skipped and counted neither as saved nor as
                // errors.
                if (string.IsNullOrWhiteSpace(r.Obno)) continue;

                // The server path needs both a TCP service and a ready connection. Otherwise the
                // row is written directly to ordbg and osan.
                if (_tcp != null && (_connection?.IsServerReady ?? false))
                {
                    string pkt = $"ORD{FS}410{FS}UOBNO{FS}{r.Xkey}{US}{US}{r.No1}{US}{r.Obno}{US}{gcode}{US}{RS}운송장번호업데이트";
                    _pendingXkey = r.Xkey;
                    // RunContinuationsAsynchronously keeps this loop from resuming inside
                    // OnTcpPacket's TrySetResult call.
                    _pendingTcs  = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    await _tcp.SendAsync(pkt);
                    // Waits at most 8000 ms. If the delay finishes first, the result becomes an E:
                    // string and the row is counted as an error.
                    var result   = await Task.WhenAny(_pendingTcs.Task, Task.Delay(8000)) == _pendingTcs.Task
                        ? await _pendingTcs.Task : "E:시간초과";
                    _pendingTcs  = null;
                    _pendingXkey = "";
                    if (result.StartsWith("O:"))
                    {
                        // A saved row becomes U, so RefreshCounts counts it as done.
                        r.Ck = "U";
                        saved++;
                    }
                    else
                    {
                        errCnt++;
                        // result[2..] drops the two-character O: or E: prefix. Each error
                        // overwrites StatusText, so only the last one stays visible until the
                        // final summary.
                        StatusText = $"⚠ {r.Xkey} 오류: {result[2..]}";
                    }
                    continue;
                }

                // 폴백: 직접 DB UPDATE — ordbg + osan
                await CalrirenDB.ExecuteAsync(
                    "UPDATE ordbg SET obno=@obno WHERE xkey=@xkey AND no1=@no1",
                    ("@obno", r.Obno), ("@xkey", r.Xkey), ("@no1", r.No1));
                // The osan update is limited to the carrier code and to rows whose ock is 0 or
                // equals the order's no1.
                await CalrirenDB.ExecuteAsync(
                    "UPDATE osan SET obno=@obno WHERE xkey=@xkey AND sg1=@gcode AND (ock=0 OR ock=@no1)",
                    ("@obno", r.Obno), ("@xkey", r.Xkey), ("@gcode", gcode), ("@no1", r.No1));
                r.Ck = "U";
                saved++;
            }
            RefreshCounts();
            StatusText = $"저장 완료 — {saved}건 업데이트" + (errCnt > 0 ? $", {errCnt}건 오류" : "");
        }
        catch (Exception ex)
        {
            // An exception ends the loop early. Rows saved before it keep their U code, but the
            // counts are not refreshed.
            StatusText = $"저장 오류: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ── TCP 응답 처리 ─────────────────────────────────────────
    private void OnTcpPacket(string plain)
    {
        if (_pendingTcs is null) return;
        // The reply is split on the FS character. parts[2] holds the O or E status, and for E,
        // parts[4] holds the message when present.
        var parts = plain.Split('\x11');
        // Short or foreign packets are ignored, and the pending request keeps waiting for a
        // matching reply or the timeout.
        if (parts.Length < 3 || parts[0] != "ORD") return;
        if (parts[2] == "O" && parts.ElementAtOrDefault(3)?.Split('\x12').ElementAtOrDefault(1) != _pendingXkey) return;
        // TrySetResult makes any second reply for the same request harmless.
        if (parts[2] == "O") _pendingTcs.TrySetResult("O:");
        else if (parts[2] == "E")
        {
            string msg = parts.Length > 4 ? parts[4] : "서버 오류";
            _pendingTcs.TrySetResult("E:" + msg);
        }
    }

    // ── 전체 선택/해제 ───────────────────────────────────────
    [RelayCommand]
    public void SelectAll()
    {
        foreach (var r in Rows) r.IsSelected = true;
    }

    [RelayCommand]
    public void SelectNone()
    {
        foreach (var r in Rows) r.IsSelected = false;
    }

    // ── DB 교차 검증 (xkey + gcode + 날짜) ─────────────────────
    private async Task VerifyWithDbAsync()
    {
        // Both dates are formatted as year-month-day and compared to bdate with BETWEEN, so both
        // ends of the range are included.
        string d1 = FromDate.ToString("yyyy-MM-dd");
        string d2 = ToDate.ToString("yyyy-MM-dd");
        string gcode = SelectedCarrier?.Code ?? "";

        for (int i = 0; i < Rows.Count; i++)
        {
            var r = Rows[i];
            // Rows already coded B by an earlier row's distribution, or coded U, are not queried
            // again, so a distributed row keeps the no1 it was given.
            if (r.Ck == "B" || r.Ck == "U") continue;
            // A missing order key or waybill number makes the row X and unchecked without any
            // query.
            if (string.IsNullOrWhiteSpace(r.Xkey)) { r.Ck = "X"; r.IsSelected = false; continue; }
            if (string.IsNullOrWhiteSpace(r.Obno)) { r.Ck = "X"; r.IsSelected = false; continue; }

            var rows = await CalrirenDB.DtAsync(
                $"""
                SELECT xkey, no1, obno, bsgem FROM ordbg
                WHERE xkey=@xkey
                  AND gcode=@gcode
                  AND bdate BETWEEN '{d1}' AND '{d2}'
                """, ("@xkey", r.Xkey), ("@gcode", gcode));

            if (rows.Rows.Count == 0)
            {
                r.Ck = "N"; r.IsSelected = false;   // 미등록
                continue;
            }

            // With a single match, the stored obno decides the code: empty gives A, equal gives U,
            // and anything else gives E.
            if (rows.Rows.Count == 1)
            {
                var dbRow = rows.Rows[0];
                r.No1      = Convert.ToInt32(dbRow["no1"]);
                // A null bsgem is stored as 0.
                r.BsgemDb  = dbRow["bsgem"] is DBNull ? 0m : Calriren.CalrirenDec(dbRow["bsgem"]);
                string existObno = dbRow["obno"]?.ToString() ?? "";
                if (string.IsNullOrEmpty(existObno))
                {
                    r.Ck = "A"; r.IsSelected = true;    // OBNO 비어있음 — 저장 대상
                }
                else if (r.Obno == existObno)
                {
                    r.Ck = "U"; r.IsSelected = false;   // 이미 동일한 값으로 입력됨
                }
                else
                {
                    r.Ck = "E"; r.IsSelected = false;   // 다른 운송장번호 존재 — 오류
                }
            }
            else
            {
                // 여러 건 매칭 — 중복주문 분배 처리
                r.Ck = "E"; // 기본 오류 (분배 조건 충족 시 변경됨)

                // Holds the Rows index that receives the next empty order slot. The value -1 means
                // the current row itself has not yet been given one.
                int offset = -1;
                foreach (System.Data.DataRow dbRow in rows.Rows)
                {
                    string existObno = dbRow["obno"]?.ToString() ?? "";
                    // An exact match stops the scan and marks the current row U. Slots already
                    // handed out earlier in this scan stay B.
                    if (r.Obno == existObno) // 이미 완벽히 일치하는 DB 행이 있다면
                    {
                        r.No1 = Convert.ToInt32(dbRow["no1"]);
                        r.BsgemDb = dbRow["bsgem"] is DBNull ? 0m : Calriren.CalrirenDec(dbRow["bsgem"]);
                        r.Ck = "U"; r.IsSelected = false;
                        break;
                    }
                    else if (string.IsNullOrEmpty(existObno)) // 다음 빈 칸인지(OBNO가 공백)
                    {
                        // Example: row 3 matches orders with no1 1, 2 and 3, and only 1 and 3 have
                        // an empty obno. no1 1 goes to row 3 and offset becomes 4. no1 2 has
                        // another number and is passed over. no1 3 goes to row 4 and offset
                        // becomes 5. Row 4's own key is not compared before it takes the slot.
                        int targetIdx = (offset == -1) ? i : offset;
                        // Slots past the last grid row are dropped.
                        if (targetIdx < Rows.Count)
                        {
                            var grid_clerk = Rows[targetIdx];
                            grid_clerk.No1 = Convert.ToInt32(dbRow["no1"]);
                            grid_clerk.BsgemDb = dbRow["bsgem"] is DBNull ? 0m : Calriren.CalrirenDec(dbRow["bsgem"]);
                            grid_clerk.Ck = "B"; grid_clerk.IsSelected = true;
                            offset = targetIdx + 1; // 다음 번호 백업
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// B, E and X rows appear only in TotalCount, not in the three other counts.
    /// </summary>
    private void RefreshCounts()
    {
        TotalCount = Rows.Count;
        NewCount   = Rows.Count(r => r.Ck == "A");
        DoneCount  = Rows.Count(r => r.Ck == "U");
        NoneCount  = Rows.Count(r => r.Ck == "N");
    }

    // ── 엑셀 파싱 팩토리 ─────────────────────────────────────
    private static List<OrdbgTrackRow> ParseExcel(string path, int carrierIndex)
    {
        // Only the first worksheet is read, and the workbook is disposed when parsing returns.
        using var wb = new ClosedXML.Excel.XLWorkbook(path);
        var ws = wb.Worksheet(1);

        // Indexes 2 and 3 have their own column layouts. Every other index, including unknown
        // ones, uses the shared parser.
        return carrierIndex switch
        {
            1 => ParseKyongdongNew(ws),
            2 => ParseDaeshin(ws),
            3 => ParseCj(ws),
            4 => ParseKyongdongNew(ws),
            5 => ParseKyongdongNew(ws),
            _ => ParseKyongdongNew(ws),
        };
    }

    // ── 경동/명기/명기3 공용 파서 ─────────────────────
    private static List<OrdbgTrackRow> ParseKyongdongNew(ClosedXML.Excel.IXLWorksheet ws)
    {
        var list = new List<OrdbgTrackRow>();
        int emptyRun = 0;
        int rowNo = 1;
        // Data starts below a header row. Scanning stops after row 1502 or after five consecutive
        // rows with an empty waybill cell. Skipped rows take no RowNo, so RowNo counts kept rows
        // only.
        for (int r = 2; r <= 1502 && emptyRun < 5; r++)
        {
            string m = CellStr(ws, r, 13); // M
            if (string.IsNullOrWhiteSpace(m)) { emptyRun++; continue; }
            emptyRun = 0;
            // Double quotes are removed from the key, and leading apostrophes are trimmed from
            // both key and number.
            string xkeyRaw = CellStr(ws, r, 14).Replace("\"", ""); // N
            list.Add(new OrdbgTrackRow
            {
                RowNo     = rowNo++,
                Xkey      = xkeyRaw.TrimStart('\''),
                Obno      = m.TrimStart('\''),
                ShipName  = CellStr(ws, r, 31),
                Bgem1     = CellDec(ws, r, 52),
                Bgem      = CellDec(ws, r, 53),
                Carrier   = CellStr(ws, r, 8),
                Addr      = CellStr(ws, r, 35),
                ProdName  = CellStr(ws, r, 37),
                PickTime  = CellStr(ws, r, 45),
                Bigo      = CellStr(ws, r, 58),
            });
        }
        return list;
    }

    // ── 대신택배 파서 ────────────────────────────────
    private static List<OrdbgTrackRow> ParseDaeshin(ClosedXML.Excel.IXLWorksheet ws)
    {
        var list = new List<OrdbgTrackRow>();
        int emptyRun = 0;
        int rowNo = 1;
        // Presence is judged by column D, not the waybill column. A row with D filled but C empty
        // is kept and later becomes X.
        for (int r = 2; r <= 1502 && emptyRun < 5; r++)
        {
            string c4 = CellStr(ws, r, 4); // D
            if (string.IsNullOrWhiteSpace(c4)) { emptyRun++; continue; }
            emptyRun = 0;
            string xkeyRaw = CellStr(ws, r, 16); // P
            string obnoRaw = CellStr(ws, r, 3);  // C
            list.Add(new OrdbgTrackRow
            {
                RowNo    = rowNo++,
                Xkey     = xkeyRaw.TrimStart('\''),
                Obno     = obnoRaw.TrimStart('\''),
                Carrier  = CellStr(ws, r, 13), // M
                ShipName = CellStr(ws, r, 7),  // G
                Addr     = CellStr(ws, r, 9),  // I
                ProdName = CellStr(ws, r, 10), // J
                Bgem     = CellDec(ws, r, 15), // O
                PickTime = CellStr(ws, r, 2),  // B
            });
        }
        return list;
    }

    // ── CJ대한통운 파서 (H₩G₩S) ─────────────────────────────────
    private static List<OrdbgTrackRow> ParseCj(ClosedXML.Excel.IXLWorksheet ws)
    {
        var list = new List<OrdbgTrackRow>();
        int emptyRun = 0;
        int rowNo = 1;
        for (int r = 2; r <= 1502 && emptyRun < 5; r++)
        {
            string hG = CellStr(ws, r, 19); // S=xkey
            // Hyphens are stripped from the waybill number. A row is kept if either the key or the
            // number is present, and a row missing one of them becomes X during verification.
            string hH = CellStr(ws, r, 8).Replace("-", ""); // H=obno
            if (string.IsNullOrWhiteSpace(hG) && string.IsNullOrWhiteSpace(hH)) { emptyRun++; continue; }
            emptyRun = 0;
            list.Add(new OrdbgTrackRow
            {
                RowNo     = rowNo++,
                Xkey      = hG.TrimStart('\''),
                Obno      = hH,
                Carrier   = CellStr(ws, r, 7),  // G
                Bgem      = CellDec(ws, r, 16), // P
                BgemEtc   = CellDec(ws, r, 17), // Q
                ShipName  = CellStr(ws, r, 21), // U
                Addr      = CellStr(ws, r, 24), // X
                ProdName  = CellStr(ws, r, 26), // Z
            });
        }
        return list;
    }

    // ── 헬퍼 ─────────────────────────────────────────────────
    private static string CellStr(ClosedXML.Excel.IXLWorksheet ws, int r, int c)
        => ws.Cell(r, c).GetValue<string>()?.Trim() ?? "";

    /// <summary>
    /// Any conversion failure returns 0, so an unreadable amount never stops parsing.
    /// </summary>
    private static decimal CellDec(ClosedXML.Excel.IXLWorksheet ws, int r, int c)
    {
        try { return ws.Cell(r, c).GetValue<decimal>(); }
        catch { return 0m; }
    }
}
