/*
 * Lets the user pick one jumu row, optionally limited to rows whose code equals the gcode passed
 * to the constructor. The combo box sets _field, which SearchAsync reads to filter by customer
 * name, order number or report name; results are newest jcode first (in order-number mode, from
 * the searched number upward), at most 200. Unlike the jeak
 * picker, a single result does not close the dialog: Confirm sets Selected and DialogResult from
 * the selected row. The focus helpers work the same way as in JeakPickerWindow.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Alvolio.ERP.Views.Dialogs;

/// <summary>주문서 선택 모달 (jumu JOIN gere, 번호/소비자/보고서명 필드).</summary>
public partial class JumuPickerWindow : Window
{
    /// <summary>
    /// Zero or less means no code filter; a positive value adds J.code = value.
    /// </summary>
    private readonly long _gcode;
    private int _field;     // 0=소비자명, 1=주문번호, 2=보고서명

    public class Row
    {
        public long Jcode { get; set; }
        public string Jday { get; set; } = "";
        public long Code { get; set; }
        public string Cname { get; set; } = "";
        public decimal Gs { get; set; }
        public int Vx { get; set; }
        public string Bg2 { get; set; } = "";
        /// <summary>
        /// Zero shows as blank; any other value shows grouped with no decimals, for example 1234567
        /// gives "1,234,567".
        /// </summary>
        public string GsText => Gs == 0 ? "" : Gs.ToString("#,##0");
    }

    public Row? Selected { get; private set; }

    public JumuPickerWindow(long gcode = 0)
    {
        InitializeComponent();
        _gcode = gcode;
        Loaded += async (_, _) =>
        {
            // Setting index 0 raises SelectionChanged, so _field is 0 (customer name) before the
            // first search. The grid takes focus only when rows came back.
            CboField.SelectedIndex = 0;
            TxtQuery.Focus();
            await SearchAsync();
            if (Grid.Items.Count > 0) FocusGridFirstRow();
        };
    }

    private void CboField_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        _field = CboField.SelectedIndex;
    }

    private async Task SearchAsync()
    {
        var q = (TxtQuery.Text ?? "").Trim();
        // A leading "*" gives a contains match and anything else a prefix match; for example,
        // "*kim" gives "%kim%" and "kim" gives "kim%".
        string like = (q.StartsWith("*") ? "%" + q.Substring(1) : q) + "%";
        // "1=1" lets the optional AND condition be appended in the same way with or without the
        // code filter.
        string where = _gcode > 0 ? $"WHERE J.code = {_gcode} " : "WHERE 1=1 ";
        if (!string.IsNullOrEmpty(q))
        {
            // Order-number mode ignores the LIKE pattern. It lists jcodes at or above the number
            // taken from the input in ascending order, so the searched order comes first.
            string cond = _field switch
            {
                1 => $"AND J.jcode >= {Calriren.CalrirenInt(q)} ",
                2 => "AND J.bg2 LIKE @q ",
                _ => "AND G.name LIKE @q "
            };
            where += cond;
        }
        // The grid shows the highest jcode first (the lowest in order-number mode), capped at 200 rows.
        var dt = await CalrirenDB.DtAsync("SELECT J.jcode, J.jday, J.code, G.name, J.gs, J.vx, J.bg2 FROM jumu J LEFT JOIN gere G ON J.code = G.code " + where + "ORDER BY J.jcode " + (_field == 1 && q.Length > 0 ? "ASC" : "DESC") + " LIMIT 200", ("@q", like));
        var items = new System.Collections.Generic.List<Row>();
        foreach (System.Data.DataRow t in dt.Rows)
            items.Add(new Row
            {
                Jcode = Calriren.CalrirenInt(t["jcode"]),
                Jday = Calriren.CalrirenNull(t["jday"]),
                Code = Calriren.CalrirenInt(t["code"]),
                Cname = Calriren.CalrirenNull(t["name"]),
                Gs = Calriren.CalrirenDec(t["gs"]),
                Vx = Calriren.CalrirenInt(t["vx"]),
                Bg2 = Calriren.CalrirenNull(t["bg2"])
            });
        Grid.ItemsSource = items;
        TxtHint.Text = $"{items.Count}건";
        // The first row is preselected so Enter or OK confirms it at once; a single result does
        // not close the window.
        if (items.Count > 0) Grid.SelectedIndex = 0;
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

    private void FocusGridFirstRow()
    {
        // An empty grid just takes focus itself. Otherwise row 0 is selected and scrolled to, and
        // focus waits for its container.
        if (Grid.Items.Count == 0) { Grid.Focus(); return; }
        Grid.SelectedIndex = 0;
        Grid.CurrentCell = new System.Windows.Controls.DataGridCellInfo(Grid.Items[0], Grid.Columns[0]);
        Grid.ScrollIntoView(Grid.Items[0]);
        if (Grid.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            Dispatcher.BeginInvoke(new Action(FocusFirstRowContainer), DispatcherPriority.Input);
        else
        {
            // The handler removes itself the first time it sees generated containers.
            EventHandler? handler = null;
            handler = (_, _) =>
            {
                if (Grid.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                {
                    Grid.ItemContainerGenerator.StatusChanged -= handler;
                    Dispatcher.BeginInvoke(new Action(FocusFirstRowContainer), DispatcherPriority.Input);
                }
            };
            Grid.ItemContainerGenerator.StatusChanged += handler;
        }
    }

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Confirm();

    private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Takes Enter before the DataGrid moves the selection down a row.
        if (e.Key == Key.Enter) { Confirm(); e.Handled = true; }
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Confirm();
    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    private void Confirm()
    {
        // With no selected row, only a message is shown and the window stays open.
        if (Grid.SelectedItem is Row row) { Selected = row; DialogResult = true; Close(); }
        else MessageBox.Show("주문서를 선택하세요.", "주문서 선택", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void FocusFirstRowContainer()
    {
        // Row 0 gets both logical and keyboard focus; if its container does not exist, keyboard
        // focus goes to the grid.
        Grid.Focus();
        if (Grid.ItemContainerGenerator.ContainerFromIndex(0) is System.Windows.Controls.DataGridRow row)
        {
            row.Focusable = true;
            FocusManager.SetFocusedElement(this, row);
            row.Focus();
            Keyboard.Focus(row);
        }
        else Keyboard.Focus(Grid);
    }
}
