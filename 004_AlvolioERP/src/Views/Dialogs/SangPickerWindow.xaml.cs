/*
 * Shows a modal product picker that queries the sang table by a chosen search mode and query text,
 * fills a grid with the results, and hands the pick back through Selected and SelectedList. On
 * load it fills the category combo, sets the mode to index 2 and runs a first search. A search
 * rebuilds every grid row from a DataTable; when a customer code is given it also joins ggss, so
 * each row gets a display price and label. Mode and category changes, Enter, the search button and
 * ProductSavedMessage all rerun SearchAsync, after which focus moves into the first grid row once
 * its container exists.
 */
using System.Data;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.Models;
using Alvolio.ERP.Models.Messages;
using Alvolio.ERP.Views.Code;

namespace Alvolio.ERP.Views.Dialogs;

/// <summary>
/// Product picker dialog.
/// The first row is selected automatically after every search.
/// </summary>
public partial class SangPickerWindow : System.Windows.Window
{
    /// <summary>
    /// Set by Confirm to the first entry of SelectedList; stays null when the dialog is cancelled.
    /// </summary>
    public Row? Selected { get; private set; }

    /// <summary>Items chosen via checkboxes, otherwise the selected rows.</summary>
    public List<Row> SelectedList { get; private set; } = [];

    /// <summary>
    /// Chooses which price PriceBySg returns and which SgLabel is shown for rows without a ggss
    /// price.
    /// </summary>
    private readonly int _sg;
    /// <summary>
    /// Only a value above zero adds the ggss join and the ggem/gmday columns to the query.
    /// </summary>
    private readonly long _kcode;
    /// <summary>
    /// Blocks both combo SelectionChanged handlers while Loaded sets the initial mode, so setting
    /// SelectedIndex does not start a second search before the first one.
    /// </summary>
    private bool _suppressCriteria;
    /// <summary>
    /// Holds the mode combo index, read by BuildCriteriaWhere and by the ORDER BY choice; it starts
    /// at 2 to match the index set on load.
    /// </summary>
    private int _criteria = 2;
    /// <summary>
    /// Empty until a category is picked; in mode 0 that makes BuildCriteriaWhere return null and
    /// the grid is cleared.
    /// </summary>
    private string _categoryGcode = "";

