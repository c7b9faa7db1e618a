/*
 * Builds the twelve-month trade summary and one customer's line items for the report page.
 * SearchAsync turns BaseDate, the sales or purchase mode and the optional group filter into a
 * single SQL query. It then derives the opening balance column jms, drops customers without
 * movement and puts a total row first. The page reads RowsView and MonthHeaders from the result,
 * and LoadDetailAsync reuses the same mode, window and group filter to fill DetailRows.
 * Permissions decide which mode may be searched, and the group list loads in the background from
 * the constructor.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;
using Alvolio.ERP.Views.Dialogs;

namespace Alvolio.ERP.ViewModels.Report;

public partial class TsangReportViewModel : ObservableObject
{
    private readonly PermissionService? _perm;

    /// <summary>
    /// With no PermissionService, both modes are allowed.
    /// </summary>
    public bool CanSales => _perm?.Has("매출.조회") ?? true;
    public bool CanPurchase => _perm?.Has("매입.조회") ?? true;

    // ── 기본 필터 ──
    [ObservableProperty] private DateTime _baseDate = DateTime.Today;
    /// <summary>
    /// Changing the mode re-evaluates whether SearchCommand can run, because each mode has its own
    /// permission.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SearchCommand))]
    private bool _isPurchase;
    [ObservableProperty] private bool _includeUnpaid;
    [ObservableProperty] private bool _useGubunFilter;
    [ObservableProperty] private GubunGItem? _selectedGubun;
    public ObservableCollection<GubunGItem> GubunItems { get; } = new();

    // ── 결과 ──
    [ObservableProperty] private DataView? _rowsView;
    [ObservableProperty] private DataRowView? _selectedRow;
    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private string _statusText = "대기중";
    /// <summary>
    /// Filled in place by each search, oldest month first. Until the first search, all twelve
    /// entries are null.
    /// </summary>
    public string[] MonthHeaders { get; private set; } = new string[12];

    // ── 상세내역 ──
    [ObservableProperty] private bool _showDetail;
    [ObservableProperty] private string _detailTitle = "내역조회";
    public ObservableCollection<TsangDetailRow> DetailRows { get; } = new();

    /// <summary>
    /// LoadGubunAsync is started without awaiting, so GubunItems may still be empty when the
    /// constructor returns. The checks then move the default sales mode to purchase when only
    /// purchase is allowed. When neither mode is allowed, the mode stays as it is and CanSearch is
    /// false.
    /// </summary>
    public TsangReportViewModel(PermissionService? perm = null)
    {
        _perm = perm;
        _ = LoadGubunAsync();

        if (!IsPurchase && !CanSales && CanPurchase) IsPurchase = true;
        if (IsPurchase && !CanPurchase && CanSales) IsPurchase = false;
    }

    /// <summary>
    /// Reads the groups ordered by gcode and selects the first one. A failure is shown in the
    /// status line, leaving the list empty or partly filled after the Clear.
    /// </summary>
    private async Task LoadGubunAsync()
    {
        try
        {
            GubunItems.Clear();
            var dt = await CalrirenDB.DtAsync("select gcode, gname from gegu order by gcode");
            foreach (DataRow r in dt.Rows)
                GubunItems.Add(new GubunGItem { GCode = Calriren.CalrirenNull(r["gcode"]), GName = Calriren.CalrirenNull(r["gname"]) });
            if (GubunItems.Count > 0) SelectedGubun = GubunItems[0];
        }
        catch (Exception ex) { StatusText = "거래처구분 조회 실패: " + ex.Message; }
    }

    /// <summary>
    /// Search is enabled only for the mode the user may view.
    /// </summary>
    private bool CanSearch() => IsPurchase ? CanPurchase : CanSales;

    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync()
    {
        try
        {
            StatusText = "조회중...";
            DateTime baseDate = BaseDate;
            // The window runs from the first day of the month eleven months before BaseDate to the
            // end of BaseDate's month. With a base date in March, it covers April of the previous
            // year through March.
            DateTime startDate = baseDate.AddMonths(-11);
            string d1 = startDate.ToString("yyyy-MM") + "-01";
            // Using '-99' as the day makes the upper bound cover every day of the base month when
            // mday is compared as text.
            string d2 = baseDate.ToString("yyyy-MM") + "-99";

            // 11 selects purchase slips and 21 selects sales slips in mtig. LoadDetailAsync uses
            // the same values.
            int mgu = IsPurchase ? 11 : 21;
            // Entry i-1 is i-12 months from the base month. So index 0 is eleven months back and
            // index 11 is the base month itself.
            for (int i = 1; i <= 12; i++)
                MonthHeaders[i - 1] = baseDate.AddMonths(i - 12).ToString("yyyy-MM");

            string gubunWhere = "";
            var sqlParams = new List<(string, object)>();
            // The group code is bound as a parameter and filters only the outer query.
            if (UseGubunFilter && SelectedGubun != null && !string.IsNullOrEmpty(SelectedGubun.GCode))
            {
                gubunWhere = " and G.gcode = @gcode";
                sqlParams.Add(("@gcode", SelectedGubun.GCode));
            }

            // 서브쿼리: 최근 12개월 매출/매입, 결제/수금 집계
            var sbQuery = new StringBuilder();
            sbQuery.Append($"select code");
            for (int i = 0; i < 12; i++)
            {
                string mh = MonthHeaders[i];
                // For each customer there is one pair of columns per month. gs sums tgs, and ig
                // sums ig + dcg, over slips whose first seven characters of mday equal that
                // month's header.
                sbQuery.Append($", SUM(IF(MID(mday,1,7) = '{mh}', tgs,     0)) AS gs{i + 1}");
                sbQuery.Append($", SUM(IF(MID(mday,1,7) = '{mh}', ig + dcg, 0)) AS ig{i + 1}");
            }
            sbQuery.Append(" from mtig");
            sbQuery.Append($" where mgu = {mgu}");
            sbQuery.Append($" and mday between '{d1}' and '{d2}'");
            sbQuery.Append(" group by code");

            // 메인쿼리: 거래처별 최종 전표의 잔액
            var sb = new StringBuilder();
            sb.Append("select G.code, G.name, M.hms");
            for (int i = 0; i < 12; i++)
            {
                sb.Append($", Q.gs{i + 1}, Q.ig{i + 1}");
            }
            // X picks, for each customer, the highest mkey among this mode's slips up to the
            // window end. Joining that back to mtig gives the slip's hms, used as the current
            // balance. Customers whose slips all lie before the window still appear, with NULL
            // monthly columns from the left join to Q.
            sb.Append(" from ((select code, max(mkey) as mkey from mtig");
            sb.Append($" where mgu = {mgu} and mday <= '{d2}'");
            sb.Append(" group by code) X");
            sb.Append(" left join mtig M on X.mkey = M.mkey)");
            sb.Append($" left join ({sbQuery}) Q on X.code = Q.code");
            // gere supplies the name and group. With the filter on, the where clause drops
            // customers whose group differs, including those without a gere row.
            sb.Append(" left join gere G on X.code = G.code");
            sb.Append($" where 1=1{gubunWhere}");
            sb.Append(" order by G.code");

            string sql = sb.ToString();
            var sqlArgs = sqlParams.ToArray();

            // The query and all post-processing run inside the busy dialog with progress reports.
            // A null result is treated as cancelled below.
            var dt = await CalrirenBusyDialog.RunAsync(
                System.Windows.Application.Current.MainWindow,
                "거래실적 조회중... (" + (IsPurchase ? "매입" : "매출") + ")",
                async (progress, subProgress, ct) =>
                {
                    subProgress.Report("12개월 통합 집계 조회...");
                    progress.Report(10);
                    var result = await CalrirenDB.DtAsync(sql, ct, sqlArgs);
                    progress.Report(80);

                    // 계산 컬럼(이월금) 추가
                    result.Columns.Add("jms", typeof(decimal));

                    subProgress.Report("이월금액 계산...");
                    foreach (DataRow row in result.Rows)
                    {
                        // jms is worked back from the closing balance: hms minus all gs plus all
                        // ig. For example, hms 500 with sales of 300 and receipts of 100 over the
                        // twelve months gives 500 - 300 + 100 = 300.
                        decimal val = ToDec(row["hms"]);
                        for (int m = 1; m <= 12; m++)
                        {
                            val -= ToDec(row["gs" + m]);
                            val += ToDec(row["ig" + m]);
                        }
                        row["jms"] = val;
                    }

                    progress.Report(90);
                    // Rows are collected first and removed after the loop, because removing from
                    // Rows while enumerating it would throw.
                    var removeRows = new List<DataRow>();
                    foreach (DataRow row in result.Rows)
                    {
                        bool allZero = true;
                        for (int m = 1; m <= 12; m++)
                        {
                            if (ToDec(row["gs" + m]) != 0 || ToDec(row["ig" + m]) != 0)
                            {
                                allZero = false;
                                break;
                            }
                        }
                        // Without IncludeUnpaid, a customer with no movement in all twelve months
                        // is dropped. With it, such a customer stays when hms is non-zero, so an
                        // idle customer with a balance of 200 is still listed.
                        bool isImmediate = IncludeUnpaid ? (allZero && ToDec(row["hms"]) == 0) : allZero;
                        if (isImmediate) removeRows.Add(row);
                    }
                    foreach (var row in removeRows) result.Rows.Remove(row);

                    // 합계 행
                    var sumrow = result.NewRow();
                    // A DBNull code marks the total row. The page relies on this to skip numbering
                    // and to style the row.
                    sumrow["code"] = DBNull.Value;
                    sumrow["name"] = "[합계]";
                    decimal tjms = 0, thms = 0;
                    // The arrays are sized 13 so that index m matches month m for 1..12.
                    var tgs = new decimal[13];
                    var tig = new decimal[13];
                    // Totals are taken after the removal, so they cover only the customers still
                    // listed.
                    foreach (DataRow r in result.Rows)
                    {
                        tjms += ToDec(r["jms"]);
                        thms += ToDec(r["hms"]);
                        for (int m = 1; m <= 12; m++)
                        {
                            tgs[m] += ToDec(r["gs" + m]);
                            tig[m] += ToDec(r["ig" + m]);
                        }
                    }
                    sumrow["jms"] = tjms;
                    sumrow["hms"] = thms;
                    for (int m = 1; m <= 12; m++)
                    {
                        sumrow["gs" + m] = tgs[m];
                        sumrow["ig" + m] = tig[m];
                    }
                    // Inserted at position 0 so the total row comes first in the default view.
                    result.Rows.InsertAt(sumrow, 0);

                    progress.Report(100);
                    subProgress.Report("완료");
                    return result;
                }
            );

            if (dt == null)
            {
                StatusText = "취소됨";
                return;
            }

            RowsView = dt.DefaultView;
            // The count excludes the total row. It is 0 when only the total row remains.
            RecordCount = dt.Rows.Count - 1; // 합계행 제외
            StatusText = $"조회완료 — {RecordCount}건 · {d1} ~ {d2} · {(IsPurchase ? "매입" : "매출")}";
        }
        catch (Exception ex)
        {
            // A failure leaves the previous RowsView in place and reports the message in both the
            // status text and a message box.
            StatusText = $"조회 실패: {ex.Message}";
            System.Windows.MessageBox.Show($"거래실적 조회 실패: {ex.Message}", "오류", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// null and DBNull count as zero. Months with no slips arrive as DBNull through the left join.
    /// </summary>
    private static decimal ToDec(object? v)
        => v is null or DBNull ? 0m : Calriren.CalrirenDec(v);

    /// <summary>
    /// Replaces a column with a decimal-typed copy. Values are converted through ToDec into a
    /// temporary column, the original is removed, and the copy takes its name, which moves the
    /// column to the end. Missing columns and columns that are already decimal are left alone.
    /// </summary>
    private static void EnsureDecimalColumn(DataTable dt, string col)
    {
        if (!dt.Columns.Contains(col)) return;
        if (dt.Columns[col]!.DataType == typeof(decimal)) return;
        var t = new DataColumn(col + "__tmp", typeof(decimal));
        dt.Columns.Add(t);
        foreach (DataRow r in dt.Rows) r[t] = ToDec(r[col]);
        dt.Columns.Remove(col);
        t.ColumnName = col;
    }

    private int _detailLoadVersion;

    /// <summary>상세내역 조회 — 해당 거래처의 기간 내 거래 내역</summary>
    public async Task LoadDetailAsync(long code, string codeName, string? ymMonth = null)
    {
        int version = ++_detailLoadVersion;
        try
        {
            // Clearing first also hides the detail pane through the page's CollectionChanged
            // handler. A code of zero or less leaves the list empty and resets the title.
            DetailRows.Clear();
            if (code <= 0) { DetailTitle = "내역조회"; return; }

            int mgu = IsPurchase ? 11 : 21;
            string d1;
            string d2;
            string titleRange;

            // A given ymMonth narrows the range to that one month. Otherwise the same twelve-month
            // window as SearchAsync is used, read from the current BaseDate.
            if (!string.IsNullOrEmpty(ymMonth))
            {
                d1 = ymMonth + "-01";
                d2 = ymMonth + "-99";
                titleRange = ymMonth;
            }
            else
            {
                DateTime startDate = BaseDate.AddMonths(-11);
                d1 = startDate.ToString("yyyy-MM") + "-01";
                d2 = BaseDate.ToString("yyyy-MM") + "-99";
                titleRange = startDate.ToString("yyyy-MM") + "~" + BaseDate.ToString("yyyy-MM");
            }

            string gubunWhere = "";
            if (UseGubunFilter && SelectedGubun != null && !string.IsNullOrEmpty(SelectedGubun.GCode))
            {
                gubunWhere = SelectedGubun.GCode;
            }

            // The dates and the group code are bound as parameters.
            var sqlParams = new List<(string, object)> { ("@d1", d1), ("@d2", d2) };
            var sb = new StringBuilder();
            sb.Append("select T.mgu, T.mday, T.no1, T.no2, T.scode, T.sname, T.kug, T.unit,");
            sb.Append(" T.su, T.ig, T.igem, T.tg, T.tgem, T.pbg,");
            sb.Append(" G.code as gcode, G.name as gname,");
            sb.Append(" S.sname as sn, S.kug as sk, S.unit as st");
            // Each tsan line is matched to its mtig slip on mgu, mday and no1 to find the customer
            // code. sang supplies fallback item fields, and gere supplies the group.
            sb.Append(" from ((tsan T left join mtig M on T.mgu = M.mgu and T.mday = M.mday and T.no1 = M.no1)");
            sb.Append(" left join sang S on T.scode = S.scode)");
            sb.Append(" left join gere G on M.code = G.code");
            sb.Append($" where M.code = {code} and T.mgu = {mgu}");
            sb.Append(" and T.mday between @d1 and @d2");

            if (!string.IsNullOrEmpty(gubunWhere))
            {
                sb.Append(" and G.gcode = @gcode");
                sqlParams.Add(("@gcode", gubunWhere));
            }

            // Newest lines first, then by mgu, no1 and no2, each descending.
            sb.Append(" order by T.mday desc, T.mgu desc, T.no1 desc, T.no2 desc");

            var dt = await CalrirenDB.DtAsync(sb.ToString(), sqlParams.ToArray());
            if (version != _detailLoadVersion) return;
            foreach (DataRow r in dt.Rows)
            {
                string sname = Calriren.CalrirenNull(r["sname"]);
                string kug = Calriren.CalrirenNull(r["kug"]);
                string unit = Calriren.CalrirenNull(r["unit"]);
                // Values stored on the line are used as they are. Only when both sname and kug are
                // empty are all three fields, unit included, taken from sang.
                if (string.IsNullOrEmpty(sname) && string.IsNullOrEmpty(kug))
                {
                    sname = Calriren.CalrirenNull(r["sn"]);
                    kug = Calriren.CalrirenNull(r["sk"]);
                    unit = Calriren.CalrirenNull(r["st"]);
                }
                // The mode is read from each row's own mgu. Purchase lines show ig and igem, sales
                // lines tg and tgem, and both end up in Tg and Tgem.
                bool isPurchase = Calriren.CalrirenInt(r["mgu"]) == 11;
                decimal jk = isPurchase ? Calriren.CalrirenDec(r["ig"]) : Calriren.CalrirenDec(r["tg"]);
                decimal jkm = isPurchase ? Calriren.CalrirenDec(r["igem"]) : Calriren.CalrirenDec(r["tgem"]);
                DetailRows.Add(new TsangDetailRow
                {
                    Mgu = isPurchase ? "매입" : "매출",
                    Mday = Calriren.CalrirenNull(r["mday"]),
                    Code = Calriren.CalrirenInt(r["scode"]),
                    Name = sname,
                    Scode = Calriren.CalrirenInt(r["scode"]),
                    Sname = sname,
                    Kug = kug,
                    Unit = unit,
                    Su = Calriren.CalrirenDec(r["su"]),
                    Tg = jk,
                    Tgem = jkm,
                    Pbg = Calriren.CalrirenNull(r["pbg"])
                });
            }
            // The title shows the customer, the mode, the date range and the number of lines
            // loaded.
            DetailTitle = $"내역조회 — [{code}] {codeName} · {(IsPurchase ? "매입" : "매출")} · {titleRange} ({DetailRows.Count}건)";
        }
        catch (Exception ex)
        {
            // On failure the title carries the message, and any rows added before the error stay
            // in DetailRows.
            if (version != _detailLoadVersion) return;
            DetailTitle = "내역조회 실패: " + ex.Message;
        }
    }
}
