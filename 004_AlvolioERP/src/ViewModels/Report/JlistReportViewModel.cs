/*
 * Lists journal vouchers dated between StartDate and EndDate, inclusive, and turns them into
 * display rows for a report grid. SearchAsync builds the SQL from the current dates and runs it
 * inside a cancellable busy dialog. It passes the raw table to BuildDisplayRows, which labels and
 * formats each row, then publishes the result through RowsView, RecordCount and StatusText.
 * Searching is allowed only when CanPrint holds.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP;
using Alvolio.ERP.Services;
using Alvolio.ERP.Views.Dialogs;

namespace Alvolio.ERP.ViewModels.Report;

public partial class JlistReportViewModel : ObservableObject
{
    private readonly PermissionService _perm;

    /// <summary>
    /// The default range runs from the first day of the current month through today.
    /// </summary>
    [ObservableProperty] private DateTime _startDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _endDate   = DateTime.Today;
    [ObservableProperty] private DataView _rowsView;
    [ObservableProperty] private string _statusText = "대기중";
    [ObservableProperty] private int _recordCount;

    public string ReportTitle => "전표 LIST";
    /// <summary>
    /// With no PermissionService supplied, printing and searching are always allowed.
    /// </summary>
    public bool CanPrint => _perm?.Has("회계인쇄.조회") ?? true;

    public JlistReportViewModel(PermissionService perm = null)
    {
        _perm = perm;
    }

    private string BuildQuery()
    {
        // Only the date part is kept, so BETWEEN includes every voucher on both the start day and
        // the end day.
        string sdStr = StartDate.ToString("yyyy-MM-dd");
        string edStr = EndDate.ToString("yyyy-MM-dd");
        // jepo LEFT JOIN jeak (code,id) LEFT JOIN acco (code) LEFT JOIN gere
        return
            "SELECT J.jdate, J.code, J.id, J.gu, J.gu1, J.no1, J.no2, J.ig, J.tg, J.gucode, " +
            "IFNULL(B.jname,'') AS jname, IFNULL(J.jname,'') AS kname, " +
            "IFNULL(A.name1,'') AS aname, IFNULL(G.name,'') AS gname " +
            "FROM jepo J " +
            "LEFT JOIN jeak B ON J.code=B.code AND J.id=B.id " +
            "LEFT JOIN acco A ON J.code=A.code " +
            "LEFT JOIN gere G ON J.gucode=G.code" +
            $" WHERE (J.jdate BETWEEN '{sdStr}' AND '{edStr}')" +
            " ORDER BY J.jdate, J.gu, J.no1, J.no2";
    }

    /// <summary>
    /// The command calls this to enable or disable Search, and CanPrint is re-evaluated on each
    /// call.
    /// </summary>
    private bool CanSearch() => CanPrint;

    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync()
    {
        try
        {
            StatusText = "조회중...";
            string sql = BuildQuery();
            // A null result is treated as a cancelled dialog; the grid and count then keep their
            // previous values.
            DataTable dt = await CalrirenBusyDialog.RunAsync(
                Application.Current.MainWindow, "전표LIST 조회중...",
                async (progress, subProgress, ct) =>
                {
                    subProgress.Report("전표 조회...");
                    progress.Report(10);
                    DataTable result = await CalrirenDB.DtAsync(sql, ct);
                    progress.Report(100);
                    subProgress.Report("완료");
                    return result;
                });
            if (dt == null)
            {
                StatusText = "취소됨";
                return;
            }

            DataTable disp = BuildDisplayRows(dt);
            RowsView = disp.DefaultView;
            // Counts source rows, which equals the display row count because each voucher yields
            // exactly one row.
            RecordCount = dt.Rows.Count;
            StatusText = dt.Rows.Count == 0
                ? $"조회완료 — 결과 없음 · {StartDate:yyyy-MM-dd} ~ {EndDate:yyyy-MM-dd}"
                : $"조회완료 — {dt.Rows.Count}건 · {StartDate:yyyy-MM-dd} ~ {EndDate:yyyy-MM-dd}";
        }
        catch (Exception ex)
        {
            // Query and row-building errors are caught here, so a failed search never leaves the
            // status at the in-progress text.
            StatusText = "조회 실패: " + ex.Message;
            MessageBox.Show("전표LIST 조회 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private DataTable BuildDisplayRows(DataTable src)
    {
        DataTable outT = new DataTable();
        outT.Columns.Add("Seq", typeof(int));
        outT.Columns.Add("Jdate", typeof(string));
        outT.Columns.Add("Jtype", typeof(string));
        outT.Columns.Add("Aname", typeof(string));
        outT.Columns.Add("Gname", typeof(string));
        outT.Columns.Add("Jeok", typeof(string));
        // Typed as object so a zero amount can be stored as DBNull and show blank.
        outT.Columns.Add("Tg", typeof(object));
        outT.Columns.Add("Ig", typeof(object));
        // Every row gets false here, so this method never produces subtotal rows.
        outT.Columns.Add("IsSubtotal", typeof(bool));

        int seq = 0;
        for (int r = 0; r < src.Rows.Count; r++)
        {
            DataRow R = src.Rows[r];
            string gu     = Calriren.CalrirenNull(R["gu"]);
            string gu1    = Calriren.CalrirenNull(R["gu1"]);
            string idVal  = Calriren.CalrirenNull(R["id"]);
            string jname  = Calriren.CalrirenNull(R["jname"]);
            string kname  = Calriren.CalrirenNull(R["kname"]);
            string aname  = Calriren.CalrirenNull(R["aname"]);
            string gname  = Calriren.CalrirenNull(R["gname"]);
            string jDate  = Calriren.CalrirenNull(R["jdate"]);
            decimal tg     = Calriren.CalrirenVal(Calriren.CalrirenNull(R["tg"]));
            decimal ig     = Calriren.CalrirenVal(Calriren.CalrirenNull(R["ig"]));

            string jtypeStr;
            // If gu1 is "0", a zero tg means deposit (입금), otherwise withdrawal (출금); for example
            // gu1 "1" with gu "0" gives credit (대변), and any other gu gives debit (차변).
            if (gu1 == "0") jtypeStr = (tg == 0m) ? "입금" : "출금";
            else            jtypeStr = (gu == "0") ? "대변" : "차변";

            string gname2;
            // When gu is "1" or "2", the joined gere name is shown; for any other gu, the raw id
            // value is shown instead.
            if (gu == "1" || gu == "2") gname2 = gname;
            else                        gname2 = idVal;

            string jeok;
            // A jeak jname wins. Otherwise, for gu "1" or "2", kname and the gere name are joined
            // and trimmed, so an empty kname leaves just the name.
            if (jname != "")
                jeok = jname;
            else if (gu == "1" || gu == "2")
                jeok = (kname + " " + gname).Trim();
            else
                jeok = kname;

            // Numbering starts at 1 and follows the query's date, gu, no1, no2 order.
            seq++;
            DataRow o = outT.NewRow();
            o["Seq"]       = seq;
            o["Jdate"]     = jDate;
            o["Jtype"]     = jtypeStr;
            o["Aname"]     = aname;
            o["Gname"]     = gname2;
            o["Jeok"]      = jeok;
            // A zero amount becomes DBNull, for example tg 0 with ig 5000 shows only the ig
            // column.
            o["Tg"]        = (tg == 0m) ? (object)DBNull.Value : tg;
            o["Ig"]        = (ig == 0m) ? (object)DBNull.Value : ig;
            o["IsSubtotal"] = false;
            outT.Rows.Add(o);
        }
        return outT;
    }
}
