/*
 * Implements a partner picker dialog that shows partner rows in a read-only grid and returns the
 * chosen one through Selected. Control runs from the field combo and the query box (or the
 * category combo in category mode) into SearchAsync, which builds one SQL query and hands it to
 * RunAsync to fill the grid. The window state _field decides which branch SearchAsync takes, and
 * every path that fills the grid selects its first row. FocusGridFirstRow and SetFocusToRow move
 * keyboard focus onto that row, and a weak messenger registration held until Closed re-runs the
 * search after a partner is saved.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Alvolio.ERP.Models;
using Alvolio.ERP.Models.Messages;

namespace Alvolio.ERP.Views.Dialogs;

public partial class GerePickerWindow : Window
{
    /// <summary>
    /// When true, CboField_SelectionChanged returns at once, so setting the field combo from code
    /// neither changes _field nor runs a search.
    /// </summary>
    private bool _suppressFieldChange;
    /// <summary>
    /// Holds the Tag value of the chosen CboField item (0 to 8), and 0 switches SearchAsync to
    /// category mode.
    /// </summary>
    private int _field = 2;  // 2 = 이름 (기본)
    /// <summary>
    /// Set only by Confirm just before the window closes with a true result, so it stays null after
    /// a cancel.
    /// </summary>
    public Row? Selected { get; private set; }

    public GerePickerWindow(string? initialQuery = null)
    {
        InitializeComponent();

        Loaded += async (_, _) =>
        {
            // The index is set under suppression so the field handler does not search before the
            // categories have loaded.
            _suppressFieldChange = true;
            CboField.SelectedIndex = 2;   // 2 = 이름
            _suppressFieldChange = false;
            await LoadCategoriesAsync();

            // Remembered before the search, because only a caller-supplied query moves focus into
            // the grid; otherwise the caret stays in the query box.
            bool hasInitial = !string.IsNullOrWhiteSpace(initialQuery);
            TxtQuery.Text = initialQuery ?? "";
            TxtQuery.Focus();
            await SearchAsync();
            if (hasInitial)
                FocusGridFirstRow();   // 첫 행 하이라이트 유지
        };

        // 거래처 추가·수정 시 목록 갱신
        WeakReferenceMessenger.Default.Register<CustomerSavedMessage>(this, (_, m) =>
        {
            // Runs on the window's dispatcher because the handler touches the grid, and waits for
            // the new result before looking for the saved code.
            Dispatcher.InvokeAsync(async () =>
            {
                await SearchAsync();
                var items = Grid.ItemsSource as System.Collections.Generic.IEnumerable<Row>;
                if (items != null)
                {
                    // If the refreshed result does not contain the saved code, the first row
                    // chosen by RunAsync stays selected.
                    var row = items.FirstOrDefault(x => x.Code == m.Code);
                    if (row != null) { Grid.SelectedItem = row; Grid.ScrollIntoView(row); }
                }
            });
        });

        // Unregisters on close so a closed dialog does not keep searching when later messages
        // arrive.
        Closed += (_, _) => WeakReferenceMessenger.Default.Unregister<CustomerSavedMessage>(this);
    }

    private async System.Threading.Tasks.Task LoadCategoriesAsync()
    {
        var dt = await CalrirenDB.DtAsync(
            "SELECT gcode, gname FROM gegu ORDER BY gcode");
        CboCategory.Items.Clear();
        foreach (DataRow row in dt.Rows)
        {
            // Codes are padded to three digits on load, and Pad3 pads the Tag again before it is
            // used as a query parameter.
            string gcode = Calriren.CalrirenNull(row["gcode"]).Trim().PadLeft(3, '0');
            CboCategory.Items.Add(new ComboBoxItem
            {
                Content = Calriren.CalrirenNull(row["gname"]),
                Tag     = gcode,
            });
        }
    }

    private async void CboCategory_SelectionChanged(object sender,
        SelectionChangedEventArgs e)
    {
        // Clearing and refilling the category items also raises this event, so it is ignored
        // unless category mode is active.
        if (_field != 0) return;
        await SearchAsync();
        FocusGridFirstRow();
    }

    /// <summary>3자리 0패딩 — "+1" → "001"</summary>
    private static string Pad3(string raw)
    {
        raw = (raw ?? "").Trim();
        // Numeric input is reformatted (for example "12" becomes "012"), while non-numeric input
        // is only left-padded ("A" becomes "00A").
        return int.TryParse(raw, out int n) ? n.ToString("000") : raw.PadLeft(3, '0');
    }

    private async System.Threading.Tasks.Task SearchAsync()
    {
        if (_field == 0)
        {
            var item = CboCategory.SelectedItem as ComboBoxItem;
            if (item == null)
            {
                // Clears the grid and shows a prompt instead of a count when no category is
                // chosen.
                Grid.ItemsSource = new System.Collections.Generic.List<Row>();
                TxtHint.Text = "분류를 선택하세요";
                return;
            }
            string gcode = Pad3(Calriren.CalrirenNull(item.Tag));
            string catSql =
                "SELECT code, name, tel, sg, bsaup, bdepo, htel FROM gere " +
                "WHERE gcode = @gcode ORDER BY code";
            await RunAsync(catSql, ("@gcode", gcode));
            return;
        }

        string q = (TxtQuery.Text ?? "").Trim();
        int field = _field;

        // A leading prefix overrides the selected field: "+" for code, "/" for name, "-" for
        // phone. "*" forces name but stays in the query, so "*kim" reaches the name case as a
        // contains match.
        if (q.Length >= 1)
        {
            switch (q[0])
            {
                case '+': field = 1; q = q.Substring(1); break;
                case '/': field = 2; q = q.Substring(1); break;
                case '-': field = 3; q = q.Substring(1); break;
                // The "*" is kept so the name case below can tell contains from starts-with.
                case '*': field = 2; break;
            }
        }

        // 빈 검색어 → 전체 100건
        if (string.IsNullOrEmpty(q) || q == "*")
        {
            // A bare prefix such as "+" is left empty after stripping and also lands here,
            // returning the first 100 rows by name.
            await RunAsync("SELECT code, name, tel, sg, bsaup, bdepo, htel FROM gere ORDER BY name LIMIT 100");
            return;
        }

        string sql;
        // Fields 3 to 8 use this contains pattern, so "-02" matches any phone number containing
        // "02".
        string pattern = $"%{q}%";
        switch (field)
        {
            // Code search shows every code at or above the digits typed, in code order: "+1a5"
            // becomes code >= 15, and input with no digits becomes code >= 0.
            case 1:
                // LIKE 대신 >= 비교 — MySQL이 숫자 컬럼 LIKE '%1%'로 풀스캔하지 않도록
                sql = "SELECT code, name, tel, sg, bsaup, bdepo, htel FROM gere " +
                      $"WHERE code >= {BigIntParse(q)} ORDER BY code LIMIT 200";
                break;
            case 2:
                // Name search matches from the start ("/kim" gives "kim%"), except after "*",
                // where "*kim" gives "%kim%".
                pattern = q.StartsWith("*") ? $"%{q.Substring(1)}%" : $"{q}%";
                sql = "SELECT code, name, tel, sg, bsaup, bdepo, htel FROM gere " +
                      "WHERE name LIKE @q ORDER BY name LIMIT 200";
                break;
            case 3:
                sql = "SELECT code, name, tel, sg, bsaup, bdepo, htel FROM gere " +
                      "WHERE tel   LIKE @q ORDER BY name LIMIT 200";
                break;
            case 4:
                sql = "SELECT code, name, tel, sg, bsaup, bdepo, htel FROM gere " +
                      "WHERE htel  LIKE @q ORDER BY name LIMIT 200";
                break;
            case 5:
                sql = "SELECT code, name, tel, sg, bsaup, bdepo, htel FROM gere " +
                      "WHERE fax   LIKE @q ORDER BY name LIMIT 200";
                break;
            case 6:
                sql = "SELECT code, name, tel, sg, bsaup, bdepo, htel FROM gere " +
                      "WHERE juso  LIKE @q ORDER BY name LIMIT 200";
                break;
            case 7:
                sql = "SELECT code, name, tel, sg, bsaup, bdepo, htel FROM gere " +
                      "WHERE bdepo LIKE @q ORDER BY name LIMIT 200";
                break;
            case 8:
                sql = "SELECT code, name, tel, sg, bsaup, bdepo, htel FROM gere " +
                      "WHERE bigo  LIKE @q ORDER BY name LIMIT 200";
                break;
            default: // 미정의 → name
                // Any unknown Tag value falls back to a starts-with name search.
                pattern = $"{q}%";
                sql = "SELECT code, name, tel, sg, bsaup, bdepo, htel FROM gere " +
                      "WHERE name  LIKE @q ORDER BY name LIMIT 200";
                break;
        }

        await RunAsync(sql, ("@q", pattern));
    }

    private async System.Threading.Tasks.Task RunAsync(string sql, params (string, object)[] args)
    {
        var dt = await CalrirenDB.DtAsync(sql, args);
        var rows = new System.Collections.Generic.List<Row>();
        foreach (DataRow r in dt.Rows)
        {
            rows.Add(new Row
            {
                Code  = Calriren.CalrirenInt(r["code"]),
                Name  = Calriren.CalrirenNull(r["name"]),
                Tel   = Calriren.CalrirenNull(r["tel"]),
                Sg    = Calriren.CalrirenInt(r["sg"]),
                Bsaup = Calriren.CalrirenNull(r["bsaup"]),
                Bdepo = Calriren.CalrirenNull(r["bdepo"]),
                Htel  = Calriren.CalrirenNull(r["htel"]),
            });
        }
        // Replaces the whole item source, so the previous selection is lost and the hint shows the
        // new row count.
        Grid.ItemsSource = rows;
        TxtHint.Text     = $"{rows.Count}건";
        if (rows.Count > 0)
            Grid.SelectedIndex = 0;
    }

    /// <summary>숫자 컬럼 비교용 — 숫자만 골라 long으로.</summary>
    private static long BigIntParse(string s)
        => long.TryParse(new string(s.Where(char.IsDigit).ToArray()), out var n) ? n : 0;

    private async void CboField_SelectionChanged(object sender,
        SelectionChangedEventArgs e)
    {
        if (_suppressFieldChange) return;
        // An item without a numeric Tag falls back to name search.
        _field = CboField.SelectedItem is ComboBoxItem item
              && int.TryParse(item.Tag?.ToString(), out int v) ? v : 2;

        if (_field == 0)
        {
            CboCategory.Visibility  = Visibility.Visible;
            TxtQuery.Visibility     = Visibility.Collapsed;
            BtnSearch.Visibility    = Visibility.Collapsed;
            CboCategory.Focus();
            // With no category chosen yet, this shows the prompt instead of running an empty
            // query.
            if (CboCategory.SelectedItem != null)
                await SearchAsync();
            else
                TxtHint.Text = "분류를 선택하세요";
        }
        else
        {
            CboCategory.Visibility  = Visibility.Collapsed;
            TxtQuery.Visibility     = Visibility.Visible;
            BtnSearch.Visibility    = Visibility.Visible;
            TxtQuery.Focus();
            await SearchAsync();
        }
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    { await SearchAsync(); FocusGridFirstRow(); }

    private async void TxtQuery_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter is marked handled and searches before moving focus, so the caret leaves the box
        // only after the grid has been refilled.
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
    }

    /// <summary>목록 첫 행으로 포커스 이동 (Enter 후 조회 시 활용)</summary>
    private void FocusGridFirstRow()
    {
        // With no rows, focus still moves to the grid so the keyboard leaves the query box.
        if (Grid.Items.Count == 0) { Grid.Focus(); return; }
        Grid.SelectedIndex = 0;
        // Uses the first column, which assumes the grid has at least one column, as the six
        // defined in XAML provide.
        Grid.CurrentCell = new DataGridCellInfo(Grid.Items[0], Grid.Columns[0]);
        Grid.ScrollIntoView(Grid.Items[0]);

        // 행 포커스 — 컨테이너가 준비된 후 실행
        if (Grid.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
        {
            // Deferred to Input priority so the row container exists and the grid's own focus
            // handling has finished first.
            Dispatcher.BeginInvoke(new Action(SetFocusToRow), DispatcherPriority.Input);
        }
        else
        {
            EventHandler? h = null;
            // A one-shot handler that removes itself once containers are generated, so later
            // regenerations do not steal focus again.
            h = (_, __) =>
            {
                if (Grid.ItemContainerGenerator.Status ==
                    System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                {
                    Grid.ItemContainerGenerator.StatusChanged -= h;
                    Dispatcher.BeginInvoke(new Action(SetFocusToRow), DispatcherPriority.Input);
                }
            };
            Grid.ItemContainerGenerator.StatusChanged += h;
        }
    }

    /// <summary>DataGrid 포커스 + 첫 행 focus 획득.
    /// Grid.Focus() 후 Keyboard.Focus(row)가 씹히는 WPF 한계를 우회한다.</summary>
    private void SetFocusToRow()
    {
        Grid.Focus();
        var row = Grid.ItemContainerGenerator.ContainerFromIndex(0) as DataGridRow;
        if (row != null)
        {
            // Rows are made focusable so the focus calls below land on the row, not on a cell or
            // the grid.
            row.Focusable = true;
            // 창의 포커스 범위에서 논리 포커스 지정
            System.Windows.Input.FocusManager.SetFocusedElement(this, row);
            // Logical focus is set first and keyboard focus second, so arrow keys then move from
            // this row.
            row.Focus();                              // logical focus (Selection cue)
            System.Windows.Input.Keyboard.Focus(row); // keyboard focus (Focus cue)
        }
        else
        {
            System.Windows.Input.Keyboard.Focus(Grid); // 폴백: 행 없으면 그리드 자체에
        }
    }

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        Confirm();
    }

    private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled in the preview phase so Enter confirms the selection before the grid's own Enter
        // handling moves to the next row.
        if (e.Key == Key.Enter) { Confirm(); e.Handled = true; }
    }

    /// <summary>전표 등 다른 화면에서 열린 경우 — 자식 창으로 거래처 추가/수정</summary>
    private void Add_Click(object sender, RoutedEventArgs e)
        => Alvolio.ERP.Views.Code.CustomerEditWindow.OpenForAdd(this, App.Host.Services);

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        // A row with a code of zero or less counts as no selection.
        if (Grid.SelectedItem is not Row r || r.Code <= 0)
        {
            System.Windows.MessageBox.Show("수정할 거래처를 먼저 선택하세요.", "알림",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        Alvolio.ERP.Views.Code.CustomerEditWindow.OpenForEdit(this, r.Code, App.Host.Services);
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Confirm();
    private void Cancel_Click(object sender, RoutedEventArgs e)
    { DialogResult = false; Close(); }

    /// <summary>
    /// Shared by double-click, Enter in the grid and the OK button, and only closes the window when
    /// a row is selected.
    /// </summary>
    private void Confirm()
    {
        if (Grid.SelectedItem is Row r)
        {
            // Selected is assigned before DialogResult so the caller can read it as soon as the
            // dialog returns.
            Selected = r;
            DialogResult = true;
            Close();
        }
        else
        {
            System.Windows.MessageBox.Show("거래처를 선택하세요.", "알림",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// The grid shows each row through bindings to these properties, and Code is the key used to
    /// reselect a row after a save and to open the editor.
    /// </summary>
    public class Row
    {
        public long   Code  { get; set; }
        public string Name  { get; set; } = "";
        public string Tel   { get; set; } = "";
        public int    Sg    { get; set; }
        public string Bsaup { get; set; } = "";
        public string Bdepo { get; set; } = "";
        public string Htel  { get; set; } = "";
    }
}
