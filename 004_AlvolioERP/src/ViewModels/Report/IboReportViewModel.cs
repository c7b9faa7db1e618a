/*
 * Builds a daily business report for TargetDate by running five independent database loads in
 * parallel and publishing their results as bindable properties and collections. RefreshAsync
 * formats the date once and fans out to loaders for the day and month-to-date summaries, the
 * per-partner purchase and sales rows, the day's ledger entries, and the cumulative balances. Each
 * loader writes only its own properties, so the loaders share no state beyond the date strings.
 * DayProfit is computed rather than stored, so the change hooks for BuyDay and SelDay raise its
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace Alvolio.ERP.ViewModels.Report;

/// <summary>
/// 영업일보 ViewModel.
/// </summary>

public partial class IboReportViewModel : ObservableObject
{
    /// <summary>
    /// Computed from the two day summaries, for example SelDay.Gs 500 minus BuyDay.Gs 800 gives
    /// -300. The summaries start as empty objects, so this can be read before the first refresh.
    /// </summary>
    public decimal DayProfit => SelDay.Gs - BuyDay.Gs;
    /// <summary>
    /// Zero counts as positive, so a day with no trading is shown as a profit.
    /// </summary>
    public bool    IsDayProfitPositive => DayProfit >= 0;

    // ── 날짜 ─────────────────────────────────────────────────────
    [ObservableProperty] private DateTime _targetDate = DateTime.Today;

    // ── 상태 ─────────────────────────────────────────────────────
    [ObservableProperty] private bool   _isBusy;
    [ObservableProperty] private string _statusText = "일자를 선택 후 [조회]를 클릭하세요.";

    // ── 매입/매출 요약 (당일, 월 누계) ──────────────────────────
    [ObservableProperty] private IboSummary _buyDay   = new();
    [ObservableProperty] private IboSummary _buyMonth = new();
    [ObservableProperty] private IboSummary _selDay   = new();
    [ObservableProperty] private IboSummary _selMonth = new();

    // ── 미수금/미지급/자산/부채 ─────────────────────────────────
    [ObservableProperty] private decimal _misuGem;     // 매출 미수금 누계
    [ObservableProperty] private decimal _mijiGem;     // 매입 미결제 누계
    [ObservableProperty] private decimal _assetGem;
    [ObservableProperty] private decimal _debtGem;
    [ObservableProperty] private decimal _prevBalance; // 전일까지 잔액
    [ObservableProperty] private decimal _todayBalance;// 당일까지 잔액

    // ── 거래처별 내역 ───────────────────────────────────────────
    public ObservableCollection<IboTxRow> BuyRows { get; } = new();
    public ObservableCollection<IboTxRow> SelRows { get; } = new();
    public ObservableCollection<IboHenRow> HenRows { get; } = new();

    // ── 전표 합계 ───────────────────────────────────────────────
    [ObservableProperty] private decimal _henIgSum;
    [ObservableProperty] private decimal _henTgSum;

    // ── 조회 ────────────────────────────────────────────────────
    // 다섯 개의 조회를 병렬로 실행
    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Ignores a second refresh while one is running, so two sets of loaders never fill the
        // same collections at once.
        if (IsBusy) return;
        IsBusy = true;
        StatusText = "조회 중…";
        try
        {
            // The day string is passed as a query parameter to every loader; monthStart keeps the
            // year and month but fixes the day to 01, so the BETWEEN range covers the first of the
            // month through the chosen day.
            string day      = TargetDate.ToString("yyyy-MM-dd");
            string monthStart = TargetDate.ToString("yyyy-MM-01");

            // If any loader throws, WhenAll rethrows after all tasks finish, and the catch shows
            // the message. Properties already set by loaders that succeeded keep their new values.
            await Task.WhenAll(
                LoadSummaryAsync(day, monthStart),
                LoadBuyRowsAsync(day),
                LoadSelRowsAsync(day),
                LoadHenRowsAsync(day),
                LoadBalancesAsync(day));

            StatusText = $"{TargetDate:yyyy년 MM월 dd일} 영업일보 조회 완료";
        }
        catch (Exception ex)
        {
            StatusText = $"오류: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    // 매입/매출 요약 (당일, 월 누계) 병렬 조회
    private async Task LoadSummaryAsync(string day, string monthStart)
    {
        // 매입: mgu=11
        var t1 = QuerySummaryAsync(11, "mday = @day", ("@day", day));
        // BETWEEN includes both ends, so the month total includes the chosen day itself.
        var t2 = QuerySummaryAsync(11, "mday BETWEEN @monthStart AND @day", ("@monthStart", monthStart), ("@day", day));
        // 매출: mgu=21
        var t3 = QuerySummaryAsync(21, "mday = @day", ("@day", day));
        var t4 = QuerySummaryAsync(21, "mday BETWEEN @monthStart AND @day", ("@monthStart", monthStart), ("@day", day));

        await Task.WhenAll(t1, t2, t3, t4);

        // Reading Result here does not block, because WhenAll has already completed all four
        // tasks.
        BuyDay   = t1.Result;
        BuyMonth = t2.Result;
        SelDay   = t3.Result;
        SelMonth = t4.Result;
    }

    /// <summary>
    /// mgu and the where fragment are spliced into the SQL text, while the date values travel as
    /// parameters.
    /// </summary>
    private async Task<IboSummary> QuerySummaryAsync(int mgu, string where, params (string, object)[] args)
    {
        var dt = await CalrirenDB.DtAsync(
            $"""
            SELECT COUNT(*) AS cnt,
                               SUM(gs)  AS gs,
                               SUM(vat) AS vat,
                               SUM(ig)  AS ig,
                               SUM(dcg) AS dcg
                        FROM mtig
                        WHERE mgu={mgu} AND {where}
            """, args);

        // An aggregate without GROUP BY returns one row even when nothing matches; in that case
        // the SUM columns are NULL and reach the Calriren helpers as DBNull.
        if (dt.Rows.Count == 0) return new();
        var row = dt.Rows[0];
        return new IboSummary
        {
            Cnt = Calriren.CalrirenInt(row["cnt"]),
            Gs  = Calriren.CalrirenDec(row["gs"]),
            Vat = Calriren.CalrirenDec(row["vat"]),
            Ig  = Calriren.CalrirenDec(row["ig"]),
            Dcg = Calriren.CalrirenDec(row["dcg"]),
        };
    }

    // 당일 거래처별 매입 내역
    private async Task LoadBuyRowsAsync(string day)
    {
        // The LEFT JOIN keeps rows whose code has no partner in gere, giving them a NULL name.
        // Grouping by name puts all such rows in one group and merges partners that share a name.
        // Results are sorted by largest amount first.
        var dt = await CalrirenDB.DtAsync(
            """
            SELECT G.name,
                               SUM(M.gs)  AS gs,
                               SUM(M.vat) AS vat,
                               SUM(M.ig)  AS ig,
                               SUM(M.dcg) AS dcg
                        FROM mtig M LEFT JOIN gere G ON M.code = G.code
                        WHERE M.mgu = 11 AND M.mday = @day
                        GROUP BY G.name
                        ORDER BY SUM(M.gs) DESC
            """, ("@day", day));
        // The collection is cleared after the await, so the old rows stay visible while the query
        // runs. When the refresh starts on the UI thread, this continuation resumes there.
        BuyRows.Clear();
        foreach (System.Data.DataRow row in dt.Rows)
            BuyRows.Add(new IboTxRow
            {
                Name = Calriren.CalrirenNull(row["name"]),
                Gs = Calriren.CalrirenDec(row["gs"]),
                Vat = Calriren.CalrirenDec(row["vat"]),
                Ig = Calriren.CalrirenDec(row["ig"]),
                Dcg = Calriren.CalrirenDec(row["dcg"]),
            });
    }

    // 당일 거래처별 매출 내역
    private async Task LoadSelRowsAsync(string day)
    {
        var dt = await CalrirenDB.DtAsync(
            """
            SELECT G.name,
                               SUM(M.gs)  AS gs,
                               SUM(M.vat) AS vat,
                               SUM(M.ig)  AS ig,
                               SUM(M.dcg) AS dcg
                        FROM mtig M LEFT JOIN gere G ON M.code = G.code
                        WHERE M.mgu = 21 AND M.mday = @day
                        GROUP BY G.name
                        ORDER BY SUM(M.gs) DESC
            """, ("@day", day));
        SelRows.Clear();
        foreach (System.Data.DataRow row in dt.Rows)
            SelRows.Add(new IboTxRow
            {
                Name = Calriren.CalrirenNull(row["name"]),
                Gs = Calriren.CalrirenDec(row["gs"]),
                Vat = Calriren.CalrirenDec(row["vat"]),
                Ig = Calriren.CalrirenDec(row["ig"]),
                Dcg = Calriren.CalrirenDec(row["dcg"]),
            });
    }

    // 당일 전표 내역과 IG/TG 합계
    private async Task LoadHenRowsAsync(string day)
    {
        // Only entries with gu1 '0' are listed, ordered by gu and then by the two numbers.
        var dt = await CalrirenDB.DtAsync(
            """
            SELECT J.code, J.id, J.jname, J.ig, J.tg
                        FROM jepo J
                        WHERE J.jdate=@day AND J.gu1='0'
                        ORDER BY J.gu, J.no1, J.no2
            """, ("@day", day));
        HenRows.Clear();
        foreach (System.Data.DataRow row in dt.Rows)
            HenRows.Add(new IboHenRow
            {
                CodeId = $"{Calriren.CalrirenNull(row["code"])}-{Calriren.CalrirenNull(row["id"])}",
                Jname  = Calriren.CalrirenNull(row["jname"]),
                Ig     = Calriren.CalrirenDec(row["ig"]),
                Tg     = Calriren.CalrirenDec(row["tg"]),
            });
        // The totals are summed from the loaded rows rather than queried, so they always match the
        // list on screen.
        HenIgSum = HenRows.Sum(row => row.Ig);
        HenTgSum = HenRows.Sum(row => row.Tg);
    }

    // 미수금/미결제/계정 잔액 (조회일까지 누적)
    private async Task LoadBalancesAsync(string day)
    {
        // 매출 미수금 (mgu=21, ~day까지 누적)
        string sqlSelTotal = "SELECT SUM(hms) FROM mtig WHERE mgu=21 AND mday<=@day";
        // 매입 미결제 잔액 (mgu=11, ~day까지 누적)
        string sqlBuyTotal = "SELECT SUM(hms) FROM mtig WHERE mgu=11 AND mday<=@day";
        // 전일까지 잔액
        string sqlAsset = "SELECT SUM(igh+mtig-tgh-mitg) FROM jepoh WHERE jdate BETWEEN '1900-01-01' AND @prevDay";
        // 당일까지 잔액
        string sqlDebt  = "SELECT SUM(igh+mtig-tgh-mitg) FROM jepoh WHERE jdate BETWEEN '1900-01-01' AND @day";

        // The amounts run from the earliest date through the given day. TodayBalance minus
        // PrevBalance therefore equals the movement on the chosen day alone.
        var t1 = CalrirenDB.ScalarAsync(sqlSelTotal, ("@day", day));
        var t2 = CalrirenDB.ScalarAsync(sqlBuyTotal, ("@day", day));
        var t3 = CalrirenDB.ScalarAsync(sqlAsset, ("@prevDay", GetPrevDay(day)));
        var t4 = CalrirenDB.ScalarAsync(sqlDebt, ("@day", day));
        await Task.WhenAll(t1, t2, t3, t4);

        MisuGem      = Calriren.CalrirenDec(t1.Result);     // 매출 미수금
        MijiGem      = Calriren.CalrirenDec(t2.Result);     // 매입 미결제 잔액
        PrevBalance  = Calriren.CalrirenDec(t3.Result);     // 전일까지 잔액
        TodayBalance = Calriren.CalrirenDec(t4.Result);     // 당일까지 잔액
    }

    /// <summary>
    /// AddDays handles month and year boundaries; for the first of a month it returns the last day
    /// of the previous month.
    /// </summary>
    private static string GetPrevDay(string day)
    {
        // day가 'yyyy-MM-dd' 형식이라고 가정 → 전일 반환
        if (DateTime.TryParse(day, out var d))
            return d.AddDays(-1).ToString("yyyy-MM-dd");
        // If the string does not parse, the day itself is returned, and the previous balance then
        // equals today's.
        return day;
    }

    /// <summary>
    /// Only fires when the whole summary object is replaced, as LoadSummaryAsync does; changing Gs
    /// on the existing object raises nothing.
    /// </summary>
    partial void OnBuyDayChanged(IboSummary value)
    {
        OnPropertyChanged(nameof(DayProfit));
        OnPropertyChanged(nameof(IsDayProfitPositive));
    }

    partial void OnSelDayChanged(IboSummary value)
    {
        OnPropertyChanged(nameof(DayProfit));
        OnPropertyChanged(nameof(IsDayProfitPositive));
    }
}
