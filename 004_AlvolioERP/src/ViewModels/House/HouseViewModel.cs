/*
 * Prices greenhouse builds: it loads greenhouse types and their stored dimensions, then fetches
 * the selected type's material rows joined to the logged-in mall's unit prices. Computing derives
 * three lengths from the dimensions and swaps them into the spec of flagged rows. It then fills
 * each row's formula template, evaluates bracketed sub-expressions with rounding prefixes and
 * stores the quantity. A summing pass prices each row and writes section subtotals onto header
 * rows (N1 divisible by 1000). Materials is the shared state that saving prices, building the
 * quote packet sent over TCP, and the Excel export all read, so View must come before Compute.
 */
using System.Collections.ObjectModel;
using System.Text;
using Alvolio.ERP.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Alvolio.ERP.Models.House;
using Alvolio.ERP.Views.Dialogs;

namespace Alvolio.ERP.ViewModels.House;

public partial class HouseViewModel : ObservableObject
{
    private readonly HouseDbService _house;
    private readonly AppState       _appState;
    /// <summary>
    /// Optional; when it is null, quote issuing stops with a message after the member has been
    /// picked.
    /// </summary>
    private readonly TcpClientService? _tcp; // 견적서 발행용

    /// <summary>M(관리자) 모드 여부 — authFlag에 'M' 또는 'ⓜ' 포함 시 true</summary>
    public bool IsMasterMode => _appState.AuthFlag.Contains('M') || _appState.AuthFlag.Contains('ⓜ');

    /// <summary>
    /// Used as gcode in every gs read and write, so unit prices are kept per mall.
    /// </summary>
    private int UserMCode => _appState.MallCode; // 로그인 쇼핑몰 코드

    // ── 하우스 타입 콤보박스 ────────────────────────────
    [ObservableProperty] private ObservableCollection<HouseTypeItem> _houseTypes = [];
    [ObservableProperty] private HouseTypeItem? _selectedHouseType;

    /// <summary>
    /// The returned task is discarded, so the selection change does not wait for the dimensions to
    /// arrive, and the material list is not reloaded until View runs.
    /// </summary>
    partial void OnSelectedHouseTypeChanged(HouseTypeItem? value)
    {
        if (value is null) return;
        _ = LoadHouseHeaderAsync(value.Code);
    }

    // ── 하우스 치수 ─────────────────────────────────────
    [ObservableProperty] private decimal _width;
    [ObservableProperty] private decimal _length;
    [ObservableProperty] private decimal _height;
    [ObservableProperty] private decimal _hg1;
    [ObservableProperty] private decimal _hg2;
    [ObservableProperty] private string  _bigo = "";
    /// <summary>
    /// Grand total written only by HouseComputeSum and reset to 0 by View.
    /// </summary>
    [ObservableProperty] private decimal _total;
    /// <summary>
    /// Rows in N1 order; section header rows have N1 divisible by 1000, e.g. 1000 and 2000.
    /// </summary>
    [ObservableProperty] private ObservableCollection<HouseMaterial> _materials = [];
    [ObservableProperty] private string _message = "";

    /// <summary>
    /// tcp may be omitted, which disables quote sending but nothing else.
    /// </summary>
    public HouseViewModel(HouseDbService house, AppState appState, TcpClientService? tcp = null)
    {
        _house    = house;
        _appState = appState;
        _tcp      = tcp;
    }

    // ── 초기 로드 ────────────────────────────────────────
    public async Task LoadHouseTypesAsync()
    {
        try
        {
            var items = await _house.QueryAsync<HouseTypeItem>(
                "SELECT code, name FROM hname ORDER BY code", null);
            // Cleared only after the query succeeds, so a failed query leaves the previous list in
            // place.
            HouseTypes.Clear();
            foreach (var item in items) HouseTypes.Add(item);
            // Setting the selection fires OnSelectedHouseTypeChanged, which loads the first type's
            // dimensions.
            if (HouseTypes.Count > 0) SelectedHouseType = HouseTypes[0];
        }
        catch
        {
            Message = "비닐하우스 분류 조회 실패 — 지호님 마스터 서버에 접속 불가";
        }
    }

