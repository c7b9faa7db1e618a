/*
 * Builds a totals-and-balances trial balance for the StartDate to EndDate range and exposes it as
 * RowsView. SearchAsync formats the dates and runs a per-account aggregate inside a cancellable
 * busy dialog. It then runs a per-group aggregate and passes both tables to BuildDisplayRows. That
 * method walks the account rows in group order and puts a bold header row, carrying the group
 * sums, before each group's accounts. It closes with a grand total summed from those headers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;
using Alvolio.ERP.Views.Dialogs;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;

namespace Alvolio.ERP.ViewModels.Report;

/// <summary>
/// 합계잔액시산표 보고서 VM.
///   1) HSUM 쿼리 — 계정별 차대/대차 합계
///   2) HTSUM 쿼리 — 그룹(gubu1)별 소계
///   결과를 그룹 트리(그룹헤더 + 계정행 + 하단 합계행)로 가공하여 DataView 바인딩.
/// </summary>
public partial class HsumReportViewModel : ObservableObject
{
    private readonly PermissionService? _perm;
    public string ReportTitle => "합계잔액시산표";
    /// <summary>
    /// With no permission service supplied, printing and searching are allowed by default.
    /// </summary>
    public bool CanPrint => _perm?.Has("회계인쇄.조회") ?? true;

    /// <summary>
    /// The range defaults to January 1 of the current year through today.
    /// </summary>
    [ObservableProperty] private DateTime _startDate = new DateTime(DateTime.Today.Year, 1, 1);
    [ObservableProperty] private DateTime _endDate = DateTime.Today;
    [ObservableProperty] private DataView? _rowsView;
    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private string _statusText = "대기중";

    public HsumReportViewModel(PermissionService? perm = null)
    {
        _perm = perm;
    }

    /// <summary>VarE HSUM.cs와 동일 쿼리 — 계정별 차대/대차 합계</summary>
    private string BuildHsumQuery(string from, string to)
    {
        // cbj keeps tg minus ig only for accounts whose gubu2 is '1', and dbj keeps ig minus tg
        // only for gubu2 '2'. For example, a gubu2 '1' account with tg 500 and ig 200 gives cbj
        // 300, cbs 500, dbs 200 and dbj 0. Rows with no acco match or an empty gubu1 are dropped,
        // and BuildDisplayRows needs the gubu1 ordering to detect group changes.
        return
            "SELECT A.gubu1, A.code, A.name1, " +
            "SUM(IF(A.gubu2='1',(J.tg-J.ig),0)) AS cbj, " +
            "SUM(J.tg) AS cbs, " +
            "SUM(J.ig) AS dbs, " +
            "SUM(IF(A.gubu2='2',(J.ig-J.tg),0)) AS dbj " +
            "FROM jepo J LEFT JOIN acco A ON J.code=A.code " +
            $"WHERE J.jdate BETWEEN '{from}' AND '{to}' " +
            "  AND A.gubu1 IS NOT NULL AND A.gubu1 <> '' " +
            "GROUP BY A.gubu1, A.code, A.name1 ORDER BY A.gubu1, A.code";
    }

    /// <summary>VarE HTSUM.cs와 동일 쿼리 — 그룹(gubu1)별 소계</summary>
    private string BuildHtsumQuery(string from, string to)
    {
        // Repeats the per-account filter and grouping so each group sum equals the sum of that
        // group's account rows.
        string sub =
            "SELECT A.gubu1, " +
            "SUM(IF(A.gubu2='1',(J.tg-J.ig),0)) AS cbj, " +
            "SUM(J.tg) AS cbs, " +
            "SUM(J.ig) AS dbs, " +
            "SUM(IF(A.gubu2='2',(J.ig-J.tg),0)) AS dbj " +
            "FROM jepo J LEFT JOIN acco A ON J.code=A.code " +
            $"WHERE J.jdate BETWEEN '{from}' AND '{to}' " +
            "  AND A.gubu1 IS NOT NULL AND A.gubu1 <> '' " +
            "GROUP BY A.gubu1, A.code, A.name1";
        // S1 to S4 are the group sums of cbj, cbs, dbs and dbj, in that order.
        return $"SELECT H.gubu1, SUM(H.cbj) AS S1, SUM(H.cbs) AS S2, " +
               $"SUM(H.dbs) AS S3, SUM(H.dbj) AS S4 FROM ({sub}) H GROUP BY H.gubu1 ORDER BY H.gubu1";
    }

    private bool CanSearch() => CanPrint;

    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync()
    {
        try
        {
            StatusText = "조회중...";
            // Both bounds are date-only strings and BETWEEN includes both, so entries on the end
            // date are counted.
            string from = StartDate.ToString("yyyy-MM-dd");
            string to = EndDate.ToString("yyyy-MM-dd");

            string sqlHsum = BuildHsumQuery(from, to);
            string sqlHtsum = BuildHtsumQuery(from, to);

            // Only the per-account query runs inside the busy dialog and receives its cancellation
            // token.
            DataTable? dtHsum = await CalrirenBusyDialog.RunAsync(
                Application.Current.MainWindow!,
                "합계잔액시산표 조회중...",
                async (progress, subProgress, ct) =>
                {
                    subProgress.Report("계정별 집계...");
                    progress.Report(10);
                    var dt = await CalrirenDB.DtAsync(sqlHsum, ct);
                    progress.Report(100);
                    subProgress.Report("완료");
                    return dt;
                });

            // A null result is treated as a cancelled run, and the previous RowsView and
            // RecordCount stay as they were.
            if (dtHsum == null) { StatusText = "취소됨"; return; }

            // 그룹 요약 (HTSUM) — 취소 토큰 없이 바로 실행
            DataTable dtHtsum = await CalrirenDB.DtAsync(sqlHtsum);

            // 그룹 트리로 재구성 (VarE rptJungap.cs CrossTab 계정헤더 로직 채택)
            DataTable displayDt = BuildDisplayRows(dtHsum, dtHtsum);

            RowsView = displayDt.DefaultView;
            // Counts account rows only; group headers and the total row are excluded.
            RecordCount = dtHsum.Rows.Count;
            StatusText = dtHsum.Rows.Count == 0
                ? $"조회완료 — 결과 없음 · {from} ~ {to}"
                : $"조회완료 — {dtHsum.Rows.Count}건 · {from} ~ {to}";
        }
        catch (Exception ex)
        {
            // A failure in either query or in the row build leaves the earlier results on screen.
            StatusText = $"조회 실패: {ex.Message}";
            MessageBox.Show($"합계잔액시산표 조회 실패: {ex.Message}", "오류",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// VarE rptJungap.cs CrossTab() 계정헤더 로직을 WPF DataView 행으로 변환.
    /// 행 종류: "group"(그룹헤더에 소계 표시), "acco"(계정행), "total"(전체합계)
    /// </summary>
    private DataTable BuildDisplayRows(DataTable dtHsum, DataTable dtHtsum)
    {
        // 표시용 DataTable — 숫자는 0이면 DBNull(빈칸), IsSubtotal 플래그로 굵게
        var display = new DataTable();
        // Amount columns are typed object so that a zero can be stored as DBNull and shown blank.
        display.Columns.Add("Cbj", typeof(object));
        display.Columns.Add("Cbs", typeof(object));
        display.Columns.Add("Name1", typeof(string));
        display.Columns.Add("Dbs", typeof(object));
        display.Columns.Add("Dbj", typeof(object));
        display.Columns.Add("IsSubtotal", typeof(bool));   // 굵게 표시 플래그 (그룹헤더+합계행)
        display.Columns.Add("RowKind", typeof(string));    // "group" | "acco" | "total"

        // HTSUM 인덱스 구축
        var htsMap = new System.Collections.Generic.Dictionary<string, (decimal s1, decimal s2, decimal s3, decimal s4)>();
        if (dtHtsum != null)
            foreach (DataRow r in dtHtsum.Rows)
            {
                // If two rows share a gubu1, the later one overwrites the earlier in the map.
                string key = Calriren.CalrirenNull(r["gubu1"]);
                htsMap[key] = (
                    Calriren.CalrirenVal(Calriren.CalrirenNull(r["S1"])),
                    Calriren.CalrirenVal(Calriren.CalrirenNull(r["S2"])),
                    Calriren.CalrirenVal(Calriren.CalrirenNull(r["S3"])),
                    Calriren.CalrirenVal(Calriren.CalrirenNull(r["S4"]))
                );
            }

        // Grand totals come from the group sums, not the account rows, so a group absent from
        // htsMap adds nothing to them.
        decimal totCbj = 0, totCbs = 0, totDbs = 0, totDbj = 0;
        // This sentinel is not expected to equal any gubu1, so the first account row always opens
        // a group.
        string prevGrp = "\0";

        // This loop relies on dtHsum being sorted by gubu1. Accounts in groups 11, 11, 12 yield
        // header 11, two account rows, header 12 and one account row. Unsorted input would repeat
        // headers and add a group's sums to the totals more than once.
        for (int i = 0; i < dtHsum.Rows.Count; i++)
        {
            DataRow r = dtHsum.Rows[i];
            string grp = Calriren.CalrirenNull(r["gubu1"]);
            string name = Calriren.CalrirenNull(r["name1"]);
            decimal cbj = Calriren.CalrirenVal(Calriren.CalrirenNull(r["cbj"]));
            decimal cbs = Calriren.CalrirenVal(Calriren.CalrirenNull(r["cbs"]));
            decimal dbs = Calriren.CalrirenVal(Calriren.CalrirenNull(r["dbs"]));
            decimal dbj = Calriren.CalrirenVal(Calriren.CalrirenNull(r["dbj"]));

            // 그룹 변경 시 — 그룹 소계행을 계정행 이전에 출력 (VarE CrossTab 동일 방식)
            if (grp != prevGrp)
            {
                // 새 그룹 소계행 (HTSUM에서 해당 그룹 합계) — 그룹명만 표시 (코드 생략)
                if (htsMap.TryGetValue(grp, out var hts))
                {
                    AddGroupRow(display, grp, hts.s1, hts.s2, hts.s3, hts.s4);
                    totCbj += hts.s1; totCbs += hts.s2;
                    totDbs += hts.s3; totDbj += hts.s4;
                }
                else
                {
                    // A group missing from the group query still gets a header, with blank
                    // amounts.
                    AddGroupRow(display, grp, 0, 0, 0, 0);
                }
                prevGrp = grp;
            }

            var row = display.NewRow();
            // 0이면 DBNull.Value → XAML에서 빈칸 (VarE if(jg!="0") 동일)
            row["Cbj"] = cbj != 0 ? (object)cbj : DBNull.Value;
            row["Cbs"] = cbs != 0 ? (object)cbs : DBNull.Value;
            // 계정명만 표시 (코드는 공란)
            row["Name1"] = name;
            row["Dbs"] = dbs != 0 ? (object)dbs : DBNull.Value;
            row["Dbj"] = dbj != 0 ? (object)dbj : DBNull.Value;
            row["IsSubtotal"] = false;
            row["RowKind"] = "acco";
            display.Rows.Add(row);
        }

        // 전체 합계행
        var totalRow = display.NewRow();
        // The total row is always added; with no account rows, the view holds only this row, with
        // blank amounts.
        totalRow["Cbj"] = totCbj != 0 ? (object)totCbj : DBNull.Value;
        totalRow["Cbs"] = totCbs != 0 ? (object)totCbs : DBNull.Value;
        totalRow["Name1"] = "합 계";
        totalRow["Dbs"] = totDbs != 0 ? (object)totDbs : DBNull.Value;
        totalRow["Dbj"] = totDbj != 0 ? (object)totDbj : DBNull.Value;
        totalRow["IsSubtotal"] = true;
        totalRow["RowKind"] = "total";
        display.Rows.Add(totalRow);

        return display;
    }

    /// <summary>
    /// Maps S1 to S4 onto Cbj, Cbs, Dbs and Dbj, and marks the row bold through IsSubtotal.
    /// </summary>
    private static void AddGroupRow(DataTable dt, string gubu1,
        decimal s1, decimal s2, decimal s3, decimal s4)
    {
        // 그룹헤더 행 — 그룹명만 표시 (코드는 표시 안 함), 굵게 표시
        var row = dt.NewRow();
        row["Cbj"] = s1 != 0 ? (object)s1 : DBNull.Value;
        row["Cbs"] = s2 != 0 ? (object)s2 : DBNull.Value;
        // Known gubu1 codes get a fixed label, and any other code is shown as itself in
        // parentheses.
        row["Name1"] = GetAccoName(gubu1);
        row["Dbs"] = s3 != 0 ? (object)s3 : DBNull.Value;
        row["Dbj"] = s4 != 0 ? (object)s4 : DBNull.Value;
        row["IsSubtotal"] = true;
        row["RowKind"] = "group";
        dt.Rows.Add(row);
    }

    /// <summary>gubu1 코드 → 계정명 (VarE acco.gubun1 패턴)</summary>
    private static string GetAccoName(string gubu1) => gubu1 switch
    {
        "11" => "유동자산",
        "12" => "투자와기타자산",
        "13" => "고정자산",
        "14" => "이연자산",
        "21" => "유동부채",
        "22" => "고정부채",
        "23" => "이연부채",
        "31" => "자본금",
        "32" => "자본잉여금",
        "33" => "이익잉여금",
        "41" => "수익",
        "42" => "영업외수익",
        "51" => "비용",
        "52" => "일반관리비",
        "53" => "영업외비용",
        _ => $"({gubu1})"
    };
}
