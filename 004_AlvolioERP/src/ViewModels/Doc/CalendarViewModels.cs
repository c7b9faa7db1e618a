/*
 * Drives a month calendar: LoadMonthAsync queries per-day memo and service counts for one month,
 * builds a six-week grid of CalendarDayViewModel cells and picks a default day. Each cell calls
 * back into CalendarViewModel through SelectCallback, which moves the selection and starts
 * LoadDayDetailAsync to fill DayItems with that day's entries. Both loads filter memos by the
 * current user code from AppState. Both report progress and errors through StatusText instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Doc
{
    /// <summary>달력 날짜 셀 ViewModel</summary>
    public partial class CalendarDayViewModel : ObservableObject
    {
        public DateTime Date { get; set; }
        public int DayNumber { get; set; }
        /// <summary>
        /// Computed from Date, so it always agrees with it, but it raises no change notification of
        /// its own.
        /// </summary>
        public DayOfWeek DayOfWeek => Date.DayOfWeek;

        [ObservableProperty]
        private int _umemoCount;

        [ObservableProperty]
        private int _serCount;

        [ObservableProperty]
        private bool _isToday;

        [ObservableProperty]
        private bool _isSelected;

        [ObservableProperty]
        private bool _isOtherMonth;

        // 서비스/메모 건수 레이블
        public string UmemoLabel => UmemoCount > 0 ? $"메모:{UmemoCount}" : "";
        /// <summary>
        /// Both labels return an empty string when the count is zero, so the cell shows nothing.
        /// Their notifications come from the partial hooks below, because the toolkit only raises
        /// them for the count fields.
        /// </summary>
        public string SerLabel   => SerCount   > 0 ? $"서비스:{SerCount}" : "";

        // 선택 Model 전환용 콜백
        public Action<CalendarDayViewModel>? SelectCallback { get; set; }

        /// <summary>
        /// The generated SelectCommand only forwards this cell to SelectCallback. With no callback
        /// set, selecting does nothing.
        /// </summary>
        [RelayCommand]
        private void Select()
        {
            SelectCallback?.Invoke(this);
        }

        /// <summary>
        /// Without these hooks, a bound label would keep its old text after its count changes.
        /// </summary>
        partial void OnUmemoCountChanged(int value) => OnPropertyChanged(nameof(UmemoLabel));
        partial void OnSerCountChanged(int value)   => OnPropertyChanged(nameof(SerLabel));
    }

    /// <summary>달력 하단 일자별 일정 목록 아이템</summary>
    public class CalendarListItem
    {
        public string SKey { get; set; } = "";       // "<Umemo>,code,no1" 또는 "<Ser>,code,no1"
        public string Title { get; set; } = "";
        public string Body { get; set; } = "";
        public int ColorKind { get; set; }
        public string Kind { get; set; } = "";       // "Umemo" or "Ser"
    }

    /// <summary>달력 전체 화면 ViewModel (일정관리)</summary>
    public partial class CalendarViewModel : ObservableObject
    {
        private readonly TcpClientService _tcp;
        private readonly AppState _appState;
        private int _dayLoadVersion;

        /// <summary>
        /// After a successful load Days holds exactly 42 cells. DayItems holds the list for the
        /// selected day only.
        /// </summary>
        public ObservableCollection<CalendarDayViewModel> Days { get; } = new();
        public ObservableCollection<CalendarListItem> DayItems { get; } = new();

        [ObservableProperty]
        private int _currentYear;

        [ObservableProperty]
        private int _currentMonth;

        [ObservableProperty]
        private string _currentYearMonthLabel = "";

        [ObservableProperty]
        private string _statusText = "준비";

        [ObservableProperty]
        private DateTime? _selectedDate;

        public CalendarViewModel(TcpClientService tcp, AppState appState)
        {
            _tcp = tcp;
            _appState = appState;
        }

        [RelayCommand]
        private Task PrevMonth()
        {
            // Stepping from the first of the month lets AddMonths roll the year, for example
            // January 2025 back to December 2024.
            var m = new DateTime(CurrentYear, CurrentMonth, 1).AddMonths(-1);
            return LoadMonthAsync(m.Year, m.Month);
        }

        [RelayCommand]
        private Task NextMonth()
        {
            var m = new DateTime(CurrentYear, CurrentMonth, 1).AddMonths(1);
            return LoadMonthAsync(m.Year, m.Month);
        }

        /// <summary>
        /// Jumps to the month containing today. LoadMonthAsync then preselects today's cell.
        /// </summary>
        [RelayCommand]
        private Task Today() => LoadMonthAsync(DateTime.Today.Year, DateTime.Today.Month);

        public async Task LoadMonthAsync(int year, int month)
        {
            // These are set before any query. If a query fails, the header shows the requested
            // month while Days still holds the previous grid.
            CurrentYear = year;
            CurrentMonth = month;
            CurrentYearMonthLabel = $"{year}년 {month:00}월";
            StatusText = "조회 중...";

            try
            {
                // 달력 첫 셀 = 1일이 속한 주의 일요일
                var firstOfMonth = new DateTime(year, month, 1);
                // Sunday is 0, so subtracting dow lands on that week's Sunday. If the 1st is a
                // Wednesday (3), the grid starts three days earlier; if the 1st is a Sunday, the
                // grid starts on the 1st.
                int dow = (int)firstOfMonth.DayOfWeek; // 0=일
                var gridStart = firstOfMonth.AddDays(-dow);

                string sDate = $"{year:0000}-{month:00}-01";
                // Last day of the month, for example 2024-02-29 for February 2024. SQL BETWEEN is
                // inclusive, so the whole month is covered.
                string eDate = new DateTime(year, month, DateTime.DaysInMonth(year, month)).ToString("yyyy-MM-dd");

                // 메모 건수 (gu=0 전체 또는 담당자 본인, no1>0)
                long passdam = _appState != null ? Calriren.CalrirenInt(_appState.UserCode) : 0;
                // passdam falls back to 0 without AppState. Memos count when gu is 0 or code
                // matches the user, and only when no1 is above 0. The day list below uses the same
                // filter for dated memos.
                var uDt = await CalrirenDB.DtAsync(
                    "SELECT S.mday, COUNT(*) AS cnt FROM umemo S WHERE S.mday BETWEEN @s AND @e "
                    + "  AND (S.gu=0 OR S.code=@pd) AND S.no1>0 GROUP BY S.mday",
                    ("@s", sDate), ("@e", eDate), ("@pd", passdam));
                // Keyed by the mday value as text. A repeated key overwrites the earlier count.
                var uCounts = new Dictionary<string, int>();
                foreach (DataRow row in uDt.Rows)
                    uCounts[Calriren.CalrirenNull(row["mday"])] = Calriren.CalrirenInt(row["cnt"]);

                // 서비스 건수
                var serDt = await CalrirenDB.DtAsync(
                    "SELECT S.mday, COUNT(*) AS cnt FROM ser S WHERE S.mday BETWEEN @s AND @e GROUP BY S.mday",
                    ("@s", sDate), ("@e", eDate));
                // Unlike the memo counts, service counts are not filtered by user.
                var serCounts = new Dictionary<string, int>();
                foreach (DataRow row in serDt.Rows)
                    serCounts[Calriren.CalrirenNull(row["mday"])] = Calriren.CalrirenInt(row["cnt"]);

                Days.Clear();
                // 42 cells are six weeks. That is enough even for a 31-day month whose 1st is a
                // Saturday (dow 6), whose last day lands at index 36.
                for (int i = 0; i < 42; i++)
                {
                    var d = gridStart.AddDays(i);
                    var key = d.ToString("yyyy-MM-dd");
                    // Days missing from a dictionary get 0. Cells from adjacent months lie outside
                    // the queried range, so their counts are always 0.
                    var vm = new CalendarDayViewModel
                    {
                        Date = d,
                        DayNumber = d.Day,
                        UmemoCount = uCounts.GetValueOrDefault(key, 0),
                        SerCount = serCounts.GetValueOrDefault(key, 0),
                        IsToday = d.Date == DateTime.Today,
                        IsOtherMonth = d.Month != month,
                        SelectCallback = OnCellSelected
                    };
                    Days.Add(vm);
                }

                // Today is preselected only when it falls in the displayed month, since it may
                // appear in an adjacent-month cell. Otherwise day 1 is chosen, which every grid
                // contains.
                var todayCell = Days.FirstOrDefault(d => d.IsToday && d.Date.Month == month);
                if (todayCell != null)
                    OnCellSelected(todayCell);
                else
                {
                    var firstCell = Days.FirstOrDefault(d => d.Date.Month == month && d.Date.Day == 1);
                    if (firstCell != null) OnCellSelected(firstCell);
                }

                StatusText = $"{year}년 {month}월";
            }
            catch (Exception ex)
            {
                StatusText = "조회 오류: " + ex.Message;
            }
        }

        private void OnCellSelected(CalendarDayViewModel cell)
        {
            // Clearing every flag first keeps exactly one cell selected.
            foreach (var d in Days) d.IsSelected = false;
            cell.IsSelected = true;
            SelectedDate = cell.Date;
            // The task is not awaited, so selection returns at once. LoadDayDetailAsync catches
            // its own exceptions into StatusText.
            _ = LoadDayDetailAsync(cell.Date);
        }

        public async Task LoadDayDetailAsync(DateTime date)
        {
            string sDate = date.ToString("yyyy-MM-dd");
            int version = ++_dayLoadVersion;
            long passdam = _appState != null ? Calriren.CalrirenInt(_appState.UserCode) : 0;
            // Cleared before querying. On failure the list keeps whatever rows were added before
            // the error.
            DayItems.Clear();

            try
            {
                // code=0 전체 메모
                var zeroDt = await CalrirenDB.DtAsync(
                    "SELECT no1,gu,jek,txt FROM umemo WHERE code=0 AND no1=0");
                if (version != _dayLoadVersion) return;
                // These rows match only code 0 and no1 0, not the date, so they appear on every
                // selected day with SKey "<Umemo>,0,0".
                foreach (DataRow row in zeroDt.Rows)
                    DayItems.Add(new CalendarListItem { SKey = $"<Umemo>,0,{Calriren.CalrirenInt(row["no1"])}", Title = Calriren.CalrirenNull(row["jek"]), Body = Calriren.CalrirenNull(row["txt"]), ColorKind = 3, Kind = "Umemo" });

                // 본인 고정 메모
                var myDt = await CalrirenDB.DtAsync(
                    "SELECT no1,gu,jek,txt FROM umemo WHERE code=@c AND no1=0",
                    ("@c", passdam));
                if (version != _dayLoadVersion) return;
                // This list is built in a fixed order: shared rows, the user's no1 0 rows, dated
                // memos by u_tm, then services by gu.
                foreach (DataRow row in myDt.Rows)
                    DayItems.Add(new CalendarListItem { SKey = $"<Umemo>,{passdam},{Calriren.CalrirenInt(row["no1"])}", Title = Calriren.CalrirenNull(row["jek"]), Body = Calriren.CalrirenNull(row["txt"]), ColorKind = 5, Kind = "Umemo" });

                // 당일 메모 (담당자 표시)
                var uDt = await CalrirenDB.DtAsync(
                    "SELECT S.code,S.no1,S.gu,S.jek,S.txt, U.name AS dname FROM umemo S "
                    + "LEFT JOIN rbac_users U ON U.user_code=S.code WHERE S.mday=@d "
                    + "AND (S.gu=0 OR S.code=@pd) AND S.no1>0 ORDER BY S.u_tm",
                    ("@d", sDate), ("@pd", passdam));
                if (version != _dayLoadVersion) return;
                foreach (DataRow row in uDt.Rows)
                {
                    // A gu of 1 gets ColorKind 5 and any other value gets 2. The bracketed writer
                    // name is added only when the join finds one, giving "[dname] jek".
                    int gu = Calriren.CalrirenInt(row["gu"]);
                    string dname = Calriren.CalrirenNull(row["dname"]);
                    string title = (dname.Length > 0 ? "[" + dname + "] " : "") + Calriren.CalrirenNull(row["jek"]);
                    DayItems.Add(new CalendarListItem
                    {
                        SKey = $"<Umemo>,{Calriren.CalrirenInt(row["code"])},{Calriren.CalrirenInt(row["no1"])}",
                        Title = title,
                        Body = Calriren.CalrirenNull(row["txt"]),
                        ColorKind = gu == 1 ? 5 : 2,
                        Kind = "Umemo"
                    });
                }

                // 당일 서비스
                var serDt = await CalrirenDB.DtAsync(
                    "SELECT S.code,S.no1,S.gu,S.jek,S.txt, D.dname AS dname, G.name AS gname "
                    + "FROM ser S LEFT JOIN dam D ON D.dam=S.dam LEFT JOIN gere G ON G.code=S.code "
                    + "WHERE S.mday=@d ORDER BY S.gu",
                    ("@d", sDate));
                if (version != _dayLoadVersion) return;
                foreach (DataRow row in serDt.Rows)
                {
                    // Service rows get ColorKind 1 for gu 1 and 4 otherwise. The bracketed client
                    // name from the gere join is prefixed only when it is non-empty.
                    int gu = Calriren.CalrirenInt(row["gu"]);
                    string gname = Calriren.CalrirenNull(row["gname"]);
                    string title = (gname.Length > 0 ? "[" + gname + "] " : "") + Calriren.CalrirenNull(row["jek"]);
                    DayItems.Add(new CalendarListItem
                    {
                        SKey = $"<Ser>,{Calriren.CalrirenInt(row["code"])},{Calriren.CalrirenInt(row["no1"])}",
                        Title = title,
                        Body = Calriren.CalrirenNull(row["txt"]),
                        ColorKind = gu == 1 ? 1 : 4,
                        Kind = "Ser"
                    });
                }
            }
            catch (Exception ex)
            {
                // This replaces the month status set by LoadMonthAsync, so a day-level failure
                // stays visible until the next load.
                StatusText = "일정 조회 오류: " + ex.Message;
            }
        }
    }
}
