/*
 * Builds a twelve-month quantity and amount report per product, plus a transaction drill-down, for
 * a view bound to this view model. The constructor starts two independent loads. They fill the
 * customer and product category lists and preselect the first entry of each. SearchAsync fills
 * MonthHeaders and builds one grouped query with a conditional SUM per month. It runs the query
 * under a busy dialog, then puts a computed totals row first before exposing the table as
 * RowsView. LoadDetailAsync reads IsPurchase and BaseDate at call time and applies neither
 * category filter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Views.Dialogs;

namespace Alvolio.ERP.ViewModels.Report;

/// <summary>
/// 상품별 실적 집계표 (SGEM) ViewModel
/// 상품별 12개월 수량·금액 집계
/// </summary>
public partial class SgemReportViewModel : ObservableObject
{
    /// <summary>
    /// Only the year and month of BaseDate are used; it fixes the last month of the twelve-month
    /// window.
    /// </summary>
    [ObservableProperty] private DateTime _baseDate = DateTime.Today;
    /// <summary>
    /// True selects mgu 11 with the igem amount column; false selects mgu 21 with tgem.
    /// </summary>
    [ObservableProperty] private bool _isPurchase;
    /// <summary>
    /// Each category filter takes effect only when its flag is on and the selected item has a
    /// non-empty code.
    /// </summary>
    [ObservableProperty] private bool _useGereGubunFilter;
    [ObservableProperty] private GubunGItem? _selectedGegu;
    [ObservableProperty] private bool _useSangGubunFilter;
    [ObservableProperty] private GubunGItem? _selectedSagu;

    public ObservableCollection<GubunGItem> GeguItems { get; } = new();
    public ObservableCollection<GubunGItem> SaguItems { get; } = new();

    /// <summary>
    /// Row 0 of the underlying table is always the totals row after a successful search.
    /// </summary>
    [ObservableProperty] private DataView? _rowsView;
    [ObservableProperty] private DataRowView? _selectedRow;
    /// <summary>
    /// Holds the number of product rows, without the totals row.
    /// </summary>
    [ObservableProperty] private int _recordCount;
    [ObservableProperty]
    private string _statusText = "대기중";

    [ObservableProperty] private bool _showDetail;
    [ObservableProperty] private string _detailTitle = "내역조회";

    public ObservableCollection<SgemDetailRow> DetailRows { get; } = new();

    /// <summary>헤더 라벨 (12개월)</summary>
    public string[] MonthHeaders { get; private set; } = new string[12];

    /// <summary>
    /// Both loads start without being awaited, so the lists can still be empty when the view first
    /// appears. A failed load leaves its list empty.
    /// </summary>
    public SgemReportViewModel()
    {
        // 게르/상품 구분 로드 (비동기 시작)
        _ = LoadGeguAsync();
        _ = LoadSaguAsync();
    }

    /// <summary>pv_Gegu — 게르 구분 로드</summary>
    private async Task LoadGeguAsync()
    {
        try
        {
            GeguItems.Clear();
            var dt = await CalrirenDB.DtAsync("select gcode, gname from gegu order by gcode");
            foreach (DataRow r in dt.Rows)
                GeguItems.Add(new GubunGItem { GCode = Calriren.CalrirenNull(r["gcode"]), GName = Calriren.CalrirenNull(r["gname"]) });
            // Preselecting the first item means that switching a filter on narrows by that
            // category even if the user picks nothing.
            if (GeguItems.Count > 0) SelectedGegu = GeguItems[0];
        }
        catch (Exception ex) { StatusText = "거래처구분 조회 실패: " + ex.Message; }
    }

    /// <summary>pv_Sagu — 상품 구분 로드</summary>
    private async Task LoadSaguAsync()
    {
        try
        {
            SaguItems.Clear();
            var dt = await CalrirenDB.DtAsync("select gcode, gname from sagu order by gcode");
            foreach (DataRow r in dt.Rows)
                SaguItems.Add(new GubunGItem { GCode = Calriren.CalrirenNull(r["gcode"]), GName = Calriren.CalrirenNull(r["gname"]) });
            if (SaguItems.Count > 0) SelectedSagu = SaguItems[0];
        }
        catch (Exception ex) { StatusText = "구분 목록 조회 실패: " + ex.Message; }
    }

    /// <summary>
    /// spc_sgem — 상품별 12개월 수량·금액 집계 조회
    /// </summary>
    [RelayCommand]
    private async Task SearchAsync()
    {
        try
        {
            StatusText = "조회중...";

            DateTime today = BaseDate;
            // These are the same codes that LoadDetailAsync maps back to purchase (11) and sales
            // labels.
            int mgu = IsPurchase ? 11 : 21;
            string tgem = IsPurchase ? "T.igem" : "T.tgem";

            // 12개월 계산
            for (int i = 0; i < 12; i++)
            {
                // Index 0 is eleven months before BaseDate and index 11 is BaseDate's own month. A
                // base in month 6 gives headers from month 7 of the previous year through month 6.
                // The same strings serve as month keys in the query, so header i matches columns
                // s{i+1} and g{i+1}.
                MonthHeaders[i] = today.AddMonths(i - 11).ToString("yyyy-MM");
            }
            string d1 = today.AddMonths(-11).ToString("yyyy-MM") + "-01";
            // The day part 99 sorts above any real day, so the range starts on day 01 of the first
            // month and covers the whole base month.
            string d2 = today.ToString("yyyy-MM") + "-99";

            // SGEM 쿼리 — 상품별 12개월 조건부 SUM
            var sb = new System.Text.StringBuilder();
            var prm = new List<(string, object)>();
            sb.Append("SELECT T.scode, S.sname, S.kug, S.unit,");
            sb.Append($" SUM(T.su) AS ss, SUM({tgem}) AS gg");
            for (int i = 0; i < 12; i++)
            {
                string ym = MonthHeaders[i];
                // MID(mday,1,7) takes the year-month prefix, so each transaction adds its quantity
                // and amount only to the column for its own month.
                sb.Append($", SUM(IF(MID(T.mday,1,7)='{ym}', T.su, 0)) AS s{i + 1}");
                sb.Append($", SUM(IF(MID(T.mday,1,7)='{ym}', {tgem}, 0)) AS g{i + 1}");
            }
            sb.Append(" FROM tsan T");
            sb.Append(" LEFT JOIN sang S ON T.scode = S.scode");
            // Customer categories are reached through the mtig header row. The filters below test
            // S.gcode and G.gcode in WHERE, so rows with no matching sang or gere record drop out
            // whenever that filter is on.
            sb.Append(" LEFT JOIN mtig M ON T.mgu=M.mgu AND T.mday=M.mday AND T.no1=M.no1");
            sb.Append(" LEFT JOIN gere G ON M.code = G.code");
            sb.Append($" WHERE T.mgu = {mgu}");
            sb.Append($" AND T.mday BETWEEN '{d1}' AND '{d2}'");

            // 상품구분 필터
            if (UseSangGubunFilter && SelectedSagu != null && !string.IsNullOrEmpty(SelectedSagu.GCode))
            {
                sb.Append(" AND S.gcode = @sagu");
                prm.Add(("@sagu", SelectedSagu.GCode));
            }

            // 게르구분 필터
            if (UseGereGubunFilter && SelectedGegu != null && !string.IsNullOrEmpty(SelectedGegu.GCode))
            {
                sb.Append(" AND G.gcode = @gegu");
                prm.Add(("@gegu", SelectedGegu.GCode));
            }

            // Grouping by product code makes ss and gg the twelve-month totals, and s1..s12 and
            // g1..g12 the monthly parts.
            sb.Append(" GROUP BY T.scode ORDER BY T.scode");

            string sql = sb.ToString();
            var sqlParams = prm.ToArray();

            var dt = await CalrirenBusyDialog.RunAsync(System.Windows.Application.Current.MainWindow,
                $"상품실적 조회 중... ({(IsPurchase ? "매입" : "매출")})",
                async (progress, subProgress, ct) =>
                {
                    subProgress.Report("12개월 통합 집계 조회...");
                    progress.Report(10);
                    var data = await CalrirenDB.DtAsync(sql, ct, sqlParams);
                    progress.Report(90);
                    return data;
                });

            // A null result leaves RowsView unchanged and StatusText still showing the in-progress
            // text.
            if (dt == null) return;

            // ── 합계행 — 첫 행에 합계 삽입 ───────────────

            // 합계 행 계산
            var totalRow = dt.NewRow();
            // The totals row has no product code; only its name marks it.
            totalRow["scode"] = DBNull.Value;
            totalRow["sname"] = "[합계]";
            totalRow["kug"] = "";
            totalRow["unit"] = "";
            decimal totalSu = 0, totalGem = 0;
            // The arrays have 13 slots and index 0 is unused, so each index equals the column
            // suffix 1 to 12.
            decimal[] totalSsn = new decimal[13], totalGsn = new decimal[13];
            // Summing runs before the insert, so the totals row never counts itself.
            foreach (DataRow row in dt.Rows)
            {
                totalSu += ToDec(row["ss"]);
                totalGem += ToDec(row["gg"]);
                for (int i = 1; i <= 12; i++)
                {
                    totalSsn[i] += ToDec(row[$"s{i}"]);
                    totalGsn[i] += ToDec(row[$"g{i}"]);
                }
            }
            totalRow["ss"] = totalSu;
            totalRow["gg"] = totalGem;
            for (int i = 1; i <= 12; i++)
            {
                totalRow[$"s{i}"] = totalSsn[i];
                totalRow[$"g{i}"] = totalGsn[i];
            }
            // Inserting at position 0 puts the totals row first in the unsorted DefaultView.
            dt.Rows.InsertAt(totalRow, 0);

            RowsView = dt.DefaultView;
            // Subtracting one leaves out the totals row from the count.
            RecordCount = dt.Rows.Count - 1;

            StatusText = $"조회완료 — {RecordCount}건 · {d1.Substring(0, 7)} ~ {d2.Substring(0, 7)} · {(IsPurchase ? "매입" : "매출")}";
        }
        catch (Exception ex)
        {
            StatusText = "조회 실패: " + ex.Message;
            MessageBox.Show("상품실적 조회 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Null and DBNull become 0 before conversion, so empty month sums add nothing to the totals.
    /// </summary>
    private static decimal ToDec(object? v) => v == null || v is DBNull ? 0 : Calriren.CalrirenDec(v);

    private int _detailLoadVersion;

    /// <summary>
    /// sgem_Sa_Click — 상품코드의 1년간(또는 선택한 월) 매출/매입 내역
    /// </summary>
    public async Task LoadDetailAsync(long scode, string sname, string? ymMonth = null)
    {
        int version = ++_detailLoadVersion;
        try
        {
            DetailRows.Clear();
            // With no positive code and no month, the list is cleared and the title reset. A
            // non-positive code with a month lists every product's transactions for that month.
            if (scode <= 0 && string.IsNullOrEmpty(ymMonth)) { DetailTitle = "내역조회"; return; }

            int mgu = IsPurchase ? 11 : 21;
            string mguLabel = IsPurchase ? "[매입내역]" : "[매출내역]";

            // ym 제공 시 해당 월만, 미제공 시 최근 12개월
            bool hasYm = !string.IsNullOrEmpty(ymMonth);
            string titleRange;
            if (hasYm)
            {
                titleRange = ymMonth!;
            }
            else
            {
                // This is the same window SearchAsync computes, but from the current BaseDate.
                string d1 = BaseDate.AddMonths(-11).ToString("yyyy-MM") + "-01";
                string d2 = BaseDate.ToString("yyyy-MM") + "-99";
                titleRange = d1.Substring(0, 7) + "~" + d2.Substring(0, 7);
            }

            var sb = new System.Text.StringBuilder();
            var prm = new List<(string, object)>();
            sb.Append("SELECT T.mgu, T.mday, G.name AS gerename,");
            sb.Append(" S.sname, S.kug, S.unit,");
            // Each row takes its price and amount columns by its mgu: 21 reads tg and tgem,
            // anything else reads ig and igem.
            sb.Append(" T.su, IF(T.mgu=21, T.tg, T.ig) AS tg,");
            sb.Append(" IF(T.mgu=21, T.tgem, T.igem) AS gem, T.pbg");
            sb.Append(" FROM tsan T");
            sb.Append(" LEFT JOIN mtig M ON T.mgu=M.mgu AND T.mday=M.mday AND T.no1=M.no1");
            sb.Append(" LEFT JOIN sang S ON T.scode = S.scode");
            sb.Append(" LEFT JOIN gere G ON M.code = G.code");
            sb.Append($" WHERE T.mgu = {mgu}");
            if (scode > 0) sb.Append($" AND T.scode = {scode}");
            if (hasYm)
            {
                // The pattern year-month plus % matches every mday that begins with that prefix.
                sb.Append(" AND T.mday LIKE @ym");
                prm.Add(("@ym", ymMonth + "%"));
            }
            else
                sb.Append($" AND T.mday BETWEEN '{BaseDate.AddMonths(-11).ToString("yyyy-MM")}-01' AND '{BaseDate.ToString("yyyy-MM")}-99'");
            // Newest transactions come first.
            sb.Append(" ORDER BY T.mday DESC, T.mgu DESC, T.no1 DESC");

            var dt = await CalrirenDB.DtAsync(sb.ToString(), prm.ToArray());
            if (version != _detailLoadVersion) return;
            foreach (DataRow r in dt.Rows)
            {
                DetailRows.Add(new SgemDetailRow
                {
                    Mgu = Calriren.CalrirenInt(r["mgu"]) == 11 ? "매입" : "매출",
                    Mday = Calriren.CalrirenNull(r["mday"]),
                    GereName = Calriren.CalrirenNull(r["gerename"]),
                    SName = Calriren.CalrirenNull(r["sname"]),
                    Kug = Calriren.CalrirenNull(r["kug"]),
                    Unit = Calriren.CalrirenNull(r["unit"]),
                    Su = Calriren.CalrirenDec(r["su"]),
                    Tg = Calriren.CalrirenDec(r["tg"]),
                    Gem = Calriren.CalrirenDec(r["gem"]),
                    Pbg = Calriren.CalrirenNull(r["pbg"])
                });
            }
            string codeLabel = scode > 0 ? $"상품코드({scode}) " : "";
            // The count comes from DetailRows after loading, so it matches the rows shown.
            DetailTitle = $"{codeLabel}{mguLabel} {titleRange} ({DetailRows.Count}건)";
        }
        catch (Exception ex)
        {
            // DetailRows keeps any rows added before the failure.
            if (version != _detailLoadVersion) return;
            DetailTitle = "내역조회 실패: " + ex.Message;
        }
    }
}
