/*
 * Loads one product's movement history, computes a stock quantity from it with SangJJCalc, and
 * lets the user save that quantity to the server over TCP. OpenForScode resolves the window from
 * DI, sets its owner and calls Init, which stores the product code and defers loading to the
 * Loaded event. Loading fills the CbScc combo, reads the product and its sangc row, then
 * RunCalcAsync queries monthly tsan sums and fills two grids and a chart from the result. Saving
 * sends a packet, then awaits _saveTcs, which OnTcpPacket completes when the matching reply
 * arrives, or a 5-second timeout completes instead.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.DataVisualization.Charting;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using Alvolio;
using Alvolio.ERP.Models.Messages;

namespace Alvolio.ERP.Views.Code;

/// <summary>
/// 품목 적정재고 분석 창
/// </summary>
public partial class SangJJAnalysisWindow : Window
{
    /// <summary>
    /// Shared connection; the packet handler is attached in the constructor and detached on Closed,
    /// so replies reach this window only while it is open.
    /// </summary>
    private readonly TcpClientService _tcp;
    private int _scode;
    /// <summary>
    /// Re-read from the CbScc selection before each query; 0 when nothing is selected or the Tag is
    /// not a long.
    /// </summary>
    private int _cno;
    /// <summary>
    /// Makes the sangc cgu and cmm values set Check4 and TxMon only once, so later searches keep
    /// what the user changed.
    /// </summary>
    private bool _isFirstLoad = true;

    // CJJ 저장 대기 TCS — TCP 응답 수신 시 해소
    private TaskCompletionSource<string>? _saveTcs;

    public SangJJAnalysisWindow(TcpClientService tcp)
    {
        _tcp = tcp;
        InitializeComponent();

        // TCP 수신 — CJJ 저장 응답 처리
        _tcp.PacketReceived += OnTcpPacket;
        Closed += (_, _) => _tcp.PacketReceived -= OnTcpPacket;

        // PreviewKeyDown — 단축키
        PreviewKeyDown += (_, e) =>
        {
            // F8 runs the same path as the search button; the handler ignores both null arguments.
            if (e.Key == System.Windows.Input.Key.F8) { BtnSearch_Click(null!, null!); e.Handled = true; }
            if (e.Key == System.Windows.Input.Key.F12) { Close(); e.Handled = true; }
        };
    }

    /// <summary>
    /// Init must run before the window is shown, because it registers the Loaded handler that
    /// performs the whole initial load.
    /// </summary>
    public static SangJJAnalysisWindow OpenForScode(Window owner, int scode, string sname, IServiceProvider sp)
    {
        var win = sp.GetRequiredService<SangJJAnalysisWindow>();
        win.Owner = owner;
        win.Init(scode, sname);
        return win;
    }

    private static IServiceProvider Services => App.Host.Services;

    public void Init(int scode, string sname)
    {
        _scode = scode;
        TxCode.Text = scode.ToString();
        TxSname.Text = sname;
        Loaded += async (_, _) => await OnWindowLoadedAsync();
    }

    // ══════════════════ 초기 로드 / 계산 ══════════════════

    private async Task OnWindowLoadedAsync()
    {
        try
        {
            // Order matters: the combo must be filled before GetSelectedCno can return a real cno,
            // and product data must load before the calculation so TxMon already holds the saved
            // month count.
            await LoadSccAsync();
            _cno = GetSelectedCno();
            await LoadSangDataAsync();
            await RunCalcAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("초기화 오류: " + ex.Message, "적정재고 확인",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async Task LoadSccAsync()
    {
        var dt = await CalrirenDB.DtAsync("SELECT * FROM scc ORDER BY cno");
        CbScc.Items.Clear();
        foreach (DataRow row in dt.Rows)
        {
            long cno = Calriren.CalrirenInt(row["cno"]);
            // The cno is stored as a boxed long in Tag; GetSelectedCno matches only that type.
            CbScc.Items.Add(new ComboBoxItem { Content = $"{cno}.{Calriren.CalrirenNull(row["cname"])}", Tag = cno });
        }
        if (CbScc.Items.Count > 0) CbScc.SelectedIndex = 0;
    }

    private async Task LoadSangDataAsync()
    {
        _cno = GetSelectedCno();
        // The LEFT JOIN keeps the product row even when no sangc row exists for the selected cno.
        var dt = await CalrirenDB.DtAsync(
            $"SELECT S.*, C.cjg, C.cjj, C.cgu, C.cmm " +
            $"FROM sang S " +
            $"LEFT JOIN sangc C ON S.scode=C.scode AND C.cno={_cno} " +
            $"WHERE S.scode={_scode}");
        // With no product row, the fields keep the values set by Init.
        if (dt.Rows.Count == 0) return;
        var s = dt.Rows[0];
        TxSname.Text = Calriren.CalrirenNull(s["sName"]);
        TxKug.Text = Calriren.CalrirenNull(s["Kug"]);
        TxUnit.Text = Calriren.CalrirenNull(s["Unit"]);
        TxCjg.Text = Calriren.CalrirenInt(s["cjg"]).ToString("N0");
        TxCjj.Text = Calriren.CalrirenInt(s["cjj"]).ToString("N0");

        // 체크박스·개월은 첫 로드 때만 DB 값으로 초기화 (이후 재조회 시 유지)
        if (_isFirstLoad)
        {
            int cgu = Calriren.CalrirenInt(s["cgu"]);
            int cmm = Calriren.CalrirenInt(s["cmm"]);
            if (cgu == 1) Check4.IsChecked = true;
            // A stored month count outside 1..6 leaves TxMon unchanged.
            if (cmm >= 1 && cmm <= 6) TxMon.Text = cmm.ToString();
            _isFirstLoad = false;
        }
    }

    private async Task RunCalcAsync()
    {
        // On invalid input the error text goes into TxResult; BtnSave_Click then fails to parse it
        // and refuses to save.
        if (!int.TryParse(TxYear.Text.Trim(), out int yy) || yy < 1 || yy > 9)
        { TxResult.Text = "년수 1~9"; return; }
        if (!int.TryParse(TxMon.Text.Trim(), out int mm) || mm < 1 || mm > 6)
        { TxResult.Text = "개월 1~6"; return; }

        _cno = GetSelectedCno();
        var today = DateTime.Today;
        int y0 = today.Year, m0 = today.Month, d0 = today.Day;

        var fromDate = today.AddYears(-yy);
        // The window runs from the current month yy years back through last month, so the current
        // month is never counted.
        var toDate = today.AddMonths(-1);

        string tsanSql = $"SELECT SUBSTRING(mday,1,7) ym, " +
                         $"SUM(IF(mgu=21,su,0)) tsu, SUM(IF(mgu=22,su,0)) xt, SUM(IF(mgu=12,su,0)) xi " +
                         $"FROM tsan WHERE scode={_scode}";
        // When Check2 is checked or no cno is selected, movements for every cno are summed.
        if (Check2.IsChecked != true && _cno > 0) tsanSql += $" AND cno={_cno}";
        // mday is compared as a string, so the day suffixes 00 and 99 make both bounds cover whole
        // months.
        tsanSql += $" AND mday BETWEEN '{fromDate:yyyy-MM}-00' AND '{toDate:yyyy-MM}-99'" +
                   " GROUP BY ym";

        var tsan = await CalrirenDB.DtAsync(tsanSql);

        var param = new SangJJCalc.CalcParam(
            yy: yy,
            mm: mm,
            m0: m0,
            d0: d0,
            y0: y0,
            includeXtXi: Check1.IsChecked == true,
            applyIqr: CkIqr.IsChecked == true);

        var rr = SangJJCalc.Calc(tsan, param);

        // The cast drops the fraction before formatting, so 149.8 shows as 149.
        TxResult.Text = ((long)rr.jj).ToString("N0");

        DgGrid1.ItemsSource = BuildGrid1(tsan, yy, y0, m0, param.includeXtXi).DefaultView;
        DgGrid2.ItemsSource = BuildGrid2(rr, yy, y0, m0).DefaultView;

        FillChart(rr, yy, y0);
    }

    /// <summary>연도 × 12월 실측 DataTable</summary>
    private static DataTable BuildGrid1(DataTable tsan, int yy, int y0, int m0, bool includeXtXi)
    {
        var dt = new DataTable();
        dt.Columns.Add("연도");
        for (int m = 1; m <= 12; m++) dt.Columns.Add($"{m}월");
        dt.Columns.Add("합계");

        // 연도별 월 합계
        var byYear = new Dictionary<int, decimal[]>();
        foreach (DataRow row in tsan.Rows)
        {
            // ym is expected as yyyy-MM; rows that are too short or not numeric are skipped.
            string ym = row["ym"]?.ToString() ?? "";
            if (ym.Length < 7) continue;
            if (!int.TryParse(ym[..4], out int y) || !int.TryParse(ym[5..7], out int m)) continue;
            decimal tsu = Dec(row["tsu"]), xt = Dec(row["xt"]), xi = Dec(row["xi"]);
            // For example tsu 100, xt 10, xi 5 gives 105 with Check1 checked and 100 without.
            decimal apt = includeXtXi ? tsu + xt - xi : tsu;
            // Slot 0 accumulates the year total; slots 1..12 are calendar months.
            if (!byYear.ContainsKey(y)) byYear[y] = new decimal[13]; // [0]=소계
            if (m >= 1 && m <= 12) { byYear[y][m] += apt; byYear[y][0] += apt; }
        }

        var colTotal = new decimal[13]; // [0]=합계열
        // Only years that have data get a row, in ascending order, followed by a column-total row.
        foreach (var y in byYear.Keys.OrderBy(y => y))
        {
            var row = dt.NewRow();
            row["연도"] = $"{y}년";
            for (int m = 1; m <= 12; m++) { row[$"{m}월"] = byYear[y][m]; colTotal[m] += byYear[y][m]; }
            row["합계"] = byYear[y][0]; colTotal[0] += byYear[y][0];
            dt.Rows.Add(row);
        }

        var total = dt.NewRow();
        total["연도"] = "합계";
        for (int m = 1; m <= 12; m++) total[$"{m}월"] = colTotal[m];
        total["합계"] = colTotal[0];
        dt.Rows.Add(total);

        return dt;
    }

    /// <summary>DataGrid2 — 계산결과 12개월 분포</summary>
    private static DataTable BuildGrid2(SangJJCalc.CalcResult rr, int yy, int y0, int m0)
    {
        var moLabels = new string[14];
        for (int mo = 1; mo <= 12; mo++)
            moLabels[mo] = $"{(m0 - 1 + mo - 1) % 12 + 1}월";

        var dt = new DataTable();
        dt.Columns.Add("구분");
        for (int mo = 1; mo <= 12; mo++) dt.Columns.Add(moLabels[mo]);
        dt.Columns.Add("합계");

        // 연도행
        for (int y = 1; y <= yy; y++)
        {
            var r = dt.NewRow();
            // Row y of rr.tt maps to year y0 - yy + y - 1, so yy = 3 gives y0-3, y0-2 and y0-1.
            r["구분"] = $"{y0 - yy + y - 1}년";
            for (int mo = 1; mo <= 12; mo++) r[moLabels[mo]] = rr.tt[y, mo];
            r["합계"] = rr.tt[y, 0];
            dt.Rows.Add(r);
        }

        // 합계행
        var rSum = dt.NewRow();
        rSum["구분"] = "합계";
        for (int mo = 1; mo <= 12; mo++) rSum[moLabels[mo]] = rr.tt[0, mo];
        rSum["합계"] = rr.tt[0, 0];
        dt.Rows.Add(rSum);

        // %분포행
        var rPct = dt.NewRow();
        rPct["구분"] = "%분포";
        for (int mo = 1; mo <= 12; mo++)
        {
            // Each month's share of the overall total, rounded to one decimal; a zero total gives
            // 0 everywhere, while the total column is always 100.
            decimal pct = rr.tt[0, 0] > 0
                ? Math.Round(rr.tt[0, mo] * 100m / rr.tt[0, 0], 1)
                : 0;
            rPct[moLabels[mo]] = pct;
        }
        rPct["합계"] = 100m;
        dt.Rows.Add(rPct);

        // 예측행
        var rPred = dt.NewRow();
        rPred["구분"] = "예측";
        // The prediction row is read from rr.tt row 22, and its total from rr.tty.
        for (int mo = 1; mo <= 12; mo++) rPred[moLabels[mo]] = rr.tt[22, mo];
        rPred["합계"] = rr.tty;
        dt.Rows.Add(rPred);

        return dt;
    }

    // ══════════════════ 이벤트 핸들러 ══════════════════

    private async void BtnSearch_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await LoadSangDataAsync();
            await RunCalcAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("조회 오류: " + ex.Message, "적정재고 확인",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while a save is still waiting for its reply.
        if (_saveTcs != null) return;

        // Commas from the N0 format are stripped; a value under 10, or error text left by
        // RunCalcAsync, blocks the save.
        if (!long.TryParse(TxResult.Text.Replace(",", "").Trim(), out long jjVal) || jjVal < 10)
        {
            MessageBox.Show("적정재고 10 미만 — 저장이 차단됩니다.", "적정재고 저장",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // An invalid month count falls back to 3.
        if (!int.TryParse(TxMon.Text.Trim(), out int mm) || mm < 1 || mm > 6) mm = 3;

        long cjjSave, cguSave, cmmSave;
        // With Check4 checked the quantity and months are saved as 0 and cgu as 1;
        // LoadSangDataAsync turns cgu 1 back into a checked Check4.
        if (Check4.IsChecked == true)
        {
            cjjSave = 0;
            cguSave = 1;
            cmmSave = 0;
        }
        else
        {
            cjjSave = jjVal;
            cguSave = 0;
            cmmSave = mm;
        }

        // RunContinuationsAsynchronously keeps the rest of this method from running inline on the
        // thread that calls TrySetResult in OnTcpPacket.
        _saveTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        BtnSave.IsEnabled = false;
        try
        {
            string packet = BuildCjjSavePacket(cjjSave, cguSave, cmmSave);
            await _tcp.SendAsync(packet);

            using var cts = new CancellationTokenSource(5000);
            // On timeout the result becomes "T:" plus text; the failure branch strips the
            // two-character prefix, as it does for "E:" replies.
            cts.Token.Register(() => _saveTcs.TrySetResult("T:타임아웃"));
            string result = await _saveTcs.Task;

            if (result.StartsWith("O"))
            {
                // 체크 시 0, 아니면 계산값 — 저장값과 동일
                decimal cjjForRr = Check4.IsChecked == true ? 0m : jjVal;
                TxCjj.Text = cjjForRr.ToString("N0");
                // Broadcasts the new quantity with the product code so other open views can
                // update.
                WeakReferenceMessenger.Default.Send(new ProductCjjUpdatedMessage(_scode, cjjForRr));
                MessageBox.Show("저장 완료", "적정재고 저장", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                string msg = result.Length > 2 ? result[2..] : result;
                MessageBox.Show("저장 실패: " + msg, "적정재고 저장", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("저장 오류: " + ex.Message, "적정재고 저장", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Clearing the source makes OnTcpPacket ignore later packets and allows another save.
            _saveTcs = null;
            BtnSave.IsEnabled = true;
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void Check3_Changed(object sender, RoutedEventArgs e)
    {
        bool showGrid2 = Check3.IsChecked == true;
        // Check3 switches between the raw yearly grid and the calculated distribution grid; only
        // one is visible.
        DgGrid1.Visibility = showGrid2 ? Visibility.Collapsed : Visibility.Visible;
        DgGrid2.Visibility = showGrid2 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ══════════════════ TCP 응답 / 패킷 ══════════════════

    private void OnTcpPacket(string plain)
    {
        // Packets are inspected only while a save is pending.
        if (_saveTcs == null) return;
        // 구분자: U+0011 — SANG, {scode}, {ctrl}, {data}
        var parts = plain.Split('\u0011');
        // Fields are split on U+0011; success needs the first U+0012 sub-field of field 3 to be
        // "U", and an error needs field 3 to equal "U" with its message in field 4.
        if (parts.Length < 4 || parts[0] != "SANG") return;
        string ctrl = parts[2];
        if (ctrl == "O")
        {
            var dp = parts[3].Split('\u0012');
            if (dp.Length > 0 && dp[0] == "U") _saveTcs.TrySetResult("O");
        }
        else if (ctrl == "E")
        {
            string code = parts.Length > 3 ? parts[3] : "";
            string msg = parts.Length > 4 ? parts[4] : "서버 오류";
            if (code == "U") _saveTcs.TrySetResult("E:" + msg);
        }
    }

    private string BuildCjjSavePacket(long cjj, long cgu, long cmm)
    {
        // Outer fields are joined by U+0011 and the data, query and value sections by U+000E; for
        // scode 7, cno 2, cjj 150, cgu 0, cmm 3 the value list is "(", "7", "2", "150", "0", "3",
        // ")" joined by U+0012.
        string data = $"{_scode}{'\u0012'}{_cno}{'\u0012'}0{'\u0012'}0";
        string qry = $"insert into sangc (scode,cno,cjj,cgu,cmm)";
        string zlz = string.Join('\u0012'.ToString(), new[] { "(", _scode.ToString(), _cno.ToString(),
                                                               cjj.ToString(), cgu.ToString(), cmm.ToString(), ")" });
        return $"SANG{'\u0011'}320{'\u0011'}U{'\u0011'}{data}{'\u000e'}{qry}{'\u000e'}{zlz}{'\u000e'}";
    }

    // ══════════════════ ChartMain 그래프 ══════════════════

    private void FillChart(SangJJCalc.CalcResult rr, int yy, int y0)
    {
        ChartMain.Series.Clear();

        // With fewer than three years the chart is hidden and its grid row collapsed to zero
        // height.
        if (yy < 3)
        {
            ChartBorder.Visibility = Visibility.Collapsed;
            ChartRowDef.Height = new GridLength(0);
            return;
        }

        ChartBorder.Visibility = Visibility.Visible;
        ChartRowDef.Height = new GridLength(2, GridUnitType.Star);

        var blueBrush = new SolidColorBrush(Color.FromRgb(66, 122, 199));
        var redBrush = new SolidColorBrush(Color.FromRgb(224, 90, 58));

        // 실측 Series
        var actualData = new List<JjPoint>();
        for (int y = 1; y <= yy; y++)
            actualData.Add(new JjPoint { Label = (y0 - yy + y - 1).ToString(), Value = rr.tt[y, 0] });

        // 회귀선 Series
        var regrData = new List<JjPoint>();
        // The regression series has one more point than the actual series, labelled y0, and
        // negative fitted values are clamped to 0.
        for (int y = 1; y <= yy + 1; y++)
            regrData.Add(new JjPoint { Label = (y0 - yy + y - 1).ToString(), Value = Math.Max(0m, rr.regA * y + rr.regB) });

        ChartMain.Series.Add(new LineSeries
        {
            Title = "실측",
            IndependentValuePath = "Label",
            DependentValuePath = "Value",
            ItemsSource = actualData,
            DataPointStyle = MakeJjLineStyle(blueBrush)
        });
        ChartMain.Series.Add(new LineSeries
        {
            Title = "회귀선",
            IndependentValuePath = "Label",
            DependentValuePath = "Value",
            ItemsSource = regrData,
            DataPointStyle = MakeJjLineStyle(redBrush)
        });
    }

    private Style MakeJjLineStyle(Brush brush)
    {
        // If the JjLinePoint resource is not found, the style is built with no base style.
        var baseStyle = TryFindResource("JjLinePoint") as Style;
        var style = new Style(typeof(LineDataPoint), baseStyle);
        style.Setters.Add(new Setter(Control.BackgroundProperty, brush));
        return style;
    }

    // ══════════════════ 헬퍼 ══════════════════

    private int GetSelectedCno()
        => CbScc.SelectedItem is ComboBoxItem item && item.Tag is long cno ? (int)cno : 0;

    private static decimal Dec(object? v)
        => v is not (null or DBNull) ? Convert.ToDecimal(v) : 0;

    private sealed class JjPoint
    {
        /// <summary>
        /// Label and Value are bound by name through IndependentValuePath and DependentValuePath in
        /// FillChart, so renaming them breaks the chart.
        /// </summary>
        public string Label { get; init; } = "";
        public decimal Value { get; init; }
    }
}
