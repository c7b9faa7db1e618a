/*
 * Backs the service-visit search screen and its embedded editor. LoadAsync fills the category and
 * staff pick lists, initialises the editor, then runs a first search. SearchAsync builds one SQL
 * query over service records left-joined to customer, staff and category tables, applies whichever
 * filters are active, and refills Rows. Picking a row loads it into the editor unless
 * SuppressSelectionLoad is set, and when the editor raises CloseRequested the list is searched
 * again. ExportExcel writes the current Rows, not a fresh query, to an xlsx table.
 */
using System.Collections.ObjectModel;
using Alvolio.ERP;
using System.Data;
using System.Text;
using System.Windows;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace Alvolio.ERP.ViewModels.Doc
{
    // ── 목록 행 모델 ───────────────────────────────────────────────────
    public class VserRow
    {
        public int    code      { get; set; }
        public int    no1       { get; set; }
        public string mday      { get; set; } = "";
        public int    gu        { get; set; }
        /// <summary>
        /// Shows the marker only when gu is exactly 1, which is the same value the open-only filter
        /// matches.
        /// </summary>
        public string GuLabel  => gu == 1 ? "●" : "";
        public string gere_name { get; set; } = "";
        public string jek       { get; set; } = "";
        public string svname    { get; set; } = "";
        public string svtel     { get; set; } = "";
        public string dname     { get; set; } = "";   // 담당자 이름
        public string segu_name { get; set; } = "";   // 유지보수 구분명
        public string txt       { get; set; } = "";
        public string u_tm      { get; set; } = "";
    }

    // ── 보수구분 아이템 ────────────────────────────────────────────────
    public class SeguItem
    {
        public string GCode { get; set; } = "";
        public string GName { get; set; } = "";
        /// <summary>
        /// For example, GCode "01" with GName "A" displays as "01 : A".
        /// </summary>
        public string Display => $"{GCode} : {GName}";
    }

    // ── 담당자 아이템 ──────────────────────────────────────────────────
    public class DamItem
    {
        public int    Dam   { get; set; }
        public string DName { get; set; } = "";
        /// <summary>
        /// Pads to three digits, so Dam 7 displays as "007 : name", the same text form the staff
        /// filter in SearchAsync compares against.
        /// </summary>
        public string Display => $"{Dam:000} : {DName}";
    }

    // ── 조회 ViewModel ─────────────────────────────────────────────────
    public partial class VserSearchViewModel : ObservableObject
    {
        public VserEditorViewModel Editor { get; }

        /// <summary>
        /// Completed only once, by LoadAsync; TrySetResult keeps a second LoadAsync call from
        /// throwing.
        /// </summary>
        private readonly TaskCompletionSource _readyTcs = new();
        /// <summary>초기 로드(LoadAsync) 완료 시 완료되는 작업.</summary>
        public Task ReadyTask => _readyTcs.Task;

        /// <summary>
        /// While true, setting SelectedRow does not load the editor, so code can move the selection
        /// without triggering a record load.
        /// </summary>
        internal bool SuppressSelectionLoad { get; set; } = false;

        /// <summary>
        /// Derived from Rows and raises no change notice of its own; SearchAsync raises it by hand
        /// in its finally block.
        /// </summary>
        public int RecordCount => Rows.Count;

        // ── 필터 ──────────────────────────────────────────────────────
        [ObservableProperty] private DateTime _startDate;
        [ObservableProperty] private DateTime _endDate;
        [ObservableProperty] private string _keyword = "";
        [ObservableProperty] private bool _useSeguFilter;
        [ObservableProperty] private SeguItem? _selectedSegu;
        [ObservableProperty] private bool _useDamFilter;
        [ObservableProperty] private DamItem? _selectedDam;
        [ObservableProperty] private bool _showOpenOnly;
        [ObservableProperty] private string _statusText = "대기중";

        // ── 보기 옵션 ─────────────────────────────────────────────────
        [ObservableProperty] private bool _showDetail = true;

        // ── 목록 ──────────────────────────────────────────────────────
        [ObservableProperty] private VserRow? _selectedRow;

        partial void OnSelectedRowChanged(VserRow? value)
        {
            // A cleared selection leaves whatever the editor already holds.
            if (value == null) return;
            if (SuppressSelectionLoad) return;
            Editor.LoadAsync(value.code, value.no1);
        }

        public ObservableCollection<SeguItem> SeguItems { get; } = new();
        public ObservableCollection<DamItem> DamItems { get; } = new();
        public ObservableCollection<VserRow> Rows { get; } = new();

        public VserSearchViewModel(VserEditorViewModel editor)
        {
            Editor = editor;
            Editor.IsEmbeddedEditor = true;
            // The editor is marked as embedded, and each close request starts a refresh search
            // without awaiting it.
            Editor.CloseRequested += () => _ = SearchAsync();  // 목록 새로고침

            var today = DateTime.Today;
            DateTime firstDay = new(today.Year, today.Month, 1);
            // For a day in March, firstDay is March 1, StartDate becomes April 1 of the previous
            // year and EndDate March 31, so the default range spans twelve whole months including
            // the current one.
            StartDate = firstDay.AddYears(-1).AddMonths(1);   // 1년1개월 전 월초
            EndDate   = firstDay.AddMonths(1).AddDays(-1);    // 이번 달 말
        }

        /// <summary>창 열을 때 초기화 + 자동 조회</summary>
        public async Task LoadAsync()
        {
            try
            {
                // Pick lists load before the first search so the filter combos are filled. The
                // finally block completes ReadyTask even if a step throws, so anything awaiting it
                // is released while the exception still reaches the caller.
                await LoadSeguAsync();
                await LoadDamAsync();
                await Editor.InitAsync();
                await SearchAsync();
            }
            finally
            {
                _readyTcs.TrySetResult();
            }
        }

        private async Task LoadSeguAsync()
        {
            SeguItems.Clear();
            // Any database failure is swallowed, leaving the list empty or only partly filled.
            try
            {
                var dt = await CalrirenDB.DtAsync("SELECT * FROM segu ORDER BY gcode", []);
                foreach (DataRow r in dt.Rows)
                    SeguItems.Add(new SeguItem
                    {
                        GCode = r["gcode"]?.ToString() ?? "",
                        GName = r["gname"]?.ToString() ?? "",
                    });
            }
            catch { }
        }

        private async Task LoadDamAsync()
        {
            DamItems.Clear();
            try
            {
                var dt = await CalrirenDB.DtAsync("SELECT * FROM dam ORDER BY dam", []);
                foreach (DataRow r in dt.Rows)
                    DamItems.Add(new DamItem
                    {
                        Dam   = r["dam"] == DBNull.Value ? 0 : Convert.ToInt32(r["dam"]),
                        DName = r["dname"]?.ToString() ?? "",
                    });
            }
            catch { }
        }

        [RelayCommand]
        public async Task SearchAsync()
        {
            try
            {
                StatusText = "조회 중...";

                var sb = new StringBuilder();
                var prms = new List<(string, object)>();
                // The query selects the columns under the aliases that the row mapping below reads
                // by name.
                sb.Append("SELECT S.code, S.no1, S.mday, S.gu, A.name AS gere_name, ");
                sb.Append("S.jek, S.svname, S.svtel, D.dname, G.gname AS segu_name, S.txt, S.u_tm ");
                // The left joins keep service rows that have no matching customer, staff or
                // category; those names come back as DBNull, which ToString turns into an empty
                // string.
                sb.Append("FROM ((ser S LEFT JOIN gere A ON S.code = A.code) ");
                sb.Append("LEFT JOIN dam D ON S.dam = D.dam) ");
                sb.Append("LEFT JOIN segu G ON S.gcode = G.gcode ");
                // Both dates are written as yyyy-MM-dd, and BETWEEN includes both ends.
                sb.Append($"WHERE S.mday BETWEEN '{StartDate:yyyy-MM-dd}' AND '{EndDate:yyyy-MM-dd}'");

                if (!string.IsNullOrWhiteSpace(Keyword))
                {
                    // The trimmed keyword is wrapped in % signs for a substring match, and the
                    // single @kw parameter is reused across all five columns.
                    var kw = Keyword.Trim();
                    sb.Append(" AND (S.jek LIKE @kw OR S.txt LIKE @kw OR A.name LIKE @kw OR S.svname LIKE @kw OR S.svtel LIKE @kw)");
                    prms.Add(("@kw", $"%{kw}%"));
                }
                // A filter applies only when its checkbox is on and an item is selected; a checked
                // box with no selection adds no condition.
                if (UseSeguFilter && SelectedSegu != null)
                {
                    sb.Append(" AND S.gcode = @gcode");
                    prms.Add(("@gcode", SelectedSegu.GCode));
                }
                if (UseDamFilter && SelectedDam != null)
                    sb.Append($" AND S.dam = '{SelectedDam.Dam:000}'");
                if (ShowOpenOnly)
                    sb.Append(" AND S.gu = 1");

                // Newest visit date first; rows on the same date are ordered by no1, highest
                // first.
                sb.Append(" ORDER BY S.mday DESC, S.no1 DESC");

                DataTable dt = await CalrirenDB.DtAsync(sb.ToString(), prms.ToArray());

                // Rows is cleared only after the query has returned, so a failed search leaves the
                // previous list on screen.
                Rows.Clear();
                foreach (DataRow r in dt.Rows)
                {
                    Rows.Add(new VserRow
                    {
                        code       = r["code"]      == DBNull.Value ? 0 : Convert.ToInt32(r["code"]),
                        no1        = r["no1"]       == DBNull.Value ? 0 : Convert.ToInt32(r["no1"]),
                        mday       = r["mday"]?.ToString() ?? "",
                        gu         = r["gu"] == DBNull.Value ? 0 : Convert.ToInt32(r["gu"]),
                        gere_name  = r["gere_name"]?.ToString() ?? "",
                        jek        = r["jek"]?.ToString() ?? "",
                        svname     = r["svname"]?.ToString() ?? "",
                        svtel      = r["svtel"]?.ToString() ?? "",
                        dname      = r["dname"]?.ToString() ?? "",
                        segu_name  = r["segu_name"]?.ToString() ?? "",
                        txt        = r["txt"]?.ToString() ?? "",
                        u_tm       = r["u_tm"]?.ToString() ?? "",
                    });
                }

                // N0 adds thousands separators, for example 1234 becomes 1,234.
                StatusText = $"{RecordCount:N0}건 조회됨";
            }
            catch (Exception ex)
            {
                StatusText = "오류: " + ex.Message;
                MessageBox.Show("조회 오류: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success and on failure, because changes to Rows neither refresh
                // RecordCount nor re-check whether export is enabled.
                OnPropertyChanged(nameof(RecordCount));
                ExportExcelCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Export is enabled only while at least one row is listed.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExportExcel))]
        private void ExportExcel()
        {
            var dlg = new SaveFileDialog
            {
                Filter   = "Excel 통합 문서 (*.xlsx)|*.xlsx",
                FileName = $"서비스조회_{StartDate:yyyyMMdd}_{EndDate:yyyyMMdd}.xlsx",
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                // The column order here must match the value order passed to Rows.Add below, which
                // is matched by position.
                var dt = new DataTable("서비스조회");
                dt.Columns.Add("코드",      typeof(int));
                dt.Columns.Add("순서",      typeof(int));
                dt.Columns.Add("처리일자");
                dt.Columns.Add("체크",      typeof(int));
                dt.Columns.Add("거래처명");
                dt.Columns.Add("적요내용");
                dt.Columns.Add("고객명");
                dt.Columns.Add("고객전화");
                dt.Columns.Add("담당자");
                dt.Columns.Add("구분");
                dt.Columns.Add("메모내용");
                dt.Columns.Add("수정일자");

                foreach (var row in Rows)
                    dt.Rows.Add(row.code, row.no1, row.mday, row.gu, row.gere_name,
                                row.jek, row.svname, row.svtel, row.dname,
                                row.segu_name, row.txt, row.u_tm);

                using var wb = new XLWorkbook();
                var ws = wb.AddWorksheet("서비스조회");
                // The true argument writes column headers, and the data is inserted at A1 as an
                // Excel table named "T".
                ws.Cell(1, 1).InsertTable(dt, "T", true);
                wb.SaveAs(dlg.FileName);

                MessageBox.Show($"저장되었습니다.\n{dlg.FileName}", "Excel", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Excel 저장 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private bool CanExportExcel() => RecordCount > 0;

    }
}
