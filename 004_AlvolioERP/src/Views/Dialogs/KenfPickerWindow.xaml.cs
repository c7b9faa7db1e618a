// 견적서(kenf) 선택 모달 — 검색조건(상호/번호/내역) → 최근 200건 격자 → 선택 행 리턴
// 모달이며 ShowDialog()==true 면 Selected 에 선택 행.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alvolio.ERP.Views.Dialogs;

public partial class KenfPickerWindow : Window
{
    /// <summary>
    /// One grid row per kenf record; the XAML binds only Kday, Cname, GsText and Bigo2, and the
    /// other fields, such as Kcode, travel with the row for the caller to read from Selected.
    /// </summary>
    public class Row   // 격자 컬럼 바인딩
    {
        public long   Kcode { get; set; }
        public string Kday { get; set; } = "";
        public long   Code { get; set; }
        public string Cname { get; set; } = "";
        public decimal Gs { get; set; }       // 대표 금액
        public int    Vx { get; set; }
        public string Bg2 { get; set; } = "";
        public string Bigo2 { get; set; } = "";
        /// <summary>
        /// Blank when the amount is zero, so empty amounts show no "0"; otherwise
        /// thousands-grouped, e.g. 1234567 shows as "1,234,567".
        /// </summary>
        public string GsText => Gs == 0 ? "" : Gs.ToString("#,##0"); }

    /// <summary>
    /// Set only by Confirm, just before DialogResult becomes true, so it stays null after Cancel or
    /// a plain close.
    /// </summary>
    public Row? Selected { get; private set; }

    private readonly long _gcode;   // 기존 거래처(견적). 0=미지정 → 전체.
    /// <summary>
    /// SearchAsync treats any value other than 1 or 2, including -1 for no selection, as a
    /// company-name search.
    /// </summary>
    private int _field;             // CboField.SelectedIndex — 0=상호/1=번호/2=내역
    /// <summary>
    /// Never reset once set, so the _gcode filter applies only to the first search run from Loaded.
    /// </summary>
    private bool _userSearched;     // 사용자가 검색을 직접 누른 뒤엔 거래처 필터 해제(전체 조회)

    public KenfPickerWindow(long gcode = 0)
    {
        InitializeComponent();
        _gcode = gcode;              // gcode>0 이면 처음엔 해당 거래처 견적만
        // Setting the combo to 0 fires CboField_SelectionChanged, so _field is 0 before the first
        // search; focus moves to the grid only when that search returns rows, otherwise it stays
        // in the query box.
        Loaded += async (_, _) =>
        {
            CboField.SelectedIndex = 0;     // 검색조건 초기값 = 상호
            TxtQuery.Focus();
            await SearchAsync();
            if (Grid.Items.Count > 0) FocusGridFirstRow();
        };
    }

    // 검색조건 — ComboBox SelectedIndex 0/1/2(상호·번호·내역)
    private void CboField_SelectionChanged(object sender, SelectionChangedEventArgs e)
    { _field = CboField.SelectedIndex; }

    // 조회 — kenf K LEFT JOIN gere G ON K.code=G.code
    // - 검색어 없으면 최근 200건. gcode>0 이고 사용자 검색 전이면 해당 거래처 견적만.
    // - 1=번호는 K.kcode >= 입력값, 2=내역은 K.bg2 LIKE, 그 외=상호(G.name LIKE). '*'로 시작하면 부분일치.
    private async Task SearchAsync()
    {
        var q = (TxtQuery.Text ?? "").Trim();
        // Prefix match by default, with a leading '*' giving a contains match: "abc" becomes
        // "abc%", "*abc" becomes "%abc%".
        var like = (q.StartsWith("*") ? "%" + q.Substring(1) : q) + "%";
        // "1=1" lets the optional "AND ..." clause be appended without checking whether a
        // condition already exists.
        var where = (!_userSearched && _gcode > 0) ? $"WHERE K.code = {_gcode} " : "WHERE 1=1 ";  // 기존 거래처 + 검색어 AND
        if (!string.IsNullOrEmpty(q))
        {
            // The number search is a lower bound, not equality: entering 1500 lists quotations
            // with kcode 1500 or above in ascending order, so 1500 comes first and the limit cuts
            // the newest; only the name and detail searches use the @q parameter.
            var match = _field == 1 ? $"AND K.kcode >= {Calriren.CalrirenInt(q)} "
                      : _field == 2 ? "AND K.bg2 LIKE @q "
                      : "AND G.name LIKE @q ";  // 상호 = 거래처(gere.name)
            where += match;
        }
        // Descending kcode (ascending in number mode) plus LIMIT 200 keeps 200 matches; the LEFT JOIN keeps
        // quotations that have no matching gere row.
        var dt = await CalrirenDB.DtAsync("SELECT K.kcode, K.kday, K.code, G.name, K.gs, K.vx, K.bg2, K.bigo2 FROM kenf K LEFT JOIN gere G ON K.code = G.code " + where +
            "ORDER BY K.kcode " + (_field == 1 && q.Length > 0 ? "ASC" : "DESC") + " LIMIT 200", ("@q", like));
        var rows = new List<Row>();
        foreach (System.Data.DataRow r in dt.Rows)
            rows.Add(new Row
            {
                Kcode = Calriren.CalrirenInt(r["kcode"]),
                Kday = Calriren.CalrirenNull(r["kday"]),
                Code = Calriren.CalrirenInt(r["code"]),
                Cname = Calriren.CalrirenNull(r["name"]),
                Gs = Calriren.CalrirenDec(r["gs"]),
                Vx = Calriren.CalrirenInt(r["vx"]),
                Bg2 = Calriren.CalrirenNull(r["bg2"]),
                Bigo2 = Calriren.CalrirenNull(r["bigo2"]),
            });
        // A new list replaces the source on every search, the hint shows the count, and the first
        // row is preselected so Enter can confirm at once.
        Grid.ItemsSource = rows;
        TxtHint.Text = $"{rows.Count}건";
        if (rows.Count > 0) Grid.SelectedIndex = 0;
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        _userSearched = true;                    // 거래처 필터 해제 — 전체 조회
        await SearchAsync();
        FocusGridFirstRow();
    }

