/*
 * Loads the account list at construction and, once a single account is chosen, that account's memo
 * entries. On search it builds a date-bounded SQL query over voucher entries and runs it behind a
 * busy dialog. It then reshapes the result into a display table with a subtotal row after each
 * group. The AllAcco and AllJeak flags decide the WHERE filters, the sort order and the grouping
 * key. SearchAsync passes one snapshot of those flags to both BuildQuery and BuildDisplayRows, so
 * filtering, ordering and grouping always agree.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Report;

/// <summary>
/// 계정내역 조회 ViewModel.
/// 정렬 규칙:
///  - 계정선택+적요선택: code, id, jdate, gu, no1, no2
///  - 그 외: code, jdate, gu, no1, no2
/// </summary>
public partial class GejungReportViewModel : ObservableObject
{
    /// <summary>
    /// When no permission service is supplied, CanPrint falls back to true, so searching is
    /// allowed.
    /// </summary>
    private readonly Alvolio.ERP.Services.PermissionService? _perm;

    public GejungReportViewModel(Alvolio.ERP.Services.PermissionService? perm = null)
    {
        _perm = perm;
        // The constructor cannot await, so the account load is started and discarded; AccoList
        // stays empty until that query completes.
        _ = InitializeAsync();
    }

    // ===== 날짜 =====
    [ObservableProperty]
    private DateTime _startDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    [ObservableProperty]
    private DateTime _endDate = DateTime.Today;

    // ===== 드롭다운 상태 =====
    [ObservableProperty]
    private bool _allAcco = true;

    [ObservableProperty]
    private bool _allJeak = true;

    /// <summary>
    /// These are computed from the flags, so the flag change handlers below must raise
    /// notifications for them by hand.
    /// </summary>
    public bool AccoEnabled => !AllAcco;
    public bool JeakEnabled => !AllAcco && !AllJeak;

    [ObservableProperty]
    private ObservableCollection<AccoItem> _accoList = new();

    [ObservableProperty]
    private AccoItem? _selectedAcco;

    [ObservableProperty]
    private ObservableCollection<JeakItem> _jeakList = new();

    [ObservableProperty]
    private JeakItem? _selectedJeak;

    // ===== 조회 결과 =====
    [ObservableProperty]
    private DataView? _rowsView;

    [ObservableProperty]
    private int _recordCount;

    [ObservableProperty]
    private string _statusText = "대기중";

    public string ReportTitle => "계정내역";

    public bool CanPrint => _perm?.Has("회계인쇄.조회") ?? true;

    // ===== 초기 로드 =====

    private async Task InitializeAsync()
    {
        // 계정 목록
        System.Data.DataTable accoDt;
        try
        {
            accoDt = await CalrirenDB.DtAsync("SELECT Code, Name FROM acco ORDER BY Code");
        }
        catch (Exception ex)
        {
            StatusText = "계정 목록 조회 실패: " + ex.Message;
            return;
        }
        // The code is converted with CalrirenVal and cast to int so it can later be formatted with D3
        // for the CHAR(3) comparison.
        var accoList = accoDt.Rows.Cast<System.Data.DataRow>()
            .Select(r => new AccoItem(
                (int)Calriren.CalrirenVal(Calriren.CalrirenNull(r["Code"])),
                Calriren.CalrirenNull(r["Name"])))
            .ToList();
        AccoList = new ObservableCollection<AccoItem>(accoList);
        // Setting the first account fires OnSelectedAccoChanged, which, with AllAcco at its
        // default true, only clears the memo list.
        SelectedAcco = accoList.FirstOrDefault();
    }

    /// <summary>
    /// D3 pads the code to three digits: account 7 is queried as '007', while a code above 999
    /// keeps all its digits.
    /// </summary>
    private async Task LoadJeakAsync(int accoCode)
    {
        // jeak.code는 CHAR(3) 'XXX' 형식이므로 quote 필수.
        var jeakDt = await CalrirenDB.DtAsync($"SELECT id, jname FROM jeak WHERE code = '{accoCode:D3}' ORDER BY id");
        // 조회 중 계정이 바뀌었거나 전체계정으로 전환되었으면 결과를 버린다.
        if (AllAcco || SelectedAcco?.Code != accoCode)
            return;
        var jeakList = jeakDt.Rows.Cast<System.Data.DataRow>()
            .Select(r => new JeakItem(
                Calriren.CalrirenNull(r["id"]),
                Calriren.CalrirenNull(r["jname"])))
            .ToList();
        JeakList = new ObservableCollection<JeakItem>(jeakList);
        // The first memo is preselected so a search has an id once AllJeak is cleared; an empty
        // list leaves it null.
        SelectedJeak = jeakList.FirstOrDefault();
    }

    // ===== 상태 전이 =====

    partial void OnAllAccoChanged(bool value)
    {
        OnPropertyChanged(nameof(AccoEnabled));
        OnPropertyChanged(nameof(JeakEnabled));
        // Clearing AllAcco loads memos for the current account; setting it, or having no account,
        // empties the memo list.
        if (!value && SelectedAcco is not null)
            _ = LoadJeakAsync(SelectedAcco.Code);
        else
            JeakList = new ObservableCollection<JeakItem>();
    }

    partial void OnAllJeakChanged(bool value)
    {
        // AccoEnabled does not depend on AllJeak, so only JeakEnabled needs the notification.
        OnPropertyChanged(nameof(JeakEnabled));
    }

    partial void OnSelectedAccoChanged(AccoItem? value)
    {
        // This uses the same guard as OnAllAccoChanged, so changing the account while all accounts
        // are selected just keeps the memo list empty.
        if (!AllAcco && value is not null)
            _ = LoadJeakAsync(value.Code);
        else
            JeakList = new ObservableCollection<JeakItem>();
    }

    // ===== SQL 빌드 =====

    private string BuildQuery(bool allAcco, bool allJeak, AccoItem? selAcco, JeakItem? selJeak)
    {
        // Only the date part is used, and BETWEEN includes both the start and end days.
        var start = StartDate.ToString("yyyy-MM-dd");
        var end = EndDate.ToString("yyyy-MM-dd");

        var sb = new StringBuilder();
        // jraw = 전표 고유 적요, jname = 적요 마스터(jeak.jname)
        sb.Append("SELECT J.jdate, J.code, J.id, J.ig, J.tg, J.jname AS jraw,");
        sb.Append(" A.name, A.name1, IFNULL(B.jname,'') AS jname");
        // The LEFT JOINs keep voucher entries with no account or memo master row; IFNULL turns a
        // missing master memo name into an empty string, which BuildDisplayRows then replaces with
        // jraw.
        sb.Append(" FROM (jepo J LEFT JOIN acco A ON J.code=A.code)");
        sb.Append(" LEFT JOIN jeak B ON J.code=B.code AND J.id=B.id");
        sb.Append($" WHERE (J.jdate BETWEEN '{start}' AND '{end}')");

        if (!allAcco && selAcco is not null)
            sb.Append($" AND J.code = '{selAcco.Code:D3}'");

        // The memo id is bound as @jid; SearchAsync always supplies that parameter, empty when
        // this filter is off.
        if (!allAcco && !allJeak && selJeak is not null)
            sb.Append(" AND J.id = @jid");

        // PB criteria sort 그대로
        bool anyFilter = !allAcco && !allJeak;
        // In single account plus single memo mode, id follows code in the sort, so rows of one
        // memo are contiguous and match the code+id group key used in BuildDisplayRows.
        sb.Append(anyFilter
            ? " ORDER BY J.code, J.id, J.jdate, J.gu, J.no1, J.no2"
            : " ORDER BY J.code, J.jdate, J.gu, J.no1, J.no2");

        return sb.ToString();
    }

    // ===== 로컬 소계 행 삽입 =====
    //   - 그룹이 바뀔 때마다 직전 그룹의 소계 행을 삽입
    //   - IsSubtotal과 GroupKey 컬럼으로 뷰에서 스타일 분리
    private System.Data.DataTable BuildDisplayRows(System.Data.DataTable src, bool allAcco, bool allJeak)
    {
        var dt = new System.Data.DataTable();
        dt.Columns.Add("Jdate", typeof(string));
        dt.Columns.Add("Jeok", typeof(string));
        // Amount columns are typed object so detail rows can hold DBNull for blank cells while
        // subtotal rows hold decimals.
        dt.Columns.Add("Ig", typeof(object));
        dt.Columns.Add("Tg", typeof(object));
        dt.Columns.Add("Bigo", typeof(string));
        dt.Columns.Add("IsSubtotal", typeof(bool));
        dt.Columns.Add("GroupKey", typeof(string));

        decimal accIg = 0, accTg = 0;
        // This marker means no row has been processed yet; it suppresses a subtotal before the
        // first group.
        string prevGroup = "\0";
        // This must use the same condition as the ORDER BY choice in BuildQuery, or groups would
        // split across non-adjacent rows.
        bool specificFilter = !allAcco && !allJeak;

        for (int i = 0; i < src.Rows.Count; i++)
        {
            var r = src.Rows[i];
            var code = Calriren.CalrirenNull(r["code"]);
            var jid = Calriren.CalrirenNull(r["id"]);
            var jdate = Calriren.CalrirenNull(r["jdate"]);
            var jname = Calriren.CalrirenNull(r["jname"]);
            var jraw = Calriren.CalrirenNull(r["jraw"]);
            var igVal = Calriren.CalrirenVal(Calriren.CalrirenNull(r["ig"]));
            var tgVal = Calriren.CalrirenVal(Calriren.CalrirenNull(r["tg"]));

            // 그룹 키: 계정+적요 선택 시 code+id, 그 외 code
            string key = specificFilter ? (code + jid) : code;

            // 그룹 변경 → 직전 그룹 소계행 InsertRow
            if (prevGroup != "\0" && key != prevGroup)
            {
                // The previous group's subtotal goes in before the first row of the new group,
                // then the accumulators restart at zero.
                var sub = dt.NewRow();
                sub["Jdate"] = "";
                sub["Jeok"] = "소계";
                sub["Ig"] = accIg;
                sub["Tg"] = accTg;
                sub["Bigo"] = "";
                sub["IsSubtotal"] = true;
                sub["GroupKey"] = prevGroup;
                dt.Rows.Add(sub);
                accIg = 0; accTg = 0;
            }

            var drow = dt.NewRow();
            drow["Jdate"] = jdate;
            // The master memo name wins; the voucher's own text is shown only when the master name
            // is empty.
            drow["Jeok"] = string.IsNullOrEmpty(jname) ? jraw : jname;
            // Amounts of zero or less show blank but still count toward the subtotal: debits of
            // 100 and -30 display as 100 and blank, with a subtotal of 70.
            drow["Ig"] = igVal > 0 ? igVal : DBNull.Value;
            drow["Tg"] = tgVal > 0 ? tgVal : DBNull.Value;
            drow["Bigo"] = "";
            drow["IsSubtotal"] = false;
            drow["GroupKey"] = key;
            dt.Rows.Add(drow);
            accIg += igVal;
            accTg += tgVal;
            prevGroup = key;
        }

        // 마지막 그룹 소계행
        if (prevGroup != "\0")
        {
            var sub = dt.NewRow();
            sub["Jdate"] = "";
            sub["Jeok"] = "소계";
            sub["Ig"] = accIg;
            sub["Tg"] = accTg;
            sub["Bigo"] = "";
            sub["IsSubtotal"] = true;
            sub["GroupKey"] = prevGroup;
            dt.Rows.Add(sub);
        }

        return dt;
    }

    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync()
    {
        // The flags are captured once so that UI changes during the await cannot make the query
        // and the grouping disagree.
        var allAcco = AllAcco;
        var allJeak = AllJeak;
        var selAccoEffective = allAcco ? null : SelectedAcco;
        var selJeakEffective = (allAcco || allJeak) ? null : SelectedJeak;

        var condLabel = allAcco
            ? "전체계정"
            : "계정:" + (selAccoEffective?.Name ?? "?");
        if (!allAcco && !allJeak && selJeakEffective is not null)
            condLabel += "·적요:" + selJeakEffective.Jname;

        var sql = BuildQuery(allAcco, allJeak, selAccoEffective, selJeakEffective);
        // With no memo filter this is an empty string, passed even though the SQL does not
        // reference @jid.
        var jidParam = selJeakEffective?.Id ?? "";

        try
        {
            StatusText = "조회중... (" + condLabel + ")";

            var dt = await Alvolio.ERP.Views.Dialogs.CalrirenBusyDialog.RunAsync<System.Data.DataTable>(
                System.Windows.Application.Current.MainWindow,
                "계정내역 조회중...",
                async (progress, subProgress, ct) =>
                {
                    subProgress.Report("전표 집계...");
                    progress.Report(10);
                    var r = await CalrirenDB.DtAsync(sql, ct, ("@jid", (object)jidParam));
                    progress.Report(100);
                    subProgress.Report("완료");
                    return r;
                });

            // A null result from the busy dialog is treated as a cancellation, and the previous
            // results stay displayed.
            if (dt is null)
            {
                StatusText = "취소됨";
                return;
            }

            var display = BuildDisplayRows(dt, allAcco, allJeak);

            RowsView = display.DefaultView;
            // The count covers source rows only and excludes the inserted subtotal rows.
            RecordCount = dt.Rows.Count;
            StatusText = dt.Rows.Count == 0
                ? $"조회완료 — 결과 없음 · {condLabel} · {StartDate:yyyy-MM-dd} ~ {EndDate:yyyy-MM-dd}"
                : $"조회완료 — {dt.Rows.Count}건 · {condLabel} · {StartDate:yyyy-MM-dd} ~ {EndDate:yyyy-MM-dd}";
        }
        catch (Exception ex)
        {
            // Failures from the query or from building the display rows are shown both in the
            // status text and in a message box.
            StatusText = "조회 실패: " + ex.Message;
            System.Windows.MessageBox.Show("계정내역 조회 실패: " + ex.Message,
                "오류", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The generated search command is enabled only while the print permission holds.
    /// </summary>
    private bool CanSearch() => CanPrint;
}