    // ── 치수 로드 ────────────────────────────────────────
    private async Task LoadHouseHeaderAsync(int code)
    {
        try
        {
            // A missing code returns null and leaves the previous dimensions unchanged.
            var row = await _house.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT width, length, height, hg1, hg2, bigo FROM hname WHERE code = @c",
                new { c = code });
            // A result for a type that is no longer selected is ignored.
            if (row is null || SelectedHouseType?.Code != code) return;
            // A NULL column falls back to zero through ?? on the dynamic value before the cast.
            Width  = (decimal)(row.width  ?? decimal.Zero);
            Length = (decimal)(row.length ?? decimal.Zero);
            Height = (decimal)(row.height ?? decimal.Zero);
            Hg1    = (decimal)(row.hg1    ?? decimal.Zero);
            Hg2    = (decimal)(row.hg2    ?? decimal.Zero);
            Bigo   = (string?)(row.bigo   ?? "");
        }
        catch (Exception ex) { Message = $"치수 조회 오류: {ex.Message}"; }
    }

    // ── 조회 — hsan + gs LEFT JOIN ───────────────────────
    [RelayCommand]
    private async Task ViewAsync()
    {
        if (SelectedHouseType is null) return;
        int uCode = UserMCode;
        int tCode = SelectedHouseType.Code;

        try
        {
            // The LEFT JOIN keeps every hsan row even when this mall has no gs price, leaving
            // those store columns null; su, gem, igem and gg are selected as constants so earlier
            // results are cleared.
            var sql = """
SELECT H.code, H.n1, H.sn, H.ku, H.un,
       0 AS su, S.tg, 0 AS gem,
       S.sname, S.kug, S.unit, S.scode,
       S.ig, 0 AS igem,
       '' AS gg,
       H.ds, H.bg, H.gs, H.dt, H.gk, H.dn
FROM hsan H
LEFT JOIN gs S ON S.gcode = @uCode
              AND H.sn    = S.sn
              AND H.ku    = S.ku
WHERE H.code = @hnameCode
ORDER BY H.n1
""";
            var rows = await _house.QueryAsync<HouseMaterial>(sql, new { uCode, hnameCode = tCode });
            Materials.Clear();
            foreach (var r in rows) Materials.Add(r);
            // Quantities were reset to 0, so the old total no longer matches and is cleared until
            // Compute runs.
            Total   = 0;
            Message = $"조회 완료 — {Materials.Count}행";
        }
        catch (Exception ex) { Message = $"조회 오류: {ex.Message}"; }
    }

    // ── 수식 계산 (DataTable.Compute) ────────────────────
    private static decimal Compute(string st)
    {
        // Empty input, a syntax error or a result that is not numeric all give 0, so a bad formula
        // yields a zero quantity rather than an error.
        if (string.IsNullOrEmpty(st)) return decimal.Zero;
        try
        {
            var dt = new System.Data.DataTable();
            // DataTable.Compute evaluates a plain arithmetic string, e.g. "12*3+2" gives 38.
            var val = dt.Compute(st, "");
            return Convert.ToDecimal(val);
        }
        catch { return decimal.Zero; }
    }

    // ── Computestr() — 접두 문자(C/T/R)에 따른 올림·버림·반올림 ──
    private static string Computestr(string st)
    {
        if (string.IsNullOrEmpty(st)) return "";
        // The first character picks the rounding: "C7/2" computes 3.5 and ceils to "4", "T7/2"
        // truncates to "3", and "R5/2" uses Math.Round's round-half-to-even, giving "2".
        char now = st[0];
        string cpst = st.Length > 1 ? st.Substring(1) : "";
        // Without a known prefix the whole string is evaluated and rounded the same way as 'R',
        // e.g. "7/2" gives "4".
        return now switch
        {
            'C' => ((long)Math.Ceiling(Compute(cpst))).ToString(),
            'T' => ((long)Math.Truncate(Compute(cpst))).ToString(),
            'R' => ((long)Math.Round(Compute(cpst))).ToString(),
            _   => ((long)Math.Round(Compute(st))).ToString()
        };
    }

    // ── SetValue() — 길이 및 @N1 참조 치환 ──────────────
    private string SetValue(string st)
    {
        // The literal token "길이" becomes the current Length, e.g. "50".
        if (st == "길이") return Length.ToString();
        // "@1010" becomes the Su of the row whose N1 is 1010. Rows later in the list hold 0, as
        // each pass starts every row afresh. An unknown number leaves the token unchanged, so
        // Compute later returns 0.
        if (st.Length > 0 && st[0] == '@')
        {
            var key = st.Substring(1);
            var row = Materials.FirstOrDefault(r => r.N1.ToString() == key);
            return row?.Su.ToString() ?? st;
        }
        return st;
    }

    // ── Set_ku() — 규격 길이 치환 ───────────────────────
    private async Task Set_ku(HouseMaterial row, string sz)
    {
        // Only the last '*' segment is replaced with sz plus "m": Ku "25*1.5t*6m" with sz "7"
        // becomes "25*1.5t*7m", and a Ku with no '*' becomes just "7m".
        var parts = row.Ku.Split('*');
        string ku = "";
        for (int k = 0; k < parts.Length; k++)
            ku += k == parts.Length - 1 ? sz + "m" : parts[k] + "*";
        row.Ku = ku;

        int uCode = UserMCode;
        // Re-reads the mall's price for the new spec; with no match, the store fields are cleared
        // and Tg becomes 0, so the row prices at 0.
        var gsRow = await _house.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT sname, kug, unit, scode, tg, ig FROM gs WHERE gcode=@g AND sn=@s AND ku=@k",
            new { g = uCode, s = row.Sn, k = ku });
        if (gsRow is null)
        {
            row.Sname = ""; row.Kug = ""; row.Unit = "";
            row.Scode = null; row.Tg = decimal.Zero; row.Ig = decimal.Zero;
            return;
        }
        row.Sname = (string?)gsRow.sname ?? "";
        row.Kug   = (string?)gsRow.kug   ?? "";
        row.Unit  = (string?)gsRow.unit  ?? "";
        row.Scode = (int?)gsRow.scode;
        row.Tg    = (decimal)(gsRow.tg ?? decimal.Zero);
        row.Ig    = (decimal)(gsRow.ig ?? decimal.Zero);
    }

    // ── 계산처리 ─────────────────────────────────────────
    [RelayCommand]
    private async Task ComputeAsync()
    {
        Message = "계산 중...";
        try
        {
            // An exception inside the row loop stops it partway: earlier rows keep their new
            // quantities, and the sum pass does not run.
            await HouseComputeAsync();
            Message = $"계산 완료 — 합계 {Total:#,0}원";
        }
        catch (Exception ex) { Message = $"계산 오류: {ex.Message}"; }
    }

    private async Task HouseComputeAsync()
    {
        // Example with Width 6, Hg1 1.5, Hg2 2.5: d1 = sqrt((9+6.25)/2) ≈ 2.761, f1 ≈ 8.675+3 =
        // 11.675, f2 = 6.2, f3 = (1.5+2.5+0.1)*2 = 8.2.
        double w    = (double)Width, hg1 = (double)Hg1, hg2 = (double)Hg2;
        double d1   = Math.Sqrt((w / 2 * (w / 2) + hg2 * hg2) / 2);
        double f1   = 3.141592653589793 * d1 + (double)Hg1 * 2;
        double f2   = w + 0.2;
        double f3   = (hg1 + hg2 + 0.1) * 2;

        // For that example the three strings are "12", "6.2" and "9", which Set_ku writes into
        // flagged specs.
        string a0053 = Math.Ceiling(f1).ToString("0");
        string b0036 = f2.ToString("0.#");
        string c1220 = Math.Ceiling(f3).ToString("0");

        foreach (var row in Materials) row.Su = 0;   // as 006's calculator: no value of the last pass
        foreach (var row in Materials)
        {
            // Su starts from Ds, so an @N1 reference to this row during its own formula sees Ds.
            row.Su = row.Ds;

            string gk = row.Gk.Trim();
            string gs = row.Gs;
            string dts = row.Dt.Trim();

            // Only these three flags rewrite the spec; any other Gk leaves Ku and the joined price
            // as View loaded them.
            switch (gk)
            {
                case "@A0": await Set_ku(row, a0053); break;
                case "@B1": await Set_ku(row, b0036); break;
                case "@C0": await Set_ku(row, c1220); break;
            }

            if (!string.IsNullOrEmpty(dts))
            {
                // Dt is a comma list whose items, after substitution, fill the {0}, {1}…
                // placeholders of Gs; Gs "{0}*2" with Dt "길이" and Length 50 gives "50*2".
                var parms = dts.Split(',');
                for (int k = 0; k < parms.Length; k++)
                    parms[k] = SetValue(parms[k].Trim());
                gs = string.Format(gs, (object[])parms);
            }

            // Without any ']' the formula is used as is. Otherwise each "[...]" piece is evaluated
            // by Computestr, and a two-level piece is finished in the next segment. Trace
            // "2*[C[T7/2]*1.5]": segment one sets gs "2*" and tmp "C3". Segment two makes tmp
            // "C3*1.5", which ceils to 5, so gs becomes "2*5" and Su is 10.
            var kn = gs.Split(']');
            string tmp = "";
            if (kn.Length > 1)
            {
                gs = "";
                for (int k = 0; k < kn.Length; k++)
                {
                    var kn1 = kn[k].Split('[');
                    if (kn1.Length > 2) { gs += kn1[0]; tmp += kn1[1]; tmp += Computestr(kn1[2]); }
                    else if (kn1.Length == 2) { gs += kn1[0]; gs += Computestr(kn1[1]); }
                    else if (tmp != "") { tmp += kn[k]; gs += Computestr(tmp); tmp = ""; }
                    else { gs += kn[k]; }
                }
            }

            // Gg keeps the final expanded expression for display, and Su holds its value.
            row.Gg = gs;
            row.Su = Compute(gs);
        }

        HouseComputeSum();
    }

    /// <summary>
    /// Each header row's own Su*Tg is added to the sum first; its Gem is then overwritten by the
    /// section subtotal, so Total never counts a subtotal twice. With rows 1000 (gem 0), 1010 (300)
    /// and 1020 (200), reaching 2000 sets row 1000's Gem to 500.
    /// </summary>
    private void HouseComputeSum()
    {
        decimal sum = 0, lc2 = 0;
        int localStartIdx = -1;
        for (int i = 0; i < Materials.Count; i++)
        {
            var row = Materials[i];
            if (row.N1 % 1000 == 0)
            {
                if (localStartIdx != -1)
                    Materials[localStartIdx].Gem = lc2;
                localStartIdx = i;
                lc2 = 0;
            }
            // Rounded up per row, e.g. Su 2.5 with Tg 1001 gives 2502.5, stored as 2503; IGem is
            // computed the same way but never subtotaled.
            var gem  = Math.Ceiling(row.Su * row.Tg);
            var igem = Math.Ceiling(row.Su * row.Ig);
            sum += gem;
            lc2 += gem;
            row.Gem  = gem;
            row.IGem = igem;
        }
        if (localStartIdx != -1)
            Materials[localStartIdx].Gem = lc2;

        Total = sum;
    }

    // ── 단가 저장 ────────────────────────────────────────
    [RelayCommand]
    private async Task SaveGsAsync()
    {
        int saved = 0;
        int uCode = UserMCode;
        string bg  = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        try
        {
            foreach (var m in Materials)
            {
                // Rows with no positive store code are not saved; each saved row carries the mall code
                // and the same current timestamp in bg.
                if (m.Scode is null or <= 0) continue;
                await _house.ExecuteAsync(
                    """
REPLACE INTO gs (gcode, sn, ku, un, scode, sname, kug, unit, tg, ig, bg)
VALUES (@gcode, @sn, @ku, @un, @scode, @sname, @kug, @unit, @tg, @ig, @bg)
""",
                    new { gcode = uCode, sn = m.Sn, ku = m.Ku, un = m.Un,
                          scode = m.Scode, sname = m.Sname, kug = m.Kug,
                          unit = m.Unit, tg = m.Tg, ig = m.Ig, bg });
                // Rows are written one at a time, so an exception stops the loop with earlier rows
                // already written and an error message naming how many were saved.
                saved++;
            }
        }
        catch (Exception ex)
        {
            Message = $"단가 저장 오류 — {saved}행 저장 후 중단: {ex.Message}";
            return;
        }
        Message = $"단가 저장 완료 — {saved}행";
    }
    /// <summary>
    /// 자동확정 — txt가 바코드(8~14자리) 또는 scode(5자리)로 단일 매칭되면 팝업 생략.
    /// 매칭 실패 시 null 반환.
    ///   - 키 패턴: 8~14자리=바코드(sang.bar='?'), 5자리=scode 완전일치
    ///   - bar는 숫자 문자열로 저장되므로 따옴표 처리 필요
    /// </summary>
    public async Task<SangPickerWindow.Row?> TryAutoPickSangAsync(string txt)
    {
        // Only all-digit input reaches the query, so the inlined value holds nothing but digits.
        string t = (txt ?? "").Trim();
        if (t.Length == 0) return null;
        // 숫자만 허용
        foreach (var c in t) if (c < '0' || c > '9') return null;

        var len = t.Length;
        string where;
        // 8 to 14 digits (e.g. "12345678") are matched as a barcode, exactly 5 digits as a store
        // code, and any other length returns null.
        if (len is >= 8 and <= 14) where = $"bar='{t}'";
        else if (len == 5)         where = $"scode={t}";
        else                       where = "";
        if (where.Length == 0) return null;

        try
        {
            var dt = await CalrirenDB.DtAsync(
                "SELECT scode,sname,kug,unit,tg,ig FROM sang WHERE " + where + " LIMIT 2");
            // LIMIT 2 makes an ambiguous key visible: zero or two matches both return null, so the
            // caller falls back to the picker dialog.
            if (dt.Rows.Count != 1) return null;
            var r = dt.Rows[0];
            return new SangPickerWindow.Row
            {
                Scode = Calriren.CalrirenInt(r["scode"]),
                Sname = Calriren.CalrirenNull(r["sname"]),
                Kug   = Calriren.CalrirenNull(r["kug"]),
                Unit  = Calriren.CalrirenNull(r["unit"]),
                Tg    = r["tg"] == DBNull.Value ? 0 : Convert.ToDouble(r["tg"]),
                Ig    = r["ig"] == DBNull.Value ? 0 : Convert.ToDouble(r["ig"])
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// 자재 변경 — 바로확정에 실패하면 자재 선택 창을 띄워
    /// 선택한 첫 행으로 row.Scode/Sname/Kug/Unit/Tg/Ig 갱신.
    /// queryOverride: 지정 시 초기 검색어로 사용 (없으면 상품명, 그 다음 자재명)
    /// </summary>
    public async Task PickSangAsync(HouseMaterial? row, string? queryOverride = null)
    {
        if (row is null) return;
        // Section header rows have no material of their own and cannot be reassigned.
        if (row.N1 % 1000 == 0) return;  // 섹션 합계 행 스킵
        // Search text is the explicit query if it is not blank, then the current store name, then
        // the material name.
        var qol = !string.IsNullOrWhiteSpace(queryOverride) ? queryOverride!.Trim()
                : !string.IsNullOrWhiteSpace(row.Sname)     ? row.Sname!
                : row.Sn;

        // [1] 바로확정 시도 — 바코드/코드로 단일 매칭되면 팝업 생략
        var auto = await TryAutoPickSangAsync(qol);
        if (auto != null)
        {
            row.Scode = (int?)auto.Scode;
            row.Sname = auto.Sname ?? "";
            row.Kug   = auto.Kug   ?? "";
            row.Unit  = auto.Unit  ?? "";
            row.Tg    = (decimal)auto.Tg;
            row.Ig    = (decimal)auto.Ig;
            // Only prices are re-summed; quantities and formulas are not recomputed, so the new Tg
            // and Ig apply to the existing Su.
            HouseComputeSum();
            Message = $"자동확정 — {row.Sname} (코드 {row.Scode})";
            return;
        }

        // Owned by the currently active window so the dialog stays in front of it.
        var dlg = new SangPickerWindow(qol, 0, 0L)
        {
            Owner = System.Windows.Application.Current?.Windows
                        .OfType<System.Windows.Window>()
                        .FirstOrDefault(w => w.IsActive)
        };
        if (dlg.ShowDialog() != true) return;
        var list = dlg.SelectedList;
        if (list == null || list.Count == 0) return;
        // Only the first selected item is applied even if several are chosen.
        var sel = list[0];

        row.Scode = (int?)sel.Scode;
        row.Sname = sel.Sname ?? "";
        row.Kug   = sel.Kug   ?? "";
        row.Unit  = sel.Unit  ?? "";
        row.Tg    = (decimal)sel.Tg;
        row.Ig    = (decimal)sel.Ig;
        HouseComputeSum();
        Message = $"자재 변경 — {row.Sn} → {row.Sname} (코드 {row.Scode})";
        await Task.CompletedTask;
    }

    // ── 견적서 발행 (회원 선택 → kenf/ksan 패킷 서버 전송) ──
    [RelayCommand]
    private async Task EstimateAsync()
    {
        // An empty list would produce a quote with no material lines, so issuing requires View
        // first.
        if (Materials.Count == 0)
        {
            Message = "자재 명세 먼저 [조회] → [계산처리] 해주세요.";
            return;
        }

        // [회원 선택]
        var pick = new GerePickerWindow(null)
        {
            Owner = System.Windows.Application.Current?.Windows
                        .OfType<System.Windows.Window>()
                        .FirstOrDefault(w => w.IsActive)
        };
        if (pick.ShowDialog() != true) return;
        var sel = pick.Selected;
        if (sel is null) return;
        Message = "견적서 발행 중...";

        try
        {
            // [다음 kcode]
            var dt = await CalrirenDB.DtAsync(
                "SELECT MAX(kcode) FROM kenf");
            long nextKcode = 1;
            if (dt.Rows.Count > 0 && dt.Rows[0][0] != DBNull.Value)
                nextKcode = Convert.ToInt64(dt.Rows[0][0]) + 1;

            // Built from the current Materials, Gem and IGem, so it reflects the last Compute or
            // re-sum.
            string packet = BuildKenfPacket(nextKcode, sel.Code);

            // [서버 전송]
            if (_tcp == null)
            {
                Message = "TCP 서버 미연결 — 견적서 발행 불가";
                return;
            }
            await _tcp.SendAsync(packet);
            Message = $"견적서 {nextKcode} 생성 완료 — 거래처 {sel.Name}";
        }
        catch (Exception ex)
        {
            Message = "견적서 발행 오류: " + ex.Message;
        }
    }

    /// <summary>
    /// kenf/ksan 견적서 패킷 생성.
    /// 헤더 구분 0x11, 문장 구분 0x0E, 값 구분 0x12.
    /// 섹션 시작 행(n1 % 1000 == 0) 앞과 목록 끝에 '@#' 정산 행을 넣는다.
    /// </summary>
    private string BuildKenfPacket(long kcode, long gcode)
    {
        var sb = new StringBuilder();
        char cx1=(char)0x11, cx2=(char)0x0E, cx3=(char)0x12;
        string nowStr = DateTime.Now.ToString("yyyy-MM-dd");

        // ── main: 종류+버전+모드 + kenf SQL ──
        sb.Append("KENF").Append(cx1).Append("410").Append(cx1).Append("A").Append(cx1);
        sb.Append(kcode).Append(cx3);                   // kcode
        sb.Append(gcode).Append(cx3);                   // gcode
        sb.Append("0").Append(cx3).Append("0").Append(cx3).Append("0").Append(cx2);
        sb.Append("insert into kenf (kcode,code,kday,bigo1,bigo2,bg1,bg2,bg3,bg4,bg5,bg,gubu,vx,gs,vat)").Append(cx2);
        sb.Append("(").Append(cx3);
        sb.Append(kcode).Append(cx3);                   // kcode
        sb.Append(gcode).Append(cx3);                   // code
        sb.Append(nowStr).Append(cx3);                  // kday
        sb.Append("30일").Append(cx3);                  // bigo1
        sb.Append("").Append(cx3);                      // bigo2
        sb.Append("").Append(cx3);                      // bg1
        // Dimensions are joined by underscores, e.g. "3_6_50".
        sb.Append($"{Height}_{Width}_{Length}").Append(cx3);  // bg2 높이_폭_길이
        sb.Append("").Append(cx3);                      // bg3
        sb.Append("").Append(cx3);                      // bg4
        sb.Append("").Append(cx3);                      // bg5
        sb.Append("").Append(cx3);                      // bg
        sb.Append("0").Append(cx3);                     // gubu
        sb.Append("0").Append(cx3);                     // vx
        sb.Append("0").Append(cx3);                     // gs
        sb.Append("0").Append(cx3);                     // vat
        sb.Append(")").Append(cx2);

        // ── ksan ──
        sb.Append("insert into ksan (kcode,no1,sno,scode,sname,kug,unit,su,tg,tgem,ig,igem,prt,pbg)").Append(cx2);
        // Settlement rows also take a number. For N1 1000, 1010, 2000 and 2010, the rows get 1 and
        // 2, a settlement row gets 3, then 4 and 5, and the final settlement gets 6.
        int kno = 0;
        foreach (var m in Materials)
        {
            kno++;
            // 섹션 시작 시 앞 섹션의 정산 행 삽입
            if (m.N1 % 1000 == 0 && kno > 1)
            {
                sb.Append(BuildSectionEndRow(kcode, kno, cx2, cx3));
                kno++;  // 정산 행이 자리 차지
            }
            sb.Append("(").Append(cx3);
            sb.Append(kcode).Append(cx3);
            sb.Append(kno).Append(cx3);                 // no
            sb.Append("").Append(cx3);                  // sno
            // A row without a store item sends the hsan name, spec and unit; otherwise the
            // store's. Header rows get an "@@" prefix on the name in both branches.
            if (m.Scode is null or 0)
            {
                sb.Append("Null").Append(cx3);          // scode
                var snVal = m.N1 % 1000 == 0 ? "@@" + m.Sn : m.Sn;
                sb.Append(snVal).Append(cx3);           // sname (자재명) — 섹션 합계는 @@ 접두
                sb.Append(m.Ku).Append(cx3);            // kug
                sb.Append(m.Un).Append(cx3);            // unit
            }
            else
            {
                sb.Append(m.Scode.Value).Append(cx3);   // scode
                var snVal = m.N1 % 1000 == 0 ? "@@" + m.Sname : m.Sname;
                sb.Append(snVal).Append(cx3);           // sname — 섹션 합계는 @@ 접두
                sb.Append(m.Kug).Append(cx3);           // kug
                sb.Append(m.Unit).Append(cx3);          // unit
            }
            // Quantities and unit prices keep up to three decimals without trailing zeros (2.5
            // stays "2.5", 3 becomes "3"), and amounts are whole numbers.
            sb.Append(m.Su.ToString("0.###")).Append(cx3);  // su
            sb.Append(m.Tg.ToString("0.###")).Append(cx3);  // tg
            sb.Append(m.Gem.ToString("0")).Append(cx3);     // tgem
            sb.Append(m.Ig.ToString("0.###")).Append(cx3);  // ig
            sb.Append(m.IGem.ToString("0")).Append(cx3);    // igem
            sb.Append("0").Append(cx3);       // prt
            sb.Append("").Append(cx3);        // pbg
            sb.Append(")").Append(cx2);
        }
        // 마지막 정산 행 (no = n+1)
        sb.Append(BuildSectionEndRow(kcode, kno + 1, cx2, cx3));
        return sb.ToString();
    }

    // ── ksan 섹션 정산 행 생성 ────────────────────────────
    private static string BuildSectionEndRow(long kcode, int n, char cx2, char cx3)
    {
        // Carries the same 14 values in the same order as a material row, with only kcode, no and
        // the "@#" name set.
        var r = new StringBuilder();
        r.Append("(").Append(cx3);
        r.Append(kcode).Append(cx3);     // kcode
        r.Append(n).Append(cx3);          // no
        r.Append("").Append(cx3);         // sno 공란
        r.Append("Null").Append(cx3);     // scode
        r.Append("@#").Append(cx3);       // sname = '@#' 정산기호
        r.Append("").Append(cx3);         // kug
        r.Append("").Append(cx3);         // unit
        r.Append("0").Append(cx3);        // su
        r.Append("0").Append(cx3);        // tg
        r.Append("0").Append(cx3);        // tgem
        r.Append("0").Append(cx3);        // ig
        r.Append("0").Append(cx3);        // igem
        r.Append("0").Append(cx3);        // prt
        r.Append("").Append(cx3);         // pbg
        r.Append(")").Append(cx2);
        return r.ToString();
    }

    // ── Excel 저장 (ClosedXML) ───────────────────────────
    [RelayCommand]
    private async Task ExcelExportAsync()
    {
        // With no type selected the code is 0, giving a file name like "House0_6_50.xlsx".
        int code = SelectedHouseType?.Code ?? 0;
        string defName = $"House{code}_{Width}_{Length}.xlsx";
        var dlg = new SaveFileDialog { FileName = defName, DefaultExt = ".xlsx", Filter = "Excel 파일|*.xlsx" };
        if (dlg.ShowDialog() != true) return;

        string savedPath = dlg.FileName;
        // The table and workbook are built off the UI thread, reading a copy of Materials taken
        // before it starts.
        var rows = Materials.ToList();
        try
        {
            await Task.Run(() =>
            {
                var dt = new System.Data.DataTable("비닐하우스");
                dt.Columns.Add("코드", typeof(int));
                dt.Columns.Add("순서", typeof(int));
                dt.Columns.Add("자재명", typeof(string));
                dt.Columns.Add("규격", typeof(string));
                dt.Columns.Add("단위", typeof(string));
                dt.Columns.Add("수량", typeof(decimal));
                dt.Columns.Add("단가", typeof(decimal));
                dt.Columns.Add("금액", typeof(decimal));
                dt.Columns.Add("상품명", typeof(string));
                dt.Columns.Add("매장규격", typeof(string));
                dt.Columns.Add("매장단위", typeof(string));

                // Values are added in the same order as the columns above; section header rows export
                // their subtotal as the amount.
                foreach (var m in rows)
                    dt.Rows.Add(m.Code, m.N1, m.Sn, m.Ku, m.Un,
                                m.Su, m.Tg, m.Gem, m.Sname, m.Kug, m.Unit);

                using var wb = new ClosedXML.Excel.XLWorkbook();
                var ws = wb.AddWorksheet("비닐하우스");
                // The DataTable column names become the header row of an Excel table named "T".
                ws.Cell(1, 1).InsertTable(dt, "T", true);
                wb.SaveAs(savedPath);
            });
        }
        catch (Exception ex)
        {
            Message = $"Excel 저장 오류: {ex.Message}";
            return;
        }
        Message = $"Excel 저장 완료 — {savedPath}";
    }
}
