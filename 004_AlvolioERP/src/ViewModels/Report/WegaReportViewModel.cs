/*
 * Builds one of six fixed SQL queries from the chosen period and breakdown, runs it behind a busy
 * dialog, and exposes the resulting rows, row count and status text for binding. The constructor
 * fills in the current month as the default range. Changing ReportType refreshes the bound title
 * and re-checks whether the search command may run. SearchAsync reads StartDate, EndDate and
 * ReportType only at the moment it runs, so edits made after starting a search don't affect the
 * query already in flight. Whether the command is enabled depends only on the permission check in
 * CanPrint.
 */
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Report;

/// <summary>
/// 매출손익 리포트
/// </summary>
public partial class WegaReportViewModel : ObservableObject
{
    /// <summary>
    /// Optional dependency; when it is null, CanPrint is always true and searching is never
    /// blocked.
    /// </summary>
    private readonly PermissionService? _perm;

    public WegaReportViewModel(PermissionService? perm = null)
    {
        // 기본: 이번 달 1일 ~ 말일
        StartDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // Going to the first of next month and stepping back one day gives the last day of any
        // 28–31 day month; in a 30-day month, for example, the range is day 1 to day 30.
        EndDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)
                                .AddMonths(1).AddDays(-1);
        ShowBalance = true;
        StatusText = "대기중";
        _perm = perm;
    }

    #region 상태 변수

    /// <summary>"매출.조회" 권한이 있으면(권한 서비스가 없으면 항상) 조회/출력 가능.</summary>
    public bool CanPrint => _perm?.Has("매출.조회") ?? true;

    /// <summary>
    /// The toolkit generates a public StartDate property from this field that raises change
    /// notification; the other fields below work the same way.
    /// </summary>
    [ObservableProperty] private DateTime _startDate;
    [ObservableProperty] private DateTime _endDate;
    /// <summary>
    /// Assigning a different value calls OnReportTypeChanged through the generated partial hook.
    /// </summary>
    [ObservableProperty] private WegaReportType _reportType;
    [ObservableProperty] private bool _showBalance;

    /// <summary>
    /// Replaced only after a search completes; a cancelled or failed search leaves the previous
    /// result on screen.
    /// </summary>
    [ObservableProperty] private DataView? _rowsView;
    /// <summary>
    /// Taken from the table's row count, not from the view, so any filter applied to the view does
    /// not change it.
    /// </summary>
    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private string _statusText;

    /// <summary>
    /// ReportTitle is computed and raises no notification on its own, so this hook raises it.
    /// CanSearch currently ignores the report type, but the command is re-evaluated here anyway.
    /// </summary>
    partial void OnReportTypeChanged(WegaReportType value)
    {
        OnPropertyChanged(nameof(ReportTitle));
        SearchCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Any value not matched above falls through to the customer-group totals title, which matches
    /// the default branch of the query switch in SearchAsync.
    /// </summary>
    public string ReportTitle => ReportType switch
    {
        WegaReportType.ByDate => "매출손익(일자별)",
        WegaReportType.ByCustomer => "매출손익(거래처별)",
        WegaReportType.ByGroupProduct => "매출손익(고객구분-상품)",
        WegaReportType.ByProduct => "상품집계손익",
        WegaReportType.ByCustomerSum => "고객집계손익",
        _ => "고객집계손익(구분)"
    };

    #endregion

    /// <summary>
    /// Dates and report type are not checked. A change in permission shows up only when something
    /// raises NotifyCanExecuteChanged.
    /// </summary>
    private bool CanSearch() => CanPrint;

    /// <summary>
    /// The toolkit generates SearchCommand as an async command. By default, it cannot be started
    /// again while a previous run is still pending.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync()
    {
        try
        {
            StatusText = "조회중...";
            // Only the date part is used, and BETWEEN includes both ends, so the whole first and
            // last day are covered.
            string from = StartDate.ToString("yyyy-MM-dd");
            string to = EndDate.ToString("yyyy-MM-dd");

            // Every branch filters on mgu=21 and the same date range. The two detail queries have
            // the same text except for ORDER BY. Line totals are pre-grouped per (mgu, mday, no1)
            // or per code before joining, so each header or customer row gets at most one total
            // row. The LEFT JOINs keep headers that have no lines, and leave their sums null.
            string sql = ReportType switch
            {
                WegaReportType.ByDate => $"""
                    SELECT M.mday, M.no1, M.code, M.dcg, M.ig, M.hms,
                           W.Sig, W.Stg,
                           G.name, G.tel
                    FROM mtig M
                    LEFT JOIN (
                        SELECT mgu, mday, no1,
                               SUM(su*ig) AS Sig,
                               SUM(su*tg) AS Stg
                        FROM tsan
                        WHERE mgu=21 AND mday BETWEEN '{from}' AND '{to}'
                        GROUP BY mgu, mday, no1
                    ) W ON M.mgu=W.mgu AND M.mday=W.mday AND M.no1=W.no1
                    LEFT JOIN gere G ON M.code=G.code
                    WHERE M.mgu=21 AND M.mday BETWEEN '{from}' AND '{to}'
                    ORDER BY M.mday, M.no1
                    """,

                // ByCustomer — 거래처별 정렬
                WegaReportType.ByCustomer => $"""
                    SELECT M.mday, M.no1, M.code, M.dcg, M.ig, M.hms,
                           W.Sig, W.Stg,
                           G.name, G.tel
                    FROM mtig M
                    LEFT JOIN (
                        SELECT mgu, mday, no1,
                               SUM(su*ig) AS Sig,
                               SUM(su*tg) AS Stg
                        FROM tsan
                        WHERE mgu=21 AND mday BETWEEN '{from}' AND '{to}'
                        GROUP BY mgu, mday, no1
                    ) W ON M.mgu=W.mgu AND M.mday=W.mday AND M.no1=W.no1
                    LEFT JOIN gere G ON M.code=G.code
                    WHERE M.mgu=21 AND M.mday BETWEEN '{from}' AND '{to}'
                    ORDER BY M.code, M.mday, M.no1
                    """,

                // ByGroupProduct — 고객구분 × 상품(품목코드)별 집계
                WegaReportType.ByGroupProduct => $"""
                    SELECT G.gcode, GG.gname, T.scode, S.sname, S.kug, S.unit,
                           SUM(T.su) AS Tsu,
                           SUM(T.su*T.ig) AS Sig,
                           SUM(T.su*T.tg) AS Stg
                    FROM tsan T
                    LEFT JOIN mtig M ON T.mgu=M.mgu AND T.mday=M.mday AND T.no1=M.no1
                    LEFT JOIN gere G ON M.code=G.code
                    LEFT JOIN sang S ON T.scode=S.scode
                    LEFT JOIN gegu GG ON G.gcode=GG.gcode
                    WHERE T.mgu=21 AND T.mday BETWEEN '{from}' AND '{to}'
                    GROUP BY G.gcode, GG.gname, T.scode, S.sname, S.kug, S.unit
                    ORDER BY G.gcode, S.sname, S.kug
                    """,

                // ByProduct — 상품별(품목코드) 집계
                WegaReportType.ByProduct => $"""
                    SELECT T.scode, S.sname, S.kug, S.unit,
                           SUM(T.su) AS Tsu,
                           SUM(T.su*T.ig) AS Sig,
                           SUM(T.su*T.tg) AS Stg
                    FROM tsan T
                    LEFT JOIN mtig M ON T.mgu=M.mgu AND T.mday=M.mday AND T.no1=M.no1
                    LEFT JOIN sang S ON T.scode=S.scode
                    WHERE T.mgu=21 AND T.mday BETWEEN '{from}' AND '{to}'
                    GROUP BY T.scode, S.sname, S.kug, S.unit
                    ORDER BY S.sname, S.kug
                    """,

                // ByCustomerSum — 고객별 집계
                WegaReportType.ByCustomerSum => $"""
                    SELECT W.code, G.name, G.tel,
                           W.Stg, W.Sig,
                           M.mgs, M.mvat, M.mig, M.mdcg
                    FROM (
                        SELECT M2.code,
                               SUM(T.su*T.tg) AS Stg,
                               SUM(T.su*T.ig) AS Sig
                        FROM tsan T
                        LEFT JOIN mtig M2 ON T.mgu=M2.mgu AND T.mday=M2.mday AND T.no1=M2.no1
                        WHERE T.mgu=21 AND T.mday BETWEEN '{from}' AND '{to}'
                        GROUP BY M2.code
                    ) W
                    LEFT JOIN gere G ON W.code=G.code
                    LEFT JOIN (
                        SELECT code,
                               SUM(gs) AS mgs, SUM(vat) AS mvat,
                               SUM(ig) AS mig, SUM(dcg) AS mdcg
                        FROM mtig
                        WHERE mgu=21 AND mday BETWEEN '{from}' AND '{to}'
                        GROUP BY code
                    ) M ON W.code=M.code
                    ORDER BY G.name
                    """,

                // 그 외 — 고객구분(gegu.gname)별 고객 집계
                _ => $"""
                    SELECT W.code, G.name, G.tel, G.gcode, B.gname AS bgname,
                           W.Stg, W.Sig,
                           M.mgs, M.mvat, M.mig, M.mdcg
                    FROM (
                        SELECT M2.code,
                               SUM(T.su*T.tg) AS Stg,
                               SUM(T.su*T.ig) AS Sig
                        FROM tsan T
                        LEFT JOIN mtig M2 ON T.mgu=M2.mgu AND T.mday=M2.mday AND T.no1=M2.no1
                        WHERE T.mgu=21 AND T.mday BETWEEN '{from}' AND '{to}'
                        GROUP BY M2.code
                    ) W
                    LEFT JOIN gere G ON W.code=G.code
                    LEFT JOIN gegu B ON G.gcode=B.gcode
                    LEFT JOIN (
                        SELECT code,
                               SUM(gs) AS mgs, SUM(vat) AS mvat,
                               SUM(ig) AS mig, SUM(dcg) AS mdcg
                        FROM mtig
                        WHERE mgu=21 AND mday BETWEEN '{from}' AND '{to}'
                        GROUP BY code
                    ) M ON W.code=M.code
                    ORDER BY G.gcode, G.name
                    """
            };

            // The main window is the dialog's owner. The token ct is passed into the query so that
            // a cancel can stop it.
            DataTable? table = await Views.Dialogs.CalrirenBusyDialog.RunAsync(
                System.Windows.Application.Current.MainWindow,
                "매출손익 조회중...",
                async (progress, subProgress, ct) =>
                {
                    // The sub-progress text and the 10→100 percentage are fixed steps around the
                    // one query, not measured progress.
                    subProgress.Report("집계 조회...");
                    progress.Report(10);
                    var t = await CalrirenDB.DtAsync(sql, ct);
                    progress.Report(100);
                    subProgress.Report("완료");
                    return t;
                });

            // Nothing else is touched, so the previous rows and count remain.
            if (table == null)   // 사용자가 취소
            {
                StatusText = "취소됨";
                return;
            }

            // The grid binds to the table's default view.
            RowsView = table.DefaultView;
            RecordCount = table.Rows.Count;
            // An empty result still replaces the grid with an empty view before returning.
            if (RecordCount == 0)
            {
                StatusText = "조회완료 — 결과 없음";
                return;
            }

            StatusText = $"조회완료 — {RecordCount}건";
        }
        catch (Exception ex)
        {
            // Both the status line and a modal error box show the exception message. The rows from
            // the previous search stay in place.
            StatusText = "조회 실패: " + ex.Message;
            System.Windows.MessageBox.Show("매출손익 조회 실패: " + ex.Message, "오류",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
}
