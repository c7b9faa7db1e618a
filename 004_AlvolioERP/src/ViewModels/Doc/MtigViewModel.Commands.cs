/*
 * Runs the commands behind a document editor's item grid, product and customer lookups, totals,
 * date change, save, delete and printing. Grid edits (add, insert, copy, remove, restore) renumber
 * No1 from 1 in list order and mark the editor dirty; removal keeps one cloned backup for
 * RestoreRow. Save, delete and mark-printed send a text packet through _tcp, then wait up to 8
 * seconds on _pendingTcs, which must be completed with a reply starting "O:" for success. All
 * three share _pendingTcs and _pendingGu, set before sending and cleared in finally. Permission
 * checks use _perm, and a missing _perm allows most actions.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.Models;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels.Code;
using Alvolio.ERP.Views.Doc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class MtigViewModel : Alvolio.ERP.Services.DirtyTrackingViewModel
{
    // ── ② 행 붙여넣기: GridAutoExpand.ApplyMulti 로 Items 에 일괄 삽입 후 번호 1패스
    public TsanItem ApplySangMulti(TsanItem current, IList<Alvolio.ERP.Views.Dialogs.SangPickerWindow.Row> list)
    {
        // New rows get the same defaults as AddRow (No1 1, Prt 1, current Cno); Loading is handed
        // in as a setter, and the last callback renumbers every row's No1 as 1, 2, 3 in list
        // order.
        return Alvolio.ERP.Helpers.GridAutoExpand.ApplyMulti(
            Items, current, list, () => new TsanItem { No1 = 1, Prt = 1, Cno = Cno }, ApplySang, r => IsItemValid(r),
            v => Loading = v,
            () => { for (int i = 0; i < Items.Count; i++) Items[i].No1 = i + 1; });
    }

    // ── 숫자 입력(5자리 코드 / 8~14자리 바코드) → 품목 1건 자동 선택 ──
    public async Task<Alvolio.ERP.Views.Dialogs.SangPickerWindow.Row?> TryAutoPickSangAsync(string txt)
    {
        // Null becomes empty, and any non-digit character returns null, so "12a45" never reaches
        // the database.
        var q = (txt ?? "").Trim();
        if (q.Length == 0) return null;
        foreach (var ch in q)
            if (ch < '0' || ch > '9') return null;

        // With a positive customer code the LEFT JOIN adds that customer's price as ggem, only
        // from ggss rows whose gu is null or 0 and whose mday is empty or not after today; with
        // code 0 or less no join or extra column is added.
        long code = Calriren.CalrirenInt(CodeText);
        string today = DateTime.Today.ToString("yyyy-MM-dd");
        string join = "";
        string extraCols = "";
        if (code > 0)
        {
            join = $" LEFT JOIN ggss g ON g.scode=s.scode AND g.code={code} AND (g.gu IS NULL OR g.gu=0)"
                 + $" AND (g.mday IS NULL OR g.mday='' OR g.mday<='{today}')";
            extraCols = ", g.gem AS ggem";
        }

        // Length picks the lookup: 8 to 14 digits match the barcode, exactly 5 digits match scode,
        // and any other length returns null; for example "12345" gives s.scode=12345, while a
        // 6-digit input finds nothing.
        string where = q.Length switch
        {
            >= 8 and <= 14 => "s.bar='" + q + "'",
            5 => "s.scode=" + q,
            _ => ""
        };
        if (where.Length == 0) return null;

        const string cols = "s.scode,s.sname,s.kug,s.unit,s.tg,s.ig,s.jeg,s.jum,s.bar,s.bo,s.bigo,s.gem1,s.gem2,s.gem3,s.gem4,s.gem5,s.gem6,s.gem7";
        // LIMIT 2 is enough to tell a single match from several.
        string sql = $"SELECT {cols}{extraCols} FROM sang s{join} WHERE {where} LIMIT 2";
        try
        {
            var dt = await CalrirenDB.DtAsync(sql);
            // Only an exact single match is returned; zero rows or two rows give null.
            if (dt.Rows.Count != 1) return null;
            var row = BuildSangRow(dt.Rows[0]);
            // A DBNull ggem means the join found no customer price, so DisplayPrice falls back to
            // the product price chosen by CustomerSg.
            if (dt.Columns.Contains("ggem") && !(dt.Rows[0]["ggem"] is DBNull))
            {
                row.Ggem = Convert.ToDouble(dt.Rows[0]["ggem"]);
                row.HasGgssPrice = true;
            }
            row.DisplayPrice = row.HasGgssPrice ? row.Ggem : row.PriceBySg(CustomerSg);
            return row;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns whether a customer price exists, the price and its mday text; with no row the date
    /// part is today as yyyy-MM-dd and the price is 0.
    /// </summary>
    public async Task<(bool, decimal, string)> LoadGgssAsync(long code, long scode)
    {
        var dt = await CalrirenDB.DtAsync("SELECT gem, mday FROM ggss WHERE code=@c AND scode=@s LIMIT 1",
            ("@c", (object)code), ("@s", (object)(int)scode));
        if (dt.Rows.Count == 0)
            return (false, 0m, DateTime.Today.ToString("yyyy-MM-dd"));
        return (true, Calriren.CalrirenDec(dt.Rows[0]["gem"]), Calriren.CalrirenNull(dt.Rows[0]["mday"]));
    }

    private static Alvolio.ERP.Views.Dialogs.SangPickerWindow.Row BuildSangRow(DataRow r)
    {
        double D(DataRow row, string col) => row[col] is DBNull ? 0d : Convert.ToDouble(row[col]);

        return new Alvolio.ERP.Views.Dialogs.SangPickerWindow.Row
        {
            Scode = Calriren.CalrirenInt(r["scode"]),
            Sname = Calriren.CalrirenNull(r["sname"]),
            Kug = Calriren.CalrirenNull(r["kug"]),
            Unit = Calriren.CalrirenNull(r["unit"]),
            Tg = D(r, "tg"),
            Ig = D(r, "ig"),
            Jeg = D(r, "jeg"),
            Jum = Calriren.CalrirenNull(r["jum"]),
            Bar = Calriren.CalrirenNull(r["bar"]),
            Bo = Calriren.CalrirenNull(r["bo"]),
            Bigo = Calriren.CalrirenNull(r["bigo"]),
            Gem1 = D(r, "gem1"),
            Gem2 = D(r, "gem2"),
            Gem3 = D(r, "gem3"),
            Gem4 = D(r, "gem4"),
            Gem5 = D(r, "gem5"),
            Gem6 = D(r, "gem6"),
            Gem7 = D(r, "gem7"),
        };
    }

    public async Task<List<Alvolio.ERP.Views.Dialogs.GerePickerWindow.Row>> SearchCustomersAsync(string query)
    {
        var list = new List<Alvolio.ERP.Views.Dialogs.GerePickerWindow.Row>();
        // An empty query lists the first 100 customers by name; otherwise a leading * searches
        // anywhere in the name and plain text matches the start, so "*abc" becomes "%abc%" and
        // "abc" becomes "abc%", with up to 200 rows.
        var q = (query ?? "").Trim();
        string sql;
        (string, object)[] args;
        if (string.IsNullOrEmpty(q))
        {
            sql = "SELECT code, name, tel, sg FROM gere ORDER BY name LIMIT 100";
            args = Array.Empty<(string, object)>();
        }
        else
        {
            string like = q.StartsWith("*") ? "%" + q.Substring(1) + "%" : q + "%";
            sql = "SELECT code, name, tel, sg FROM gere WHERE name LIKE @q ORDER BY name LIMIT 200";
            args = new (string, object)[] { ("@q", like) };
        }
        try
        {
            var dt = await CalrirenDB.DtAsync(sql, args);
            foreach (DataRow g in dt.Rows)
            {
                list.Add(new Alvolio.ERP.Views.Dialogs.GerePickerWindow.Row
                {
                    Code = Calriren.CalrirenInt(g["code"]),
                    Name = Calriren.CalrirenNull(g["name"]),
                    Tel = Calriren.CalrirenNull(g["tel"]),
                    Sg = Calriren.CalrirenInt(g["sg"]),
                });
            }
        }
        catch (Exception ex)
        {
            // On failure the message goes to StatusText and whatever rows were already added are
            // still returned, so callers get a list, possibly empty, rather than an exception.
            StatusText = "거래처 검색 실패: " + ex.Message;
        }
        return list;
    }

    /// <summary>
    /// No1 is not among the copied fields, so every caller renumbers after inserting a clone.
    /// </summary>
    private static TsanItem CloneTsanItem(TsanItem s) => new TsanItem
    {
        Sno = s.Sno, Scode = s.Scode, Sname = s.Sname, Kug = s.Kug, Unit = s.Unit, Su = s.Su,
        Tg = s.Tg, Ig = s.Ig, Prt = s.Prt, Pbg = s.Pbg, Cno = s.Cno, Lotno = s.Lotno, Idno = s.Idno,
        Icode = s.Icode, Bg = s.Bg, Bar = s.Bar,
        MasterSname = s.MasterSname, MasterKug = s.MasterKug, MasterUnit = s.MasterUnit,
    };

    [RelayCommand]
    public void AddRow()
    {
        // Appending with No1 = count + 1 keeps numbering contiguous without a renumber pass.
        Items.Add(new TsanItem { No1 = Items.Count + 1, Prt = 1, Cno = Cno });
    }

    [RelayCommand]
    public void RemoveRow()
    {
        if (SelectedItem == null) return;
        // A clone is kept, not the removed object, and each removal overwrites the previous
        // backup, so only the last removed row can be restored.
        _deletedRowIndex = Items.IndexOf(SelectedItem);
        _deletedRowBackup = CloneTsanItem(SelectedItem);
        Items.Remove(SelectedItem);
        // Renumbering closes the gap: rows 1, 2, 3 with row 2 removed become 1, 2.
        for (int i = 0; i < Items.Count; i++) Items[i].No1 = i + 1;
        TouchDirty();
    }

    [RelayCommand]
    public void InsertRow()
    {
        if (SelectedItem == null) return;
        int idx = Items.IndexOf(SelectedItem);
        // A selection that is no longer in Items falls back to appending at the end.
        if (idx < 0) idx = Items.Count;
        // The blank row goes above the selected row, taking its position.
        Items.Insert(idx, new TsanItem { No1 = idx + 1, Prt = 1, Cno = Cno });
        for (int i = 0; i < Items.Count; i++) Items[i].No1 = i + 1;
        TouchDirty();
    }

    public TsanItem? CopyRow()
    {
        if (SelectedItem == null) return null;
        int idx = Items.IndexOf(SelectedItem);
        var copy = CloneTsanItem(SelectedItem);
        // The copy goes above the original; the method returns it, or null when nothing is
        // selected.
        Items.Insert(idx, copy);
        for (int i = 0; i < Items.Count; i++) Items[i].No1 = i + 1;
        TouchDirty();
        return copy;
    }

    [RelayCommand]
    public void RestoreRow()
    {
        if (_deletedRowBackup == null)
        {
            StatusText = "복구할 삭제 행이 없습니다.";
            return;
        }
        // The restored row goes above the selected row, or at the end with no selection, and is
        // cloned again so the backup object itself never enters the grid.
        int idx = SelectedItem != null ? Items.IndexOf(SelectedItem) : Items.Count;
        Items.Insert(idx, CloneTsanItem(_deletedRowBackup));
        for (int i = 0; i < Items.Count; i++) Items[i].No1 = i + 1;
        // Clearing the backup lets each removed row be restored only once.
        _deletedRowBackup = null;
        _deletedRowIndex = -1;
        TouchDirty();
    }

    [RelayCommand]
    private void AutoPay()
    {
        if (Mode == EditMode.None) return;
        // Payment becomes the document total minus discount, or the prior balance minus discount
        // when the total is not positive, clamped at 0; for example Hap 11000 and Dcg 1000 give
        // 10000, and Hap 0, Jjg 50000, Dcg 2000 give 48000.
        Ig = Math.Max(0m, (Hap > 0m ? Hap : Jjg) - Dcg);
    }

    public void Recalculate()
    {
        decimal sum = Items.Sum(k => k.Tgem);
        // Vx chooses the tax rule: 0, 3 and unknown values use no tax; 1 adds 10% rounded down, so
        // 10005 gives Vat 1000 and Hap 11005; 2 treats the sum as tax-inclusive, so 11000 gives Gs
        // 10000 and Vat 1000; 4 keeps the current Vat and adds it.
        switch (Vx)
        {
            case 0:
            case 3:
                Gs = sum; Vat = 0m; Hap = Gs;
                break;
            case 1:
                Gs = sum; Vat = Math.Floor(sum / 10m); Hap = Gs + Vat;
                break;
            case 2:
                Gs = Math.Floor(sum / 1.1m); Vat = sum - Gs; Hap = sum;
                break;
            case 4:
                Gs = sum; Hap = Gs + Vat;
                break;
            default:
                Gs = sum; Vat = 0m; Hap = Gs;
                break;
        }
        Tgs = Hap;
        // Both balances are the prior balance plus this total minus payment and discount; HmsCalc
        // is raised by hand so bindings to it refresh after the recalculation.
        Hms = Jjg + Hap - Ig - Dcg;
        Hms2 = Jjg2 + Hap - Ig - Dcg;
        OnPropertyChanged(nameof(HmsCalc));
    }

    private async Task OnMdayChangedDateChangeAsync(DateTime newDate)
    {
        // _isChangingDate stops a second date change from starting while this one waits on the
        // dialog or the server.
        if (_isChangingDate) return;
        _isChangingDate = true;
        string newMdayStr = newDate.ToString("yyyy-MM-dd");
        // The loaded date is captured first so the field can be put back if the change is refused
        // or fails.
        string? origMday = _origMday;
        try
        {
            // No is the default button, so pressing Enter does not change the date.
            var answer = MessageBox.Show("일자를 " + newMdayStr + "(으)로 변경하시겠습니까?", "일자변경",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (answer == MessageBoxResult.Yes)
            {
                IsBusy = true;
                bool changed = await ChangeDateInternalAsync();
                IsBusy = false;
                if (changed)
                {
                    IsDirty = false;
                    StatusText = $"✅ 일자변경 완료 ({newMdayStr}/{No1})";
                    long code = Calriren.CalrirenInt(CodeText);
                    if (code > 0)
                        _ = LoadJjgAsync(code, newMdayStr, No1).ContinueWith(t => LoadJjg2Async(code, Xkey, newMdayStr, No1));
                    await RefreshAsync();
                    long curNo1 = No1;
                    string curMday = newMdayStr;
                    // After the list refresh the row is found again by its new date and the
                    // unchanged No1.
                    SelectedRow = Rows.FirstOrDefault(r => r.Mday == curMday && r.No1 == curNo1);
                    return;
                }
            }
            // _isRestoringMday is set while Mday is written back, marking this assignment as a
            // restore rather than a new user change.
            _isRestoringMday = true;
            Mday = DateTime.Parse(origMday);
            _isRestoringMday = false;
        }
        catch (Exception ex)
        {
            StatusText = "일자변경 예외: " + ex.Message;
            _isRestoringMday = true;
            Mday = DateTime.Parse(origMday);
            _isRestoringMday = false;
        }
        finally
        {
            _isChangingDate = false;
        }
    }

    /// <summary>
    /// Either add or edit permission enables the command; the specific one is checked inside
    /// SaveAsync, and with no _perm both count as granted.
    /// </summary>
    private bool CanSavePerm() => (_perm?.Has("매출.추가") ?? true) || (_perm?.Has("매출.수정") ?? true);

    [RelayCommand(CanExecute = nameof(CanSavePerm))]
    public async Task SaveAsync()
    {
        if (!RequireServer()) return;

        // New documents need the add permission; existing ones need the edit permission, plus the
        // date-edit permission when IsOldDate reports the date as locked.
        if (_isNewMode)
        {
            if (!(_perm?.Has("매출.추가") ?? true))
            {
                StatusText = "매출 추가 권한 없음";
                MessageBox.Show("매출 전표를 추가할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        else
        {
            if (!(_perm?.Has("매출.수정") ?? true))
            {
                StatusText = "매출 수정 권한 없음";
                MessageBox.Show("매출 전표를 수정할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if ((_perm?.IsOldDate(Mday) ?? false) && !(_perm?.Has("매출.일자수정") ?? true))
            {
                StatusText = "일자잠금 기간 이전 자료";
                MessageBox.Show("일자잠금 기간 이전 자료는 수정 권한(일자잠금 이전 수정)이 필요합니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // The print lock applies only when PrtCk is non-zero, the record is print-locked and in
        // Edit mode; a master user or the print-release permission bypasses it, and here a missing
        // _perm does not grant the bypass.
        if (CalrirenPgSet.PrtCk != 0 && IsPrintLocked && Mode == EditMode.Edit
            && !(_appState?.IsMaster ?? false) && !(_perm?.Has("매출.인쇄해제") ?? false))
        {
            StatusText = "인쇄완료 자료 — 수정 불가";
            MessageBox.Show("이미 인쇄완료된 매출입니다.\n수정하려면 인쇄취소 후 진행하세요.", "수정 불가", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        long code = Calriren.CalrirenInt(CodeText);
        if (code <= 0)
        {
            StatusText = "⚠\uFE0F 거래처 code 입력 필요";
            MessageBox.Show("거래처 코드를 입력하세요.", "저장 취소", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // An existing document whose date was edited has its date changed on the server first, and
        // a failed change cancels the save.
        if (!_isNewMode && !string.IsNullOrEmpty(_origMday) && _origMday != Mday.ToString("yyyy-MM-dd"))
        {
            IsBusy = true;
            bool dateOk = await ChangeDateInternalAsync();
            IsBusy = false;
            if (!dateOk) return;
        }

        // "A" sends No1 0 so the server assigns a number; "U" sends the current No1.
        string gu = _isNewMode ? "A" : "U";
        long no1 = _isNewMode ? 0 : No1;
        string packet = BuildSavePacket(gu, no1, code);
        IsBusy = true;
        try
        {
            // Both are set before sending, so a reply arriving at any point after SendAsync has a
            // pending task to complete.
            _pendingGu = gu;
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _tcp.SendAsync(packet);
            // After 8000 ms without a reply the save gives up; finally still clears the pending
            // state.
            if (await Task.WhenAny(_pendingTcs.Task, Task.Delay(8000)) != _pendingTcs.Task)
            {
                StatusText = "⚠\uFE0F 서버 응답 시간초과";
                return;
            }
            string reply = await _pendingTcs.Task;
            // The text after "O:" is the saved number, so "O:17" sets No1 to 17; any other reply
            // shows the text after its first two characters, or "오류" if there is none.
            if (reply.StartsWith("O:"))
            {
                long returnedNo1 = Calriren.CalrirenInt(reply.Substring(2));
                StatusText = $"✅ 저장 완료 ({Mday:yyyy-MM-dd}/{returnedNo1})";
                _isNewMode = false;
                No1 = returnedNo1;
                No1Text = returnedNo1.ToString();
                Mode = EditMode.Edit;
                IsDirty = false;
                // An embedded editor asks to be closed instead of refreshing a list of its own.
                if (IsEmbeddedEditor)
                {
                    CloseRequested?.Invoke();
                    return;
                }
                await RefreshAsync();
                SelectedRow = Rows.FirstOrDefault(r => r.Mday == Mday.ToString("yyyy-MM-dd") && r.No1 == returnedNo1);
                return;
            }
            string msg = reply.Length > 2 ? reply.Substring(2) : "오류";
            StatusText = "❌ 저장 실패: " + msg;
            MessageBox.Show(msg, "저장 실패", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            StatusText = "저장 예외: " + ex.Message;
        }
        finally
        {
            // Clearing here on every path keeps a late reply from completing a task no one awaits.
            _pendingTcs = null;
            _pendingGu = "";
            IsBusy = false;
        }
    }

    /// <summary>
    /// Delete needs a loaded record (Edit mode) as well as the permission.
    /// </summary>
    private bool CanDelete() => Mode == EditMode.Edit && (_perm?.Has("매출.삭제") ?? true);

    [RelayCommand(CanExecute = nameof(CanDelete))]
    public async Task DeleteAsync()
    {
        if (!RequireServer()) return;
        // A No1 of 0 or less means there is no saved document to delete.
        if (No1 <= 0) return;

        if (!(_perm?.Has("매출.삭제") ?? true))
        {
            StatusText = "매출 삭제 권한 없음";
            MessageBox.Show("매출 전표를 삭제할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Unlike SaveAsync, this print-lock check does not look at Mode.
        if (CalrirenPgSet.PrtCk != 0 && IsPrintLocked
            && !(_appState?.IsMaster ?? false) && !(_perm?.Has("매출.인쇄해제") ?? false))
        {
            StatusText = "인쇄완료 자료 — 삭제 불가";
            MessageBox.Show("이미 인쇄완료된 매출입니다.\n삭제하려면 인쇄취소 후 진행하세요.", "삭제 불가", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (MessageBox.Show($"{Mday:yyyy-MM-dd} / {No1} 매출을 삭제하시겠습니까?", "삭제 확인",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        string packet = BuildDeletePacket();
        IsBusy = true;
        try
        {
            _pendingGu = "D";
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _tcp.SendAsync(packet);
            if (await Task.WhenAny(_pendingTcs.Task, Task.Delay(8000)) != _pendingTcs.Task)
            {
                StatusText = "⚠\uFE0F 서버 응답 시간초과";
                return;
            }
            string reply = await _pendingTcs.Task;
            if (reply.StartsWith("O:"))
            {
                StatusText = $"🗑 삭제 완료 ({Mday:yyyy-MM-dd}/{No1})";
                // Embedded editors leave Mode as None and close; the standalone editor starts a
                // new document, then refreshes the list.
                if (IsEmbeddedEditor)
                {
                    Mode = EditMode.None;
                    CloseRequested?.Invoke();
                    return;
                }
                await NewAsync();
                await RefreshAsync();
                Mode = EditMode.None;
                return;
            }
            string msg = reply.Length > 2 ? reply.Substring(2) : "오류";
            StatusText = "❌ 삭제 실패: " + msg;
            MessageBox.Show(msg, "삭제 실패", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            StatusText = "삭제 예외: " + ex.Message;
        }
        finally
        {
            _pendingTcs = null;
            _pendingGu = "";
            IsBusy = false;
        }
    }

    /// <summary>
    /// The options are rebuilt from _mtigCatalog with PfId 0, and the first entry is selected only
    /// when nothing is selected yet.
    /// </summary>
    public async System.Threading.Tasks.Task LoadPrintTemplatesAsync()
    {
        PrintTemplateOptions.Clear();
        foreach (var (id, name) in _mtigCatalog)
            PrintTemplateOptions.Add(new PrintFormEntry { PfId = 0, PfName = name, BuiltinId = id, IsDefault = false });
        if (SelectedPrintTemplate == null && PrintTemplateOptions.Count > 0) SelectedPrintTemplate = PrintTemplateOptions[0];
        await LoadGuideTextAsync();
    }

    /// <summary>저장된 인쇄 설정(제목/표시 옵션/양식)을 복원.</summary>
    public async System.Threading.Tasks.Task ApplySavedPrintSettingsAsync()
    {
        var s = MtigPrintSettings.Load();
        string[] titles = { "거래명세서", "납품서", "견적서", "청구서", "내역서", "영수증", "" };
        // A TitleIndex outside 0 to 6 falls back to 0; index 6 is an empty title, which Preview
        // later replaces with the default title.
        SelectedPrintTitle = titles[s.TitleIndex is >= 0 and < 7 ? s.TitleIndex : 0];
        PrintShowPrevBalance = s.ShowPrevBalance;
        PrintShow2LineItem = s.Show2LineItem;
        PrintShowStamp = s.ShowStamp;
        PrintShowGuide = s.ShowGuide;
        PrintShowSupplierName = s.ShowSupplierName;
        PrintShowDate = s.ShowDate;
        PrintShowPrice = s.ShowPrice;
        PrintShowBarcode = s.ShowBarcode;
        PrintShowTel = s.ShowTel;

        // A positive PfCode loads a stored form, and a failed load leaves no form; otherwise the
        // catalog is reloaded and FormIndex picks a built-in entry.
        if (s.PfCode > 0)
        {
            // 양식관리 자유 양식 — 카탈로그 칩(SelectedPrintTemplate)은 그대로 두되, 미리보기는 SelectedPrintForm 우선
            try { SelectedPrintForm = await Alvolio.Windows.WPF.Print.PrintFormRepository.LoadAsync("T", s.PfCode); }
            catch { SelectedPrintForm = null; }
        }
        else
        {
            SelectedPrintForm = null;
            await LoadPrintTemplatesAsync();
            // FormIndex positions map to these ids, so FormIndex 4 selects "M7"; if that id is not
            // in the catalog the current selection stays.
            string[] bIds = { "M1", "M2", "M3", "M4", "M7", "M9", "M10" };
            int bi = s.FormIndex is >= 0 and < 7 ? s.FormIndex : 0;
            var match = PrintTemplateOptions.FirstOrDefault(t => t.BuiltinId == bIds[bi]);
            if (match != null) SelectedPrintTemplate = match;
        }
    }

    private async System.Threading.Tasks.Task LoadGuideTextAsync()
    {
        try
        {
            var dt = await CalrirenDB.DtAsync("SELECT setx FROM pgset WHERE pgn='입금계좌'");
            if (dt.Rows.Count == 0) { GuideText = ""; return; }
            // Only the first "||" splits, and the text after it is the guide, so "a||b||c" gives
            // "b||c"; without "||" the guide is empty, and any failure also leaves it empty.
            var x = Calriren.CalrirenNull(dt.Rows[0]["setx"]).Split(new[] { "||" }, 2, StringSplitOptions.None);
            GuideText = x.Length >= 2 ? x[1].Trim() : "";
        }
        catch { GuideText = ""; }
    }

    private bool CanPrintPerm() => _perm?.Has("매출.인쇄") ?? true;

    [RelayCommand(CanExecute = nameof(CanPrintPerm))]
    public void OpenPrintWindow()
    {
        // The CanExecute test is repeated so a direct call without the permission is also refused.
        if (!(_perm?.Has("매출.인쇄") ?? true))
        { MessageBox.Show("매출 명세서 인쇄 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // The active window becomes the owner; with none active, Owner is null.
        var win = new MtigPrintWindow(this)
        {
            Owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        };
        win.ShowDialog();
    }

    public void Preview()
    {
        try
        {
            // A null or blank title falls back to the default title.
            var title = (SelectedPrintTitle ?? "거래명세서").Trim();
            if (string.IsNullOrWhiteSpace(title)) title = "거래명세서";

            // 양식관리(스키마) 자유 양식이 있으면 그것을, 없으면 선택된 고정 양식(M1~M10)의 인덱스를 사용
            int formIndex = SelectedPrintForm != null ? 0
                : SelectedPrintTemplate?.BuiltinId switch
                {
                    "M1" => 0, "M2" => 1, "M3" => 2, "M4" => 3,
                    "M7" => 6, "M9" => 8, "M10" => 9, _ => 0
                };

            // The index is ignored when a stored form exists, since RenderFromSchema is used;
            // otherwise M1 to M4 give 0 to 3, M7 gives 6, M9 gives 8, M10 gives 9, and anything
            // else gives 0.
            var vm = SelectedPrintForm != null
                ? MtigPrintRenderer.RenderFromSchema(this, SelectedPrintForm, title)
                : MtigPrintRenderer.Render(this, title, formIndex, offsetY: 0, offsetX: 0);
            // MarkPrintedAsync is passed as the callback run after printing, and Cname is used as
            // the default file name.
            var win = new PrintPreviewWindow(vm, "매출/입금", onPrinted: MarkPrintedAsync, defaultFileBaseName: Cname)
            {
                Owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            };
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show("미리보기 실패: " + ex.Message, "인쇄", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public async Task MarkPrintedAsync()
    {
        // Without a saved number or a ready server connection, marking as printed does nothing.
        if (string.IsNullOrEmpty(Mday.ToString("yyyy-MM-dd")) || No1 <= 0) return;
        if (_tcp == null || _connection == null || !_connection.IsServerReady) return;

        string mday = Mday.ToString("yyyy-MM-dd");
        // The packet carries gu P with the date and number of the current document.
        string packet = "MTIG\u0011410\u0011P\u0011" + mday + "\u0012" + No1.ToString() + "";
        try
        {
            // Uses the same pending reply slot as save and delete, but without setting IsBusy.
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingGu = "P";
            await _tcp.SendAsync(packet);
            if (await Task.WhenAny(_pendingTcs.Task, Task.Delay(8000)) != _pendingTcs.Task)
            {
                StatusText = "⚠\uFE0F 서버 응답 시간초과 (인쇄완료)";
                return;
            }
            string reply = await _pendingTcs.Task;
            if (reply.StartsWith("O:"))
            {
                // IsPrintLocked then blocks later saves and deletes unless the bypass conditions
                // hold.
                IsPrintLocked = true;
                StatusText = "인쇄완료 (prtck=1)";
                return;
            }
            MessageBox.Show(reply.Length > 2 ? reply.Substring(2) : reply, "인쇄완료 처리 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            // Exceptions are only written to the log, leaving StatusText unchanged.
            CalrirenLog.Write("MarkPrintedAsync 오류: " + ex.Message);
        }
        finally
        {
            _pendingTcs = null;
            _pendingGu = "";
        }
    }
}
