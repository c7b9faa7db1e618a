/*
 * Searches up to 200 slips from mtig rows with the given mgu, optionally limited to one code, and
 * lets the user pick one. On load and on each search, SearchAsync builds the query from the chosen
 * field and text, fills the grid and preselects the first row. FocusGridFirstRow then moves
 * keyboard focus onto that row, so Enter confirms at once. Double-click, Enter in the grid and OK
 * all go through Confirm, which stores the row in Selected and closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvolio;

namespace Alvolio.ERP.Views.Dialogs
{
    public partial class MitgPickerWindow : Window
    {
        private readonly long _gcode;
        private readonly int _mgu;
        /// <summary>
        /// Follows the combo index; any value other than 1 or 2 falls through to the name search.
        /// </summary>
        private int _field; // 0=거래처 1=일자 2=내용

        /// <summary>
        /// Stays null when the window is cancelled or closed without a pick.
        /// </summary>
        public Row? Selected { get; private set; }

        public class Row
        {
            public string Mday { get; set; } = "";
            public long No1 { get; set; }
            public long Code { get; set; }
            public string Cname { get; set; } = "";
            public decimal Gs { get; set; }
            public string Bigo { get; set; } = "";
            /// <summary>
            /// A zero amount shows blank; 1234567 shows "1,234,567".
            /// </summary>
            public string GsText => Gs == 0 ? "" : Gs.ToString("#,##0");
        }

        public MitgPickerWindow(long gcode = 0, int mgu = 11)
        {
            InitializeComponent();
            _gcode = gcode;
            _mgu = mgu;
            // The combo is reset to the name field, and the first search runs with empty text, so
            // it lists the newest 200 rows.
            Loaded += async (_, _) =>
            {
                CboField.SelectedIndex = 0;
                TxtQuery.Focus();
                await SearchAsync();
                if (Grid.Items.Count > 0)
                {
                    FocusGridFirstRow();
                }
            };
        }

        private void CboField_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _field = CboField.SelectedIndex;
        }

        private async Task SearchAsync()
        {
            string sql =
                "SELECT M.mday, M.no1, M.code, G.name, M.gs, M.bigo " +
                "FROM mtig M LEFT JOIN gere G ON M.code = G.code " +
                $"WHERE M.mgu = {_mgu} ";
            string q = (TxtQuery.Text ?? "").Trim();
            string like = q.StartsWith("*") ? "%" + q.Substring(1) : q;
            string where = _gcode > 0 ? $"AND M.code = {_gcode} " : "";
            var args = new List<(string, object)>();

            if (!string.IsNullOrEmpty(q))
            {
                where += _field switch
                {
                    // Date mode compares the raw text with >= and adds no wildcard, listing slips
                    // whose mday sorts at or after the query.
                    1 => "AND M.mday >= @q ",
                    2 => "AND M.bigo LIKE @q ",
                    _ => "AND G.name LIKE @q ",
                };
                args.Add(("@q", _field == 1 ? q : like + "%"));
            }

            // Rows come back newest first by mday, then no1, and the hint counts only the loaded
            // rows, never more than 200.
            DataTable dt = await CalrirenDB.DtAsync(sql + where + "ORDER BY M.mday DESC, M.no1 DESC LIMIT 200", args.ToArray());
            var rows = new List<Row>();
            foreach (DataRow r in dt.Rows)
            {
                rows.Add(new Row
                {
                    Mday = Calriren.CalrirenNull(r["mday"]),
                    No1 = Calriren.CalrirenInt(r["no1"]),
                    Code = Calriren.CalrirenInt(r["code"]),
                    Cname = Calriren.CalrirenNull(r["name"]),
                    Gs = Calriren.CalrirenDec(r["gs"]),
                    Bigo = Calriren.CalrirenNull(r["bigo"]),
                });
            }
            Grid.ItemsSource = rows;
            TxtHint.Text = $"{rows.Count}건";
            if (rows.Count > 0) Grid.SelectedIndex = 0;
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
            // With an empty grid there is no row to focus, so only the grid itself takes focus.
            if (Grid.Items.Count == 0) { Grid.Focus(); return; }
            Grid.SelectedIndex = 0;
            Grid.CurrentCell = new DataGridCellInfo(Grid.Items[0], Grid.Columns[0]);
            Grid.ScrollIntoView(Grid.Items[0]);
            // After ItemsSource changes, the row containers may not exist yet. When they do,
            // focusing is queued at Input priority, so it runs after pending layout and binding
            // work.
            if (Grid.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            {
                Dispatcher.BeginInvoke(new Action(FocusFirstRowContainer), System.Windows.Threading.DispatcherPriority.Input);
                return;
            }
            // Otherwise it waits for the generator to finish; the handler detaches itself on the
            // first generated status, so it focuses only once per call.
            EventHandler? handler = null;
            handler = (_, _) =>
            {
                if (Grid.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                {
                    Grid.ItemContainerGenerator.StatusChanged -= handler;
                    Dispatcher.BeginInvoke(new Action(FocusFirstRowContainer), System.Windows.Threading.DispatcherPriority.Input);
                }
            };
            Grid.ItemContainerGenerator.StatusChanged += handler;
        }

        private void FocusFirstRowContainer()
        {
            Grid.Focus();
            if (Grid.ItemContainerGenerator.ContainerFromIndex(0) is DataGridRow row)
            {
                // Focus goes to the row in both the window's focus scope and the keyboard, so the
                // next Enter reaches Grid_PreviewKeyDown on that row.
                row.Focusable = true;
                FocusManager.SetFocusedElement(this, row);
                row.Focus();
                Keyboard.Focus(row);
            }
            else
            {
                Keyboard.Focus(Grid);
            }
        }

        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Confirm();

        private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handling Enter here stops the DataGrid's default move to the next row, so the
            // selected row is confirmed instead.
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

        private void Confirm()
        {
            // With nothing selected, a message is shown and the window stays open.
            if (Grid.SelectedItem is not Row r)
            {
                MessageBox.Show("매입 전표를 선택하세요.", "매입 선택", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Selected = r;
            DialogResult = true;
            Close();
        }
    }
}
