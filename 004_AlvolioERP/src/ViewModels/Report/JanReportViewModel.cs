/*
 * Queries per-account balances up to BaseDate, turns them into display rows with a subtotal row
 * after each account, and exposes the result through RowsView for binding. SearchCommand builds
 * the SQL with BuildQuery, runs it inside CalrirenBusyDialog, then hands the raw table to
 * BuildDisplayRows. StatusText and RecordCount report the outcome, and the command is enabled only
 * while CanPrint is true.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;
using Alvolio.ERP.Views.Dialogs;

namespace Alvolio.ERP.ViewModels.Report;

/// <summary>
/// 계정잔액 — 기준일까지의 계정별 잔액과 계정합계(Tjg) 소계.
/// </summary>
public partial class JanReportViewModel : ObservableObject
{
    private readonly PermissionService? _perm;

    public string ReportTitle => "계정잔액";
    /// <summary>
    /// With no permission service injected, printing and searching are allowed.
    /// </summary>
    public bool CanPrint => _perm?.Has("회계인쇄.조회") ?? true;

    [ObservableProperty] private DateTime _baseDate = DateTime.Today;
    [ObservableProperty] private DataView? _rowsView;
    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private string _statusText = "대기중";

    public JanReportViewModel(PermissionService? perm = null)
    {
        _perm = perm;
    }

    /// <summary>기준일까지의 계정잔액 조회 SQL</summary>
    private string BuildQuery()
    {
        string a = BaseDate.ToString("yyyy-MM-dd");
        // The inner query sums ig minus tg per code and id for entries dated up to the base date,
        // skipping two fixed codes; the outer ORDER BY puts rows of one code next to each other,
        // which BuildDisplayRows relies on for its subtotals.
        string q =
            "SELECT S.code AS code, S.id AS id, S.sjg AS sjg, A.name1 AS name1, A.gubu1 AS gubu1, A.gubu2 AS gubu2, " +
            "IFNULL(J.jname,'') AS jname " +
            "FROM ( " +
            "  SELECT J.code AS code, J.id AS id, SUM(J.ig - J.tg) AS sjg " +
            "  FROM jepo J LEFT JOIN acco A ON J.code = A.code " +
            $"  WHERE J.jdate <= '{a}' AND A.gubu BETWEEN '1' AND '3' " +
            "    AND NOT (A.code = '102' OR A.code = '200') " +
            "  GROUP BY J.code, J.id " +
            ") S LEFT JOIN acco A ON S.code = A.code LEFT JOIN jeak J ON S.code = J.code AND S.id = J.id " +
            "ORDER BY A.gubu1, S.code, S.id";
        return q;
    }

    private bool CanSearch() => CanPrint;

    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync()
    {
        try
        {
            StatusText = "조회중...";
            string sql = BuildQuery();

            DataTable? raw = await CalrirenBusyDialog.RunAsync(
                System.Windows.Application.Current.MainWindow, "계정잔액 조회중...",
                async (progress, subProgress, ct) =>
                {
                    subProgress.Report("전표 집계...");
                    progress.Report(10);
                    DataTable dt = await CalrirenDB.DtAsync(sql, ct);
                    progress.Report(100);
                    subProgress.Report("완료");
                    return dt;
                });

            // A null result from the busy dialog is treated as a cancelled search, so the previous
            // RowsView stays on screen.
            if (raw == null) { StatusText = "취소됨"; return; }

            // 표시 변환 + 계정합계 소계
            DataTable display = BuildDisplayRows(raw);
            RowsView = display.DefaultView;
            // Counts source rows only, so subtotal rows are not included.
            RecordCount = raw.Rows.Count;
            StatusText = raw.Rows.Count == 0
                ? $"조회완료 — 결과 없음 · {BaseDate:yyyy-MM-dd} 현재"
                : $"조회완료 — {raw.Rows.Count}건 · {BaseDate:yyyy-MM-dd} 현재";
        }
        catch (Exception ex)
        {
            StatusText = "조회 실패: " + ex.Message;
            System.Windows.MessageBox.Show("계정잔액 조회 실패: " + ex.Message, "오류",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    private static DataTable BuildDisplayRows(DataTable src)
    {
        DataTable out0 = new DataTable();
        out0.Columns.Add("CodeId", typeof(string));
        out0.Columns.Add("Name1", typeof(string));
        out0.Columns.Add("Jname", typeof(string));
        out0.Columns.Add("Sjg", typeof(decimal));
        // Holds DBNull on detail rows and the running decimal total on subtotal rows.
        out0.Columns.Add("Tjg", typeof(object)); // 계정합계 소계 전용
        out0.Columns.Add("IsSubtotal", typeof(bool));

        decimal subTjg = 0;
        // Starts as a control character so the first row, whose code normally differs from it,
        // shows its account name.
        string prevCode = "\0";
        for (int i = 0; i < src.Rows.Count; i++)
        {
            DataRow r = src.Rows[i];
            string code = Calriren.CalrirenNull(r["code"]);
            string id = Calriren.CalrirenNull(r["id"]);
            string name1 = Calriren.CalrirenNull(r["name1"]);
            string jname = Calriren.CalrirenNull(r["jname"]);
            string gubu2 = Calriren.CalrirenNull(r["gubu2"]); // "1" = 감소계정
            decimal sjg = Calriren.CalrirenVal(Calriren.CalrirenNull(r["sjg"]));

            decimal value;
            // When gubu2 is "1", the value is negated both in the row and in the running subtotal.
            // For example, ids with sjg 500 and 300 show -500 and -300 and a subtotal of -800.
            if (gubu2 == "1") { value = -sjg; subTjg -= sjg; }
            else { value = sjg; subTjg += sjg; }

            DataRow nr = out0.NewRow();
            nr["CodeId"] = code + "-" + id;
            // The account name is printed only on the first row of each code group.
            nr["Name1"] = (code != prevCode) ? name1 : "";
            nr["Jname"] = jname;
            nr["Sjg"] = value;
            nr["Tjg"] = DBNull.Value;
            nr["IsSubtotal"] = false;
            out0.Rows.Add(nr);
            prevCode = code;

            bool isLast = (i == src.Rows.Count - 1);
            // A subtotal is written after the last row or when the next row's code differs. Rows
            // of one code that are not adjacent would each get their own subtotal.
            bool codeChanges = !isLast && Calriren.CalrirenNull(src.Rows[i + 1]["code"]) != code;
            if (isLast || codeChanges)
            {
                DataRow sub = out0.NewRow();
                sub["CodeId"] = "";
                sub["Name1"] = "";
                sub["Jname"] = "계정합계";
                sub["Sjg"] = DBNull.Value;
                sub["Tjg"] = subTjg;
                sub["IsSubtotal"] = true;
                out0.Rows.Add(sub);
                // Resetting here makes the next group's total start from zero.
                subTjg = 0;
            }
        }
        return out0;
    }
}
