/*
 * Builds a product movement report. SearchAsync reads Period and BaseDate, builds one SQL query
 * that pivots tsan quantities into incoming and outgoing columns per period, and joins them onto
 * sang. It then works out each product's opening stock in memory and puts a totals row first. The
 * range and mode of each successful search are saved so LoadDetailAsync can list the single tsan
 * rows behind a product or a period label inside the same window. GubunGItem holds the product
 * group choices, which are loaded from sagu when the view model is built.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Views.Dialogs;

namespace Alvolio.ERP.ViewModels.Report;

/// <summary>상품집계현황 ViewModel</summary>
public partial class SuReportViewModel : ObservableObject {

    #region 조회기간 선택
    public enum SuPeriod { Yearly, Monthly, Daily }

    /// <summary>
    /// Setting false is ignored, so only the option that becomes true changes Period. The getters
    /// read Period, which keeps the three options mutually exclusive.
    /// </summary>
    public bool IsYearly  { get => Period == SuPeriod.Yearly;  set { if (value) Period = SuPeriod.Yearly;  } }
    public bool IsMonthly { get => Period == SuPeriod.Monthly; set { if (value) Period = SuPeriod.Monthly; } }
    public bool IsDaily   { get => Period == SuPeriod.Daily;   set { if (value) Period = SuPeriod.Daily;   } }

    [ObservableProperty] private SuPeriod _period = SuPeriod.Monthly;

    /// <summary>기준일 (기본 오늘)</summary>
    [ObservableProperty] private DateTime _baseDate = DateTime.Today;

    /// <summary>기간개수 (계산값)</summary>
    public int Mz { get; private set; }

    /// <summary>
    /// Raises change notices for all three flags because the generated Period setter only announces
    /// Period itself.
    /// </summary>
    partial void OnPeriodChanged(SuPeriod value) {
        OnPropertyChanged(nameof(IsYearly));
        OnPropertyChanged(nameof(IsMonthly));
        OnPropertyChanged(nameof(IsDaily));
        // Clears the previous result's period count and labels. It re-announces RowsView without
        // replacing the table, so anything bound to these sees the mode change before the next
        // search.
        Mz = 0;
        Labels = [];
        OnPropertyChanged(nameof(RowsView));
    }
    #endregion

    #region 거래형태 필터
    /// <summary>거래형태 목록 (Lookup - sagu)</summary>
    public ObservableCollection<GubunGItem> SaguItems { get; } = [];

    /// <summary>거래형태 필터 사용 여부</summary>
    [ObservableProperty] private bool _useSangGubunFilter;

    /// <summary>선택된 거래형태</summary>
    [ObservableProperty] private GubunGItem _selectedSagu;
    #endregion

    /// <summary>0재고표시</summary>
    [ObservableProperty] private bool _includeZeroStock;

    [ObservableProperty] private DataView _rowsView;
    [ObservableProperty] private DataRowView _selectedRow;
    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private string _statusText = "대기중";
    [ObservableProperty] private bool _showDetail;

    /// <summary>상세 뷰 제목</summary>
    [ObservableProperty] private string _detailTitle = "내역조회";

    /// <summary>전표별 내역조회 결과</summary>
    public ObservableCollection<SuDetailRow> DetailRows { get; } = [];

    /// <summary>기간 헤더 레이블 (조회 후 갱신)</summary>
    public string[] Labels { get; private set; } = [];

    // 마지막 조회 조건 저장 (내역조회 시 사용)
    private string _lastD1 = "";
    private string _lastD2 = "";
    private SuPeriod _lastPeriod = SuPeriod.Monthly;

    /// <summary>
    /// The group list load starts without being awaited, so SaguItems may still be empty when the
    /// constructor returns.
    /// </summary>
    public SuReportViewModel() {
        LoadSaguAsync();
    }

    private async Task LoadSaguAsync() {
        try {
            SaguItems.Clear();
            var dt = await CalrirenDB.DtAsync("select gcode, gname from sagu order by gcode");
            foreach (DataRow r in dt.Rows)
                SaguItems.Add(new GubunGItem {
                    GCode = Calriren.CalrirenNull(r["gcode"]),
                    GName = Calriren.CalrirenNull(r["gname"])
                });
            // The first group is preselected. If the query throws, the error goes to the status
            // line and SelectedSagu stays unset.
            if (SaguItems.Count > 0) SelectedSagu = SaguItems[0];
        } catch (Exception ex) { StatusText = "구분 목록 조회 실패: " + ex.Message; }
    }

    [RelayCommand]
    private async Task SearchAsync() {
        try {
            var prevStatus = StatusText;
            StatusText = "조회중...";
            var baseDate = BaseDate;

            // ① 기간 계산
            int s = 0;
            // mz is the number of period columns: six years, twelve months, or the days of the
            // base month.
            int mz;
            if (IsYearly) {
                mz = 6;
                s = baseDate.Year - 5;
            } else if (IsMonthly) {
                mz = 12;
            } else {
                // Formats the last day of the base month and takes its two day digits. For a
                // 30-day month this gives "30", so mz becomes 30.
                mz = int.Parse(new DateTime(baseDate.Year, baseDate.Month,
                    DateTime.DaysInMonth(baseDate.Year, baseDate.Month)).ToString("yyyy-MM-dd").Substring(8, 2));
            }

            // 기간 레이블
            var labels = new string[mz];
            // Labels run oldest first. Yearly runs from s to the base year. Monthly j=1 is eleven
            // months before the base month and j=12 is the base month. Daily runs from day 01 to
            // mz.
            for (int j = 1; j <= mz; j++) {
                if (IsYearly)    labels[j - 1] = (s + j - 1).ToString("0000");
                else if (IsMonthly) labels[j - 1] = baseDate.AddMonths(j - 12).ToString("yyyy-MM");
                else             labels[j - 1] = baseDate.ToString("yyyy-MM") + "-" + j.ToString("00");
            }

            // 조회범위 (MDAY1, MDAY2)
            string d1, d2;
            if (IsYearly) {
                d1 = $"{s:0000}-01-01";
                d2 = $"{baseDate.Year:0000}-12-31";
            } else if (IsMonthly) {
                // d1 is the first day of the earliest monthly label and d2 the last day of the
                // base month, so the range covers exactly the twelve labels.
                d1 = baseDate.AddMonths(-11).ToString("yyyy-MM") + "-01";
                d2 = new DateTime(baseDate.Year, baseDate.Month,
                    DateTime.DaysInMonth(baseDate.Year, baseDate.Month)).ToString("yyyy-MM-dd");
            } else {
                d1 = baseDate.ToString("yyyy-MM") + "-01";
                d2 = new DateTime(baseDate.Year, baseDate.Month,
                    DateTime.DaysInMonth(baseDate.Year, baseDate.Month)).ToString("yyyy-MM-dd");
            }

            // ② 미래입출 (기말일자 이후)
            var futureQ = $"SELECT scode, SUM(IF(mgu>20, -su, su)) AS jsu FROM tsan WHERE mday > '{d2}' GROUP BY scode";

            // ③ 기간별 입출고 pivot
            var sb = new System.Text.StringBuilder();
            // The constant chk is 1 on every grouped row. After the LEFT JOIN, a non-null chk
            // marks a product that moved inside the range.
            sb.Append("SELECT scode, 1 AS chk");
            for (int j = 1; j <= mz; j++) {
                var mcur = labels[j - 1];
                // The slice of mday matches the label format: four characters for a year, seven
                // for a year-month, the whole value for a day.
                var expr = IsYearly ? "MID(mday,1,4)" : IsMonthly ? "MID(mday,1,7)" : "mday";
                // mgu below 20 counts as incoming (i) and above 20 as outgoing (t). A row with mgu
                // exactly 20 adds to neither column.
                sb.Append($", SUM(IF(mgu<20, IF({expr}='{mcur}', su, 0), 0)) AS i{j}");
                sb.Append($", SUM(IF(mgu>20, IF({expr}='{mcur}', su, 0), 0)) AS t{j}");
            }
            if (IsYearly) {
                var mday1 = $"{s:0000}-01-01";
                // s + mz - 1 equals the base year, so this yearly range is the same as d1 to d2.
                var mday2 = $"{s + mz - 1:0000}-12-31";
                sb.Append($" FROM tsan WHERE mday BETWEEN '{mday1}' AND '{mday2}' GROUP BY scode");
            } else {
                sb.Append($" FROM tsan WHERE mday BETWEEN '{d1}' AND '{d2}' GROUP BY scode");
            }
            var cq = sb.ToString();

            // ④ 메인 집계 쿼리
            var gcode = SelectedSagu?.GCode ?? "";
            var sql = new System.Text.StringBuilder();
            sql.Append("SELECT S.scode, S.sname, S.kug, S.unit, 0.0 AS js");
            for (int j = 1; j <= mz; j++) {
                sql.Append($", Q.i{j}, Q.t{j}");
            }
            // hs is jeg minus the net quantity booked after d2, which gives the stock at the end
            // of the range. futureQ adds su for mgu up to 20 and subtracts it above 20.
            sql.Append(", S.jeg - IFNULL(X.jsu, 0) AS hs");
            sql.Append($" FROM (sang S LEFT JOIN ({futureQ}) X ON S.scode = X.scode)");
            sql.Append($" LEFT JOIN ({cq}) Q ON S.scode = Q.scode");
            // Without zero stock, a product shows only if it moved in the range or has nonzero
            // jeg. The group condition is joined with AND here, or stands as the only WHERE in the
            // other branch.
            if (!IncludeZeroStock) {
                sql.Append(" WHERE (Q.chk = 1 OR S.jeg <> 0)");
                if (UseSangGubunFilter && SelectedSagu is not null && !string.IsNullOrEmpty(SelectedSagu.GCode))
                    sql.Append(" AND S.gcode = @gcode");
            } else if (UseSangGubunFilter && SelectedSagu is not null && !string.IsNullOrEmpty(SelectedSagu.GCode)) {
                sql.Append(" WHERE S.gcode = @gcode");
            }

            // The busy dialog runs the query with progress reports and a cancellation token. The
            // yearly query also passes timeout 120.
            var dt = await CalrirenBusyDialog.RunAsync(Application.Current.MainWindow,
                $"상품집계 조회 중... ({(IsYearly ? "년" : IsMonthly ? "월" : "일")})",
                async (progress, subProgress, ct) => {
                    subProgress.Report("입출고 집계 조회...");
                    progress.Report(10);
                    var result = IsYearly
                        ? await CalrirenDB.DtAsync(sql.ToString(), timeout: 120, ct, ("@gcode", (object)gcode))
                        : await CalrirenDB.DtAsync(sql.ToString(), ct, ("@gcode", (object)gcode));
                    progress.Report(90);
                    return result;
                });
            // When the dialog gives no table, the method returns before any shown state changes,
            // so the previous result stays on screen.
            if (dt is null) { StatusText = prevStatus; return; }

            // ③ 재고 계산: 역산 → 차감/가산
            // 즉, js에 hs로 시작해서 순차적으로 빼고 더함
            foreach (DataRow r in dt.Rows) {
                // Opening stock works back from hs: each period's incoming is taken off and its
                // outgoing added back. Example: hs 90, incoming totals 50 and outgoing totals 30
                // give js 90 - 50 + 30 = 70.
                decimal val = ToDec(r["hs"]);
                for (int j = 1; j <= mz; j++) {
                    val -= ToDec(r[$"i{j}"]); // 입고 빼기
                    val += ToDec(r[$"t{j}"]); // 출고 더하기
                }
                r["js"] = val;
            }

            // 합계 행 추가
            var t0 = dt.NewRow();
            t0["scode"] = DBNull.Value;
            t0["sname"] = "[합계]";
            t0["kug"] = "";
            t0["unit"] = "";
            // The arrays have mz + 1 slots so index j matches the 1-based column suffixes. Slot 0
            // stays unused.
            decimal tJs = 0; decimal[] ti = new decimal[mz + 1], tt = new decimal[mz + 1];
            // The sums are taken before the totals row is inserted, so the row never counts
            // itself.
            foreach (DataRow r in dt.Rows) {
                tJs += ToDec(r["js"]);
                for (int j = 1; j <= mz; j++) {
                    ti[j] += ToDec(r[$"i{j}"]);
                    tt[j] += ToDec(r[$"t{j}"]);
                }
            }
            t0["js"] = tJs;
            for (int j = 1; j <= mz; j++) {
                t0[$"i{j}"] = ti[j];
                t0[$"t{j}"] = tt[j];
            }
            // Inserting at position 0 makes the totals row the first row of the default view.
            dt.Rows.InsertAt(t0, 0);

            // Result state, including the saved range and mode, is updated only after a successful
            // search.
            Mz = mz;
            Labels = labels;
            _lastD1 = d1;
            _lastD2 = d2;
            _lastPeriod = Period;
            RowsView = dt.DefaultView;
            // Subtracts the totals row, so an empty result reports 0.
            RecordCount = dt.Rows.Count - 1; // 합계행 제외
            // With more than one period the range reads first~last label. Otherwise it shows the
            // single label.
            var rangeStr = mz > 1 && labels.Length >= mz ? labels[0] + "~" + labels[mz-1] : labels.Length > 0 ? labels[0] : "";
            StatusText = $"조회완료 — {RecordCount}건 · {rangeStr} · {mz}개 기간";
        } catch (Exception ex) {
            // On failure the previous result and the saved range stay unchanged. The message
            // appears in the status line and in a dialog.
            StatusText = "조회 실패: " + ex.Message;
            MessageBox.Show("상품집계 조회 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ── 내역조회 ──────────
    //   코드 행 클릭 → 상품코드 필터
    //   라벨 행 클릭 → 기간 필터

    private int _detailLoadVersion;

    public async Task LoadDetailAsync(long scode, string labelRange = null) {
        int version = ++_detailLoadVersion;
        try {
            DetailRows.Clear();

            // 상품코드도 라벨도 없으면 초기화만
            if (scode <= 0 && string.IsNullOrEmpty(labelRange)) {
                // DetailRows was already cleared above, so this call also empties the list when
                // there is nothing to filter.
                DetailTitle = "내역조회";
                return;
            }

            var sql = new System.Text.StringBuilder();
            sql.Append("SELECT T.mgu, T.mday, G.name AS gerename,");
            sql.Append(" S.sname, S.kug, S.unit, T.su, T.pbg");
            sql.Append(" FROM tsan T");
            sql.Append(" LEFT JOIN mtig M ON T.mgu=M.mgu AND T.mday=M.mday AND T.no1=M.no1");
            sql.Append(" LEFT JOIN sang S ON T.scode = S.scode");
            sql.Append(" LEFT JOIN gere G ON M.code = G.code");
            // The always-true condition lets every filter below start with AND. The label filter
            // follows _lastPeriod rather than Period, so it matches the labels of the grid shown
            // even if the mode changed afterwards.
            sql.Append(" WHERE 1=1");

            // 상품코드 필터
            if (scode > 0) sql.Append($" AND T.scode = {scode}");

            // 라벨/기간 필터
            if (!string.IsNullOrEmpty(labelRange)) {
                // 라벨 형식: "2025", "2025-01", "2025-01-01"
                if (_lastPeriod == SuPeriod.Yearly)
                    sql.Append(" AND MID(T.mday,1,4) = @label");
                else if (_lastPeriod == SuPeriod.Monthly)
                    sql.Append(" AND MID(T.mday,1,7) = @label");
                else
                    sql.Append(" AND T.mday = @label");
            } else if (!string.IsNullOrEmpty(_lastD1)) {
                // Without a label, rows are limited to the last search's range. Before any search
                // _lastD1 is empty and no date filter applies.
                sql.Append($" AND T.mday BETWEEN '{_lastD1}' AND '{_lastD2}'");
            }

            // Newest first, with mgu and no1 ordering the entries within one day.
            sql.Append(" ORDER BY T.mday DESC, T.mgu DESC, T.no1 DESC");

            // @label is always supplied, as an empty string when no label filter is used.
            var dt = await CalrirenDB.DtAsync(sql.ToString(), ("@label", (object)(labelRange ?? "")));
            if (version != _detailLoadVersion) return;
            foreach (DataRow r in dt.Rows) {
                // mgu below 20 shows as incoming. Every other value, including 20, shows as
                // outgoing.
                var mgu = Calriren.CalrirenInt(r["mgu"]);
                DetailRows.Add(new SuDetailRow {
                    Mgu      = mgu < 20 ? "입고" : "출고",
                    Mday     = Calriren.CalrirenNull(r["mday"]),
                    GereName = Calriren.CalrirenNull(r["gerename"]),
                    SName    = Calriren.CalrirenNull(r["sname"]),
                    Kug      = Calriren.CalrirenNull(r["kug"]),
                    Unit     = Calriren.CalrirenNull(r["unit"]),
                    Su       = Calriren.CalrirenDec(r["su"]),
                    Pbg      = Calriren.CalrirenNull(r["pbg"]),
                });
            }

            // 제목 생성
            var title1 = scode > 0 ? $"상품코드({scode}) " : "";
            // Without a label the title shows the searched months, the first seven characters of
            // d1 and d2 joined by "~". Before any search it falls back to "전체".
            var title2 = labelRange ?? (_lastD1.Length >= 7 && _lastD2.Length >= 7
                ? _lastD1.Substring(0, 7) + "~" + _lastD2.Substring(0, 7) : "전체");
            DetailTitle = $"{title1}[입출고내역] {title2} ({DetailRows.Count}건)";
        } catch (Exception ex) {
            if (version != _detailLoadVersion) return;
            DetailTitle = "내역조회 실패: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns zero for null or DBNull, so products the LEFT JOIN left empty count as no movement.
    /// Other values go to Calriren.CalrirenDec.
    /// </summary>
    static decimal ToDec(object v) {
        if (v is null || v is DBNull) return 0;
        return Calriren.CalrirenDec(v);
    }
}

/// <summary>거래형태 콤보박스 항목 (GubunG 대체)</summary>
public class GubunGItem : ObservableObject {
    public string GCode { get; set; } = "";
    public string GName { get; set; } = "";
    /// <summary>
    /// An item with an empty code shows only its name.
    /// </summary>
    public string Display => !string.IsNullOrEmpty(GCode) ? $"{GCode} : {GName}" : GName;
    public override string ToString() => Display;
}
