/*
 * Loads, creates and prefills a sales slip (mgu 21) for editing. LoadRecordAsync reads an existing
 * header from mtig joined to gere and its lines from tsan joined to sang. NewAsync resets the
 * header and starts with one blank row, and every Init* method calls NewAsync first and then fills
 * the header and rows from an order, a payment batch, a quote (kenf/ksan) or a purchase slip (mtig
 * mgu 11). A customer change goes through LookupCustomerAsync or ApplyCustomerAsync; both refetch
 * the earlier balances with LoadJjgAsync and LoadJjg2Async and then call Recalculate. Bulk
 * assignments run with Loading set, and every load path ends by setting IsDirty to false, so a
 * freshly loaded or prefilled slip starts out unchanged.
 */
using System.Data;
using System.Windows;
using Alvolio.ERP.Models;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels.Code;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Helpers;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class MtigViewModel : DirtyTrackingViewModel
{
    /// <summary>조회 모드 미리보기 자동조회. g_payment 의 (mday, no1) 로 적재.</summary>
    public async Task LoadRecordAsync(string mday, long no1)
    {
        // IsBusy, Loading and IsDirty are all reset in the outer finally, so this also happens on
        // the early returns for a SQL error or a missing header.
        IsBusy = true;
        try
        {
            Loading = true;
            Loading = true;
            // Clearing the new-mode flag makes later customer lookups pass No1 to the balance
            // queries, which then use the mkey comparison instead of the date comparison.
            _isNewMode = false;

            // ── 헤더 ──
            DataTable head;
            // The inner try catches only the header query so that its error gets its own status
            // text; its return still passes through the outer finally.
            try
            {
                // 거래처 표시명은 bname 우선, 폴백 name.
                // + 거래처 정보(htel/fax/tel/sg/hms) 까지 한 번에 가져옴.
                head = await CalrirenDB.DtAsync(@"
                    SELECT  M.*,
                            IFNULL(G.bname, G.name) AS cname,
                            G.tel, G.htel, G.fax, G.sg AS gsg, M.hms AS g_hms,
                            G.bsaup AS g_bsaup, G.bdepo AS g_bdepo, G.bjuso AS g_bjuso, G.but AS g_but, G.buj AS g_buj
                      FROM  mtig M
                 LEFT JOIN  gere G ON M.code=G.code
                     WHERE  M.mgu=21 AND M.mday=@d AND M.no1=@n",
                    ("@d", mday), ("@n", no1));
            }
            catch (Exception ex) { StatusText = $"SQL 오류: {ex.Message}"; return; }
            // With no matching header, nothing is assigned and the form keeps its previous values,
            // apart from the status text.
            if (head.Rows.Count == 0) { StatusText = "헤더 없음"; return; }

            var r = head.Rows[0];
            MguText       = "21";
            Mday          = ParseMday(Calriren.CalrirenNull(r["mday"]));
            No1           = Calriren.CalrirenInt(r["no1"]);
            No1Text       = No1.ToString();
            CodeText      = Calriren.CalrirenNull(r["code"]);
            // Each joined customer column is read only if the result table contains it; otherwise
            // the field falls back to an empty string or zero.
            Cname         = r.Table.Columns.Contains("cname") ? Calriren.CalrirenNull(r["cname"])     : "";
            Tel           = r.Table.Columns.Contains("tel")   ? Calriren.CalrirenNull(r["tel"])       : "";
            HTel          = r.Table.Columns.Contains("htel")  ? Calriren.CalrirenNull(r["htel"])      : "";
            Fax           = r.Table.Columns.Contains("fax")   ? Calriren.CalrirenNull(r["fax"])       : "";
            CustomerSg    = r.Table.Columns.Contains("gsg")   ? Calriren.CalrirenInt(r["gsg"])        : 0;
            GereHms       = r.Table.Columns.Contains("g_hms") ? Calriren.CalrirenDec(r["g_hms"])      : 0m;
            GereBsaup     = r.Table.Columns.Contains("g_bsaup")? Calriren.CalrirenNull(r["g_bsaup"])   : "";
            GereBdepo     = r.Table.Columns.Contains("g_bdepo")? Calriren.CalrirenNull(r["g_bdepo"])   : "";
            GereBjuso     = r.Table.Columns.Contains("g_bjuso")? Calriren.CalrirenNull(r["g_bjuso"])   : "";
            GereBut       = r.Table.Columns.Contains("g_but")  ? Calriren.CalrirenNull(r["g_but"])     : "";
            GereBuj       = r.Table.Columns.Contains("g_buj")  ? Calriren.CalrirenNull(r["g_buj"])     : "";
            Vx            = Calriren.CalrirenInt(r["vx"]);
            Gs            = Calriren.CalrirenDec(r["gs"]);
            Vat           = Calriren.CalrirenDec(r["vat"]);
            Tgs           = Calriren.CalrirenDec(r["tgs"]);
            Ig            = Calriren.CalrirenDec(r["ig"]);
            Igub          = Calriren.CalrirenInt(r["igub"]);
            Dcg           = Calriren.CalrirenDec(r["dcg"]);
            Hms           = Calriren.CalrirenDec(r["hms"]);
            Bigo          = Calriren.CalrirenNull(r["bigo"]);
            Dam           = Calriren.CalrirenInt(r["dam"]);
            Hno           = Calriren.CalrirenInt(r["hno"]);
            Xkey          = Calriren.CalrirenNull(r["xkey"]);
            Ck1           = Calriren.CalrirenNull(r["ck1"]);
            Ck2           = Calriren.CalrirenNull(r["ck2"]);

            Com           = Calriren.CalrirenInt(r["com"]);
            Cno           = Calriren.CalrirenInt(r["cno"]);
            // The print lock is true only when the prtck column exists and holds exactly 1; a
            // missing column or any other value leaves the slip unlocked.
            IsPrintLocked = r.Table.Columns.Contains("prtck") && Calriren.CalrirenInt(r["prtck"]) == 1;
            decimal hap   = Gs + Vat;
            // The earlier balance is worked out from this slip's own stored totals instead of by
            // querying earlier slips. For example, with Hms 150000, Gs 100000, Vat 10000, Ig 30000
            // and Dcg 0, hap is 110000 and Jjg is 150000 - 110000 + 30000 + 0 = 70000.
            Jjg           = Hms - hap + Ig + Dcg;
            // Jjg2 uses the same formula with hms2 in place of hms; when the column is absent,
            // both Jjg2 and Hms2 become zero.
            if (r.Table.Columns.Contains("hms2"))
            {
                decimal hms2 = Calriren.CalrirenDec(r["hms2"]);
                Jjg2 = hms2 - hap + Ig + Dcg;
                Hms2 = hms2;
            }
            else { Jjg2 = 0m; Hms2 = 0m; }

            // 주문 정보 (XKEY 기반)
            await LoadOrderInfoAsync(Xkey);

            // 창고 (cno) — Warehouses 콤보에서 매칭
            SelectedWarehouse = Warehouses.FirstOrDefault(w => w.Cno == Cno);

            // ── tsan ──
            Items.Clear();
            // ★ 행별 저장 명칭(T.sname 등)이 우선. 마스터 값은 Master* 에 따로 보관.
            var its = await CalrirenDB.DtAsync(@"
                SELECT  T.no2, T.scode, T.sname, T.kug, T.unit,
                        T.su, T.tg, T.ig, T.prt, T.pbg,
                        T.cno, T.lotno, T.idno, T.icode,
                        T.bg,
                        S.sname AS s_name, S.kug AS s_kug, S.unit AS s_unit, S.bar AS s_bar
                  FROM  tsan T
             LEFT JOIN  sang S ON T.scode = S.scode
                 WHERE  T.mgu=21 AND T.mday=@d AND T.no1=@n
                 ORDER  BY T.no2",
                ("@d", mday), ("@n", no1));
            // Rows arrive ordered by no2, and each row's no2 becomes the item's No1, so the grid
            // keeps the stored line numbers.
            foreach (DataRow t in its.Rows)
            {
                string tSname  = Calriren.CalrirenNull(t["sname"]);
                string tKug    = Calriren.CalrirenNull(t["kug"]);
                string tUnit   = Calriren.CalrirenNull(t["unit"]);
                string masterS = Calriren.CalrirenNull(t["s_name"]);
                string masterK = Calriren.CalrirenNull(t["s_kug"]);
                string masterU = Calriren.CalrirenNull(t["s_unit"]);
                // 행별 저장 명칭이 비어 있으면 master LEFT JOIN 값으로 fallback.
                string sname   = string.IsNullOrEmpty(tSname) && string.IsNullOrEmpty(tKug) ? masterS : tSname;
                // The master sname, kug and unit replace the row's values only when both the row's
                // sname and kug are empty; if either one is set, all three row values are kept,
                // even an empty unit. The master values are always stored separately in the
                // Master* fields.
                string kug     = string.IsNullOrEmpty(tSname) && string.IsNullOrEmpty(tKug) ? masterK : tKug;
                string unit    = string.IsNullOrEmpty(tSname) && string.IsNullOrEmpty(tKug) ? masterU : tUnit;
                Items.Add(new TsanItem
                {
                    No1       = Calriren.CalrirenInt(t["no2"]),
                    Scode     = Calriren.CalrirenInt(t["scode"]),
                    Sname     = sname,
                    Kug       = kug,
                    Unit      = unit,
                    MasterSname = masterS,
                    MasterKug   = masterK,
                    MasterUnit  = masterU,
                    Su        = Calriren.CalrirenDec(t["su"]),
                    Tg        = Calriren.CalrirenDec(t["tg"]),
                    Ig        = Calriren.CalrirenDec(t["ig"]),
                    Prt       = Calriren.CalrirenInt(t["prt"]),
                    Pbg       = Calriren.CalrirenNull(t["pbg"]),
                    Cno       = Calriren.CalrirenInt(t["cno"]),
                    Lotno     = Calriren.CalrirenNull(t["lotno"]),
                    Idno      = Calriren.CalrirenInt(t["idno"]),
                    Icode     = Calriren.CalrirenInt(t["icode"]),
                    Bg        = Calriren.CalrirenNull(t["bg"]),
                    Bar       = Calriren.CalrirenNull(t["s_bar"]),   // ★ 그리드 [바코드] 컬럼용
                });
            }
            // ★ 빈 행 1줄 보장 — 끝에 항상 빈 행이 한 줄 있어야 함.
            GridAutoExpand.EnsureTrailingBlank(Items, () => new TsanItem { No1 = Items.Count + 1, Prt = 1, Cno = Cno }, it => !IsItemValid(it));

            // The loaded date is kept as yyyy-MM-dd text; in new mode it is the empty string.
            _origMday = Mday.ToString("yyyy-MM-dd");
            // Totals are recalculated only after all rows, including the trailing blank, are in
            // Items; the mode is then set to Edit and the dirty flag is cleared.
            Recalculate();
            Mode        = EditMode.Edit;
            IsDirty     = false;
            StatusText  = $"불러옴 {mday}/{no1} ({Items.Count} 행)";
        }
        catch (Exception ex)
        {
            StatusText = $"불러오기 실패: {ex.Message}";
        }
        finally
        {
            // Loading is cleared before IsDirty is reset, so the slip ends clean even if a
            // property change during loading marked it dirty.
            Loading = false;
            IsDirty = false;
            IsBusy = false;
        }
    }

    // ─────────────────────────  신규 모드 + 추가데이터
    bool CanNewPerm() => _perm?.Has("매출.추가") ?? true;

    /// <summary>
    /// The command is enabled when the permission object is null or grants the add right.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanNewPerm))]
    public async Task NewAsync()
    {
        // The same check is repeated inside the method because the Init* methods call NewAsync
        // directly, bypassing the command's CanExecute.
        if (!(_perm?.Has("매출.추가") ?? true))
        {
            MessageBox.Show("매출 전표를 추가할 권한이 없습니다.", "권한 없음",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SelectedRow = null;
        _isNewMode  = true;
        // An empty original date marks a slip that has never been saved.
        _origMday   = "";
        Loading     = true;
        try
        {
            MguText = "21";
            Mday    = DateTime.Today;
            No1     = 0;
            // No1 stays 0 with placeholder text; the status line says the number is assigned by
            // the server on save.
            No1Text = "(자동채번)";

            CodeText  = "";
            Cname     = "";
            Tel       = "";
            Fax       = "";
            HTel      = "";
            CustomerSg= 0;
            GereHms   = 0m;

            Vx   = 1;
            // Gs, Vat, Tgs and Hap are all zeroed in one chained assignment.
            Gs   = Vat = Tgs = Hap = 0m;
            Ig   = 0m;
            Igub = 0;
            Dcg  = 0m;
            Hms  = 0m;
            Bigo = "";
            Dam  = 0;
            Hno  = 0;
            Xkey = "";
            Ck1  = Ck2 = "";
            OrdJname = OrdBname = OrdBjuso = OrdPrintCname = OrdPrintTel = "";
            Jjg  = 0m;
            Jjg2 = 0m;
            Hms2 = 0m;
            IsPrintLocked = false;
            // 회사 기본값 — com: 자동로그인 회사번호
            Com  = Calriren.CalrirenInt(_appState?.CompanyNo ?? "1");
            if (Com < 1) Com = 1;

            // ★ 신규 모드도 빈 행 1줄로 시작.
            Items.Clear();
            // Cno is not reset by this method, so the first blank row takes whatever warehouse the
            // previously shown slip had.
            Items.Add(new TsanItem { No1 = 1, Prt = 1, Cno = Cno });
        }
        finally { Loading = false; }
        await Task.CompletedTask;
        Recalculate();
        Mode        = EditMode.New;
        IsDirty     = false;
        StatusText  = "신규 입력 — no1 은 저장 시 서버 채번";
    }

    /// <summary>주문 화면의 제품 탭 → 매출추가. 헤더 초기화 + 선택 제품 행 채움.</summary>
    public async Task InitFromOrderAsync(long gereCode, string gereName, string orderMday, string orderXkey, IEnumerable<OsanItem> osans)
    {
        // NewAsync clears Loading in its own finally, so it is set again here for the prefill that
        // follows.
        await NewAsync();
        if (!CanNewPerm()) return;
        Loading = true;
        try
        {
            // 주문번호(XKEY) 가 최우선 — 전표가 주문과 1:1 로 묶이는 핵심 키.
            Xkey = orderXkey;
            CodeText = gereCode.ToString();
            // An order date that does not parse falls back to today.
            Mday = DateTime.TryParse(orderMday, out var d) ? d : DateTime.Today;
            await LookupCustomerAsync();   // 거래처 정보(이름, 전화, 단가구분, 미수금) 조회
            // The name passed in is used only when the lookup left the name blank or set the
            // not-found marker.
            if (!string.IsNullOrWhiteSpace(gereName) && (string.IsNullOrWhiteSpace(Cname) || Cname == "[거래처 없음]"))
                Cname = gereName;
            await LoadOrderInfoAsync(orderXkey);   // 주문자·받는분 정보 + 프린트 수신자 라인 (Xkey 필요)

            // 매출일자(주문일) 기준으로 직전 미수금 재계산.
            string mdayStrCtor = Mday.ToString("yyyy-MM-dd");
            // No1 0 selects the by-date branch, so only slips dated strictly before the order date
            // count toward the earlier balance.
            await LoadJjgAsync(gereCode, mdayStrCtor, 0L);
            await LoadJjg2Async(gereCode, orderXkey, mdayStrCtor, 0L);

            // A missing or non-numeric storage number from the app state becomes warehouse 1.
            int storage = int.TryParse(_appState?.StorageNo, out var storageNo) ? storageNo : 1;
            Items.Clear();
            int n = 0;

            // scode 가 있고 osu 가 0 이 아닌 행만
            var selected = osans.Where(o => o.Scode.HasValue && o.Scode.Value > 0 && o.Osu != 0m).ToList();

            // ★ 원가(sang.ig) 는 OsanItem 에 포함되지 않아 별도 일괄 조회.
            var igMap = new Dictionary<long, decimal>();
            // Codes are de-duplicated so that each product's cost is fetched once, however many
            // order lines use it.
            var codes = selected.Select(o => o.Scode!.Value).Distinct().ToList();
            if (codes.Count > 0)
            {
                // The IN list is built from long values, so it holds only digits and commas, for
                // example 101,205.
                var igSql = $"SELECT scode, ig FROM sang WHERE scode IN ({string.Join(",", codes)})";
                var igDt  = await CalrirenDB.DtAsync(igSql);
                // A product missing from sang gets no map entry, and its line's Ig becomes 0
                // through GetValueOrDefault.
                foreach (DataRow ir in igDt.Rows)
                    igMap[Calriren.CalrirenInt(ir["scode"])] = Calriren.CalrirenDec(ir["ig"]);
            }

            // Line numbers restart at 1 and run on through the fee rows added below, so products
            // come first and fees follow.
            foreach (var o in selected)
            {
                n++;
                long sc = o.Scode!.Value;
                Items.Add(new TsanItem
                {
                    No1    = n,
                    Scode  = sc,
                    Sname  = o.SName ?? "",
                    Kug    = o.Kug ?? "",    // ★ 스펙/모델 컬럼도 채움
                    Unit   = o.Unit ?? "",
                    Su     = o.Osu,
                    Tg     = o.Otg,
                    Ig     = igMap.GetValueOrDefault(sc),
                    Prt    = 1,
                    // 주문 행 창고 우선, 없으면 저장소 기본값
                    Cno    = (o.Cno > 0) ? o.Cno : storage,
                });
            }

            // 배송비/추가비용 — ordbg 조회
            try
            {
                // Extra charges for the order, with the cost item name joined from sag1, are added
                // as product-less rows.
                const string sql = @"SELECT A.*, S.gname FROM ordbg A
                                     LEFT JOIN sag1 S ON A.gcode = S.gcode
                                     WHERE A.xkey = @x ORDER BY A.no1";
                var dt = await CalrirenDB.DtAsync(sql, ("@x", orderXkey));
                foreach (DataRow r in dt.Rows)
                {
                    string gname = Calriren.CalrirenNull(r["gname"]);
                    decimal g1 = Calriren.CalrirenDec(r["bgem1"]);
                    decimal g2 = Calriren.CalrirenDec(r["bgem2"]);
                    // A fee row is skipped when both amounts are zero; below, each positive amount
                    // makes its own row with quantity 1, and negative amounts make none. For
                    // example, bgem1 3000 and bgem2 0 give one 배송비 row of 3000.
                    if (g1 == 0m && g2 == 0m) continue;
                    if (g1 > 0m)
                    {
                        n++;
                        // scode=0, sname=비용항목명, kug="배송비", su=1, tg=금액
                        Items.Add(new TsanItem { No1 = n, Scode = 0, Sname = gname, Kug = "배송비", Unit = "", Su = 1m, Tg = g1, Prt = 1, Cno = storage });
                    }
                    if (g2 > 0m)
                    {
                        n++;
                        Items.Add(new TsanItem { No1 = n, Scode = 0, Sname = gname, Kug = "추가", Unit = "", Su = 1m, Tg = g2, Prt = 1, Cno = storage });
                    }
                }
            }
            catch { /* ordbg 조회 실패 시 그대로 — 경고는 무시 */ }

            // With no qualifying order lines and no fees, one blank row is added so the grid is
            // never empty.
            if (Items.Count == 0)
                Items.Add(new TsanItem { No1 = 1, Prt = 1, Cno = storage });
        }
        finally { Loading = false; }
        // ★ 빈 행 1줄 끝에 추가.
        GridAutoExpand.EnsureTrailingBlank(Items, () => new TsanItem { No1 = Items.Count + 1, Prt = 1, Cno = Cno }, it => !IsItemValid(it));
        // Mode is not set here, so it stays New as NewAsync left it.
        Recalculate();
        IsDirty     = false;
        StatusText  = $"주문 [{orderXkey}] 에서 매출 추가 — 확인 후 저장하세요.";
    }

    /// <summary>"배송관리>조회>일괄입금" 행 → 매출추가. 입금 전용 전표로 생성
    /// (제품 행 없이 빈 행 1개로 시작).</summary>
    public async Task InitFromPaymentOrderAsync(long gereCode, string gereName, string orderMday, string orderXkey)
    {
        // Same header path as the order prefill, but no product or fee rows are added.
        await NewAsync();
        if (!CanNewPerm()) return;
        Loading = true;
        try
        {
            Xkey = orderXkey;
            CodeText = gereCode.ToString();
            Mday = DateTime.TryParse(orderMday, out var d) ? d : DateTime.Today;
            await LookupCustomerAsync();
            if (!string.IsNullOrWhiteSpace(gereName) && (string.IsNullOrWhiteSpace(Cname) || Cname == "[거래처 없음]"))
                Cname = gereName;
            await LoadOrderInfoAsync(orderXkey);

            string mday = Mday.ToString("yyyy-MM-dd");
            await LoadJjgAsync(gereCode, mday, 0L);
            await LoadJjg2Async(gereCode, orderXkey, mday, 0L);

            int storage = int.TryParse(_appState?.StorageNo, out var storageNo) ? storageNo : 1;
            // The payment-only slip keeps exactly one blank row, which already serves as the
            // trailing blank, so EnsureTrailingBlank is not called.
            Items.Clear();
            // 입금 전용 전표는 빈 행 1개만 두고 사용자가 입금액을 입력.
            Items.Add(new TsanItem { No1 = 1, Prt = 1, Cno = storage });
        }
        finally { Loading = false; }
        Recalculate();
        IsDirty    = false;
        StatusText = $"주문 [{orderXkey}] 에서 입금 추가 — 입금액 입력 후 저장하세요.";
    }

    /// <summary>견적(kenf) kcode → 매출 신규 전표. 매출>추가>견적INS.</summary>
    public async Task InitFromKenfAsync(long kcode)
    {
        // 빈 신규 모드 넘어가서 CodeText 등 초기화 후 kenf 에서 채움
        await NewAsync();
        if (!CanNewPerm()) return;
        // Loading is set again because NewAsync cleared it.
        Loading = true;
        try
        {
            // kenf 헤더
            const string kenfSql = "SELECT code, vx FROM kenf WHERE kcode=@k";
            var k = await CalrirenDB.DtAsync(kenfSql, ("@k", kcode));
            // Returning inside the try skips Recalculate and the final status, so the slip stays
            // as NewAsync left it apart from this message.
            if (k.Rows.Count == 0) { StatusText = $"견적 kcode={kcode} 없음"; return; }

            var row = k.Rows[0];
            CodeText = Calriren.CalrirenNull(row["code"]);
            // The quote's vx replaces the default of 1 set by NewAsync.
            Vx       = Calriren.CalrirenInt(row["vx"]);
            await LookupCustomerAsync();

            // ksan 품목 — sang 조인으로 이름 보완
            const string ksanSql = @"
                SELECT T.no1, T.scode, T.sname, T.kug, T.unit, T.su, T.tg, T.ig, T.prt, T.pbg,
                       S.sname AS Sn, S.kug AS Sk, S.unit AS Sit, S.ig AS Sig
                  FROM ksan T LEFT JOIN sang S ON T.scode = S.scode
                 WHERE T.kcode=@k ORDER BY T.no1";
            var rows = await CalrirenDB.DtAsync(ksanSql, ("@k", kcode));
            int storage = int.TryParse(_appState?.StorageNo, out var storageNo) ? storageNo : 1;

            Items.Clear();
            int n = 0;
            foreach (DataRow r in rows.Rows)
            {
                n++;
                string sname  = Calriren.CalrirenNull(r["sname"]);
                string kug    = Calriren.CalrirenNull(r["kug"]);
                string unit   = Calriren.CalrirenNull(r["unit"]);
                // The quote line's own ig is used when it is positive; otherwise the master ig is
                // used. For example, a line ig of 0 with a master ig of 1200 gives 1200.
                decimal ig   = Calriren.CalrirenDec(r["ig"]);
                string masterS = Calriren.CalrirenNull(r["Sn"]);
                string masterK = Calriren.CalrirenNull(r["Sk"]);
                string masterU = Calriren.CalrirenNull(r["Sit"]);
                // As in the edit load, master names are used only when both the line's sname and
                // kug are empty.
                bool usedMaster = string.IsNullOrEmpty(sname) && string.IsNullOrEmpty(kug);
                Items.Add(new TsanItem
                {
                    No1   = n,
                    Scode = Calriren.CalrirenInt(r["scode"]),
                    Sname = usedMaster ? masterS : sname,
                    Kug   = usedMaster ? masterK : kug,
                    Unit  = usedMaster ? masterU : unit,
                    MasterSname = masterS,
                    MasterKug   = masterK,
                    MasterUnit  = masterU,
                    Su    = Calriren.CalrirenDec(r["su"]),
                    Tg    = Calriren.CalrirenDec(r["tg"]),
                    Ig    = ig > 0 ? ig : Calriren.CalrirenDec(r["Sig"]),
                    Prt   = Calriren.CalrirenInt(r["prt"]),
                    Pbg   = Calriren.CalrirenNull(r["pbg"]),
                    Cno   = storage,
                });
            }
            // An empty quote still leaves one blank row.
            if (Items.Count == 0) Items.Add(new TsanItem { No1 = 1, Prt = 1, Cno = storage });
        }
        finally { Loading = false; }
        GridAutoExpand.EnsureTrailingBlank(Items, () => new TsanItem { No1 = Items.Count + 1, Prt = 1, Cno = Cno }, it => !IsItemValid(it));
        Recalculate();
        IsDirty    = false;
        StatusText = $"견적 [{kcode}] 에서 매출 복사 — 확인 후 저장하세요.";
    }

    /// <summary>매입전표(mtig mgu=11) → 매출 신규 전표. 매입>등록>추가 → 「매출>추가」 하단 버튼.</summary>
    public async Task InitFromMitgAsync(string mday, long no1)
    {
        // The customer code is captured before NewAsync clears it.
        string keepCode = CodeText;   // NewAsync 가 비우므로 거래처 선택값 보존
        // 빈 신규 모드 넘어가서 헤더 초기화
        await NewAsync();
        if (!CanNewPerm()) return;
        Loading = true;
        try
        {
            // mtig mgu=11, 키: mday+no1
            const string mitgSql = "SELECT code, vx, bigo FROM mtig WHERE mgu=11 AND mday=@d AND no1=@n";
            var b = await CalrirenDB.DtAsync(mitgSql, ("@d", mday), ("@n", no1));
            // With no matching purchase slip, the method returns before Recalculate, leaving the
            // reset slip and this message.
            if (b.Rows.Count == 0) { StatusText = $"매입 {mday}/{no1} 없음"; return; }

            var brow   = b.Rows[0];
            // ★ 다른 화면이 이미 거래처를 채웠으면 덮어쓰지 않는다.
            long pre = Calriren.CalrirenInt(keepCode);
            // A positive code that was already chosen wins over the purchase slip's code. For
            // example, a kept "1024" stays, while an empty kept value takes the purchase slip's
            // code.
            CodeText   = pre > 0 ? keepCode : Calriren.CalrirenNull(brow["code"]);
            Vx         = Calriren.CalrirenInt(brow["vx"]);
            // The purchase slip's note is carried into the new sales slip.
            Bigo       = Calriren.CalrirenNull(brow["bigo"]);
            await LookupCustomerAsync();

            // tsan mgu=11 + sang 조인
            const string tsanSql = @"
                SELECT T.no2, T.scode, T.sname, T.kug, T.unit, T.su, T.tg, T.ig, T.prt, T.pbg,
                       S.sname AS Sn, S.kug AS Sk, S.unit AS Sit, S.ig AS Sig
                  FROM tsan T LEFT JOIN sang S ON T.scode = S.scode
                 WHERE T.mgu=11 AND T.mday=@d AND T.no1=@n ORDER BY T.no2";
            var rows = await CalrirenDB.DtAsync(tsanSql, ("@d", mday), ("@n", no1));
            int storage = int.TryParse(_appState?.StorageNo, out var storageNo) ? storageNo : 1;

            Items.Clear();
            int n = 0;
            foreach (DataRow r in rows.Rows)
            {
                n++;
                string sname  = Calriren.CalrirenNull(r["sname"]);
                string kug    = Calriren.CalrirenNull(r["kug"]);
                string unit   = Calriren.CalrirenNull(r["unit"]);
                decimal ig   = Calriren.CalrirenDec(r["ig"]);
                string masterS = Calriren.CalrirenNull(r["Sn"]);
                string masterK = Calriren.CalrirenNull(r["Sk"]);
                string masterU = Calriren.CalrirenNull(r["Sit"]);
                bool usedMaster = string.IsNullOrEmpty(sname) && string.IsNullOrEmpty(kug);
                Items.Add(new TsanItem
                {
                    No1   = n,
                    Scode = Calriren.CalrirenInt(r["scode"]),
                    Sname = usedMaster ? masterS : sname,
                    Kug   = usedMaster ? masterK : kug,
                    Unit  = usedMaster ? masterU : unit,
                    MasterSname = masterS,
                    MasterKug   = masterK,
                    MasterUnit  = masterU,
                    Su    = Calriren.CalrirenDec(r["su"]),
                    Tg    = Calriren.CalrirenDec(r["tg"]),
                    Ig    = ig > 0 ? ig : Calriren.CalrirenDec(r["Sig"]),
                    Prt   = Calriren.CalrirenInt(r["prt"]),
                    Pbg   = Calriren.CalrirenNull(r["pbg"]),
                    Cno   = storage,
                });
            }
            // A purchase slip without lines still leaves one blank row.
            if (Items.Count == 0) Items.Add(new TsanItem { No1 = 1, Prt = 1, Cno = storage });
        }
        finally { Loading = false; }
        GridAutoExpand.EnsureTrailingBlank(Items, () => new TsanItem { No1 = Items.Count + 1, Prt = 1, Cno = Cno }, it => !IsItemValid(it));
        Recalculate();
        IsDirty    = false;
        StatusText = $"매입 [{mday}/{no1}] 에서 매출 복사 — 확인 후 저장하세요.";
    }

    [RelayCommand]
    public async Task LookupCustomerAsync()
    {
        // A code that is empty, non-numeric or not positive leaves every field unchanged.
        long code = Calriren.CalrirenInt(CodeText);
        if (code <= 0) return;
        try
        {
            DataTable dt = await CalrirenDB.DtAsync(
                "SELECT name, bname, tel, htel, fax, sg, hms, bsaup, bdepo, bjuso, but, buj FROM gere WHERE code=@c",
                ("@c", code));
            // When the customer is not found, the contact fields are cleared and the name is set
            // to a marker that the Init* methods test before applying a passed-in name.
            if (dt.Rows.Count == 0)
            {
                Cname = "[거래처 없음]"; Tel = ""; Fax = ""; HTel = ""; CustomerSg = 0; GereHms = 0m;
                GereBsaup = GereBdepo = GereBjuso = GereBut = GereBuj = "";
                StatusText = $"거래처 code={code} 없음";
                return;
            }
            // Fields are assigned with Loading set, then TouchDirty marks the slip changed once
            // after Loading is cleared.
            Loading = true;
            // 거래처명: bname 우선, 없으면 name
            string bn = Calriren.CalrirenNull(dt.Rows[0]["bname"]);
            string nm = Calriren.CalrirenNull(dt.Rows[0]["name"]);
            Cname       = !string.IsNullOrWhiteSpace(bn) ? bn : nm;
            Tel         = Calriren.CalrirenNull(dt.Rows[0]["tel"]);
            HTel        = Calriren.CalrirenNull(dt.Rows[0]["htel"]);
            Fax         = Calriren.CalrirenNull(dt.Rows[0]["fax"]);
            CustomerSg  = Calriren.CalrirenInt(dt.Rows[0]["sg"]);
            GereHms     = Calriren.CalrirenDec(dt.Rows[0]["hms"]);
            GereBsaup   = Calriren.CalrirenNull(dt.Rows[0]["bsaup"]);
            GereBdepo   = Calriren.CalrirenNull(dt.Rows[0]["bdepo"]);
            GereBjuso   = Calriren.CalrirenNull(dt.Rows[0]["bjuso"]);
            GereBut     = Calriren.CalrirenNull(dt.Rows[0]["but"]);
            GereBuj     = Calriren.CalrirenNull(dt.Rows[0]["buj"]);
            Loading = false;
            TouchDirty();
            // 직전 미수금 재조회 (mday 기준)
            string mday2 = Mday.ToString("yyyy-MM-dd");
            // An existing slip passes its own number so that only slips before it count; a new
            // slip passes 0 and is compared by date.
            long   no1_  = _isNewMode ? 0L : No1;
            await LoadJjgAsync(code, mday2, no1_);
            await LoadJjg2Async(code, Xkey, mday2, no1_);
            // Totals are recalculated after both balances are refreshed, so they use the new Jjg
            // and Jjg2.
            Recalculate();
        }
        catch (Exception ex) { StatusText = $"거래처 조회 실패: {ex.Message}"; }
    }

    /// <summary>XKEY 로 주문자(ord.jname/jtel) · 받는분(ord.bname/btel/bjuso) 표시 + 프린트 수신자 라인 로드.</summary>
    private async Task LoadOrderInfoAsync(string xkey)
    {
        // An empty order key clears all order display and print fields.
        if (string.IsNullOrEmpty(xkey))
        {
            OrdJname = OrdBname = OrdBjuso = OrdPrintCname = OrdPrintTel = "";
            return;
        }
        try
        {
            var dt = await CalrirenDB.DtAsync(@"
                SELECT jname, jtel, bname, btel, bzip, bjuso
                  FROM ord WHERE xkey=@x", ("@x", xkey));
            if (dt.Rows.Count == 0)
            {
                OrdJname = OrdBname = OrdBjuso = OrdPrintCname = OrdPrintTel = "";
                return;
            }
            var r = dt.Rows[0];
            // The display lines join name and phone with " / " even when either part is empty, so
            // an order with no receiver shows " / ".
            string jname = Calriren.CalrirenNull(r["jname"]);
            string jtel  = Calriren.CalrirenNull(r["jtel"]);
            string bname = Calriren.CalrirenNull(r["bname"]);
            string btel  = Calriren.CalrirenNull(r["btel"]);
            // 표시 라인
            OrdJname = jname + " / " + jtel;
            OrdBname = bname + " / " + btel;
            // 프린트 — 수신자 (받는분 있으면 "jname(bname)" · 없으면 jname)
            OrdPrintCname = string.IsNullOrEmpty(bname) ? jname : $"{jname}({bname})";
            // The print phone always joins both phones, for example 010-1/010-2, or a bare
            // trailing slash when the receiver phone is empty.
            OrdPrintTel = jtel + "/" + btel;
            // 주소 — bzip="[우편번호] 주소" 형태로 합침
            string bzip  = Calriren.CalrirenNull(r["bzip"]);
            string bjuso = Calriren.CalrirenNull(r["bjuso"]);
            // A zip code is placed in brackets in front of the address, for example 12345 with
            // Main St gives "[12345] Main St"; without a zip code, only the address is shown.
            OrdBjuso = string.IsNullOrEmpty(bzip) ? bjuso : $"[{bzip}] {bjuso}";
        }
        catch (Exception ex) { StatusText = $"주문자 정보 조회 실패: {ex.Message}"; }
    }

    /// <summary>같은 거래처의 직전 매출(mtig mgu=21) hms → Jjg (직전 미수금).
    /// 신규=mday 이전, 편집=mkey 이전.</summary>
    private async Task LoadJjgAsync(long code, string mday, long no1)
    {
        // A customer code that is not positive means there is no earlier balance.
        if (code <= 0) { Jjg = 0; return; }
        try
        {
            DataTable dt;
            // A positive slip number compares by mkey; otherwise the query compares by date only.
            if (no1 > 0)
            {
                // The key is "21" followed by the eight date digits and then no1 padded to six
                // digits, for example no1 42 gives 000042. Because each part has a fixed width for
                // no1 below 1000000, comparing the strings orders first by date and then by slip
                // number.
                string mkey = "21" + mday.Replace("-", "") + no1.ToString("D6");
                dt = await CalrirenDB.DtAsync(
                    "SELECT hms FROM mtig WHERE mgu=21 AND code=@c AND mkey < @k ORDER BY mday DESC, no1 DESC LIMIT 1",
                    ("@c", code), ("@k", mkey));
            }
            else
            {
                dt = await CalrirenDB.DtAsync(
                    "SELECT hms FROM mtig WHERE mgu=21 AND code=@c AND mday < @m ORDER BY mday DESC, no1 DESC LIMIT 1",
                    ("@c", code), ("@m", mday));
            }
            // The result is the hms of the latest earlier slip, or 0 when none exists; any query
            // error also leaves 0.
            Jjg = dt.Rows.Count > 0 ? Calriren.CalrirenDec(dt.Rows[0]["hms"]) : 0m;
        }
        catch { Jjg = 0m; }
    }

    /// <summary>주문별 차선금 — 같은 XKEY+거래처에서 자기보다 먼저 찍힌 매출 전표의 hms2 → Jjg2.
    /// 신규=mday 이전, 편집=mkey 이전.</summary>
    private async Task LoadJjg2Async(long code, string xkey, string mday, long no1)
    {
        // Without an order key, there is no per-order earlier balance; the customer code is not
        // checked here.
        if (string.IsNullOrEmpty(xkey)) { Jjg2 = 0m; return; }
        try
        {
            DataTable dt;
            if (no1 > 0)
            {
                // The same mkey layout as in LoadJjgAsync, limited further to slips sharing this
                // order key.
                string mkey = "21" + mday.Replace("-", "") + no1.ToString("D6");
                dt = await CalrirenDB.DtAsync(
                    "SELECT hms2 FROM mtig WHERE xkey=@x AND mgu=21 AND code=@c AND mkey < @k ORDER BY mday DESC, no1 DESC LIMIT 1",
                    ("@x", xkey), ("@c", code), ("@k", mkey));
            }
            else
            {
                dt = await CalrirenDB.DtAsync(
                    "SELECT hms2 FROM mtig WHERE xkey=@x AND mgu=21 AND code=@c AND mday < @m ORDER BY mday DESC, no1 DESC LIMIT 1",
                    ("@x", xkey), ("@c", code), ("@m", mday));
            }
            // The result is the hms2 of the latest earlier slip for the same order and customer,
            // or 0 when none exists or the query fails.
            Jjg2 = dt.Rows.Count > 0 ? Calriren.CalrirenDec(dt.Rows[0]["hms2"]) : 0m;
        }
        catch { Jjg2 = 0m; }
    }

    /// <summary>거래처 도움창에서 선택된 거래처 결과를 헤더 필드에 반영.</summary>
    public async Task ApplyCustomerAsync(long code, string name, string tel, int sg, decimal hms = 0m)
    {
        Loading   = true;
        CodeText = code.ToString();
        Cname     = name ?? "";
        Tel       = tel  ?? "";
        CustomerSg= sg;
        GereHms   = hms;
        Loading   = false;
        // The slip is marked dirty only after Loading is cleared.
        TouchDirty();
        StatusText = $"거래처 선택: [{code}] {name} · 미수금 {hms:N0}";
        // 거래처 변경 시 직전 미수금 재조회
        string mday = Mday.ToString("yyyy-MM-dd");
        // As in the lookup, a new slip compares by date and an existing one by its own number.
        long   no1  = _isNewMode ? 0L : No1;
        await LoadJjgAsync(code, mday, no1);
        await LoadJjg2Async(code, Xkey, mday, no1);
        Recalculate();
    }

    /// <summary>상품 도움창에서 선택된 상품 결과를 현재 행에 반영.
    /// 단가 매핑 규칙:
    ///   업체단가(ggem) 있으면 그것 (강제) → sg=11 이면 원가 강제 →
    ///   sg 1~9 이면 sg 별 단가 → 그 외 기본 tg(매출가).</summary>
    public void ApplySang(TsanItem row, Alvolio.ERP.Views.Dialogs.SangPickerWindow.Row s)
    {
        // Both the master fields and the row's own name, spec and unit are overwritten with the
        // picked product's values.
        row.Scode  = s.Scode;
        row.MasterSname = s.Sname;
        row.MasterKug   = s.Kug;
        row.MasterUnit  = s.Unit;
        row.Sname  = s.Sname;
        row.Kug    = s.Kug;
        row.Unit   = s.Unit;
        row.Ig     = (decimal)s.Ig;
        decimal tg; string priceInfo;
        // Priority order: a customer-specific price wins even for grade 11; grade 11 then forces
        // the cost, grades 1 to 9 use the grade price, and every other grade uses Tg. For example,
        // grade 3 without a customer price gives PriceBySg(3), and grade 0 or 10 gives s.Tg.
        if (s.HasGgssPrice)
        {
            tg        = (decimal)s.Ggem;
            priceInfo = "업체단가(D)";
        }
        else if (CustomerSg == 11)
        {
            // sg=11: 원가 강제
            tg        = (decimal)s.Ig;
            priceInfo = "원가(매입강제)";
        }
        else if (CustomerSg is >= 1 and <= 9)
        {
            // 거래처 SG 별 단가
            tg        = (decimal)s.PriceBySg(CustomerSg);
            priceInfo = $"단가{CustomerSg}";
        }
        else
        {
            // 그 외 → 기본 tg(매출가)
            tg        = (decimal)s.Tg;
            priceInfo = "매출가";
        }
        row.Tg     = tg;
        StatusText = $"상품 선택: [{s.Scode}] {s.Sname} · 단가={priceInfo} {tg:N0}";
        // The row is marked changed, but Recalculate is not called here.
        TouchDirty();
    }
}