    public SangPickerWindow(string? initialQuery = null, int customerSg = 0, long customerKcode = 0)
    {
        InitializeComponent();
        _sg = customerSg;
        _kcode = customerKcode;

        // The categories load and the mode is set while suppressed, and only then is the search
        // run. Focus moves to the grid only when an initial query was given; otherwise it stays in
        // the text box.
        Loaded += async (_, _) =>
        {
            _suppressCriteria = true;
            await LoadSaguAsync();
            CboCriteria.SelectedIndex = 2; // 구(2)
            _criteria = 2;
            _suppressCriteria = false;

            var hasInitial = !string.IsNullOrWhiteSpace(initialQuery);
            TxtQuery.Text = initialQuery ?? "";
            TxtQuery.Focus();
            await SearchAsync();
            if (hasInitial)
                FocusGridFirstRow();
        };

        // Saving a product refreshes the list and reselects the saved item.
        WeakReferenceMessenger.Default.Register<ProductSavedMessage>(this, (_, m) =>
        {
            // Queues the refresh on the window's dispatcher and discards the returned operation,
            // so the message handler does not wait for the search.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                // Use current typed criteria instead of forcing 구(2).
                await SearchAsync();

                if (Grid.ItemsSource is IEnumerable<Row> rows)
                {
                    // Reselects the saved product by Scode, overriding the first-row selection
                    // that SearchAsync sets. If the product falls outside the current filter or
                    // limit, row 0 stays selected.
                    var hit = rows.FirstOrDefault(x => x.Scode == m.Scode);
                    if (hit != null)
                    {
                        Grid.SelectedItem = hit;
                        Grid.ScrollIntoView(hit);
                    }
                }
            });
        });

        // Unregistering on close stops messages from reaching a window that has already been
        // closed.
        Closed += (_, _) => WeakReferenceMessenger.Default.Unregister<ProductSavedMessage>(this);
    }

    /// <summary>
    /// Checked rows, otherwise selected rows.
    /// </summary>
    private List<Row> GetPickList()
    {
        if (Grid.ItemsSource is not IEnumerable<Row> rows)
            return [];

        // Any checked row takes priority, and the grid selection is then ignored entirely.
        var checkedRows = rows.Where(r => r.IsChecked).ToList();
        if (checkedRows.Count > 0)
            return checkedRows;

        return Grid.SelectedItems.Cast<Row>().ToList();
    }

    private async Task SearchAsync()
    {
        var q = (TxtQuery.Text ?? "").Trim();
        var where = BuildCriteriaWhere(q, out var limit);
        // Null means category mode with no category picked, so the grid is emptied instead of
        // queried.
        if (where == null)
        {
            Grid.ItemsSource = new List<Row>();
            TxtHint.Text = "분류를 선택하세요";
            return;
        }

        // The date is compared as text with g.mday, so a ggss price applies when mday is null,
        // empty or not later than today, and only when gu is null or 0. Because the join is a LEFT
        // JOIN, products without a ggss row still appear, with ggem as DBNull.
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var priceJoin = "";
        var select = "s.scode, s.sname, s.kug, s.unit, s.tg, s.ig, s.jeg, s.jum, s.bar, s.bo, s.bigo, s.gem1, s.gem2, s.gem3, s.gem4, s.gem5, s.gem6, s.gem7";
        if (_kcode > 0)
        {
            priceJoin = $" LEFT JOIN ggss g ON g.scode=s.scode AND g.code={_kcode} AND (g.gu IS NULL OR g.gu=0)" +
                        $" AND (g.mday IS NULL OR g.mday='' OR g.mday<='{today}')";
            select += ", g.gem AS ggem, g.mday AS gmday";
        }

        // Sorts by code in mode 1 or when the query starts with "+"; otherwise it sorts by name,
        // then kug, compared as binary strings.
        var order = _criteria == 1 || q.TrimStart().StartsWith("+")
            ? "ORDER BY s.scode"
            : "ORDER BY BINARY s.sname, BINARY s.kug";

        var dt = await CalrirenDB.DtAsync(
            $"SELECT {select} FROM sang s{priceJoin}{where} {order} LIMIT {limit}");

        var list = new List<Row>();
        // This column exists only when the join was added, that is, when _kcode > 0.
        var hasGgss = dt.Columns.Contains("ggem");
        foreach (DataRow r in dt.Rows)
        {
            var row = new Row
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
                Gem1 = D(r, "gem1"), Gem2 = D(r, "gem2"), Gem3 = D(r, "gem3"), Gem4 = D(r, "gem4"),
                Gem5 = D(r, "gem5"), Gem6 = D(r, "gem6"), Gem7 = D(r, "gem7")
            };
            if (hasGgss && r["ggem"] != DBNull.Value)
            {
                row.Ggem = Convert.ToDouble(r["ggem"]);
                row.HasGgssPrice = true;
            }
            // For example, with _sg = 3 and no ggss price, DisplayPrice is Gem3 and the label is
            // "3". With _sg = 11 it is Ig and "매", and with _sg = 0 it is Tg and an empty label.
            // When a ggss price exists, Ggem and "D" are used whatever _sg is.
            row.DisplayPrice = row.HasGgssPrice ? row.Ggem : row.PriceBySg(_sg);
            // D = 거래단가(ggss.gem), 1-7 = 등급별, 매 = 매입단가
            row.SgLabel = row.HasGgssPrice ? "D" : _sg switch
            {
                >= 1 and <= 7 => _sg.ToString(),
                11 => "매",
                _ => ""
            };
            list.Add(row);
        }

        Grid.ItemsSource = list;
        TxtHint.Text = $"{list.Count}건";
        // Only selects the row; moving keyboard focus is left to callers through
        // FocusGridFirstRow.
        if (list.Count > 0)
            Grid.SelectedIndex = 0;
    }

    private async Task LoadSaguAsync()
    {
        var dt = await CalrirenDB.DtAsync("SELECT gcode, gname FROM sagu ORDER BY gcode");
        var items = new List<CategoryItem>();
        foreach (DataRow r in dt.Rows)
        {
            // Trimmed and left-padded to three characters, so "7" becomes "007", matching the LPAD
            // comparison used in mode 0.
            var gcode = Calriren.CalrirenNull(r["gcode"]).Trim().PadLeft(3, '0');
            items.Add(new CategoryItem { Gcode = gcode, Name = Calriren.CalrirenNull(r["gname"]) });
        }

        CboCategory.ItemsSource = items;
    }

    private async void CboCriteria_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressCriteria) return;
        // Index 0 swaps the text box and search button for the category combo and waits for a
        // category before searching. Every other index restores text entry and searches at once
        // with the current text.
        _criteria = CboCriteria.SelectedIndex;
        if (_criteria == 0)
        {
            BtnSearch.Visibility = Visibility.Collapsed;
            TxtQuery.Visibility = Visibility.Collapsed;
            CboCategory.Visibility = Visibility.Visible;
            CboCategory.Focus();
            return;
        }

        BtnSearch.Visibility = Visibility.Visible;
        TxtQuery.Visibility = Visibility.Visible;
        CboCategory.Visibility = Visibility.Collapsed;
        TxtQuery.Focus();
        await SearchAsync();
    }

    private async void CboCategory_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressCriteria) return;
        if (CboCategory.SelectedItem is not CategoryItem item) return;
        _categoryGcode = item.Gcode;
        await SearchAsync();
        // Focus goes to the grid so the user can pick from the category's rows with the keyboard.
        FocusGridFirstRow();
    }

    /// <summary>
    /// Legacy case mapping (무, 번, 구, 주, 음, 품, 보).
    /// </summary>
    private string? BuildCriteriaWhere(string q, out int limit)
    {
        // The limit is 100 for an empty query and 200 otherwise, and mode 0 raises it to 300. In
        // modes 1 and 3 to 6 an empty query returns "", meaning no filter, so the first 100 rows
        // by sort order are listed.
        limit = string.IsNullOrEmpty(q) ? 100 : 200;
        // Backslashes and single quotes are doubled before the text is placed inside the quoted
        // LIKE patterns below.
        var esc = q.Replace("\\", "\\\\").Replace("'", "''");

        switch (_criteria)
        {
            case 0: // 무
                if (_categoryGcode.Length == 0) return null;
                limit = 300;
                return $" WHERE LPAD(s.gcode,3,'0') = '{_categoryGcode}'";
            case 1: // 번
                if (q.Length == 0) return "";
                // Lists products whose codes are at or above the entered number. For example,
                // "1500" shows scode 1500 onward, ordered by code because _criteria is 1.
                var code = (long)Calriren.CalrirenVal(q);
                return $" WHERE s.scode >= {code}";
            case 3: // 주
                if (q.Length == 0) return "";
                // kug and bar match anywhere in the text, while jum and bo below match only as a
                // prefix.
                return $" WHERE s.kug LIKE '%{esc}%'";
            case 4: // 음
                if (q.Length == 0) return "";
                return $" WHERE s.jum LIKE '{esc}%'";
            case 5: // 품
                if (q.Length == 0) return "";
                return $" WHERE s.bar LIKE '%{esc}%'";
            case 6: // 보
                if (q.Length == 0) return "";
                return $" WHERE s.bo LIKE '{esc}%'";
            default: // 구 — smart numeric + text
                // Mode 2 and any index not listed, such as -1, are handed to
                // SangSearchQuery.BuildWhere with the alias "s".
                return SangSearchQuery.BuildWhere(q, "s");
        }
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        await SearchAsync();
        FocusGridFirstRow();
    }

    private async void TxtQuery_KeyDown(object sender, KeyEventArgs e)
    {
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

    /// <summary>Moves keyboard focus into the grid and selects row 1.</summary>
    private void FocusGridFirstRow()
    {
        // With no rows, focus still leaves the text box and goes to the grid itself.
        if (Grid.Items.Count == 0)
        {
            Grid.Focus();
            return;
        }

        Grid.SelectedIndex = 0;
        // Setting CurrentCell makes keyboard navigation start from the first row instead of
        // wherever it was before.
        Grid.CurrentCell = new System.Windows.Controls.DataGridCellInfo(Grid.Items[0], Grid.Columns[0]);
        Grid.ScrollIntoView(Grid.Items[0]);

        // Right after ItemsSource changes, the row containers may not exist yet. If they do,
        // focusing is queued at Loaded priority so layout finishes first. Otherwise a one-shot
        // StatusChanged handler waits for generation, removes itself, and then queues the same
        // call.
        if (Grid.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
        {
            Dispatcher.BeginInvoke(() => FocusFirstRowContainer(), System.Windows.Threading.DispatcherPriority.Loaded);
            return;
        }

        EventHandler? h = null;
        h = (_, _) =>
        {
            if (Grid.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            {
                Grid.ItemContainerGenerator.StatusChanged -= h;
                Dispatcher.BeginInvoke(() => FocusFirstRowContainer(), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        };
        Grid.ItemContainerGenerator.StatusChanged += h;
    }

    private void FocusFirstRowContainer()
    {
        Grid.Focus();
        // ContainerFromIndex returns null when the row is not realized, and keyboard focus then
        // falls back to the grid.
        if (Grid.ItemContainerGenerator.ContainerFromIndex(0) is System.Windows.Controls.DataGridRow row)
        {
            row.Focusable = true;
            // Sets the window's logical focus and the keyboard focus to the row, so arrow keys and
            // Enter act on it.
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
        // Handling Enter in the preview stage stops the DataGrid from also processing the key, so
        // Enter confirms the pick.
        if (e.Key == Key.Enter)
        {
            Confirm();
            e.Handled = true;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Confirm();

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>Opens product registration; the list refreshes on save.</summary>
    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // No refresh is done here; the ProductSavedMessage handler refreshes the list once the
        // product is saved.
        ProductEditWindow.OpenForAdd(this, App.Host.Services);
    }

    /// <summary>Opens product editing for the selected item.</summary>
    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        // Rows whose Scode is zero or below are rejected just like no selection.
        if (Grid.SelectedItem is not Row r || r.Scode <= 0)
        {
            MessageBox.Show("수정할 상품을 먼저 선택하세요.", "알림", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        ProductEditWindow.OpenForEdit(this, r.Scode, App.Host.Services);
    }

    private void Confirm()
    {
        var list = GetPickList();
        if (list.Count == 0)
        {
            MessageBox.Show("상품을 선택하세요.", "알림", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SelectedList = list;
        // The first checked row in grid order, or the first entry of SelectedItems when none are
        // checked.
        Selected = list[0];
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// A database null reads as 0, so a missing price shows as zero rather than failing.
    /// </summary>
    private static double D(DataRow r, string col) =>
        r[col] == DBNull.Value ? 0 : Convert.ToDouble(r[col]);

    /// <summary>
    /// One grid line. SearchAsync fills every field, including DisplayPrice and SgLabel, which the
    /// class does not compute itself.
    /// </summary>
    public class Row
    {
        public bool IsChecked { get; set; }
        public long Scode { get; set; }
        public string Sname { get; set; } = "";
        public string Kug { get; set; } = "";
        public string Unit { get; set; } = "";
        public double Tg { get; set; }
        public double Ig { get; set; }
        public double DisplayPrice { get; set; }
        /// <summary>거래처 전용단가 존재 여부(ggss).</summary>
        public bool HasGgssPrice { get; set; }
        /// <summary>거래처 전용단가 (type-D).</summary>
        public double Ggem { get; set; }
        public double Jeg { get; set; }
        /// <summary>
        /// True only below zero; a stock of exactly 0 is not flagged.
        /// </summary>
        public bool IsStockNegative => Jeg < 0;
        public string SgLabel { get; set; } = "";
        public double Gem1 { get; set; }
        public double Gem2 { get; set; }
        public double Gem3 { get; set; }
        public double Gem4 { get; set; }
        public double Gem5 { get; set; }
        public double Gem6 { get; set; }
        public double Gem7 { get; set; }
        public string Jum { get; set; } = "";
        public string Bar { get; set; } = "";
        public string Bo { get; set; } = "";
        public string Bigo { get; set; } = "";

        /// <summary>
        /// Price levels 1 to 7 map to Gem1 to Gem7 and 11 maps to Ig; any other value, including 0,
        /// falls back to Tg.
        /// </summary>
        public double PriceBySg(int sg) => sg switch
        {
            1 => Gem1,
            2 => Gem2,
            3 => Gem3,
            4 => Gem4,
            5 => Gem5,
            6 => Gem6,
            7 => Gem7,
            11 => Ig,
            _ => Tg
        };
    }

    private sealed class CategoryItem
    {
        public string Gcode { get; init; } = "";
        public string Name { get; init; } = "";
        /// <summary>
        /// Returning Name makes the category combo display names rather than the type name.
        /// </summary>
        public override string ToString() => Name;
    }
}
