/*
 * Drives a customer statement screen. LoadAsync resets the period to the current month, fills the
 * name and contact fields from gere for one code, and picks which of the two mtig groups (mgu 11
 * or 21) is preselected. Every query method reads the shared Gcode, MguIndex, Sdate and Edate, so
 * these must be set before Print runs. Print chooses a query by TypeIndex, stops with a notice
 * when it returns no rows, passes the tables to PCallRenderer.Render, and shows the document
 * modally in PrintPreviewWindow. Any exception from query, render or preview ends in an error box
 * and is not rethrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class PCallViewModel : ObservableObject
{
    private readonly TcpClientService _tcp;
    private readonly AppState _app;

    // ── 선택 기간 ──
    [ObservableProperty] private int _gcode = 0;
    [ObservableProperty] private string _cname = "";
    [ObservableProperty] private DateTime _sdate = DateTime.Today;
    [ObservableProperty] private DateTime _edate = DateTime.Today;
    [ObservableProperty] private DateTime _cdate = DateTime.Today;

    // ── 구분 탭: 0=일반A 1=업체A 2=매출 3=일반B 4=업체B 5=매출손익 6=반품 7=월별집계
    [ObservableProperty] private int _typeIndex = 0;
    /// <summary>
    /// Positions here are the TypeIndex values; Print handles 5, 6 and 7 on their own and sends
    /// every other index through its default branch.
    /// </summary>
    public List<string> TypeItems { get; } = new()
        { "일반청구A", "업체청구A", "매출내역", "일반청구B", "업체청구B", "매출손익", "반품내역", "월별집계" };

    // ── 매입매출 구분 (0=매입 1=매출) ──
    [ObservableProperty] private int _mguIndex = 1;

    // ── 기간 구분: 0=사용자입력 1=당기 2=금월 3=금주 ──
    [ObservableProperty] private int _periodMode = 0;

    // ── 부가세 처리: 0=합산 1=분리 2=제외 ──
    [ObservableProperty] private int _vatMode = 0;
    public List<string> VatItems { get; } = new() { "합산", "분리", "제외" };

    // ── 정렬: 0=품목순 1=일자순 ──
    [ObservableProperty] private int _sortIndex = 0;
    public List<string> SortItems { get; } = new() { "품목순", "일자순" };

    // ── 옵션 체크박스 ──
    [ObservableProperty] private bool _sumByItem = false;
    [ObservableProperty] private bool _printQtySum = false;
    [ObservableProperty] private bool _printStamp = false;
    [ObservableProperty] private string _footerText = "";
    [ObservableProperty] private bool _printFooter = false;
    [ObservableProperty] private bool _printBiz = false;
    [ObservableProperty] private bool _depositNegSign = false;

    // ── 거래처 사업자정보 (gere 테이블에서 로드) ──
    [ObservableProperty] private string _saup = "";
    [ObservableProperty] private string _tel = "";
    [ObservableProperty] private string _htel = "";
    [ObservableProperty] private string _fax = "";

    // ── 출력/엑셀 활성 상태 (iSet) ──
    [ObservableProperty] private int _iSet = 0;
    /// <summary>
    /// Both flags are computed from ISet alone: below 4 allows print and export, exactly 4 allows
    /// print only, and 5 or more blocks both.
    /// </summary>
    public bool CanPrint => ISet < 5;
    public bool CanExcel => ISet < 4;

    // 일반 Enabled 제어 (매출 미등록 시 매출 라디오 비활성화)
    [ObservableProperty] private bool _isMguPurchaseEnabled = false;
    [ObservableProperty] private bool _isMguSalesEnabled = false;

    [ObservableProperty] private string _statusText = "";

    public PCallViewModel(TcpClientService tcp, AppState app)
    {
        _tcp = tcp;
        _app = app;
    }

    public async Task LoadAsync(int gcode)
    {
        Gcode = gcode;

        var today = DateTime.Today;
        // The period spans the whole current month: for a day in a 30-day month, Sdate becomes the
        // 1st and Edate the 30th.
        Sdate = new DateTime(today.Year, today.Month, 1);
        Edate = new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));
        Cdate = today;
        VatMode = 0;
        SortIndex = 0;
        TypeIndex = 0;
        PeriodMode = 0;

        await LoadGereAsync();
        await DetermineOption2EnableAsync();
        
        StatusText = "거래처 정보를 불러왔습니다.";
    }

    /// <summary>
    /// If no gere row matches, the name and contact fields keep whatever values they held before
    /// the call.
    /// </summary>
    private async Task LoadGereAsync()
    {
        var dt = await CalrirenDB.DtAsync(
            "SELECT bname, bsaup, tel, htel, fax FROM gere WHERE code = @code",
            ("@code", Gcode));

        if (dt.Rows.Count > 0)
        {
            var row = dt.Rows[0];
            // Field<string> yields null for a database NULL, and ?? turns it into an empty string
            // so the bound text never becomes null.
            Cname = row.Field<string>("bname") ?? "";
            Saup = row.Field<string>("bsaup") ?? "";
            Tel = row.Field<string>("tel") ?? "";
            Htel = row.Field<string>("htel") ?? "";
            Fax = row.Field<string>("fax") ?? "";
        }
    }

    /// <summary>
    /// Runs two separate count queries, then treats a missing result row as a count of zero.
    /// </summary>
    private async Task DetermineOption2EnableAsync()
    {
        // 매입 1건 이상 확인
        var dtPurchase = await CalrirenDB.DtAsync("SELECT count(*) AS cnt FROM mtig WHERE mgu=11 AND code=@code", ("@code", Gcode));
        var dtSales = await CalrirenDB.DtAsync("SELECT count(*) AS cnt FROM mtig WHERE mgu=21 AND code=@code", ("@code", Gcode));

        int cntPurchase = dtPurchase.Rows.Count > 0 ? Convert.ToInt32(dtPurchase.Rows[0]["cnt"]) : 0;
        int cntSales = dtSales.Rows.Count > 0 ? Convert.ToInt32(dtSales.Rows[0]["cnt"]) : 0;

        IsMguPurchaseEnabled = cntPurchase > 0;
        IsMguSalesEnabled = cntSales > 0;

        // Example: 3 mgu=11 rows and 0 mgu=21 rows gives MguIndex 0. Zero rows in both groups
        // still gives 1, even though both radios are then disabled.
        if (!IsMguSalesEnabled && IsMguPurchaseEnabled)
            MguIndex = 0; // 매입만 있으면 매입 기본
        else
            MguIndex = 1; // 매출 있거나 둘 다 없으면 매출 기본
    }

    // ─── 조회 ───

    public async Task<DataTable> GetMtigDataAsync()
    {
        // MguIndex 0 maps to mgu 11 and any other value to 21; every query below except
        // GetWegatDataAsync uses this same mapping. Dates are sent as yyyy-MM-dd text, and BETWEEN
        // includes both ends.
        int mgu = MguIndex == 0 ? 11 : 21;

        // mtig: 헤더(날짜, 금액합계)
        var dt = await CalrirenDB.DtAsync(
            @"SELECT mday, no1, gs, vat, dcg, ig, hms, bigo, vx
                    FROM mtig
                    WHERE mgu=@mgu AND code=@code AND mday BETWEEN @sdate AND @edate
                    ORDER BY mgu, mday, no1",
            ("@mgu", mgu), ("@code", Gcode),
            ("@sdate", Sdate.ToString("yyyy-MM-dd")), ("@edate", Edate.ToString("yyyy-MM-dd")));
        return dt;
    }

    /// <summary>
    /// The customer filter is applied through the joined mtig header, because the code column is
    /// read from M. The LEFT JOIN keeps lines whose scode has no sang row, with empty strings in
    /// its place. Both the master name, spec and unit and the line's own copies (sn, ku, un) are
    /// returned.
    /// </summary>
    public async Task<DataTable> GetTsanDataAsync()
    {
        int mgu = MguIndex == 0 ? 11 : 21;
        var dt = await CalrirenDB.DtAsync(
            @"SELECT T.mday, T.no1, T.no2, T.scode, T.su, T.tg, T.tgem, T.ig, T.igem, T.qvx,
                           COALESCE(S.sname,'') AS sname, COALESCE(S.kug,'') AS kug,
                           COALESCE(S.unit,'') AS unit,
                           COALESCE(T.sname,'') AS sn, COALESCE(T.kug,'') AS ku, COALESCE(T.unit,'') AS un,
                           COALESCE(T.pbg,'') AS pbg
                    FROM tsan T
                    INNER JOIN mtig M ON M.mgu=T.mgu AND M.mday=T.mday AND M.no1=T.no1
                    LEFT JOIN sang S ON T.scode=S.scode
                    WHERE T.mgu=@mgu AND M.code=@code AND T.mday BETWEEN @sdate AND @edate
                    ORDER BY T.mday, T.no1, T.no2",
            ("@mgu", mgu), ("@code", Gcode),
            ("@sdate", Sdate.ToString("yyyy-MM-dd")), ("@edate", Edate.ToString("yyyy-MM-dd")));
        return dt;
    }

    /// <summary>
    /// Returns one row per item and price instead of one per line. Items with a NULL scode are
    /// pooled under 0, and the same item sold at two ig values gives two rows.
    /// </summary>
    public async Task<DataTable> GetTsanSumByItemAsync(int sortIndex)
    {
        int mgu = MguIndex == 0 ? 11 : 21;

        // With sortIndex 1, rows follow the first appearance of each item (xmday). Any other value
        // sorts by master name, then spec.
        string orderBy = sortIndex == 1 ? "ORDER BY xmday, MIN(S.sname), MIN(S.kug)" : "ORDER BY MIN(S.sname), MIN(S.kug)";
        // xmday joins mday with no1 and no2, each left-padded to four digits, so text order
        // matches slip and line order. For example, no1 7 and no2 12 become 0007 and 0012, and MIN
        // picks the earliest line of the group.
        var dt = await CalrirenDB.DtAsync(
            $@"SELECT IF(ISNULL(T.scode), 0, T.scode) AS scode,
                            SUM(T.su)                  AS tsu,
                            T.ig,
                            COALESCE(MIN(S.sname), '') AS sname,
                            COALESCE(MIN(S.kug),   '') AS kug,
                            COALESCE(MIN(S.unit),  '') AS unit,
                            COALESCE(MIN(T.sname), '') AS sn,
                            COALESCE(MIN(T.kug),   '') AS ku,
                            COALESCE(MIN(T.unit),  '') AS un,
                            MIN(CONCAT(T.mday,
                                RIGHT(CONCAT('0000', T.no1), 4),
                                RIGHT(CONCAT('0000', T.no2), 4))) AS xmday
                     FROM tsan T
                     INNER JOIN mtig M ON M.mgu = T.mgu AND M.mday = T.mday AND M.no1 = T.no1
                     LEFT  JOIN sang S ON T.scode = S.scode
                     WHERE T.mgu  = @mgu
                       AND M.code = @code
                       AND T.mday BETWEEN @sdate AND @edate
                     GROUP BY IF(ISNULL(T.scode), 0, T.scode), T.ig
                     {orderBy}",
            ("@mgu", mgu), ("@code", Gcode),
            ("@sdate", Sdate.ToString("yyyy-MM-dd")), ("@edate", Edate.ToString("yyyy-MM-dd")));
        return dt;
    }

    /// <summary>
    /// Same join as the detail query, but kept to lines with negative quantity, which is how
    /// returns are picked out here.
    /// </summary>
    public async Task<DataTable> GetMbanDataAsync()
    {
        int mgu = MguIndex == 0 ? 11 : 21;
        var dt = await CalrirenDB.DtAsync(
            @"SELECT T.mday, T.no1, T.no2, T.scode, T.su, T.tg, T.tgem, T.ig,
                           COALESCE(S.sname, '') AS sname,
                           COALESCE(S.kug,   '') AS kug,
                           COALESCE(S.unit,  '') AS unit,
                           COALESCE(T.sname, '') AS sn,
                           COALESCE(T.kug,   '') AS ku,
                           COALESCE(T.unit,  '') AS un
                    FROM mtig M
                    INNER JOIN tsan T ON M.mgu = T.mgu AND M.mday = T.mday AND M.no1 = T.no1
                    LEFT  JOIN sang S ON T.scode = S.scode
                    WHERE M.mgu = @mgu
                      AND M.mday BETWEEN @sdate AND @edate
                      AND M.code = @code
                      AND T.su < 0
                    ORDER BY T.mday, T.no1, T.no2",
            ("@mgu", mgu), ("@code", Gcode),
            ("@sdate", Sdate.ToString("yyyy-MM-dd")), ("@edate", Edate.ToString("yyyy-MM-dd")));
        return dt;
    }

    /// <summary>
    /// The carry-over is the hms of the last header before Sdate, taken by latest mday and then
    /// highest no1. It is 0 when no earlier header exists, and the value is converted through
    /// Calriren.CalrirenNull and Calriren.CalrirenVal.
    /// </summary>
    public async Task<decimal> GetWolbyeol이월Async()
    {
        int mgu = MguIndex == 0 ? 11 : 21;
        var dt = await CalrirenDB.DtAsync(
            @"SELECT hms FROM mtig
                    WHERE mgu = @mgu AND code = @code AND mday < @sdate
                    ORDER BY mday DESC, no1 DESC
                    LIMIT 1",
            ("@mgu", mgu), ("@code", Gcode),
            ("@sdate", Sdate.ToString("yyyy-MM-dd")));
        return dt.Rows.Count > 0 ? Calriren.CalrirenVal(Calriren.CalrirenNull(dt.Rows[0]["hms"])) : 0;
    }

    /// <summary>
    /// Groups headers by the first seven characters of mday, one row per month when mday reads as
    /// yyyy-MM-dd, and returns the summed gs, vat, dcg and ig for each.
    /// </summary>
    public async Task<DataTable> GetWolbyeolDataAsync()
    {
        int mgu = MguIndex == 0 ? 11 : 21;
        var dt = await CalrirenDB.DtAsync(
            @"SELECT CAST(SUBSTRING(mday, 1, 7) AS CHAR) AS ym,
                           SUM(gs)  AS xgs,
                           SUM(vat) AS xvat,
                           SUM(dcg) AS xdcg,
                           SUM(ig)  AS xig
                    FROM mtig
                    WHERE mgu = @mgu
                      AND code = @code
                      AND mday BETWEEN @sdate AND @edate
                    GROUP BY ym
                    ORDER BY ym",
            ("@mgu", mgu), ("@code", Gcode),
            ("@sdate", Sdate.ToString("yyyy-MM-dd")), ("@edate", Edate.ToString("yyyy-MM-dd")));
        return dt;
    }

    /// <summary>
    /// Fixed to mgu 21 and the period, whatever MguIndex holds. The subquery sums su*ig and su*tg
    /// per slip, and COALESCE turns a header with no lines into zeros for stg and sig.
    /// </summary>
    public async Task<DataTable> GetWegatDataAsync()
    {
        var dt = await CalrirenDB.DtAsync(
            @"SELECT M.mday, M.no1, M.dcg, M.ig,
                           COALESCE(W.stg, 0) AS stg,
                           COALESCE(W.sig, 0) AS sig
                    FROM mtig AS M
                    LEFT JOIN (
                        SELECT mgu, mday, no1,
                               SUM(su * ig) AS sig,
                               SUM(su * tg) AS stg
                        FROM tsan
                        WHERE mgu = 21
                          AND mday BETWEEN @sdate AND @edate
                        GROUP BY mgu, mday, no1
                    ) AS W ON M.mgu = W.mgu AND M.mday = W.mday AND M.no1 = W.no1
                    WHERE M.mgu = 21
                      AND M.code = @code
                      AND M.mday BETWEEN @sdate AND @edate
                    ORDER BY M.mday, M.no1",
            ("@code", Gcode),
            ("@sdate", Sdate.ToString("yyyy-MM-dd")), ("@edate", Edate.ToString("yyyy-MM-dd")));
        return dt;
    }

    // ─── 출력 ───

    [RelayCommand]
    private async Task Print()
    {
        // A missing permission only sets StatusText; no dialog is shown.
        if (!CanPrint) { StatusText = "인쇄 권한이 없습니다."; return; }

        FixedDocument doc;
        try
        {
            // Each branch calls a different Render overload or argument layout, so the slot a
            // table fills depends on its position.
            switch (TypeIndex)
            {
                case 5: // 매출손익
                    var dtWegat = await GetWegatDataAsync();
                    if (dtWegat.Rows.Count == 0) { MessageBox.Show("출력할 자료가 없습니다.", "알림", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                    // The two empty tables fill the header and line slots, which this type does
                    // not use.
                    doc = Views.Doc.PCallRenderer.Render(this, new DataTable(), new DataTable(), dtWegat);
                    break;

                case 6: // 반품내역
                    var dtMban = await GetMbanDataAsync();
                    if (dtMban.Rows.Count == 0) { MessageBox.Show("출력할 자료가 없습니다.", "알림", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                    doc = Views.Doc.PCallRenderer.Render(this, new DataTable(), new DataTable(), null, dtMban);
                    break;

                case 7: // 월별집계
                    var dtWolbyeol = await GetWolbyeolDataAsync();
                    if (dtWolbyeol.Rows.Count == 0) { MessageBox.Show("출력할 자료가 없습니다.", "알림", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                    // The carry-over is fetched only after confirming there is monthly data to
                    // print.
                    decimal wolbyeol이월 = await GetWolbyeol이월Async();
                    doc = Views.Doc.PCallRenderer.Render(this, wolbyeol이월, dtWolbyeol);
                    break;

                default: // 일반청구A/B, 업체청구A/B, 매출내역
                    var dtMtig = await GetMtigDataAsync();
                    if (dtMtig.Rows.Count == 0) { MessageBox.Show("출력할 자료가 없습니다.", "알림", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                    DataTable dtTsanSum;
                    // Item-summed lines are used only for index 1 with SumByItem checked. All
                    // other types always get raw lines, and SortIndex has no effect on them.
                    if (TypeIndex == 1 && SumByItem)
                        dtTsanSum = await GetTsanSumByItemAsync(SortIndex);
                    else
                        dtTsanSum = await GetTsanDataAsync();
                    doc = Views.Doc.PCallRenderer.Render(this, dtMtig, dtTsanSum, null, null);
                    break;
            }

            var win = new Views.Doc.PrintPreviewWindow(doc, "청구서", null, null, Cname);
            // Owner is the active window, or null when no window is active or there is no
            // Application.
            win.Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            // Catches failures from any query, from Render and from the preview window alike, and
            // shows only the message.
            MessageBox.Show($"미리보기 실패: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task ExcelExport()
    {
        // As with Print, a missing permission only sets StatusText.
        if (!CanExcel) { StatusText = "엑셀 권한이 없습니다."; return; }
        MessageBox.Show("Phase 4에서 구현 예정입니다.", "알림");
        await Task.CompletedTask;
    }
}
