/*
 * Builds a receivables or payables list as of a base date and keeps the grid, total, status text
 * and bottom detail grid in step with it. Searching reads the latest ledger row for each account
 * up to the base date, joins account details, and optionally filters out zero balances or limits
 * the list to one group. The result table then feeds the Excel export and the print renderer
 * without being queried again. Selecting a row loads that account's recent ledger entries when the
 * detail pane is shown. Which tab opens first and whether searching is allowed both depend on the
 * permission service, and every permission counts as granted when none is supplied.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Text;
using System.Windows;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Report;

/// <summary>
/// 고객미수
/// mtig(거래원장), gere(거래처), gegu(거래처구분).
/// </summary>
public partial class GemiReportViewModel : ObservableObject
{
    private readonly PermissionService _perm;

    /// <summary>
    /// A null permission service makes both flags true, so the view model also works with no
    /// permissions wired in.
    /// </summary>
    public bool CanSales => _perm?.Has("매출.조회") ?? true;
    public bool CanPurchase => _perm?.Has("매입.조회") ?? true;
    [ObservableProperty] private bool _isPurchase ;     // 초기값은 권한에 따라 생성자에서 설정
    [ObservableProperty] private DateTime _baseDate = DateTime.Today;

    // 체크박스
    [ObservableProperty] private bool _includeUnpaid;   // 현재미수없는거래는제외
    [ObservableProperty] private bool _useGubunFilter;  // 구분: 전체/선택

    // 거래처구분 콤보 (gegu 테이블)
    public ObservableCollection<GubunGItem> GubunItems { get; } = new();
    [ObservableProperty] private GubunGItem _selectedGubun;

    /// <summary>
    /// LoadGeguAsync is not awaited, so the constructor goes on to choose the tab while the group
    /// query is still running, and SelectedGubun is set later.
    /// </summary>
    public GemiReportViewModel(PermissionService perm = null)
    {
        _perm = perm;
        LoadGeguAsync();

        // 초기 탭 결정
        if (!IsPurchase && !CanSales && CanPurchase) IsPurchase = true;
        if (IsPurchase && !CanPurchase && CanSales) IsPurchase = false;
    }

    private async Task LoadGeguAsync()
    {
        try
        {
            GubunItems.Clear();
            var dt = await CalrirenDB.DtAsync("select gcode, gname from gegu order by gcode");
            foreach (DataRow r in dt.Rows)
            {
                GubunItems.Add(new GubunGItem
                {
                    GCode = Calriren.CalrirenNull(r["gcode"]),
                    GName = Calriren.CalrirenNull(r["gname"])
                });
            }
            // When the table is empty, SelectedGubun stays null and the search treats the group
            // filter as having no code.
            if (GubunItems.Count > 0) SelectedGubun = GubunItems[0];
        }
        catch (Exception ex)
        {
            StatusText = "거래처구분 조회 실패: " + ex.Message;
        }
    }

    // ── 결과 데이터 ──────────────────────────────
    [ObservableProperty] private DataView _rowsView;
    [ObservableProperty] private DataRowView _selectedRow;
    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private string _sumText = "0";
    [ObservableProperty] private string _statusText = "대기중";

    // ── 하단 내역 그리드 (최근 N건) ───────────────
    [ObservableProperty] private bool _showDetail;
    [ObservableProperty] private string _detailTitle = "내역조회";
    public ObservableCollection<GemiDetailRow> DetailRows { get; } = new();
    private int _detailSeq;

    partial void OnIsPurchaseChanged(bool value)
    {
        SearchCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// HasSelectedRow is computed, so it is raised here by hand. The detail grid reloads only while
    /// ShowDetail is on.
    /// </summary>
    partial void OnSelectedRowChanged(DataRowView value)
    {
        OnPropertyChanged(nameof(HasSelectedRow));
        if (value == null || !ShowDetail) return;
        _ = LoadDetailAsync(value);
    }

    partial void OnRecordCountChanged(int value)
    {
        ExportExcelCommand.NotifyCanExecuteChanged();
    }

    public bool HasSelectedRow => SelectedRow != null;

    // ═══════════════════════════════════════════════
    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync()
    {
        try
        {
            StatusText = "조회중...";

            // The detail query labels 11 as 매입 and 21 as 매출, so this picks the ledger rows for the
            // current tab.
            int mgu = IsPurchase ? 11 : 21;
            var baseStr = BaseDate.ToString("yyyy-MM-dd");

            var sb = new StringBuilder();
            sb.Append("select G.code, G.name, G.tel, G.htel, G.bigo as gbigo,");
            sb.Append(" M.hms, X.imday, M.mday, M.bigo");
            // X keeps, for each account, its highest mkey (taken as the latest row) and the latest
            // mday among rows whose ig is nonzero. Joining M back on that mkey reads the latest
            // row's hms as the balance.
            sb.Append(" from ((select code, max(mkey) as mkey,");
            sb.Append(" max(if(ig=0,null,mday)) as imday from mtig");
            sb.Append($" where mgu = {mgu} and mday <= '{baseStr}'");
            sb.Append(" group by code) X inner join mtig M on X.mkey = M.mkey)");
            sb.Append(" inner join gere G on X.code = G.code");

            // The code is empty when the filter is off or the selected group has no code, and the
            // group clause is then left out.
            string gubunCode = UseGubunFilter && !string.IsNullOrEmpty(SelectedGubun?.GCode) ? SelectedGubun.GCode : "";

            // These branches cover the four combinations. With IncludeUnpaid off, zero-balance
            // rows are dropped. A group clause is added only when a code exists. With
            // IncludeUnpaid on and no group, there is no where clause at all.
            if (!IncludeUnpaid && UseGubunFilter && !string.IsNullOrEmpty(gubunCode))
                sb.Append(" where M.hms <> 0 and G.gcode = @gcode");
            else if (!IncludeUnpaid)
                sb.Append($" where M.hms <> 0");
            else if (UseGubunFilter && !string.IsNullOrEmpty(gubunCode))
                sb.Append(" where G.gcode = @gcode");

            string sql = sb.ToString();

            var dt = await Views.Dialogs.CalrirenBusyDialog.RunAsync(
                Application.Current.MainWindow,
                $"고객미수 조회중... ({(IsPurchase ? "매입" : "매출")})",
                async (progress, subProgress, ct) =>
                {
                    subProgress.Report("거래처 미수금 조회...");
                    // @gcode is always passed, even when the SQL does not refer to it.
                    var result = await CalrirenDB.DtAsync(sql, ct, ("@gcode", (object)gubunCode));
                    progress.Report(100);
                    subProgress.Report("완료");
                    return result;
                });

            // A null result from the busy dialog is treated as a cancel, and the previous grid is
            // left as it was.
            if (dt == null) { StatusText = "취소됨"; return; }

            RowsView = dt.DefaultView;
            RecordCount = dt.Rows.Count;

            decimal total = 0;
            // Null or DBNull balances count as zero. For example, 1500, -200 and DBNull give 1300,
            // shown as "1,300".
            foreach (DataRow r in dt.Rows) total += ToDec(r["hms"]);
            SumText = total.ToString("#,##0");

            StatusText = $"조회완료 — {RecordCount}건 · {(IsPurchase ? "매입" : "매출")} · {baseStr}";
        }
        catch (Exception ex)
        {
            StatusText = "조회 실패: " + ex.Message;
            MessageBox.Show("고객미수 조회 실패: " + ex.Message, "오류",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// This depends on IsPurchase, which is why OnIsPurchaseChanged re-raises the command's
    /// CanExecute.
    /// </summary>
    private bool CanSearch() => IsPurchase ? CanPurchase : CanSales;

    // ═══════════════════════════════════════════════
    [RelayCommand(CanExecute = nameof(CanExportExcel))]
    private void ExportExcel()
    {
        if (RowsView?.Table == null) return;
        var sfd = new SaveFileDialog
        {
            Filter = "Excel 통합 문서 (*.xlsx)|*.xlsx",
            FileName = $"고객미수_{(IsPurchase ? "매입" : "매출")}_{BaseDate:yyyyMMdd}.xlsx"
        };
        if (sfd.ShowDialog() != true) return;

        try
        {
            // The columns are renamed on a copy, so the grid's own column names stay as they are.
            // Only columns that exist are renamed.
            var dt = RowsView.Table.Copy();
            if (dt.Columns.Contains("code")) dt.Columns["code"].ColumnName = "코드";
            if (dt.Columns.Contains("name")) dt.Columns["name"].ColumnName = "거래처명";
            if (dt.Columns.Contains("tel")) dt.Columns["tel"].ColumnName = "전화번호";
            if (dt.Columns.Contains("htel")) dt.Columns["htel"].ColumnName = "휴대전화";
            if (dt.Columns.Contains("gbigo")) dt.Columns["gbigo"].ColumnName = "거래처비고";
            if (dt.Columns.Contains("hms")) dt.Columns["hms"].ColumnName = "현잔액";
            if (dt.Columns.Contains("imday")) dt.Columns["imday"].ColumnName = "입금일자";
            if (dt.Columns.Contains("mday")) dt.Columns["mday"].ColumnName = "거래일자";
            if (dt.Columns.Contains("bigo")) dt.Columns["bigo"].ColumnName = "비고";

            using var wb = new XLWorkbook();
            var ws = wb.AddWorksheet(IsPurchase ? "미지급금" : "미수금");
            // The first row holds the Korean headers and the data follows as a table named "T".
            ws.Cell(1, 1).InsertTable(dt, "T", true);
            wb.SaveAs(sfd.FileName);
            MessageBox.Show("저장되었습니다.\n" + sfd.FileName, "Excel",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Excel 저장 실패: " + ex.Message, "오류",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private bool CanExportExcel() => RecordCount > 0;

    // ═══════════════════════════════════════════════
    // 인쇄 — 옵션 대화상자 → 렌더 → 미리보기
    // ═══════════════════════════════════════════════
    [RelayCommand(CanExecute = nameof(CanPrint))]
    private void Print()
    {
        // 1) 옵션 대화상자
        var prefs = Infrastructure.GemiPrintSettings.Load();
        // The dialog starts from the screen's current state. Saved preferences then replace the
        // sort, orientation, phone options and group range.
        var vm = new Alvolio.ERP.ViewModels.Dialogs.GemiPrintOptionViewModel
        {
            BaseDate = BaseDate,
            IsPurchase = IsPurchase,
            IncludeAll = IncludeUnpaid,
            UseGubunFilter = UseGubunFilter
        };
        foreach (var g in GubunItems) vm.GubunItems.Add(g);
        if (vm.GubunItems.Count > 0)
        {
            // By default the range runs from the current group, or the first group, to the last
            // group.
            vm.GubunFrom = SelectedGubun ?? vm.GubunItems[0];
            vm.GubunTo = vm.GubunItems[vm.GubunItems.Count - 1];
        }
        vm.Sort = (Alvolio.ERP.ViewModels.Dialogs.GemiPrintOptionViewModel.SortOrder)prefs.Sort;
        vm.Orientation = (Alvolio.ERP.ViewModels.Dialogs.GemiPrintOptionViewModel.PrintOrientation)prefs.Orientation;
        vm.ShowHtelInPhone = prefs.ShowHtelInPhone;
        vm.ShowHtelInBigo = prefs.ShowHtelInBigo;
        vm.ShowGereBigoInBigo = prefs.ShowGereBigoInBigo;
        // A saved group code is applied only if it still exists in the list. Otherwise the default
        // range stays.
        if (!string.IsNullOrEmpty(prefs.GubunFromCode))
        {
            var from = vm.GubunItems.FirstOrDefault(x => x.GCode == prefs.GubunFromCode);
            if (from != null) vm.GubunFrom = from;
        }
        if (!string.IsNullOrEmpty(prefs.GubunToCode))
        {
            var to = vm.GubunItems.FirstOrDefault(x => x.GCode == prefs.GubunToCode);
            if (to != null) vm.GubunTo = to;
        }

        var dlg = new Alvolio.ERP.Views.Dialogs.GemiPrintOptionDialog(vm)
        {
            Owner = Application.Current.MainWindow
        };
        if (dlg.ShowDialog() != true) return;
        // Printing goes on only when the dialog returned true and UserResult is still its default
        // value.
        if (dlg.UserResult != default) return;

        // The options dialog opens even when there are no results. The empty check comes after it,
        // so the options are chosen before the user learns there is nothing to print.
        if (RowsView == null || RowsView.Count == 0)
        {
            MessageBox.Show("조회 결과가 없습니다. 먼저 조회(F5)를 실행하세요.",
                "인쇄", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // 2) 렌더 → 인쇄 미리보기 창 표시
        try
        {
            // The renderer receives the rows already loaded together with the dialog's options.
            // The subtitle below takes the kind and date from the dialog, not from the last
            // search.
            var fd = Alvolio.ERP.Views.Report.GemiPrintRenderer.Render(RowsView, dlg.Vm);
            string kind = dlg.Vm.IsPurchase ? "미지급금" : "미수금";
            string subtitle = $"고객{kind} — {dlg.Vm.BaseDate:yyyy-MM-dd} 기준";

            var preview = new Alvolio.ERP.Views.Doc.PrintPreviewWindow(fd, subtitle)
            {
                Owner = Application.Current.MainWindow
            };
            preview.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show("인쇄 준비 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private bool CanPrint() => true;

    // ═══════════════════════════════════════════════
    [RelayCommand]
    private void Close() { }

    // ═══════════════════════════════════════════════
    // 하단 내역 그리드 로드
    // ═══════════════════════════════════════════════
    private async Task LoadDetailAsync(DataRowView row)
    {
        int seq = ++_detailSeq;
        try
        {
            // If the row has no usable code, the code stays 0 and the method returns before it
            // clears or changes the previous detail rows and title.
            long code = 0;
            string name = "";
            try { code = Convert.ToInt64(row["code"]); } catch { }
            try { name = Calriren.CalrirenNull(row["name"]); } catch { }
            if (code <= 0) return;

            DetailTitle = $"내역조회 — [{code}] {name} (로딩 중...)";
            var baseStr = BaseDate.ToString("yyyy-MM-dd");

            // 해당 거래처의 거래원장 (mtig) 최근 건 조회
            var sql = "select mday, no1, if(mgu=11,'매입',if(mgu=21,'매출','-')) as mgu_label, gs, ig, hms, bigo from mtig"
                + $" where code = {code} and mday <= '{baseStr}'"
                + " order by mday desc, no1 desc limit 100";

            var dt = await CalrirenDB.DtAsync(sql);
            if (seq != _detailSeq) return;
            DetailRows.Clear();
            foreach (DataRow r in dt.Rows)
            {
                DetailRows.Add(new GemiDetailRow
                {
                    Mday = Calriren.CalrirenNull(r["mday"]),
                    No1 = Calriren.CalrirenInt(r["no1"]),
                    MguLabel = Calriren.CalrirenNull(r["mgu_label"]),
                    Gs = ToDec(r["gs"]),
                    Ig = ToDec(r["ig"]),
                    Hms = ToDec(r["hms"]),
                    Bigo = Calriren.CalrirenNull(r["bigo"])
                });
            }
            DetailTitle = $"내역조회 — [{code}] {name} ({DetailRows.Count}건)";
        }
        catch (Exception ex)
        {
            if (seq == _detailSeq) DetailTitle = "내역조회 실패: " + ex.Message;
        }
    }

    /// <summary>
    /// A null or DBNull value returns 0 before Calriren.CalrirenDec is called. The sum and the detail amounts
    /// both rely on this.
    /// </summary>
    private static decimal ToDec(object v) => (v == null || v is DBNull) ? 0m : Calriren.CalrirenDec(v);
}
