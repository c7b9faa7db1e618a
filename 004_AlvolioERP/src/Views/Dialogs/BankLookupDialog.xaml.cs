/*
 * Searches the bank table by name or code prefix, shows the matches in a read-only grid and
 * returns the row the user accepts. ShowAsync fills the grid with the initial query and then shows
 * the window modally. The Loaded handler runs the search again and moves keyboard focus into the
 * grid. Enter, double-click and OK all go through Confirm, which sets Selected before closing with
 * a true result; F12 and Cancel close with false, so the caller gets null. A search with exactly
 * one match accepts that row without user input.
 */
using Alvolio.ERP.Infrastructure;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alvolio.ERP.Views.Dialogs;

public partial class BankLookupDialog : Window
{
    /// <summary>선택된 은행 행 — OK 눌러 DialogResult=true로 닫힐 때 값 설정됨</summary>
    public Row? Selected { get; private set; }

    /// <summary>
    /// Loaded fires once the window is on screen, so the second search and the grid focus happen on
    /// the visible dialog.
    /// </summary>
    public BankLookupDialog()
    {
        InitializeComponent();

        // 창 로드 완료 후 포커스 설정 + 검색
        Loaded += async (_, _) =>
        {
            TxtQuery.Focus();
            await SearchAsync();
            // 검색 결과 있으면 1건 선택 + 데이터 첫 행에 셀 포커스 (방향키 즉시 가능)
            if (Grid.Items.Count > 0)
                FocusGridFirstRow();
        };
    }

    /// <summary>
    /// Returns null both on cancel and when another instance is already open; that existing window
    /// is only brought forward.
    /// </summary>
    public static async Task<Row?> ShowAsync(Window? owner, string initialQuery = "")
    {
        // 이미 열려 있으면 기존 창 활성화 (Activate)
        var existing = Application.Current.Windows.OfType<BankLookupDialog>().FirstOrDefault();
        if (existing != null) { existing.Activate(); return null; }

        var dlg = new BankLookupDialog { Owner = owner };
        dlg.TxtQuery.Text = initialQuery;

        // Runs before ShowDialog so the grid already holds the results for initialQuery.
        await dlg.SearchAsync();
        // Closed unshown: a created window stays in Application.Windows, where the check above looks.
        if (dlg.Selected != null) { dlg.Close(); return dlg.Selected; }
        return dlg.ShowDialog() == true ? dlg.Selected : null;
    }

    private async Task SearchAsync()
    {
        // Null text becomes empty and spaces are trimmed, so a query of only spaces lists every
        // bank.
        var q = (TxtQuery.Text ?? "").Trim();
        // 빈 검색어 = 전체 목록

        string sql;
        (string, object)[] args = Array.Empty<(string, object)>();
        if (string.IsNullOrEmpty(q))
        {
            sql = "SELECT bcode, bname, bhan FROM bank ORDER BY bcode";
        }
        else
        {
            // 은행명·은행코드 시작 일치 검색
            args = new (string, object)[] { ("@q", q + "%") };
            // The pattern is the query plus a trailing %, so both columns match only from their
            // start: "국" becomes "국%" and finds names beginning with 국, not names that merely
            // contain it.
            sql = "SELECT bcode, bname, bhan FROM bank " +
                  "WHERE bname LIKE @q OR bcode LIKE @q " +
                  "ORDER BY bcode";
        }

        try
        {
            // A failure in the query or in the row conversions goes to the catch below, and the
            // grid keeps its previous items.
            var dt = await CalrirenDB.DtAsync(sql, args);
            var list = new System.Collections.Generic.List<Row>();
            foreach (DataRow r in dt.Rows)
                list.Add(new Row
                {
                    BCode = Calriren.CalrirenInt(r["bcode"]),
                    Bname = Calriren.CalrirenNull(r["bname"]),
                    // bhan 컬럼이 없으면 0
                    Bhan  = r.Table.Columns.Contains("bhan") ? Calriren.CalrirenDec(r["bhan"]) : 0m
                });

            Grid.ItemsSource = list;
            TxtHint.Text = $"{list.Count}건";

            // 결과 있으면 첫 행 자동 선택 → Enter 로 바로 채택 가능
            if (list.Count > 0)
                Grid.SelectedIndex = 0;

            // 정확히 1건이면 즉시 선택 후 닫기
            if (list.Count == 1)
            {
                Selected = list[0];
                if (IsVisible)
                {
                    DialogResult = true;
                    Close();
                }
            }
        }
        catch (Exception ex)
        {
            TxtHint.Text = "오류: " + ex.Message;
        }
    }

    /// <summary>
    /// The await finishes loading the new list before FocusGridFirstRow selects the first row.
    /// </summary>
    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        await SearchAsync();
        FocusGridFirstRow();
    }

    /// <summary>TxtQuery 키 — 엔터=검색 후 그리드 포커스 / 방향↓=그리드 이동 / F12=닫기</summary>
    private async void TxtQuery_KeyDown(object sender, KeyEventArgs e)
    {
        // Handled is set before the await so the text box does not also process Enter.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await SearchAsync();
            FocusGridFirstRow();
        }
        else if (e.Key == Key.Down && Grid.Items.Count > 0)
        {
            e.Handled = true;
            FocusGridFirstRow();
        }
        else if (e.Key == Key.F12)
        {
            e.Handled = true;
            DialogResult = false;
            Close();
        }
    }

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        Confirm();
    }

    /// <summary>그리드 키 — 엔터=채택 / F12=닫기</summary>
    private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown tunnels before the DataGrid's own key handling, so Enter accepts the
        // highlighted row before the grid's Enter navigation can move the selection.
        if (e.Key == Key.Enter)
        {
            Confirm();
            e.Handled = true;
        }
        else if (e.Key == Key.F12)
        {
            e.Handled = true;
            DialogResult = false;
            Close();
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Confirm();

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// With nothing selected, a notice appears and the dialog stays open with Selected unchanged.
    /// </summary>
    private void Confirm()
    {
        if (Grid.SelectedItem is Row r)
        {
            Selected = r;
            DialogResult = true;
            Close();
        }
        else
        {
            MessageBox.Show("은행을 선택하세요.", "알림",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>첫 행 선택 + 행 컨테이너에 키보드 포커스 직접 부여</summary>
    private void FocusGridFirstRow()
    {
        // With an empty grid there is no row to select, so only the grid takes focus.
        if (Grid.Items.Count == 0)
        {
            Grid.Focus();
            return;
        }
        Grid.SelectedIndex = 0;
        // 셀 포커스도 첫 셀로 명시 이동 — 방향키 즉시 동작
        Grid.CurrentCell = new DataGridCellInfo(Grid.Items[0], Grid.Columns[0]);
        Grid.ScrollIntoView(Grid.Items[0]);
        // Row containers exist only after layout, so focusing the row is queued at Input priority;
        // if row 0 still has no container, only the grid gets focus.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            Grid.Focus();
            if (Grid.ItemContainerGenerator.ContainerFromIndex(0) is DataGridRow row)
            {
                row.Focusable = true;
                Keyboard.Focus(row);
            }
        }), System.Windows.Threading.DispatcherPriority.Input);
        // 입력 종료(Enter·F12)는 PreviewKeyDown 으로 가로채서 처리
    }

    // ─── 행 모델 ──────────────────────────────────────────────────────────────

    public class Row
    {
        /// <summary>
        /// Filled in SearchAsync from bcode, bname and bhan; Bname starts as empty rather than
        /// null.
        /// </summary>
        public int     BCode { get; set; }
        public string  Bname { get; set; } = "";
        public decimal Bhan  { get; set; }
    }
}