    private async void TxtQuery_KeyDown(object sender, KeyEventArgs e)
    {
        // Return behaves like the search button, so it also lifts the customer filter; Down moves
        // to the list without searching again.
        if (e.Key == Key.Return) { e.Handled = true; _userSearched = true; await SearchAsync(); FocusGridFirstRow(); }
        else if (e.Key == Key.Down && Grid.Items.Count > 0) { e.Handled = true; FocusGridFirstRow(); }   // 검색→목록
    }

    // 검색/조회 직후 목록으로 포커스(키보드로 바로 Enter=선택) + 첫 행 선택
    // 행 컨테이너가 생성된 뒤 Dispatcher.Input 우선순위로 첫 행에 포커스.
    private void FocusGridFirstRow()
    {
        // With no rows, focus still leaves the query box for the empty grid.
        if (Grid.Items.Count == 0) { Grid.Focus(); return; }
        Grid.SelectedIndex = 0;
        // Uses column 0, which exists because the XAML defines four columns.
        Grid.CurrentCell = new DataGridCellInfo(Grid.Items[0], Grid.Columns[0]);  // 방향키가 바로 동작하는 현재 셀
        Grid.ScrollIntoView(Grid.Items[0]);
        // Row containers may not exist yet right after ItemsSource changes; if they are ready,
        // focus is queued at Input priority, otherwise a one-shot StatusChanged handler waits for
        // generation and then removes itself.
        if (Grid.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            Dispatcher.BeginInvoke(new Action(GridFocusFirstRowAction), System.Windows.Threading.DispatcherPriority.Input);
        else
        {
            EventHandler? h = null;
            h = (_, _) =>
            {
                if (Grid.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                {
                    Grid.ItemContainerGenerator.StatusChanged -= h!;
                    Dispatcher.BeginInvoke(new Action(GridFocusFirstRowAction), System.Windows.Threading.DispatcherPriority.Input);
                }
            };
            Grid.ItemContainerGenerator.StatusChanged += h;
        }
    }

    // 첫 행 컨테이너에 키보드 포커스 — 컨테이너가 없으면 격자 자체에
    private void GridFocusFirstRowAction()
    {
        Grid.Focus();
        // ContainerFromIndex gives no row while row 0 is not realized; focus then falls back to
        // the grid itself.
        if (Grid.ItemContainerGenerator.ContainerFromIndex(0) is DataGridRow row)
        {
            row.Focusable = true;
            // Sets logical focus within the window's focus scope and then keyboard focus, so arrow
            // keys and Enter reach the row.
            FocusManager.SetFocusedElement(this, row);
            row.Focus();
            Keyboard.Focus(row);
            return;
        }
        Keyboard.Focus(Grid);
    }

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Confirm();
    private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Without this, the DataGrid's own Enter handling would move the selection down a row
        // instead of confirming it.
        if (e.Key == Key.Enter) { Confirm(); e.Handled = true; }   // PreviewKeyDown — DataGrid가 Enter 먹기 전 처리
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Confirm();
    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    private void Confirm()
    {
        // With no selected row the dialog stays open; a double-click anywhere on the grid confirms
        // whatever row is selected.
        if (Grid.SelectedItem is not Row r) { MessageBox.Show("견적서를 선택하세요.", "견적서 선택", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        Selected = r;   // ShowDialog()=true → 호출부가 .Selected.Kcode 사용
        DialogResult = true;
        Close();
    }
}
