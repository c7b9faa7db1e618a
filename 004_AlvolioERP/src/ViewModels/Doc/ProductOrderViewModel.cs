/*
 * Runs a per-supplier purchase summary over a date range and a supplier-code range, fills Rows
 * from it, and loads the item lines of the selected supplier into DetailRows while the detail pane
 * is shown. SearchAsync saves the range it queried in private fields, and LoadDetailAsync and
 * FetchDataAsync reuse those saved values rather than the current inputs, so the details match the
 * summary on screen. Two property-change hooks start a detail load: turning ShowDetail on, or
 * changing SelectedRow while ShowDetail is on. FetchDataAsync returns the full joined line data as
 * a DataTable in the order chosen by SortIndex.
 */
using System.Collections.ObjectModel;
using System.Data;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>매입내역(매입처별 합계)과 상품내역.</summary>
public partial class ProductOrderViewModel : ObservableObject
{
    // ── 검색 파라미터 ────────────────────────────────────────────────────────

    [ObservableProperty] private DateTime _dateFrom = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    /// <summary>
    /// Together with DateFrom, which starts on the first of the current month, the initial range
    /// runs from that day through today, both ends inclusive.
    /// </summary>
    [ObservableProperty] private DateTime _dateTo   = DateTime.Today;
    /// <summary>
    /// These bounds go straight into an inclusive BETWEEN, so the defaults 1 and 9999 take in every
    /// supplier code in that span.
    /// </summary>
    [ObservableProperty] private int _icodeFrom = 1;   // 매입처 시작
    [ObservableProperty] private int _icodeTo   = 9999; // 매입처 끝

    // ── 정렬 ─────────────────────────────────────────────────────────────────

    public int SortIndex { get; set; } = 1; // 0=거래처, 1=거래일, 2=분류

    // ── 상태 ─────────────────────────────────────────────────────────────────

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private int  _recordCount;
    [ObservableProperty] private string _statusText = "기간 및 매입처 범위 설정 후 조회하세요.";
    [ObservableProperty] private bool _showDetail;
    [ObservableProperty] private ProductOrderMasterRow? _selectedRow;
    [ObservableProperty] private string _detailTitle = "상품내역";

    /// <summary>
    /// Details load only when the pane is turned on with a row selected; turning it off leaves
    /// DetailRows as they were. The call is not awaited, so errors surface only through
    /// DetailTitle, because LoadDetailAsync catches them itself.
    /// </summary>
    partial void OnShowDetailChanged(bool value)
    {
        if (value && SelectedRow != null) _ = LoadDetailAsync(SelectedRow);
    }

    /// <summary>
    /// A new selection reloads details only while the pane is shown; a null selection leaves the
    /// previous detail rows in place.
    /// </summary>
    partial void OnSelectedRowChanged(ProductOrderMasterRow? value)
    {
        if (ShowDetail && value != null) _ = LoadDetailAsync(value);
    }

    // ── 데이터 ───────────────────────────────────────────────────────────────

    public ObservableCollection<ProductOrderMasterRow> Rows { get; } = [];
    public ObservableCollection<ProductOrderDetailRow> DetailRows { get; } = [];

    // 마지막 조회 파라미터 저장 (인쇄용)
    private string _qStart = "";
    /// <summary>
    /// Only SearchAsync writes these fields; until it runs, _qStart stays empty, and FetchDataAsync
    /// reads that as no search having been made.
    /// </summary>
    private string _qEnd = "";
    private int _qIcodeFrom = 1;
    private int _qIcodeTo = 9999;

    // ── 조회 ─────────────────────────────────────────────────────────────────

