/*
 * Builds a per-group profit report. SearchAsync runs one aggregate query over the chosen range,
 * then adds cost-of-goods and profit columns in memory and totals the profit into SgemTotal. The
 * searched range is copied into _qStart/_qEnd, so detail lines use the dates behind the grid
 * rather than the current pickers. LoadDetailAsync fills DetailRows whenever a row is selected
 * while ShowDetail is on, or ShowDetail turns on with a row selected.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.Windows.WPF;

namespace Alvolio.ERP.ViewModels.Report;

public partial class SiguReportViewModel : ObservableObject
{
    [ObservableProperty] private DateTime _startDate;
    [ObservableProperty] private DateTime _endDate;
    /// <summary>
    /// Dates of the last search; until a search runs they hold default(DateTime), so an early
    /// detail load queries from 0001-01-01.
    /// </summary>
    private DateTime _qStart;
    private DateTime _qEnd;
    [ObservableProperty] private DataView _rowsView;
    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private string _statusText = "대기중";
    [ObservableProperty] private decimal _sgemTotal;
    [ObservableProperty] private bool _showDetail;
    [ObservableProperty] private DataRowView _selectedRow;
    [ObservableProperty] private string _detailTitle = "거래내역";
    [ObservableProperty] private bool _isLoadingDetail;
    private int _detailVersion;
    public ObservableCollection<SiguDetailRow> DetailRows { get; } = new();

    public SiguReportViewModel()
    {
        var today = DateTime.Today;
        // Defaults to the whole current month, e.g. a 30-day month gives the 1st through the 30th.
        _startDate = new DateTime(today.Year, today.Month, 1);
        _endDate = new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        try
        {
            StatusText = "조회중...";
            _qStart = StartDate;
            _qEnd = EndDate;
            string s = _qStart.ToString("yyyy-MM-dd");
            string e = _qEnd.ToString("yyyy-MM-dd");

            // Stock is rebuilt backwards from the current quantity summed in sangc. Adding back
            // mgu 21 quantities and subtracting mgu 11 quantities dated on or after the start
            // gives the opening quantity; using dates after the end gives the closing quantity.
            // Each quantity is valued at the product's ig and summed per group. t1 and i1 already
            // hold one row per group, so Tgem and igem are taken as-is rather than summed. A group
            // with no products gets 0 through IFNULL.
            string sql = $@"
SELECT
    S.gcode,
    S.gName,
    IFNULL(SUM((IFNULL(SC.cjg,0) + IFNULL(t0.tsu,0) - IFNULL(i0.isu,0)) * C.ig), 0) AS Fsum,
    IFNULL(SUM((IFNULL(SC.cjg,0) + IFNULL(t9.tsu,0) - IFNULL(i9.isu,0)) * C.ig), 0) AS Lsum,
    IFNULL(t1.Tgem, 0) AS Tgem,
    IFNULL(i1.igem, 0) AS igem
FROM sagu S
LEFT JOIN sang C ON C.gcode = S.gcode
LEFT JOIN (SELECT scode, SUM(cjg) AS cjg FROM sangc GROUP BY scode) SC ON C.scode = SC.scode
LEFT JOIN (
    SELECT scode, SUM(su) AS tsu FROM tsan
    WHERE mgu = 21 AND mday >= '{s}'
    GROUP BY scode
) t0 ON C.scode = t0.scode
LEFT JOIN (
    SELECT scode, SUM(su) AS isu FROM tsan
    WHERE mgu = 11 AND mday >= '{s}'
    GROUP BY scode
) i0 ON C.scode = i0.scode
LEFT JOIN (
    SELECT scode, SUM(su) AS tsu FROM tsan
    WHERE mgu = 21 AND mday > '{e}'
    GROUP BY scode
) t9 ON C.scode = t9.scode
LEFT JOIN (
    SELECT scode, SUM(su) AS isu FROM tsan
    WHERE mgu = 11 AND mday > '{e}'
    GROUP BY scode
) i9 ON C.scode = i9.scode
LEFT JOIN (
    SELECT S2.gcode, SUM(T.tgem) AS Tgem
    FROM tsan T INNER JOIN sang S2 ON T.scode = S2.scode
    WHERE T.mgu = 21 AND T.mday BETWEEN '{s}' AND '{e}'
    GROUP BY S2.gcode
) t1 ON S.gcode = t1.gcode
LEFT JOIN (
    SELECT S2.gcode, SUM(T.igem) AS igem
    FROM tsan T INNER JOIN sang S2 ON T.scode = S2.scode
    WHERE T.mgu = 11 AND T.mday BETWEEN '{s}' AND '{e}'
    GROUP BY S2.gcode
) i1 ON S.gcode = i1.gcode
GROUP BY S.gcode, S.gName
ORDER BY S.gcode";

            DataTable dt = await CalrirenDB.DtAsync(sql);

            // 계산 컬럼 추가 + 합계
            if (!dt.Columns.Contains("Wgem")) dt.Columns.Add("Wgem", typeof(decimal));
            else dt.Columns["Wgem"].ReadOnly = false;
            // Wgem and Sgem do not come from the query; an existing column of either name is made
            // writable so the loop can assign it.
            if (!dt.Columns.Contains("Sgem")) dt.Columns.Add("Sgem", typeof(decimal));
            else dt.Columns["Sgem"].ReadOnly = false;

            decimal tot = 0;
            foreach (DataRow r in dt.Rows)
            {
                // Null cells count as 0.
                decimal fs = r["Fsum"] is DBNull ? 0 : Convert.ToDecimal(r["Fsum"]);
                decimal ig = r["igem"] is DBNull ? 0 : Convert.ToDecimal(r["igem"]);
                decimal ls = r["Lsum"] is DBNull ? 0 : Convert.ToDecimal(r["Lsum"]);
                decimal tg = r["Tgem"] is DBNull ? 0 : Convert.ToDecimal(r["Tgem"]);
                // Cost of goods is opening plus purchases minus closing, and profit is sales minus
                // cost. For example, Fsum 1000, igem 500 and Lsum 300 give Wgem 1200, and Tgem
                // 1500 then gives Sgem 300.
                decimal wgem = fs + ig - ls;
                decimal sgem = tg - wgem;
                r["Wgem"] = wgem;
                r["Sgem"] = sgem;
                tot += sgem;
            }

            RowsView = dt.DefaultView;
            RecordCount = dt.Rows.Count;
            SgemTotal = tot;
            StatusText = $"조회완료 — {RecordCount}건 · {s} ~ {e} · 손익합계 {tot:#,##0}";
        }
        catch (Exception ex)
        {
            // On failure the previous grid and total stay in place; only the status changes and an
            // error box is shown.
            StatusText = "조회 실패: " + ex.Message;
            System.Windows.MessageBox.Show("구분손익 조회 실패: " + ex.Message, "오류",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    partial void OnShowDetailChanged(bool value)
    {
        // The load is not awaited; LoadDetailAsync catches its own exceptions.
        if (value && SelectedRow != null) _ = LoadDetailAsync(SelectedRow);
    }

    partial void OnSelectedRowChanged(DataRowView value)
    {
        // A null selection leaves the last detail list in place.
        if (value != null && ShowDetail) _ = LoadDetailAsync(value);
    }

    private async Task LoadDetailAsync(DataRowView row)
    {
        int ver = ++_detailVersion;
        try
        {
            string gcode = Calriren.CalrirenNull(row["gcode"]);
            string gName = Calriren.CalrirenNull(row["gName"]);
            IsLoadingDetail = true;
            DetailTitle = "거래내역 — " + gName;

            string qs = _qStart.ToString("yyyy-MM-dd");
            string qe = _qEnd.ToString("yyyy-MM-dd");

            // Both line amounts are quantity times unit price. Rows with mgu 21 are labelled 매출
            // and all other mgu values 매입. The inner join to mtig on mgu, mday and no1 drops lines
            // without a matching header row, and M.code supplies the gere name.
            string sql = @"SELECT T.mday AS Mday,
    IF(T.mgu=21,'매출','매입') AS MguText,
    IFNULL(G.name,'') AS GereName,
    IFNULL(S.sname,'') AS SName,
    IFNULL(S.kug,'') AS Kug,
    T.su AS Su, T.tg AS Tg, T.su * T.tg AS Tgem,
    T.ig AS Ig, T.su * T.ig AS Igem,
    IFNULL(T.pbg,'') AS Pbg
FROM tsan T
INNER JOIN mtig M ON T.mgu=M.mgu AND T.mday=M.mday AND T.no1=M.no1
INNER JOIN sang S ON T.scode=S.scode
LEFT JOIN gere G ON M.code=G.code"
            + $" WHERE S.gcode=@gcode AND T.mday BETWEEN '{qs}' AND '{qe}'"
            + " ORDER BY T.mday, M.no1, T.no2";

            // gcode is passed as a parameter, while the dates are inlined as formatted strings.
            DataTable dt = await CalrirenDB.DtAsync(sql, ("@gcode", (object)gcode));
            if (ver != _detailVersion) return;
            // The list is cleared only after the query returns, so old lines stay visible while
            // loading.
            DetailRows.Clear();
            foreach (DataRow r in dt.Rows)
            {
                DetailRows.Add(new SiguDetailRow
                {
                    Mday = Calriren.CalrirenNull(r["Mday"]),
                    MguText = Calriren.CalrirenNull(r["MguText"]),
                    GereName = Calriren.CalrirenNull(r["GereName"]),
                    SName = Calriren.CalrirenNull(r["SName"]),
                    Kug = Calriren.CalrirenNull(r["Kug"]),
                    Su = Calriren.CalrirenVal(Calriren.CalrirenNull(r["Su"])),
                    Tg = Calriren.CalrirenVal(Calriren.CalrirenNull(r["Tg"])),
                    Tgem = Calriren.CalrirenVal(Calriren.CalrirenNull(r["Tgem"])),
                    Ig = Calriren.CalrirenVal(Calriren.CalrirenNull(r["Ig"])),
                    Igem = Calriren.CalrirenVal(Calriren.CalrirenNull(r["Igem"])),
                    Pbg = Calriren.CalrirenNull(r["Pbg"])
                });
            }
        }
        catch (Exception ex)
        {
            // The finally block resets the loading flag for the latest load on both paths.
            if (ver != _detailVersion) return;
            DetailTitle = "거래내역 — 조회 실패: " + ex.Message;
            DetailRows.Clear();
        }
        finally
        {
            if (ver == _detailVersion) IsLoadingDetail = false;
        }
    }
}

/// <summary>
/// One line of the detail grid; its string properties start empty rather than null.
/// </summary>
public class SiguDetailRow
{
    public string Mday { get; set; } = "";
    public string MguText { get; set; } = "";
    public string GereName { get; set; } = "";
    public string SName { get; set; } = "";
    public string Kug { get; set; } = "";
    public decimal Su { get; set; }
    public decimal Tg { get; set; }
    public decimal Tgem { get; set; }
    public decimal Ig { get; set; }
    public decimal Igem { get; set; }
    public string Pbg { get; set; } = "";
}
