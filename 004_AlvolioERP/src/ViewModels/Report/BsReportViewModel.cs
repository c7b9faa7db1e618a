/*
 * Builds a balance sheet for two as-of dates, the current period and the prior period. For each of
 * ten account groups, ledger balances are summed up to each date, and the cash and inventory
 * accounts get their amounts from separate queries. CalcAsync runs every group for the current
 * date and then for the prior date, matches prior amounts to the current rows by account code, and
 * derives the asset, liability, equity and net-income totals. It then binds everything to
 * observable properties and detail lists. CalcDone and StatusText tell the screen whether a run
 * finished.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Report
{
    /// <summary>
    /// BS.FRM (대차대조표) ViewModel.
    ///   당기 / 전기 기준일까지의 누계로 계산합니다.
    ///   자산·부채·자본 10 블록 = 11~14, 21~23, 31~33
    /// </summary>
    public partial class BsReportViewModel : ObservableObject
    {
        /// <summary>
        /// May be null when the view model is built without a service; CanPrint then falls back to
        /// true.
        /// </summary>
        private readonly PermissionService _perm;
        /// <summary>
        /// Compared by exact string match against each row's account code in GetBlockAsync, so only
        /// these two codes get special amounts.
        /// </summary>
        private const string CashCode = "100";
        private const string StockCode = "110";
        /// <summary>
        /// The null-conditional plus ?? means a missing PermissionService grants printing rather
        /// than denying it.
        /// </summary>
        public bool CanPrint => _perm?.Has("회계인쇄.조회") ?? true;

        [ObservableProperty] private int _curTerm = 2;
        [ObservableProperty] private int _prevTerm = 1;

        [ObservableProperty] private DateTime _curDate;   // 당기 기준일
        [ObservableProperty] private DateTime _prevDate;  // 전기 기준일

        // 재고 옵션
        // true  → 재고금액 = 0
        // false → 재고 수량 × 단가 기준액
        [ObservableProperty] private bool _zeroStock;

        // ═══════════════════════════════════════════════
        // 합계 속성 (당기 18 + 전기 18)
        // ═══════════════════════════════════════════════

        // ── 당기 ──
        [ObservableProperty] private decimal _dg11;   // 유동자산
        [ObservableProperty] private decimal _dg12;   // 당좌자산
        [ObservableProperty] private decimal _dg13;   // 재고자산
        [ObservableProperty] private decimal _dg14;   // 투자자산
        [ObservableProperty] private decimal _dg5;    // 자산합계 = 11+12+13+14
        [ObservableProperty] private decimal _dg21;   // 유동부채
        [ObservableProperty] private decimal _dg22;   // 장기부채(고정부채)
        [ObservableProperty] private decimal _dg23;   // 기타부채
        [ObservableProperty] private decimal _dg9;    // 부채합계 = 21+22+23
        [ObservableProperty] private decimal _dg31;   // 자본금
        [ObservableProperty] private decimal _dg32;   // 자본잉여금
        [ObservableProperty] private decimal _dg33;   // 이익잉여금
        /// <summary>
        /// Equity total, named with a t suffix so it stays distinct from Dg14, which holds the
        /// investment-asset block.
        /// </summary>
        [ObservableProperty] private decimal _dg14t;   // 자본합계 = 31+32+33
        [ObservableProperty] private decimal _dg15;   // 부채와자본합계 = 9+14t
        [ObservableProperty] private decimal _dg16;   // 당기순익 = 5-15
        [ObservableProperty] private decimal _dg17;   // 이익잉여금(순익 포함) = 33+16
        [ObservableProperty] private decimal _dg18;   // 자본합계(재계산) = 31+32+17
        [ObservableProperty] private decimal _dg19;   // 부채자본합계(재계산) = 9+18

        // ── 전기 자산 ──
        [ObservableProperty] private decimal _jg11;
        [ObservableProperty] private decimal _jg12;
        [ObservableProperty] private decimal _jg13;
        [ObservableProperty] private decimal _jg14;
        [ObservableProperty] private decimal _jg5;
        // ── 전기 부채 ──
        [ObservableProperty] private decimal _jg21;
        [ObservableProperty] private decimal _jg22;
        [ObservableProperty] private decimal _jg23;
        [ObservableProperty] private decimal _jg9;
        // ── 전기 자본 ──
        [ObservableProperty] private decimal _jg31;
        [ObservableProperty] private decimal _jg32;
        [ObservableProperty] private decimal _jg33;
        [ObservableProperty] private decimal _jg14t;
        [ObservableProperty] private decimal _jg15;
        [ObservableProperty] private decimal _jg16;
        [ObservableProperty] private decimal _jg17;
        [ObservableProperty] private decimal _jg18;
        [ObservableProperty] private decimal _jg19;

        // ═══════════════════════════════════════════════
        // 상세 항목 (블록별 10개)
        // ═══════════════════════════════════════════════

        /// <summary>유동자산 상세 (11)</summary>
        public List<BsDetailRow> DetailRows11 { get; private set; } = [];
        /// <summary>당좌자산 상세 (12)</summary>
        public List<BsDetailRow> DetailRows12 { get; private set; } = [];
        /// <summary>재고자산 상세 (13)</summary>
        public List<BsDetailRow> DetailRows13 { get; private set; } = [];
        /// <summary>투자자산 상세 (14)</summary>
        public List<BsDetailRow> DetailRows14 { get; private set; } = [];
        /// <summary>유동부채 상세 (21)</summary>
        public List<BsDetailRow> DetailRows21 { get; private set; } = [];
        /// <summary>장기부채(고정부채) 상세 (22)</summary>
        public List<BsDetailRow> DetailRows22 { get; private set; } = [];
        /// <summary>기타부채 상세 (23)</summary>
        public List<BsDetailRow> DetailRows23 { get; private set; } = [];
        /// <summary>자본금 상세 (31)</summary>
        public List<BsDetailRow> DetailRows31 { get; private set; } = [];
        /// <summary>자본잉여금 상세 (32)</summary>
        public List<BsDetailRow> DetailRows32 { get; private set; } = [];
        /// <summary>이익잉여금 상세 (33)</summary>
        public List<BsDetailRow> DetailRows33 { get; private set; } = [];

        // ═══════════════════════════════════════════════
        // 상태
        // ═══════════════════════════════════════════════

        [ObservableProperty] private string _statusText = "대기중";

        /// <summary>
        /// Cleared at the start of CalcAsync and set only after every property and detail list is
        /// bound, so any failed query leaves it false.
        /// </summary>
        private bool _calcDone;
        /// <summary>집계 완료 여부</summary>
        public bool CalcDone => _calcDone;

        /// <summary>PermissionService를 DI로 주입받아 날짜 기본값을 초기화합니다.</summary>
        public BsReportViewModel(PermissionService perm = null)
        {
            _perm = perm;
            InitDates();
        }

        /// <summary>
        /// The current date defaults to the last day of this month via DaysInMonth, for example day
        /// 30 in a 30-day month. The prior date defaults to the last day of the previous year.
        /// </summary>
        private void InitDates()
        {
            var today = DateTime.Today;

            // 당기 = 당월 말일
            CurDate = new DateTime(today.Year, today.Month,
                DateTime.DaysInMonth(today.Year, today.Month));

            // 전기 = 전년도 12월 31일
            PrevDate = new DateTime(today.Year - 1, 12, 31);
        }

        // ═══════════════════════════════════════════════════════════
        //  CalcAsync : 당기/전기 블록 합계 → UI 바인딩
        // ═══════════════════════════════════════════════════════════

        [RelayCommand]
        private async Task CalcAsync()
        {
            try
            {
                StatusText = "집계 중...";
                // Reset before any query runs, so a failure partway never leaves a stale true from
                // an earlier run.
                _calcDone = false;

                // Both dates are sent as yyyy-MM-dd text parameters and compared against jdate in
                // the SQL, so the time of day is dropped.
                string dAsOf = CurDate.ToString("yyyy-MM-dd");
                string jAsOf = PrevDate.ToString("yyyy-MM-dd");

                // Each tuple pairs a group code with its sign rule: true means an asset group,
                // whose balance is read the other way round from liabilities and equity.
                var blocks = new[] { ("11", true), ("12", true), ("13", true), ("14", true),
                                     ("21", false), ("22", false), ("23", false),
                                     ("31", false), ("32", false), ("33", false) };

                // ① 당기 / 전기 10개 블록 합계
                var dTotals = new Dictionary<string, decimal>();
                var dRowsMap = new Dictionary<string, List<BsDetailRow>>();
                // The ten group queries run one after another, each awaited, so twenty queries in
                // all run before anything is bound.
                foreach (var (gubu1, isAsset) in blocks)
                {
                    var (total, rows) = await GetBlockAsync(dAsOf, gubu1, isAsset);
                    dTotals[gubu1] = total;
                    dRowsMap[gubu1] = rows;
                }

                // The prior date runs through the same ten queries. Its rows are used only as an
                // amount source and are merged into the current rows by account code.
                var jTotals = new Dictionary<string, decimal>();
                var jRowsMap = new Dictionary<string, List<BsDetailRow>>();
                foreach (var (gubu1, isAsset) in blocks)
                {
                    var (total, rows) = await GetBlockAsync(jAsOf, gubu1, isAsset);
                    jTotals[gubu1] = total;
                    jRowsMap[gubu1] = rows;
                }

                // ② 전기 금액을 당기 상세 행에 병합 → 전기 컬럼 채우기
                foreach (var (_gubu, _) in blocks)
                    MergeJgRows(dRowsMap[_gubu], jRowsMap[_gubu]);

                // ③ UI 바인딩
                // 당기 값
                Dg11 = dTotals["11"];
                Dg12 = dTotals["12"];
                Dg13 = dTotals["13"];
                Dg14 = dTotals["14"];

                // Every total is computed from the already-assigned properties, so each group
                // property must be set before the sum that reads it.
                Dg5 = Dg11 + Dg12 + Dg13 + Dg14;   // Dg5 = 자산합계

                Dg21 = dTotals["21"];
                Dg22 = dTotals["22"];
                Dg23 = dTotals["23"];
                Dg9 = Dg21 + Dg22 + Dg23;           // Dg9 = 부채합계

                Dg31 = dTotals["31"];                 // 자본금
                Dg32 = dTotals["32"];                 // 자본잉여금
                Dg33 = dTotals["33"];                 // 이익잉여금

                Dg14t = Dg31 + Dg32 + Dg33;           // 자본합계

                // Dg15 = Dg9 + Dg14t = 9 + (31+32+33)
                Dg15 = Dg9 + Dg14t;                   // 부채와자본합계

                // 당기순손익 = Dg5 - Dg15 = (11+12+13+14) - (9+31+32+33)
                Dg16 = Dg5 - Dg15;
                // Net income is assets minus liabilities and equity. For example, assets 1000,
                // liabilities 600 and equity 300 give Dg15 900 and Dg16 100, and Dg17 adds that
                // 100 to retained earnings.
                Dg17 = Dg33 + Dg16;
                Dg18 = Dg31 + Dg32 + Dg17;
                // Algebraically Dg19 = Dg9 + Dg31 + Dg32 + Dg33 + (Dg5 − Dg15) = Dg5, so the
                // recomputed total always equals total assets.
                Dg19 = Dg9 + Dg18;

                // 전기
                Jg11 = jTotals["11"];
                Jg12 = jTotals["12"];
                Jg13 = jTotals["13"];
                Jg14 = jTotals["14"];
                // The prior-period totals follow exactly the same formulas as the current ones, so
                // Jg19 likewise always equals Jg5.
                Jg5 = Jg11 + Jg12 + Jg13 + Jg14;

                Jg21 = jTotals["21"];
                Jg22 = jTotals["22"];
                Jg23 = jTotals["23"];
                Jg9 = Jg21 + Jg22 + Jg23;

                Jg31 = jTotals["31"];
                Jg32 = jTotals["32"];
                Jg33 = jTotals["33"];
                Jg14t = Jg31 + Jg32 + Jg33;
                Jg15 = Jg9 + Jg14t;
                Jg16 = Jg5 - Jg15;
                Jg17 = Jg33 + Jg16;
                Jg18 = Jg31 + Jg32 + Jg17;
                Jg19 = Jg9 + Jg18;

                // ④ 상세 항목 바인딩
                DetailRows11 = dRowsMap["11"];
                // Each list holds current-period rows whose JgAmt was already filled from the
                // prior-period rows by the merge step.
                DetailRows12 = dRowsMap["12"];
                DetailRows13 = dRowsMap["13"];
                DetailRows14 = dRowsMap["14"];
                DetailRows21 = dRowsMap["21"];
                DetailRows22 = dRowsMap["22"];
                DetailRows23 = dRowsMap["23"];
                DetailRows31 = dRowsMap["31"];
                DetailRows32 = dRowsMap["32"];
                DetailRows33 = dRowsMap["33"];
                // The lists are plain properties: one notification for all refreshes their grids.
                OnPropertyChanged(string.Empty);

                // Reached only when all twenty queries succeeded and every value has been
                // assigned.
                _calcDone = true;
                StatusText = $"집계완료 — 당기 {dAsOf} / 전기 {jAsOf}";
            }
            catch (Exception ex)
            {
                // Any exception from any query lands here before binding starts, so all totals and
                // detail lists keep their values from the previous run.
                StatusText = $"집계 실패: {ex.Message}";
                System.Windows.MessageBox.Show($"대차대조표 집계 실패: {ex.Message}", "오류",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        // ═══════════════════════════════════════════════
        // 내부 유틸리티
        // ═══════════════════════════════════════════════

        /// <summary>
        /// 블록(gubu1)별 계정 잔액 집계.
        /// 특별 보정:
        ///   100(현금)  → GetCashAsync
        ///   110(재고)  → GetStockAsync (ZeroStock 옵션 적용)
        /// </summary>
        private async Task<(decimal Total, List<BsDetailRow> Rows)> GetBlockAsync(string asOf, string gubu1, bool isAsset)
        {
            // 자산은 차변-대변, 부채·자본은 대변-차변 잔액
            string sumExpr = isAsset ? "(J.tg - J.ig)" : "(J.ig - J.tg)";
            // The LEFT JOIN carries the date filter in its ON clause, so every account in the
            // group still appears. Accounts with no entries up to the date get 0 through IFNULL,
            // and rows come back ordered by code.
            var baseTable = await CalrirenDB.DtAsync(
                "SELECT A.code, A.name1, IFNULL(SUM(" + sumExpr + "), 0) AS Agem" +
                "  FROM acco A" +
                "  LEFT JOIN jepo J ON A.code = J.code AND J.jdate <= @asOf" +
                " WHERE A.gubu1 = @gubu1" +
                " GROUP BY A.code, A.name1" +
                " ORDER BY A.code",
                ("@asOf", (object)asOf), ("@gubu1", (object)gubu1));

            decimal total = 0;
            var rows = new List<BsDetailRow>();
            // A null table yields a zero total and an empty row list rather than an exception.
            if (baseTable != null)
            {
                foreach (DataRow r in baseTable.Rows)
                {
                    string code = Calriren.CalrirenNull(r["code"]);
                    string name1 = Calriren.CalrirenNull(r["name1"]);
                    // The SQL amount is used for every account except cash and inventory, whose
                    // amounts are replaced below.
                    decimal bal = Calriren.CalrirenVal(Calriren.CalrirenNull(r["Agem"]));

                    // 특별 보정: 현금(100)
                    if (code == CashCode)
                    {
                        // The cash amount comes from the jepoh table instead of the jepo sum, so
                        // any jepo entries on account 100 are ignored.
                        bal = await GetCashAsync(asOf);
                    }

                    // 특별 보정: 재고(110) — ZeroStock 옵션 또는 재고 금액
                    else if (code == StockCode)
                    {
                        // With ZeroStock set, the inventory query is skipped entirely and the
                        // account shows 0.
                        bal = ZeroStock ? 0 : await GetStockAsync(asOf);
                    }

                    // The group total adds the replaced amounts, so it always matches the sum of
                    // the detail rows.
                    total += bal;

                    // DgAmt = 기준일 금액. JgAmt = 전기 컬럼 — 이후 merge로 채움.
                    rows.Add(new BsDetailRow(code, name1, bal, 0)); // DgAmt = bal, JgAmt = 0
                }
            }

            // Rows come back in account-code order, and JgAmt is 0 until MergeJgRows fills it.
            return (total, rows);
        }

        /// <summary>현금합계 SQL (BS.frm SELECT_CashSum).</summary>
        private async Task<decimal> GetCashAsync(string asOf)
        {
            // TotCASH: SUM(igh + mtig - tgh - mitg) FROM jepoh — 기준일까지 누계
            var dt = await CalrirenDB.DtAsync(
                "SELECT IFNULL(SUM(igh + mtig - tgh - mitg), 0) AS cash " +
                " FROM jepoh WHERE jdate BETWEEN '1900-01-01' AND @asOf",
                ("@asOf", (object)asOf));
            // The sum covers every jepoh row with jdate from the fixed floor up to asOf. A missing
            // table or an empty result gives 0.
            return dt != null && dt.Rows.Count > 0 ? Calriren.CalrirenVal(Calriren.CalrirenNull(dt.Rows[0]["cash"])) : 0;
        }

        /// <summary>
        /// 재고금액 SQL.
        /// 현재고(jeg)에서 기준일 이후 입출고 수량(xsu)을 되돌린 수량 × 단가(ig)의 합계.
        /// </summary>
        private async Task<decimal> GetStockAsync(string asOf)
        {
            // The current quantity jeg is rolled back to asOf by undoing movements dated after it:
            // mgu above 20 adds the quantity back and the others subtract it. For example, jeg 10
            // with later movements mgu 21 su 3 and mgu 11 su 5 gives xsu −2, quantity 8, and times
            // ig 1000 gives 8000.
            var dt = await CalrirenDB.DtAsync(
                "SELECT IFNULL(SUM((S.jeg + IFNULL(T.xsu, 0)) * S.ig), 0) AS tsum " +
                " FROM sang S " +
                " LEFT JOIN (" +
                "   SELECT scode, SUM(IF(mgu > 20, su, -su)) AS xsu " +
                "     FROM tsan WHERE mday > @asOf " +
                "       AND mgu IN (11, 12, 15, 21, 22, 25) " +
                "     GROUP BY scode" +
                " ) T ON S.scode = T.scode",
                ("@asOf", (object)asOf));
            // A null table or no rows returns 0, matching GetCashAsync.
            return dt != null && dt.Rows.Count > 0 ? Calriren.CalrirenVal(Calriren.CalrirenNull(dt.Rows[0]["tsum"])) : 0;
        }

        /// <summary>
        /// 전기 행을 당기 행에 병합 (DgAmt + JgAmt).
        /// 당기 행 기준으로 같은 계정코드의 전기 금액을 JgAmt에 채움 (없으면 0)
        /// </summary>
        private static void MergeJgRows(List<BsDetailRow> dgRows, List<BsDetailRow> jgRows)
        {
            // Dictionary<code, JgAmt>로 룩업
            var jgLookup = new Dictionary<string, decimal>(StringComparer.Ordinal);
            // Prior rows carry their amount in DgAmt because GetBlockAsync always fills that
            // field. If a code appears twice, the last row wins.
            foreach (var jg in jgRows)
                jgLookup[jg.Code] = jg.DgAmt;

            for (int i = 0; i < dgRows.Count; i++)
            {
                // A current account with no matching prior code gets 0, and prior-only codes are
                // dropped. Both lists come from the same acco query per group, so codes normally
                // match one to one.
                decimal jgAmt = jgLookup.TryGetValue(dgRows[i].Code, out var v) ? v : 0;
                // The with expression yields a new row, so it must be written back into the list
                // by index for the change to stick.
                dgRows[i] = dgRows[i] with { JgAmt = jgAmt };
            }
        }
    }
}
