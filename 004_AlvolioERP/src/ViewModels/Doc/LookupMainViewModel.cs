/*
 * Drives the document lookup screen. The chosen mode decides which document list is loaded through
 * CalrirenDB and joined to the gere client table: mtig rows with mgu 11 or 21, kenf, or jumu. The
 * client grid is filtered separately by keyword and gegu group. Client codes ticked there stay in
 * _checkedGereCodes across grid reloads and narrow every document query through BuildInFilter.
 * Each list has its own tick counter that stamps CheckSeq on ticked rows, so the GetSelected
 * methods can return them in tick order. Changing mode or date preset starts a new search, and
 * LoadDetailAsync fills DetailItems with the lines of one document.
 */
using System.Collections.ObjectModel;
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class LookupMainViewModel : ObservableObject
{
    /// <summary>
    /// Mode 0 and 1 read mtig with mgu 11 and 21, 2 reads kenf, 3 reads jumu; any other value makes
    /// SearchAsync load nothing. The initializer does not run OnSelectedModeChanged.
    /// </summary>
    [ObservableProperty] private int _selectedMode = 1;
    /// <summary>
    /// Date preset index handled in OnSelectedOption2Changed; 3 is the custom range and also lifts
    /// the 200-row limit in SearchAsync. The initial 0 does not fire the handler, so
    /// InitializeAsync sets the matching range itself.
    /// </summary>
    [ObservableProperty] private int _selectedOption2 = 0;

    /// <summary>
    /// Both bounds are inclusive: they are sent as yyyy-MM-dd strings to BETWEEN in every document
    /// query.
    /// </summary>
    [ObservableProperty] private DateTime _dateFrom;
    [ObservableProperty] private DateTime _dateTo;

    /// <summary>
    /// True only for preset 3, the one preset whose dates the user edits.
    /// </summary>
    [ObservableProperty] private bool _isDateRangeVisible = false;

    /// <summary>
    /// The first character may be a prefix (+, /, *, -) that overrides SearchCriteriaIndex in
    /// LoadGereAsync.
    /// </summary>
    [ObservableProperty] private string _gereKeyword = "";
    /// <summary>
    /// Filters the client grid only when SearchCriteriaIndex is 0 and Gcode is non-empty, so the
    /// "(전체)" entry added by LoadGeguAsync means no group filter.
    /// </summary>
    [ObservableProperty] private GeguItem? _selectedGegu;
    [ObservableProperty] private GereRow? _selectedGere;
    /// <summary>
    /// Column used for a keyword without prefix; 0 is group mode, where such a keyword is ignored.
    /// The default 2 searches by name.
    /// </summary>
    [ObservableProperty] private int _searchCriteriaIndex = 2;

    [ObservableProperty] private bool _showDetail = false;
    [ObservableProperty] private string _detailTitle = "품목내역";

    /// <summary>
    /// Each document loader sets this for its whole run, and SearchAsync returns at once while it
    /// is true, so a search asked for during a load is dropped, not queued.
    /// </summary>
    [ObservableProperty] private bool _isBusy = false;
    [ObservableProperty] private string _statusText = "준비";
    /// <summary>
    /// Rows returned by the last document query, i.e. at most 200 when the limit applies.
    /// </summary>
    [ObservableProperty] private int _recordCount = 0;
    /// <summary>
    /// Ticked rows in the visible document list only.
    /// </summary>
    [ObservableProperty] private int _checkedCount = 0;
    /// <summary>
    /// Size of _checkedGereCodes, which can include codes ticked under an earlier filter and not
    /// shown in the current grid.
    /// </summary>
    [ObservableProperty] private int _gereCheckedCount = 0;

    // ── 컬렉션 ────────────────────────────────────────────────
    public ObservableCollection<MtigRow> MatipList { get; } = new();
    /// <summary>
    /// Purchase and sales lists share MtigRow because both come from mtig. Each loader clears and
    /// refills its list, so ticks never survive a reload.
    /// </summary>
    public ObservableCollection<MtigRow> MatsulList { get; } = new();
    public ObservableCollection<KenfRow> KenfList { get; } = new();
    public ObservableCollection<JumuRow> JumuList { get; } = new();
    public ObservableCollection<GereRow> GereList { get; } = new();
    public ObservableCollection<GeguItem> GeguList { get; } = new();
    /// <summary>
    /// Lines of one document, cleared at the start of every LoadDetailAsync and on a mode change.
    /// </summary>
    public ObservableCollection<DetailRow> DetailItems { get; } = new();

    // ── 체크된 거래처 코드 ────────────────────────────────────
    private readonly HashSet<int> _checkedGereCodes = new();

    // ── 선택 순서 카운터 (카운팅 번호 부여) ──────────────────
    private int _nextCheckSeqMatip = 0;
    /// <summary>
    /// Each list's counter hands out rising CheckSeq values. It restarts at 0 on reload, on
    /// deselect-all and on a mode change, so within one run a lower CheckSeq means ticked earlier.
    /// </summary>
    private int _nextCheckSeqMatsul = 0;
    private int _nextCheckSeqKenf = 0;
    private int _nextCheckSeqJumu = 0;
    /// <summary>
    /// Reset only when the client grid is refilled or ClearAllGereChecks runs; deselect-all on the
    /// client grid leaves it as is.
    /// </summary>
    private int _nextCheckSeqGere = 0;

    // ── 탭 표시 여부 ──────────────────────────────────────────
    public bool IsGeguVisible => SearchCriteriaIndex == 0;
    /// <summary>
    /// Computed flags, so the change handlers must raise their notifications by hand; the generated
    /// setters notify only the backing property.
    /// </summary>
    public bool IsMatipVisible => SelectedMode == 0;
    public bool IsMatsulVisible => SelectedMode == 1;
    public bool IsKenfVisible => SelectedMode == 2;
    public bool IsJumuVisible => SelectedMode == 3;

    // ── 속성 변경 처리 ────────────────────────────────────────
    partial void OnSelectedModeChanged(int value)
    {
        // Ticks are cleared in all four lists, not just the one being left, so every tab starts
        // unticked; only the new mode's list is reloaded below.
        foreach (var r in MatipList) { r.IsChecked = false; r.CheckSeq = 0; }
        foreach (var r in MatsulList) { r.IsChecked = false; r.CheckSeq = 0; }
        foreach (var r in KenfList) { r.IsChecked = false; r.CheckSeq = 0; }
        foreach (var r in JumuList) { r.IsChecked = false; r.CheckSeq = 0; }
        _nextCheckSeqMatip = _nextCheckSeqMatsul = _nextCheckSeqKenf = _nextCheckSeqJumu = 0;
        CheckedCount = 0;

        // Drops the lines of a document from the previous mode so they are not shown beside a list
        // of another type.
        DetailItems.Clear();
        DetailTitle = "품목내역";

        OnPropertyChanged(nameof(IsMatipVisible));
        OnPropertyChanged(nameof(IsMatsulVisible));
        OnPropertyChanged(nameof(IsKenfVisible));
        OnPropertyChanged(nameof(IsJumuVisible));

        // Not awaited; the loaders catch their own errors into StatusText, and the call does
        // nothing if another load still holds IsBusy.
        _ = SearchAsync();
    }

    partial void OnSelectedOption2Changed(int value)
    {
        var today = DateTime.Today;
        switch (value)
        {
            case 0:
                // The last 365 days up to today, limited to 200 rows by SearchAsync.
                DateFrom = today.AddDays(-365);
                DateTo = today;
                IsDateRangeVisible = false;
                break;
            case 1:
                DateFrom = today;
                DateTo = today;
                IsDateRangeVisible = false;
                break;
            case 2:
                // Month to date: if today is the 17th, the range runs from the 1st to the 17th of
                // this month.
                DateFrom = new DateTime(today.Year, today.Month, 1);
                DateTo = today;
                IsDateRangeVisible = false;
                break;
            case 3:
                // Keeps dates the user already chose and fills only unset ones, giving the last 30
                // days by default.
                if (DateFrom == DateTime.MinValue || DateFrom == default) DateFrom = today.AddDays(-30);
                if (DateTo == DateTime.MinValue || DateTo == default) DateTo = today;
                IsDateRangeVisible = true;
                break;
        }

        // Preset 3 starts no query here; the range is loaded when the Search command runs.
        if (value != 3) _ = SearchAsync();
    }

    partial void OnSearchCriteriaIndexChanged(int value)
    {
        // Only the group picker's visibility changes; the client grid is not reloaded until
        // LoadGereAsync runs.
        OnPropertyChanged(nameof(IsGeguVisible));
    }

    // ── 초기화 ────────────────────────────────────────────────
    [RelayCommand]
    public async Task InitializeAsync()
    {
        // Groups and clients load before the dates are set, and the search runs last because
        // SearchAsync formats DateFrom and DateTo, which would still be unset before this point.
        await LoadGeguAsync();
        await LoadGereAsync();

        // Dates are set directly because SelectedOption2 is already 0, and assigning the same
        // value would not fire its handler.
        var today = DateTime.Today;
        DateFrom = today.AddDays(-365);
        DateTo = today;
        IsDateRangeVisible = false;

        await SearchAsync();
    }

    // ── 검색 ──────────────────────────────────────────────────
    [RelayCommand]
    public async Task SearchAsync()
    {
        if (IsBusy) return;

        var d1 = DateFrom.ToString("yyyy-MM-dd");
        var d2 = DateTo.ToString("yyyy-MM-dd");
        // Presets 0 to 2 cap the result at 200 rows; the custom range returns everything in it.
        var applyLimit = SelectedOption2 != 3;

        switch (SelectedMode)
        {
            case 0: await LoadMatipAsync(d1, d2, applyLimit); break;
            case 1: await LoadMatsulAsync(d1, d2, applyLimit); break;
            case 2: await LoadKenfAsync(d1, d2, applyLimit); break;
            case 3: await LoadJumuAsync(d1, d2, applyLimit); break;
        }
    }

    // ── 거래처 필터 ──────────────────────────────────────────
    [RelayCommand]
    public async Task LoadGereAsync()
    {
        try
        {
            string sql;
            var pParams = new List<(string, object?)>();
            var geguWhere = "";

            // The group filter needs group mode and a real group; the "(전체)" item has an empty
            // Gcode and adds nothing.
            if (SearchCriteriaIndex == 0 && SelectedGegu != null
                && !string.IsNullOrEmpty(SelectedGegu.Gcode))
            {
                geguWhere = " AND gcode = @gcode";
                pParams.Add(("gcode", SelectedGegu.Gcode));
            }

            // Trimmed so a keyword of only spaces counts as empty and lists every client.
            var kw = GereKeyword.Trim();
            DataTable dt;

            if (string.IsNullOrWhiteSpace(kw))
            {
                // geguWhere starts with AND, so it needs the WHERE 1=1 in front of it.
                sql = geguWhere.Length > 0
                    ? "SELECT code, name, tel, htel, fax, gcode, juso FROM gere WHERE 1=1" + geguWhere + " ORDER BY name"
                    : "SELECT code, name, tel, htel, fax, gcode, juso FROM gere ORDER BY name";
            }
            else
            {
                string kwWhere;
                // A leading prefix picks the column and match style regardless of
                // SearchCriteriaIndex, and the prefix itself is left out of the pattern.
                char prefix = kw[0];
                string kwBody = kw.Length > 1 ? kw.Substring(1) : "";

                if (prefix == '+')
                {
                    kwWhere = " WHERE code LIKE @kw";
                    // "+12" becomes code LIKE '12%'. A lone "+" leaves kwBody empty, so the
                    // pattern is '%' and matches every code.
                    pParams.Add(("kw", kwBody + "%"));
                }
                else if (prefix == '/')
                {
                    kwWhere = " WHERE name LIKE @kw";
                    pParams.Add(("kw", kwBody + "%"));
                }
                else if (prefix == '*')
                {
                    kwWhere = " WHERE name LIKE @kw";
                    // "*kim" matches kim anywhere in the name, while "/kim" matches only names
                    // starting with kim.
                    pParams.Add(("kw", "%" + kwBody + "%"));
                }
                else if (prefix == '-')
                {
                    kwWhere = " WHERE htel LIKE @kw";
                    pParams.Add(("kw", "%" + kwBody + "%"));
                }
                else
                {
                    // Without a prefix the whole keyword is wrapped in % and matched in the column
                    // picked by SearchCriteriaIndex; an index outside 0 to 8 falls back to name.
                    kwWhere = SearchCriteriaIndex switch
                    {
                        0 => "",
                        1 => " WHERE code LIKE @kw",
                        2 => " WHERE name LIKE @kw",
                        3 => " WHERE tel  LIKE @kw",
                        4 => " WHERE htel LIKE @kw",
                        5 => " WHERE fax  LIKE @kw",
                        6 => " WHERE juso LIKE @kw",
                        7 => " WHERE bdepo LIKE @kw",
                        8 => " WHERE bigo LIKE @kw",
                        _ => " WHERE name LIKE @kw"
                    };

                    // In group mode kwWhere is empty and no kw parameter is added, so the typed
                    // keyword is ignored and only the group filter applies.
                    if (SearchCriteriaIndex != 0 && !string.IsNullOrEmpty(kwWhere))
                        pParams.Add(("kw", "%" + kw + "%"));
                }

                // Example: "*kim" with group G gives "... FROM gere WHERE name LIKE @kw AND gcode
                // = @gcode ORDER BY name".
                sql = "SELECT code, name, tel, htel, fax, gcode, juso FROM gere"
                    + (kwWhere.Length > 0 ? kwWhere + geguWhere : " WHERE 1=1" + geguWhere)
                    + " ORDER BY name";
            }

            // With no keyword and no group there are no parameters, so the plain overload is used.
            if (pParams.Count > 0)
                dt = await CalrirenDB.DtAsync(sql, pParams.ToArray());
            else
                dt = await CalrirenDB.DtAsync(sql);

            // Runs only if the query succeeds; on an error the old grid stays and StatusText shows
            // the message.
            FillGereList(dt);
        }
        catch (Exception ex) { StatusText = "거래처 오류: " + ex.Message; }
    }

    // ── 고객구분 로드 (Cmb1 초기화용 — DataTable 반환) ────────
    private async Task LoadGeguAsync()
    {
        try
        {
            // Groups are read in gcode order, after the "(전체)" entry added first.
            var dt = await CalrirenDB.DtAsync("SELECT gcode, gName FROM gegu ORDER BY gcode");
            GeguList.Clear();
            // The empty Gcode is what LoadGereAsync reads as no group filter.
            GeguList.Add(new GeguItem { Gcode = "", GName = "(전체)" });
            foreach (DataRow r in dt.Rows)
                GeguList.Add(new GeguItem
                {
                    Gcode = r["gcode"].ToString() ?? "",
                    GName = r["gName"].ToString() ?? ""
                });
        }
        catch (Exception ex) { StatusText = "고객구분 오류: " + ex.Message; }
    }

    // ── 거래처 그리드 채우기 ──────────────────────────────────
    private void FillGereList(DataTable dt)
    {
        // The grid is rebuilt from scratch; ticks come back only from _checkedGereCodes.
        GereList.Clear();
        _nextCheckSeqGere = 0;

        foreach (DataRow r in dt.Rows)
        {
            // The code column is converted through Calriren.CalrirenVal and cast to int to match the keys
            // stored in _checkedGereCodes.
            int code = (int)Calriren.CalrirenVal(r["code"].ToString() ?? "");
            var row = new GereRow
            {
                Code = code,
                Name = r["name"].ToString() ?? "",
                Tel = r["tel"].ToString() ?? "",
                Htel = r["htel"].ToString() ?? "",
                Fax = r["fax"].ToString() ?? "",
                Gcode = r["gcode"].ToString() ?? "",
                Juso = r["juso"].ToString() ?? ""
            };

            // Restored ticks are numbered in grid order, which is name order, so the earlier tick
            // order is lost. Ticking B and then A gives A=1, B=2 after a reload.
            if (_checkedGereCodes.Contains(code))
            {
                row.IsChecked = true;
                row.CheckSeq = ++_nextCheckSeqGere;
            }

            GereList.Add(row);
        }

        // Counts the whole set, so it can exceed the number of ticked rows on screen.
        GereCheckedCount = _checkedGereCodes.Count;
    }

    // ── 매입 조회 ────────────────────────────────────────────
    private async Task LoadMatipAsync(string d1, string d2, bool applyLimit)
    {
        // IsBusy is raised before the query, and finally clears it even when the query throws.
        IsBusy = true;
        StatusText = "매입 조회 중...";
        try
        {
            // The filter text and its parameters come from the same call and must be used
            // together.
            var inFilter = BuildInFilter(out var inParams);
            var sql = "SELECT M.mday, M.no1, G.name AS GereName, G.tel, G.htel, G.fax,"
                + "        M.gs, M.vat, M.vx, M.tgs, M.ig, M.igub, M.hms,"
                + "        M.ck1, M.ck2, M.bigo, G.juso"
                + " FROM mtig M"
                + " INNER JOIN gere G ON G.code = M.code"
                + " WHERE M.mgu = 11"
                + "   AND M.mday BETWEEN @d1 AND @d2"
                + inFilter
                + " ORDER BY M.mday, M.no1";

            // LIMIT comes after ORDER BY, so the cap keeps the earliest 200 documents by mday and
            // no1.
            if (applyLimit) sql += " LIMIT 200";

            DataTable dt;
            // inParams is null both when no client is ticked and when several codes were written
            // into the SQL, so only d1 and d2 are sent.
            if (inParams != null)
                dt = await CalrirenDB.DtAsync(sql, new[] { ("d1", (object?)d1), ("d2", (object?)d2) }.Concat(inParams).ToArray());
            else
                dt = await CalrirenDB.DtAsync(sql, new[] { ("d1", (object?)d1), ("d2", (object?)d2) });

            // The list is cleared only after the query succeeds, so a failed load leaves the
            // previous rows visible.
            MatipList.Clear();
            _nextCheckSeqMatip = 0;

            int cnt = 0;
            foreach (DataRow row in dt.Rows)
            {
                MatipList.Add(MapMtigRow(row));
                cnt++;
            }

            RecordCount = cnt;
            // CheckedCount describes the visible tab, so it is reset only if the mode still
            // matches after the await.
            if (SelectedMode == 0) CheckedCount = 0;
            // The status line reports how many ticked clients narrowed the result.
            var gereFilterMsg = _checkedGereCodes.Count > 0
                ? $" (체크 거래처 {_checkedGereCodes.Count}곳 필터)" : "";
            StatusText = $"매입 {cnt}건{gereFilterMsg}";
        }
        catch (Exception ex) { StatusText = "오류: " + ex.Message; }
        finally { IsBusy = false; }
    }

    // ── 매출 조회 ────────────────────────────────────────────
    private async Task LoadMatsulAsync(string d1, string d2, bool applyLimit)
    {
        // Same flow as the purchase loader but with mgu 21, filling MatsulList.
        IsBusy = true;
        StatusText = "매출 조회 중...";
        try
        {
            var inFilter = BuildInFilter(out var inParams);
            var sql = "SELECT M.mday, M.no1, G.name AS GereName, G.tel, G.htel, G.fax,"
                + "        M.gs, M.vat, M.vx, M.tgs, M.ig, M.igub, M.hms,"
                + "        M.ck1, M.ck2, M.bigo, G.juso"
                + " FROM mtig M"
                + " INNER JOIN gere G ON G.code = M.code"
                + " WHERE M.mgu = 21"
                + "   AND M.mday BETWEEN @d1 AND @d2"
                + inFilter
                + " ORDER BY M.mday, M.no1";

            if (applyLimit) sql += " LIMIT 200";

            DataTable dt;
            if (inParams != null)
                dt = await CalrirenDB.DtAsync(sql, new[] { ("d1", (object?)d1), ("d2", (object?)d2) }.Concat(inParams).ToArray());
            else
                dt = await CalrirenDB.DtAsync(sql, new[] { ("d1", (object?)d1), ("d2", (object?)d2) });

            MatsulList.Clear();
            _nextCheckSeqMatsul = 0;

            int cnt = 0;
            foreach (DataRow row in dt.Rows)
            {
                MatsulList.Add(MapMtigRow(row));
                cnt++;
            }

            RecordCount = cnt;
            if (SelectedMode == 1) CheckedCount = 0;
            var gereFilterMsg = _checkedGereCodes.Count > 0
                ? $" (체크 거래처 {_checkedGereCodes.Count}곳 필터)" : "";
            StatusText = $"매출 {cnt}건{gereFilterMsg}";
        }
        catch (Exception ex) { StatusText = "오류: " + ex.Message; }
        finally { IsBusy = false; }
    }

    // ── 견적 조회 ────────────────────────────────────────────
    private async Task LoadKenfAsync(string d1, string d2, bool applyLimit)
    {
        IsBusy = true;
        StatusText = "견적 조회 중...";
        try
        {
            // BuildInFilter always writes M.code, so the alias is changed to K for the kenf query.
            var inFilter = BuildInFilter(out var inParams);
            var sql = "SELECT K.kday, K.kcode, G.name AS GereName, G.tel, G.htel, G.fax,"
                + "        K.gs, K.vat, K.vx, K.gubu, K.bigo2, K.bg2, K.bg1, K.bg, G.juso"
                + " FROM kenf K"
                + " INNER JOIN gere G ON G.code = K.code"
                + " WHERE K.kday BETWEEN @d1 AND @d2"
                + inFilter.Replace("M.code", "K.code")
                + " ORDER BY K.kday, K.kcode";

            if (applyLimit) sql += " LIMIT 200";

            DataTable dt;
            if (inParams != null)
                dt = await CalrirenDB.DtAsync(sql, new[] { ("d1", (object?)d1), ("d2", (object?)d2) }.Concat(inParams).ToArray());
            else
                dt = await CalrirenDB.DtAsync(sql, new[] { ("d1", (object?)d1), ("d2", (object?)d2) });

            KenfList.Clear();
            _nextCheckSeqKenf = 0;

            int cnt = 0;
            foreach (DataRow row in dt.Rows)
            {
                // kenf rows map into KenfRow, and Bigo2 line breaks become spaces so the remark
                // stays on one line.
                KenfList.Add(new KenfRow
                {
                    Kday = row["kday"].ToString() ?? "",
                    Kcode = row["kcode"].ToString() ?? "",
                    GereName = row["GereName"].ToString() ?? "",
                    Tel = row["tel"].ToString() ?? "",
                    Htel = row["htel"].ToString() ?? "",
                    Fax = row["fax"].ToString() ?? "",
                    Gs = Calriren.CalrirenVal(row["gs"].ToString() ?? ""),
                    Vat = Calriren.CalrirenVal(row["vat"].ToString() ?? ""),
                    Vx = (int)Calriren.CalrirenVal(row["vx"].ToString() ?? ""),
                    Gubu = (int)Calriren.CalrirenVal(row["gubu"].ToString() ?? ""),
                    Bigo2 = (row["bigo2"].ToString() ?? "").Replace("\r", " ").Replace("\n", " "),
                    Bg2 = row["bg2"].ToString() ?? "",
                    Bg1 = row["bg1"].ToString() ?? "",
                    Bg = row["bg"].ToString() ?? "",
                    Juso = row["juso"].ToString() ?? ""
                });
                cnt++;
            }

            RecordCount = cnt;
            if (SelectedMode == 2) CheckedCount = 0;
            var gereFilterMsg = _checkedGereCodes.Count > 0
                ? $" (체크 거래처 {_checkedGereCodes.Count}곳 필터)" : "";
            StatusText = $"견적 {cnt}건{gereFilterMsg}";
        }
        catch (Exception ex) { StatusText = "오류: " + ex.Message; }
        finally { IsBusy = false; }
    }

    // ── 주문 조회 ────────────────────────────────────────────
    private async Task LoadJumuAsync(string d1, string d2, bool applyLimit)
    {
        IsBusy = true;
        StatusText = "주문 조회 중...";
        try
        {
            // Same alias swap, to J for the jumu query.
            var inFilter = BuildInFilter(out var inParams);
            var sql = "SELECT J.jday, J.jcode, G.name AS GereName, G.tel, G.htel, G.fax,"
                + "        J.gs, J.vat, J.vx, J.gubu, J.bigo2, J.bg2, J.bg1, J.bg, G.juso"
                + " FROM jumu J"
                + " INNER JOIN gere G ON G.code = J.code"
                + " WHERE J.jday BETWEEN @d1 AND @d2"
                + inFilter.Replace("M.code", "J.code")
                + " ORDER BY J.jday, J.jcode";

            if (applyLimit) sql += " LIMIT 200";

            DataTable dt;
            if (inParams != null)
                dt = await CalrirenDB.DtAsync(sql, new[] { ("d1", (object?)d1), ("d2", (object?)d2) }.Concat(inParams).ToArray());
            else
                dt = await CalrirenDB.DtAsync(sql, new[] { ("d1", (object?)d1), ("d2", (object?)d2) });

            JumuList.Clear();
            _nextCheckSeqJumu = 0;

            int cnt = 0;
            foreach (DataRow row in dt.Rows)
            {
                JumuList.Add(new JumuRow
                {
                    Jday = row["jday"].ToString() ?? "",
                    Jcode = row["jcode"].ToString() ?? "",
                    GereName = row["GereName"].ToString() ?? "",
                    Tel = row["tel"].ToString() ?? "",
                    Htel = row["htel"].ToString() ?? "",
                    Fax = row["fax"].ToString() ?? "",
                    Gs = Calriren.CalrirenVal(row["gs"].ToString() ?? ""),
                    Vat = Calriren.CalrirenVal(row["vat"].ToString() ?? ""),
                    Vx = (int)Calriren.CalrirenVal(row["vx"].ToString() ?? ""),
                    Gubu = (int)Calriren.CalrirenVal(row["gubu"].ToString() ?? ""),
                    Bigo2 = (row["bigo2"].ToString() ?? "").Replace("\r", " ").Replace("\n", " "),
                    Bg2 = row["bg2"].ToString() ?? "",
                    Bg1 = row["bg1"].ToString() ?? "",
                    Bg = row["bg"].ToString() ?? "",
                    Juso = row["juso"].ToString() ?? ""
                });
                cnt++;
            }

            RecordCount = cnt;
            if (SelectedMode == 3) CheckedCount = 0;
            var gereFilterMsg = _checkedGereCodes.Count > 0
                ? $" (체크 거래처 {_checkedGereCodes.Count}곳 필터)" : "";
            StatusText = $"주문 {cnt}건{gereFilterMsg}";
        }
        catch (Exception ex) { StatusText = "오류: " + ex.Message; }
        finally { IsBusy = false; }
    }

    // ── 품목내역 로드 ─────────────────────────────────────────
    private int _detailLoadVersion;

    public async Task LoadDetailAsync(int mode, string mday, string no1Str, string kcodeStr, string jcodeStr)
    {
        int version = ++_detailLoadVersion;
        // Cleared first, so a key that fails to parse returns with an empty list and the default
        // title.
        DetailItems.Clear();
        DetailTitle = "품목내역";
        try
        {
            DataTable dt;
            switch (mode)
            {
                case 0:
                    // mday is matched as the string taken from the row, and no1 must parse as a
                    // long.
                    if (!long.TryParse(no1Str, out var no1_0)) return;
                    dt = await CalrirenDB.DtAsync(
                        "SELECT T.no2, T.scode, T.sname, T.kug, T.unit, T.su, T.tg, T.tgem, T.bg,"
                        + "        S.sname AS s_name, S.kug AS s_kug, S.unit AS s_unit"
                        + " FROM tsan T"
                        + " LEFT JOIN sang S ON T.scode = S.scode"
                        + " WHERE T.mgu=11 AND T.mday=@mday AND T.no1=@no1"
                        + " ORDER BY T.no2",
                        ("mday", mday), ("no1", no1_0));
                    // tsan keeps its remark in bg and its line order in no2.
                    if (version != _detailLoadVersion) return;
                    FillDetail(dt, "bg", "no2");
                    break;
                case 1:
                    if (!long.TryParse(no1Str, out var no1_1)) return;
                    dt = await CalrirenDB.DtAsync(
                        "SELECT T.no2, T.scode, T.sname, T.kug, T.unit, T.su, T.tg, T.tgem, T.bg,"
                        + "        S.sname AS s_name, S.kug AS s_kug, S.unit AS s_unit"
                        + " FROM tsan T"
                        + " LEFT JOIN sang S ON T.scode = S.scode"
                        + " WHERE T.mgu=21 AND T.mday=@mday AND T.no1=@no1"
                        + " ORDER BY T.no2",
                        ("mday", mday), ("no1", no1_1));
                    if (version != _detailLoadVersion) return;
                    FillDetail(dt, "bg", "no2");
                    break;
                case 2:
                    if (!long.TryParse(kcodeStr, out var kcode)) return;
                    dt = await CalrirenDB.DtAsync(
                        "SELECT K.sno, K.scode, K.sname, K.kug, K.unit, K.su, K.tg, K.tgem, K.pbg,"
                        + "        S.sname AS s_name, S.kug AS s_kug, S.unit AS s_unit"
                        + " FROM ksan K"
                        + " LEFT JOIN sang S ON K.scode = S.scode"
                        + " WHERE K.kcode=@kcode"
                        + " ORDER BY K.sno",
                        ("kcode", kcode));
                    // ksan and jsan keep the remark in pbg and the line order in sno.
                    if (version != _detailLoadVersion) return;
                    FillDetail(dt, "pbg", "sno");
                    break;
                case 3:
                    if (!long.TryParse(jcodeStr, out var jcode)) return;
                    dt = await CalrirenDB.DtAsync(
                        "SELECT K.sno, K.scode, K.sname, K.kug, K.unit, K.su, K.tg, K.tgem, K.pbg,"
                        + "        S.sname AS s_name, S.kug AS s_kug, S.unit AS s_unit"
                        + " FROM jsan K"
                        + " LEFT JOIN sang S ON K.scode = S.scode"
                        + " WHERE K.jcode=@jcode"
                        + " ORDER BY K.sno",
                        ("jcode", jcode));
                    if (version != _detailLoadVersion) return;
                    FillDetail(dt, "pbg", "sno");
                    break;
            }
            // Shows the number of lines loaded, e.g. "품목내역 (3건)".
            DetailTitle = $"품목내역 ({DetailItems.Count}건)";
        }
        catch (Exception ex) { StatusText = "품목내역 오류: " + ex.Message; }
    }

    private void FillDetail(DataTable dt, string bigoCol, string seqCol)
    {
        // Every query here selects s_name; the check lets FillDetail also take a table without the
        // sang join.
        var hasSangName = dt.Columns.Contains("s_name");

        foreach (DataRow r in dt.Rows)
        {
            var tsanSname = r["sname"].ToString() ?? "";
            var tsanKug = r["kug"].ToString() ?? "";
            var tsanUnit = r["unit"].ToString() ?? "";

            string finalSname, finalKug, finalUnit;
            if (hasSangName)
            {
                var sangSname = r["s_name"].ToString() ?? "";
                var sangKug = r["s_kug"].ToString() ?? "";
                var sangUnit = r["s_unit"].ToString() ?? "";

                // 품명과 규격이 모두 비어 있으면 sang 값 사용
                if (string.IsNullOrEmpty(tsanSname) && string.IsNullOrEmpty(tsanKug))
                {
                    // All three values come from sang when the line has neither name nor spec, so
                    // the unit is replaced too even if the line had one. With LEFT JOIN and no
                    // sang match, the DBNull values turn into empty strings.
                    finalSname = sangSname;
                    finalKug = sangKug;
                    finalUnit = sangUnit;
                }
                else
                {
                    // If the line has a name or a spec, its own values are kept as they are.
                    finalSname = tsanSname;
                    finalKug = tsanKug;
                    finalUnit = tsanUnit;
                }
            }
            else
            {
                finalSname = tsanSname;
                finalKug = tsanKug;
                finalUnit = tsanUnit;
            }

            // SeqNo reads whichever order column the caller named, so modes 0 and 1 and modes 2
            // and 3 fill the same field.
            DetailItems.Add(new DetailRow
            {
                SeqNo = (int)Calriren.CalrirenVal(r[seqCol].ToString() ?? ""),
                Scode = (int)Calriren.CalrirenVal(r["scode"].ToString() ?? ""),
                Sname = finalSname,
                Kug = finalKug,
                Unit = finalUnit,
                Su = Calriren.CalrirenVal(r["su"].ToString() ?? ""),
                Tg = Calriren.CalrirenVal(r["tg"].ToString() ?? ""),
                Tgem = Calriren.CalrirenVal(r["tgem"].ToString() ?? ""),
                Bigo = r[bigoCol].ToString() ?? ""
            });
        }
    }

    // ── 체크박스/전체선택 ─────────────────────────────────────
    public void OnMatipRowChecked(MtigRow row)
    {
        // Ticking A then B gives 1 and 2. Unticking A sets it to 0, and ticking C then gives 3, so
        // GetSelectedMatipItems returns B, C.
        if (row.IsChecked) row.CheckSeq = ++_nextCheckSeqMatip;
        else row.CheckSeq = 0;
        // Recounted from the list rather than adjusted by one, so the total stays right however
        // the tick events arrive.
        CheckedCount = MatipList.Count(r => r.IsChecked);
    }

    public void OnMatsulRowChecked(MtigRow row)
    {
        if (row.IsChecked) row.CheckSeq = ++_nextCheckSeqMatsul;
        else row.CheckSeq = 0;
        CheckedCount = MatsulList.Count(r => r.IsChecked);
    }

    public void OnKenfRowChecked(KenfRow row)
    {
        if (row.IsChecked) row.CheckSeq = ++_nextCheckSeqKenf;
        else row.CheckSeq = 0;
        CheckedCount = KenfList.Count(r => r.IsChecked);
    }

    public void OnJumuRowChecked(JumuRow row)
    {
        if (row.IsChecked) row.CheckSeq = ++_nextCheckSeqJumu;
        else row.CheckSeq = 0;
        CheckedCount = JumuList.Count(r => r.IsChecked);
    }

    public void ToggleAllMatip(bool selectAll)
    {
        if (selectAll)
        {
            foreach (var r in MatipList)
            {
                r.IsChecked = true;
                // Every row, including ones already ticked, gets a new number after the current
                // counter, in list order.
                r.CheckSeq = ++_nextCheckSeqMatip;
            }
        }
        else
        {
            foreach (var r in MatipList) { r.IsChecked = false; r.CheckSeq = 0; }
            // The counter restarts only when every row is unticked, so no live tick can share a
            // number with a new one.
            _nextCheckSeqMatip = 0;
        }

        // Set from the list size, since every row is now either ticked or unticked.
        CheckedCount = selectAll ? MatipList.Count : 0;
    }

    public void ToggleAllMatsul(bool selectAll)
    {
        if (selectAll)
        {
            foreach (var r in MatsulList)
            {
                r.IsChecked = true;
                r.CheckSeq = ++_nextCheckSeqMatsul;
            }
        }
        else
        {
            foreach (var r in MatsulList) { r.IsChecked = false; r.CheckSeq = 0; }
            _nextCheckSeqMatsul = 0;
        }

        CheckedCount = selectAll ? MatsulList.Count : 0;
    }

    public void ToggleAllKenf(bool selectAll)
    {
        if (selectAll)
        {
            foreach (var r in KenfList)
            {
                r.IsChecked = true;
                r.CheckSeq = ++_nextCheckSeqKenf;
            }
        }
        else
        {
            foreach (var r in KenfList) { r.IsChecked = false; r.CheckSeq = 0; }
            _nextCheckSeqKenf = 0;
        }

        CheckedCount = selectAll ? KenfList.Count : 0;
    }

    public void ToggleAllJumu(bool selectAll)
    {
        if (selectAll)
        {
            foreach (var r in JumuList)
            {
                r.IsChecked = true;
                r.CheckSeq = ++_nextCheckSeqJumu;
            }
        }
        else
        {
            foreach (var r in JumuList) { r.IsChecked = false; r.CheckSeq = 0; }
            _nextCheckSeqJumu = 0;
        }

        CheckedCount = selectAll ? JumuList.Count : 0;
    }

    public void OnGereRowChecked(GereRow row)
    {
        // Besides numbering the row, the code is added to or removed from the set that narrows
        // document queries.
        if (row.IsChecked)
        {
            row.CheckSeq = ++_nextCheckSeqGere;
            _checkedGereCodes.Add(row.Code);
        }
        else
        {
            row.CheckSeq = 0;
            _checkedGereCodes.Remove(row.Code);
        }

        GereCheckedCount = _checkedGereCodes.Count;
    }

    public void ToggleAllGere(bool selectAll)
    {
        if (selectAll)
        {
            foreach (var r in GereList)
            {
                // Rows already ticked keep their number, so earlier tick order survives a
                // select-all.
                if (!r.IsChecked)
                {
                    r.IsChecked = true;
                    r.CheckSeq = ++_nextCheckSeqGere;
                }
                // Adding a code that is already in the set has no effect.
                _checkedGereCodes.Add(r.Code);
            }
        }
        else
        {
            // Only codes in the current grid are removed; codes ticked under another keyword or
            // group stay in the set.
            foreach (var r in GereList)
            {
                r.IsChecked = false;
                r.CheckSeq = 0;
                _checkedGereCodes.Remove(r.Code);
            }
        }

        GereCheckedCount = _checkedGereCodes.Count;
    }

    public void ClearAllGereChecks()
    {
        // Unlike deselect-all, this empties the whole set, including codes not in the current
        // grid.
        _checkedGereCodes.Clear();
        _nextCheckSeqGere = 0;
        foreach (var r in GereList) { r.IsChecked = false; r.CheckSeq = 0; }
        GereCheckedCount = 0;
    }

    /// <summary>
    /// Each read builds a new RelayCommand that passes its bool parameter to the matching ToggleAll
    /// method.
    /// </summary>
    public ICommand ToggleAllGereCommand => new RelayCommand<bool>(ToggleAllGere);
    public ICommand ToggleAllMatipCommand => new RelayCommand<bool>(ToggleAllMatip);
    public ICommand ToggleAllMatsulCommand => new RelayCommand<bool>(ToggleAllMatsul);
    public ICommand ToggleAllKenfCommand => new RelayCommand<bool>(ToggleAllKenf);
    public ICommand ToggleAllJumuCommand => new RelayCommand<bool>(ToggleAllJumu);

    /// <summary>
    /// 선택된 체크 항목들을 체크 순서대로 반환 (인쇄/전송 대상).
    /// 체크 항목이 없으면 fallback(선택된 단일 행) 반환.
    /// </summary>
    public IReadOnlyList<MtigRow> GetSelectedMatipItems(MtigRow? fallback = null)
    {
        // Sorting by CheckSeq returns rows in the order they were ticked, not in grid order.
        var checkedItems = MatipList
            .Where(r => r.IsChecked)
            .OrderBy(r => r.CheckSeq)
            .ToList();

        if (checkedItems.Count > 0) return checkedItems;
        // With nothing ticked the single fallback row is returned, and with no fallback an empty
        // list.
        return fallback != null ? new[] { fallback } : Array.Empty<MtigRow>();
    }

    public IReadOnlyList<MtigRow> GetSelectedMatsulItems(MtigRow? fallback = null)
    {
        var checkedItems = MatsulList
            .Where(r => r.IsChecked)
            .OrderBy(r => r.CheckSeq)
            .ToList();

        if (checkedItems.Count > 0) return checkedItems;
        return fallback != null ? new[] { fallback } : Array.Empty<MtigRow>();
    }

    public IReadOnlyList<KenfRow> GetSelectedKenfItems(KenfRow? fallback = null)
    {
        var checkedItems = KenfList
            .Where(r => r.IsChecked)
            .OrderBy(r => r.CheckSeq)
            .ToList();

        if (checkedItems.Count > 0) return checkedItems;
        return fallback != null ? new[] { fallback } : Array.Empty<KenfRow>();
    }

    public IReadOnlyList<JumuRow> GetSelectedJumuItems(JumuRow? fallback = null)
    {
        var checkedItems = JumuList
            .Where(r => r.IsChecked)
            .OrderBy(r => r.CheckSeq)
            .ToList();

        if (checkedItems.Count > 0) return checkedItems;
        return fallback != null ? new[] { fallback } : Array.Empty<JumuRow>();
    }

    // ── 헬퍼 ─────────────────────────────────────────────────
    private static MtigRow MapMtigRow(DataRow r) => new()
    {
        Mday = r["mday"].ToString() ?? "",
        No1 = r["no1"].ToString() ?? "",
        GereName = r["GereName"].ToString() ?? "",
        Tel = r["tel"].ToString() ?? "",
        Htel = r["htel"].ToString() ?? "",
        Fax = r["fax"].ToString() ?? "",
        Gs = Calriren.CalrirenVal(r["gs"].ToString() ?? ""),
        Vat = Calriren.CalrirenVal(r["vat"].ToString() ?? ""),
        Vx = (int)Calriren.CalrirenVal(r["vx"].ToString() ?? ""),
        Tgs = Calriren.CalrirenVal(r["tgs"].ToString() ?? ""),
        Ig = Calriren.CalrirenVal(r["ig"].ToString() ?? ""),
        Igub = (int)Calriren.CalrirenVal(r["igub"].ToString() ?? ""),
        Hg = 0m,
        Hms = Calriren.CalrirenVal(r["hms"].ToString() ?? ""),
        Ck1 = (int)Calriren.CalrirenVal(r["ck1"].ToString() ?? ""),
        Ck2 = (int)Calriren.CalrirenVal(r["ck2"].ToString() ?? ""),
        Bigo = (r["bigo"].ToString() ?? "").Replace("\r", " ").Replace("\n", " "),
        Juso = r["juso"].ToString() ?? ""
    };

    /// <summary>
    /// Returns a WHERE fragment written against alias M; callers for other tables rename the alias.
    /// </summary>
    private string BuildInFilter(out List<(string, object?)>? inParams)
    {
        // Only positive codes count, so a code of 0 in the set never filters.
        var codes = _checkedGereCodes.Where(c => c > 0).ToList();

        if (codes.Count == 0)
        {
            inParams = null;
            return "";
        }

        if (codes.Count == 1)
        {
            // A single code is sent as the @code1 parameter.
            inParams = new List<(string, object?)> { ("code1", codes[0]) };
            return " AND M.code = @code1";
        }

        // Several codes are joined into the SQL text: codes 3 and 7 give " AND M.code IN (3,7)".
        // inParams is null here, so the caller sends only the date parameters.
        var codeList = string.Join(",", codes);
        inParams = null;
        return " AND M.code IN (" + codeList + ")";
    }
}