    /// <summary>검색 커맨드.</summary>
    [RelayCommand]
    private async Task SearchAsync()
    {
        // A second search is ignored while one is running; the finally block always resets IsBusy,
        // so a failed query cannot leave it stuck.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // 파라미터 저장
            _qStart = DateFrom.ToString("yyyy-MM-dd");
            // The dates are sent as yyyy-MM-dd text inside quotes and compared with an inclusive
            // BETWEEN.
            _qEnd = DateTo.ToString("yyyy-MM-dd");
            _qIcodeFrom = IcodeFrom;
            _qIcodeTo = IcodeTo;

            StatusText = "조회 중...";

            // 매입처별 집계 (icode별 합계)
            var tmp = await CalrirenDB.DtAsync(
                $"""
                SELECT T.icode, G.name, COUNT(*) AS cn,
                       COUNT(DISTINCT T.scode) AS scn, SUM(T.su) AS tsu
                  FROM tsan T LEFT JOIN gere G ON T.icode = G.code
                 WHERE T.mday BETWEEN '{_qStart}' AND '{_qEnd}'
                   AND T.icode BETWEEN {_qIcodeFrom} AND {_qIcodeTo}
                 GROUP BY T.icode, G.name
                 ORDER BY T.icode
                """);

            // Rows is cleared only after the query returns. If the query throws, the previous list
            // stays; an empty result still empties it.
            Rows.Clear();
            // On a null or empty result, RecordCount goes back to 0 and the early return skips the
            // summary text; finally still clears IsBusy.
            if (tmp is null || tmp.Rows.Count == 0)
            {
                StatusText = "해당 자료 없음";
                RecordCount = 0;
                return;
            }

            // Each result row is one icode group: cn counts its tsan lines, scn its distinct scode
            // values and tsu sums su, so a supplier with 3 lines over 2 items gives cn 3 and scn
            // 2. The name comes from a left join and can be null when gere has no matching code.
            foreach (DataRow dr in tmp.Rows)
            {
                Rows.Add(new ProductOrderMasterRow
                {
                    ICode = Calriren.CalrirenInt(dr["icode"]),
                    Name = Calriren.CalrirenNull(dr["name"]),
                    Cn = Calriren.CalrirenDec(dr["cn"]),
                    Scn = Calriren.CalrirenDec(dr["scn"]),
                    Tsu = Calriren.CalrirenDec(dr["tsu"])
                });
            }

            RecordCount = Rows.Count;
            StatusText = $"조회완료 — {RecordCount}개 매입처 · {_qStart} ~ {_qEnd}";
        }
        catch (Exception ex)
        {
            // The error appears both in the status line and in a modal box.
            StatusText = "조회 실패: " + ex.Message;
            System.Windows.MessageBox.Show("조회 실패: " + ex.Message, "오류",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally { IsBusy = false; }
    }

    private int _detailLoadVersion;

    /// <summary>상품내역 로드 (선택한 매입처).</summary>
    public async Task LoadDetailAsync(ProductOrderMasterRow row)
    {
        var version = ++_detailLoadVersion;
        try
        {
            // DetailRows is cleared before the query, so the grid is empty while loading and stays
            // empty if the load fails.
            DetailRows.Clear();
            DetailTitle = "상품내역 로드 중...";

            // Value 0 sorts by item name and kug, 2 puts gcode first, and any other value,
            // including the default 1, sorts by scode. Every order starts with icode and mday and
            // ends with no1 and no2.
            var sort = SortIndex switch
            {
                0 => "T.icode, T.mday, S.sname, S.kug, T.no1, T.no2",
                2 => "T.icode, T.mday, S.gcode, S.sname, S.kug, T.no1, T.no2",
                _ => "T.icode, T.mday, T.scode, T.no1, T.no2",
            };

            // The saved search dates are used here, not DateFrom and DateTo, so date edits made
            // after a search take effect only after searching again. GName is reached through
            // mtig, matched on mgu, mday and no1, so it names M.code rather than the supplier
            // T.icode.
            var dt = await CalrirenDB.DtAsync(
                $"""
                SELECT T.mday, T.no1, T.scode, S.sname AS Sn, S.kug AS Sk, S.Unit AS Sit,
                       T.su, G.name AS GName
                  FROM ((tsan T LEFT JOIN sang S ON T.scode = S.scode)
                        LEFT JOIN mtig M ON T.mgu = M.mgu AND T.mday = M.mday AND T.no1 = M.no1)
                        LEFT JOIN gere G ON M.code = G.code
                 WHERE T.mday BETWEEN '{_qStart}' AND '{_qEnd}'
                   AND T.icode = {row.ICode}
                 ORDER BY {sort}
                """);

            if (version != _detailLoadVersion) return;

            // A null result adds nothing, and the title then reports 0 items.
            if (dt is not null)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    DetailRows.Add(new ProductOrderDetailRow
                    {
                        Mday = Calriren.CalrirenNull(dr["mday"]),
                        No1 = Calriren.CalrirenInt(dr["no1"]),
                        Scode = Calriren.CalrirenInt(dr["scode"]),
                        Sn = Calriren.CalrirenNull(dr["Sn"]),
                        Sk = Calriren.CalrirenNull(dr["Sk"]),
                        Sit = Calriren.CalrirenNull(dr["Sit"]),
                        Su = Calriren.CalrirenDec(dr["su"]),
                        GName = Calriren.CalrirenNull(dr["GName"])
                    });
                }
            }

            DetailTitle = $"{row.Name} — 상품내역 ({DetailRows.Count}건)";
        }
        catch (Exception ex)
        {
            // Nothing is rethrown; the failure text in the title is the only sign of the error.
            if (version != _detailLoadVersion) return;
            DetailTitle = "상품내역 로드 실패: " + ex.Message;
        }
    }

    /// <summary>마지막 조회 조건(없으면 현재 입력값)으로 전체 자료를 조회.</summary>
    public async Task<DataTable?> FetchDataAsync()
    {
        // Each value falls back to the current input while no search has run. All four test
        // _qStart, so they switch together.
        var s = string.IsNullOrEmpty(_qStart) ? DateFrom.ToString("yyyy-MM-dd") : _qStart;
        var e = string.IsNullOrEmpty(_qEnd) ? DateTo.ToString("yyyy-MM-dd") : _qEnd;
        var ic = string.IsNullOrEmpty(_qStart) ? IcodeFrom : _qIcodeFrom;
        var icTo = string.IsNullOrEmpty(_qStart) ? IcodeTo : _qIcodeTo;
        // This mapping matches the one in LoadDetailAsync, so printed order and detail order
        // agree.
        var sort = SortIndex switch
        {
            0 => "T.icode, T.mday, S.sname, S.kug, T.no1, T.no2",
            2 => "T.icode, T.mday, S.gcode, S.sname, S.kug, T.no1, T.no2",
            _ => "T.icode, T.mday, T.scode, T.no1, T.no2",
        };

        // Unlike the detail query, this covers the whole supplier-code range and returns every
        // tsan column plus the joined names as a raw DataTable.
        return await CalrirenDB.DtAsync(
            $"""
            SELECT T.*, S.sname AS Sn, S.kug AS Sk, S.Unit AS Sit, M.code, G.name
              FROM ((tsan T LEFT JOIN sang S ON T.scode = S.scode)
                    LEFT JOIN mtig M ON T.mgu = M.mgu AND T.mday = M.mday AND T.no1 = M.no1)
                    LEFT JOIN gere G ON M.code = G.code
             WHERE (T.mday BETWEEN '{s}' AND '{e}')
               AND (T.icode BETWEEN {ic} AND {icTo})
             ORDER BY {sort}
            """);
    }
}

/// <summary>매입내역 마스터 행 (매입처별 합계).</summary>
public class ProductOrderMasterRow
{
    /// <summary>
    /// SearchAsync fills these values; Cn and Scn are counts but are held as decimal.
    /// </summary>
    public int ICode { get; set; }
    public string Name { get; set; } = "";
    public decimal Cn { get; set; }
    public decimal Scn { get; set; }
    public decimal Tsu { get; set; }
}

/// <summary>상품내역 디테일 행.</summary>
public class ProductOrderDetailRow
{
    public string Mday { get; set; } = "";
    public int No1 { get; set; }
    public int Scode { get; set; }
    public string Sn { get; set; } = "";
    public string Sk { get; set; } = "";
    public string Sit { get; set; } = "";
    public decimal Su { get; set; }
    public string GName { get; set; } = "";
}
