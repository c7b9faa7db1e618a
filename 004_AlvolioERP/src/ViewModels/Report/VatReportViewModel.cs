/*
 * Drives a screen that checks VAT totals per trading partner over the twelve months ending at
 * BaseDate. The constructor loads the partner groups, and SearchAsync sends one SQL query that
 * joins monthly taxable sums from mtig with monthly tax sums from tvat and shows the rows as
 * RowsView. When a row is selected while ShowDetail is on, that partner's transactions for the
 * same window go into DetailRows. ExportExcel and Print work on the table the last search
 * produced. Setting RecordCount after every search is what enables or disables the export command.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.ViewModels.Dialogs;
using Alvolio.ERP.Views.Dialogs;
using Alvolio.ERP.Views.Doc;
using Alvolio.ERP.Views.Report;

namespace Alvolio.ERP.ViewModels.Report;

/// <summary>
/// 부가가치세 점검/오류체크 ViewModel.
/// </summary>
public partial class VatReportViewModel : ObservableObject
{
    // ── 거래구분 (매입/매출) ────────────────────────────────
    [ObservableProperty]
    private bool _isPurchase;

    // ── 거래처구분 필터 ──────────────────────────────────────
    [ObservableProperty]
    private bool _useGubunFilter;

    /// <summary>
    /// Group used by the search filter only when UseGubunFilter is on; LoadGeguAsync sets it to the
    /// first group.
    /// </summary>
    [ObservableProperty]
    private GubunGItem? _selectedGubun;

    /// <summary>
    /// Filled only by LoadGeguAsync; Print copies these items into the print options dialog.
    /// </summary>
    public ObservableCollection<GubunGItem> GubunItems { get; } = new();

    // ── 기준월 ──────────────────────────────────────────────
    [ObservableProperty]
    private DateTime _baseDate = DateTime.Today;

    // ── 조회 결과 ───────────────────────────────────────────
    [ObservableProperty]
    private DataView? _rowsView;

    /// <summary>
    /// A row of RowsView, so its "code" and "name" columns come from Q.code and G.name in the
    /// search query.
    /// </summary>
    [ObservableProperty]
    private DataRowView? _selectedRow;

    /// <summary>선택된 거래처 유무 — 하단 거래내역 표시 여부</summary>
    public bool HasSelectedRow => SelectedRow != null;

    /// <summary>
    /// Set from the row count of the last search; CanExportExcel reads it.
    /// </summary>
    [ObservableProperty]
    private int _recordCount;

    [ObservableProperty]
    private string _sumText = "0";

    [ObservableProperty]
    private string _statusText = "대기중";

    // ── 하단 거래내역 ──
    [ObservableProperty]
    private bool _showDetail;

    [ObservableProperty]
    private string _detailTitle = "거래내역";

    [ObservableProperty]
    private bool _isLoadingDetail;

    /// <summary>
    /// Rebuilt by LoadDetailAsync after each detail query returns, so earlier rows stay visible
    /// while the next load runs.
    /// </summary>
    public ObservableCollection<VatDetailRow> DetailRows { get; } = new();

    private int _detailVersion;

    public VatReportViewModel()
    {
        // The load is started without being awaited; its catch keeps any error from reaching the
        // constructor.
        _ = LoadGeguAsync();
    }

    /// <summary>거래처구분 목록 조회</summary>
    private async Task LoadGeguAsync()
    {
        try
        {
            // Cleared first so that a second call does not add the groups twice.
            GubunItems.Clear();

            var dt = await CalrirenDB.DtAsync("select gcode, gname from gegu order by gcode");

            foreach (System.Data.DataRow dr in dt.Rows)
            {
                GubunItems.Add(new GubunGItem
                {
                    GCode = Calriren.CalrirenNull(dr["gcode"]),
                    GName = Calriren.CalrirenNull(dr["gname"]),
                });
            }

            // Selects the first group by default, so turning on the filter already has a group to
            // use.
            if (GubunItems.Count > 0)
                SelectedGubun = GubunItems[0];
        }
        catch (Exception ex)
        {
            StatusText = $"거래처구분 조회 실패: {ex.Message}";
        }
    }

    partial void OnSelectedRowChanged(DataRowView? value)
    {
        // HasSelectedRow is computed, so the toolkit raises no change for it by itself.
        OnPropertyChanged(nameof(HasSelectedRow));
        // Loads only while the detail pane is shown; OnShowDetailChanged does the load when the
        // pane opens later.
        if (value != null && ShowDetail)
            _ = LoadDetailAsync(value);
    }

    partial void OnRecordCountChanged(int value)
    {
        // CanExportExcel depends on RecordCount, so the Excel button is re-checked each time the
        // count changes.
        ExportExcelCommand.NotifyCanExecuteChanged();
    }

    partial void OnShowDetailChanged(bool value)
    {
        if (value && SelectedRow != null)
            _ = LoadDetailAsync(SelectedRow);
    }

    /// <summary>
    /// 선택된 거래처의 하단 거래내역 조회 (기준월 포함 최근 12개월)
    /// </summary>
    private async Task LoadDetailAsync(DataRowView row)
    {
        int version = ++_detailVersion;
        try
        {
            int code = Calriren.CalrirenInt(row["code"]);
            string gereName = Calriren.CalrirenNull(row["name"]);

            IsLoadingDetail = true;
            DetailTitle = $"거래내역 — {gereName}";

            // Purchase uses mgu 11 and sale uses 21; SearchAsync uses the same values, so the
            // detail rows match the grid.
            int mgu = IsPurchase ? 11 : 21;
            string mday1, mday2;

            // Same window as SearchAsync: if BaseDate is 2024-03-15, mday1 is "2023-04-01" and
            // mday2 is "2024-03-99". Day 99 is past any real day, so the whole base month falls in
            // the range.
            mday1 = BaseDate.AddMonths(-11).ToString("yyyy-MM-01");
            mday2 = BaseDate.ToString("yyyy-MM-99");

            string sql = "SELECT mday AS Mday, gs AS Gs, vat AS Vat, tgs AS Tgs, ig AS Ig " +
                         "FROM mtig " +
                         $"WHERE code={code} AND mgu={mgu} AND mday BETWEEN '{mday1}' AND '{mday2}' " +
                         "ORDER BY mday, no1";

            var dt = await CalrirenDB.DtAsync(sql);
            if (version != _detailVersion) return;

            // Cleared only after the query has succeeded; the catch clears it on failure.
            DetailRows.Clear();
            foreach (System.Data.DataRow dr in dt.Rows)
            {
                DetailRows.Add(new VatDetailRow
                {
                    Mday = Calriren.CalrirenNull(dr["Mday"]),
                    Gs = Calriren.CalrirenVal(Calriren.CalrirenNull(dr["Gs"])),
                    Vat = Calriren.CalrirenVal(Calriren.CalrirenNull(dr["Vat"])),
                    Tgs = Calriren.CalrirenVal(Calriren.CalrirenNull(dr["Tgs"])),
                    Ig = Calriren.CalrirenVal(Calriren.CalrirenNull(dr["Ig"])),
                });
            }
        }
        catch (Exception ex)
        {
            // The error goes into the pane title rather than a message box, so a failed detail
            // load does not block the screen.
            if (version != _detailVersion) return;
            DetailTitle = $"거래내역 — 조회 실패: {ex.Message}";
            DetailRows.Clear();
        }
        finally
        {
            // Runs on success and on failure, so the loading state never stays on.
            if (version == _detailVersion)
                IsLoadingDetail = false;
        }
    }

    // ── 비즈니스 로직 ──

    /// <summary>
    /// 부가세 점검/오류체크 조회
    /// SQL: Q(mtig 월별 과세 집계) + V(tvat 월별 세액 집계) LEFT JOIN + gere LEFT JOIN
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync()
    {
        try
        {
            StatusText = "조회중...";

            int mgu = IsPurchase ? 11 : 21;
            string baseStr = BaseDate.ToString("yyyy-MM-dd");

            // 기준일로부터 12개월 라벨
            var months = new string[12];
            // For BaseDate 2024-03-15, months[0] is "2023-04" and months[11] is "2024-03". Column
            // suffix i+1 runs from 1 (oldest) to 12 (base month).
            for (int i = 0; i < 12; i++)
                months[i] = BaseDate.AddMonths(i - 11).ToString("yyyy-MM");

            // 조회 기간: 11개월 전 1일 ~ 기준월 말
            string mday1 = BaseDate.AddMonths(-11).ToString("yyyy-MM-01");
            string mday2 = BaseDate.ToString("yyyy-MM-99");

            // Q: mtig에서 month별 tgs SUM
            var qCols = new StringBuilder();
            // Q gives one row per partner code, with tgs1..tgs12 holding that month's sum of tgs
            // and 0 for months that have no rows.
            qCols.Append("SELECT code");
            for (int i = 0; i < 12; i++)
                qCols.Append($", SUM(IF(MID(mday,1,7) = '{months[i]}', tgs, 0)) AS tgs{i + 1}");
            qCols.Append(" FROM mtig");
            qCols.Append($" WHERE mgu = {mgu}");
            qCols.Append($" AND mday BETWEEN '{mday1}' AND '{mday2}'");
            qCols.Append(" GROUP BY code");

            // V: tvat에서 month별 (gem+vat) SUM
            var vCols = new StringBuilder();
            // V has the same shape as Q but sums gem+vat from tvat into tvat1..tvat12.
            vCols.Append("SELECT code");
            for (int i = 0; i < 12; i++)
                vCols.Append($", SUM(IF(MID(mday,1,7) = '{months[i]}', gem+vat, 0)) AS tvat{i + 1}");
            vCols.Append(" FROM tvat");
            vCols.Append($" WHERE mgu = {mgu}");
            vCols.Append($" AND mday BETWEEN '{mday1}' AND '{mday2}'");
            vCols.Append(" GROUP BY code");

            // 거래구분 필터
            string gubunCond = UseGubunFilter && !string.IsNullOrEmpty(SelectedGubun?.GCode)
                ? SelectedGubun.GCode
                : "";

            // The group code is passed as the @gcode parameter rather than put into the SQL text,
            // and only when the WHERE clause below uses it.
            var sqlParams = string.IsNullOrEmpty(gubunCond)
                ? Array.Empty<(string, object)>()
                : new (string, object)[] { ("@gcode", gubunCond) };

            // == 전체 SQL ==
            var sqlB = new StringBuilder();
            sqlB.Append("SELECT Q.code AS code, G.name");
            for (int i = 0; i < 12; i++)
                sqlB.Append($", Q.tgs{i + 1}, V.tvat{i + 1}");
            // Q drives the join, so only partners with mtig rows in the window appear. A partner
            // with no tvat rows gets NULL tvat columns, and one with no gere row gets a NULL name.
            sqlB.Append($" FROM (({qCols}) Q");
            sqlB.Append($" LEFT JOIN ({vCols}) V ON Q.code = V.code)");
            sqlB.Append(" LEFT JOIN gere G ON Q.code = G.code");
            // Filtering on G.gcode also drops partners that have no gere row, because their
            // G.gcode is NULL.
            if (!string.IsNullOrEmpty(gubunCond))
                sqlB.Append(" WHERE G.gcode = @gcode");
            sqlB.Append(" ORDER BY G.code");

            string sql = sqlB.ToString();

            // The busy dialog runs the query with a cancellation token; a null result is treated
            // as a cancel below.
            var dt = await CalrirenBusyDialog.RunAsync(
                Application.Current.MainWindow,
                $"세금확인 조회중... ({(IsPurchase ? "매입" : "매출")})",
                async (progress, subProgress, ct) =>
                {
                    subProgress.Report("부가세 집계 조회...");
                    var result = await CalrirenDB.DtAsync(sql, ct, sqlParams);
                    progress.Report(100);
                    subProgress.Report("완료");
                    return result;
                });

            if (dt == null)
            {
                StatusText = "취소됨";
                return;
            }

            RowsView = dt.DefaultView;
            // Set after RowsView, so the Excel button turns on only once the grid has data.
            RecordCount = dt.Rows.Count;

            decimal totalSum = 0;
            // Only the tgs columns are added to the total; ToDec turns NULL cells into 0.
            foreach (System.Data.DataRow row in dt.Rows)
            {
                // 과세 합계 (tvat 제외)
                for (int i = 1; i <= 12; i++)
                    totalSum += ToDec(row[$"tgs{i}"]);
            }
            // Rounded to whole units with thousands separators, so 1234567.8 shows as "1,234,568".
            SumText = totalSum.ToString("#,##0");

            StatusText = $"조회완료 — {RecordCount}건 · {(IsPurchase ? "매입" : "매출")} · {baseStr}";
        }
        catch (Exception ex)
        {
            StatusText = $"조회 실패: {ex.Message}";
            MessageBox.Show($"세금확인 조회 실패: {ex.Message}", "오류",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Searching is always allowed; the attribute still wires SearchCommand to this check.
    /// </summary>
    private bool CanSearch() => true;

    [RelayCommand(CanExecute = nameof(CanExportExcel))]
    private void ExportExcel()
    {
        if (RowsView?.Table == null) return;

        var dlg = new SaveFileDialog
        {
            Filter = "Excel 통합 문서 (*.xlsx)|*.xlsx",
            FileName = $"세금확인_{(IsPurchase ? "매입" : "매출")}_{BaseDate:yyyyMMdd}.xlsx"
        };

        if (dlg.ShowDialog() != true) return;

        try
        {
            // Works on a copy, so renaming the columns for the sheet leaves the grid's table
            // unchanged.
            var dt = RowsView.Table.Copy();
            if (dt.Columns.Contains("code"))
                dt.Columns["code"]!.ColumnName = "코드";
            if (dt.Columns.Contains("name"))
                dt.Columns["name"]!.ColumnName = "거래처명";

            using var wb = new XLWorkbook();
            var ws = wb.AddWorksheet(IsPurchase ? "매입부가세" : "매출부가세");
            // Writes the rows with their column names as a header row, inside an Excel table named
            // "T".
            ws.Cell(1, 1).InsertTable(dt, "T", true);
            wb.SaveAs(dlg.FileName);

            MessageBox.Show(
                $"저장되었습니다.\n{dlg.FileName}",
                "Excel", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Excel 저장 실패: {ex.Message}", "오류",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private bool CanExportExcel() => RecordCount > 0;

    [RelayCommand(CanExecute = nameof(CanPrint))]
    private void Print()
    {
        // Saved print settings supply the starting period, sum position and sort for the dialog.
        var settings = VatPrintSettings.Load();

        // MonthHeaders: BaseDate -11 ~ +0
        var monthHeaders = new string[12];
        for (int i = 0; i < 12; i++)
            monthHeaders[i] = BaseDate.AddMonths(i - 11).ToString("yyyy-MM");
        // Indexes 9 to 11 are the last three months, so BaseDate 2024-03 gives "2024-01 ~
        // 2024-03".
        string recent3RangeText = $"{monthHeaders[9]} ~ {monthHeaders[11]}";

        var optionVm = new VatPrintOptionViewModel
        {
            BaseDate = BaseDate,
            IsPurchase = IsPurchase,
            UseGubunFilter = UseGubunFilter,
            Recent3RangeText = recent3RangeText,
            MonthHeaders = monthHeaders,
        };

        foreach (var g in GubunItems) optionVm.GubunItems.Add(g);
        // Keeps the screen's selected group when there is one, otherwise the first group.
        if (optionVm.GubunItems.Count > 0)
            optionVm.SelectedGubun = SelectedGubun ?? optionVm.GubunItems[0];

        // The stored integers are cast straight to the dialog's enums, so their order must match
        // the saved values.
        optionVm.Period = (VatPrintOptionViewModel.PeriodOption)settings.Period;
        optionVm.SumPos = (VatPrintOptionViewModel.SumPosition)settings.SumPos;
        optionVm.Sort = (VatPrintOptionViewModel.SortOrder)settings.Sort;

        var dlg = new VatPrintOptionDialog(optionVm)
        {
            Owner = Application.Current.MainWindow
        };

        var ok = dlg.ShowDialog();
        if (ok != true) return;
        // The document is built only if the dialog returned true and the user chose Print, not
        // just closed it.
        if (dlg.UserResult != VatPrintOptionDialog.Result.Print) return;

        // Empty results are checked after the dialog, so the options can still be set before any
        // search has been run.
        if (RowsView == null || RowsView.Count == 0)
        {
            MessageBox.Show("조회 결과가 없습니다. 먼저 조회(F5)를 실행하세요.",
                "인쇄", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Renders the screen's current rows with the options chosen in the dialog; the title
            // below also uses the dialog's purchase or sale choice.
            var doc = VatPrintRenderer.Render(RowsView, dlg.Vm);
            string suffix = dlg.Vm.IsPurchase ? "매입" : "매출";
            // The Quarter4 period prints all twelve months, so the title says that instead of the
            // three-month range.
            string rangeName = dlg.Vm.Period == VatPrintOptionViewModel.PeriodOption.Quarter4
                ? "4분할 12개월"
                : recent3RangeText;

            new PrintPreviewWindow(doc, $"세금확인 [{rangeName}] ({suffix})", null)
            {
                Owner = Application.Current.MainWindow
            }
            .ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"인쇄 준비 실패: {ex.Message}", "오류",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private bool CanPrint() => true;

    [RelayCommand]
    private void Close()
    {
    }

    // ── 유틸 ─────────────────────────────────────────────────

    private static decimal ToDec(object? v)
        => v is null or DBNull ? 0m : Calriren.CalrirenDec(v);
}

// ── 하단 거래내역 항목 ──

public class VatDetailRow
{
    /// <summary>
    /// One transaction line in the detail grid; Mday keeps the text that came from the query, and
    /// the amounts are turned into numbers by Calriren.CalrirenVal.
    /// </summary>
    public string Mday { get; set; } = "";
    public decimal Gs { get; set; }
    public decimal Vat { get; set; }
    public decimal Tgs { get; set; }
    public decimal Ig { get; set; }
}
