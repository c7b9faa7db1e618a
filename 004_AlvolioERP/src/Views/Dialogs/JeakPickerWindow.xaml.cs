/*
 * Lets the user pick one jeak row, either in the modal grid or, through the static
 * SmartSearchAsync, without showing any window. The window fills TxtQuery on Loaded and runs
 * SearchAsync. If exactly one row comes back it sets Selected and closes itself; otherwise Enter,
 * double-click or OK go through Confirm. SmartSearchAsync sorts the typed text into a
 * code-account, text, five-digit or three-digit form and queries through QueryJeakAsync, falling
 * back to AccountFallbackAsync when a numeric form finds nothing. The focus helpers wait for the
 * grid's row containers before moving keyboard focus.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Alvolio.ERP.Views.Dialogs;

/// <summary>적요 선택 모달.</summary>
public partial class JeakPickerWindow : Window
{
    public class Row
    {
        public string Code { get; set; } = "";
        public string Id { get; set; } = "";
        public string Jname { get; set; } = "";
        public string Aname { get; set; } = "";
        public string Gubu { get; set; } = "";
        /// <summary>
        /// Shows Code alone when Id is empty, otherwise "Code-Id"; for example, Code "101" with Id
        /// "02" gives "101-02".
        /// </summary>
        public string CodeId => string.IsNullOrEmpty(Id) ? Code : Code + "-" + Id;
    }

    /// <summary>
    /// Set only just before DialogResult becomes true, so it stays null after a cancel.
    /// </summary>
    public Row? Selected { get; private set; }

    public JeakPickerWindow(string? initialQuery = null)
    {
        InitializeComponent();
        // The text is filled before the search because SearchAsync reads TxtQuery. The grid takes
        // focus only when a query was passed, so opening the dialog empty leaves the caret in the
        // text box.
        Loaded += async (_, _) =>
        {
            bool hasQuery = !string.IsNullOrWhiteSpace(initialQuery);
            TxtQuery.Text = initialQuery ?? "";
            TxtQuery.Focus();
            await SearchAsync();
            if (hasQuery) FocusGridFirstRow();
        };
    }

    /// <summary>
    /// 빠른입력 "#" 키 동작용 스마트 검색 — 모달 창을 띄우지 않고 사전 필터해 바로 단건을 돌려줌.
    /// 입력 형태 분기: 5글자 숫자(코드 3+계정 2) → 코드+계정 매칭, 3글자 숫자 → 코드만 매칭,
    /// 숫자·공백 외 문자 포함 텍스트 → 적요명(jname) 앞부분 일치로 매칭.
    /// 단건이면 (Row, "")를, 0건/다건이면 (null, 미리채울텍스트)를 돌려준다.
    /// </summary>
    public static async Task<(Row? row, string prefill)> SmartSearchAsync(string txt)
    {
        // Null input becomes empty and outer spaces are dropped. Empty input returns no row and an
        // empty prefill.
        txt = (txt ?? "").Trim();
        if (string.IsNullOrEmpty(txt)) return (null, "");

        // "nnn-nn" 코드-계정 풀형식 (gubu3='2')
        if (Regex.IsMatch(txt, @"^\d{3}-\d{2}$"))
        {
            // The first three characters are the code and everything after the hyphen is the
            // account; for example, "101-02" gives cd "101" and acc "02".
            string cd = txt.Substring(0, 3), acc = txt.Substring(4);
            var r2 = await QueryJeakAsync($"WHERE J.code='{cd}' AND J.id='{acc}' ORDER BY J.code, J.id");
            return r2.Count == 1 ? (r2[0], "") : (null, txt);
        }

        // 숫자만 모으다가(5자리) 멈추고, 공백이 아닌 다른 기호를 만나면 숫자 모드 폐기 → 텍스트 모드로 전환
        string digits = "";
        // The scan stops at the fifth digit and skips spaces, so "101 02" and "1010234" both
        // collect "10102". Any other character switches to text mode.
        bool hadOtherSymbol = false;
        foreach (char ch in txt)
        {
            if (ch >= '0' && ch <= '9') { digits += ch; if (digits.Length >= 5) break; }
            else if (ch != ' ') { hadOtherSymbol = true; break; }
        }
        if (hadOtherSymbol)
        {
            // Text mode matches the whole trimmed input as a jname prefix. One hit returns that
            // row; zero or several return the input as prefill.
            var r2 = await QueryJeakAsync("WHERE J.jname LIKE @q ORDER BY J.code, J.id LIMIT 200", ("@q", txt + "%"));
            return r2.Count == 1 ? (r2[0], "") : (null, txt);
        }

        if (digits.Length == 5)
        {
            // "10102" splits into code "101" and account "02". Several hits prefill the collected
            // digits, and none falls back to the account lookup with the original text.
            string cd = digits.Substring(0, 3), acc = digits.Substring(3);
            var r2 = await QueryJeakAsync($"WHERE J.code='{cd}' AND J.id='{acc}' ORDER BY J.code, J.id");
            if (r2.Count == 1) return (r2[0], "");
            return r2.Count == 0 ? await AccountFallbackAsync(txt) : (null, digits);
        }
        if (digits.Length == 3)
        {
            // Exactly three digits list every row under that code. Several hits prefill the
            // digits, and none goes to the account lookup.
            var r3 = await QueryJeakAsync("WHERE J.code='" + digits + "' ORDER BY J.code, J.id LIMIT 200");
            if (r3.Count == 1) return (r3[0], "");
            return r3.Count > 1 ? (null, digits) : await AccountFallbackAsync(txt);
        }
        // Digit counts of one, two or four go straight to the account lookup.
        return await AccountFallbackAsync(txt);
    }

    // 계정명(숫자+이름) / 이름만 / 숫자만 으로 계정(acco)을 찾아 그 계정의 적요를 자동 매칭한다.
    // 매칭되는 계정이 0건 또는 2건 이상이면 입력값을 그대로 미리채울텍스트로 돌려준다.
    private static async Task<(Row? row, string prefill)> AccountFallbackAsync(string txt)
    {
        // Collects up to four digits. A first non-digit, non-space character replaces them with
        // that single character, which selects name mode below; for example, "40" gives "40" and
        // "a1" gives "a".
        string digits = "";
        foreach (char ch in txt)
        {
            if (ch >= '0' && ch <= '9') { digits += ch; if (digits.Length >= 4) break; }
            else if (ch != ' ') { digits = ch.ToString(); break; }
        }
        string like = txt + "%";
        string accSql;
        // The first collected character chooses the query: a non-digit matches account names by
        // the whole input as a prefix, and a digit matches account codes starting with the
        // collected digits.
        if (string.IsNullOrEmpty(digits)) accSql = "SELECT code FROM acco WHERE gubu3='0' ORDER BY code LIMIT 200";
        else if (!char.IsDigit(digits[0])) accSql = "SELECT code FROM acco WHERE gubu3='0' AND name LIKE @q ORDER BY code LIMIT 200";
        else accSql = "SELECT code FROM acco WHERE gubu3='0' AND code LIKE '" + digits + "%' ORDER BY code LIMIT 200";
        // @q is always passed, even when the chosen SQL does not use it.
        var accDt = await CalrirenDB.DtAsync(accSql, ("@q", like));
        // Only a single matching account goes on; zero or several return the input unchanged as
        // prefill.
        if (accDt.Rows.Count != 1) return (null, txt);
        var code = Calriren.CalrirenNull(accDt.Rows[0]["code"]).Trim();
        var r4 = await QueryJeakAsync("WHERE J.code=@code ORDER BY J.code, J.id LIMIT 200", ("@code", code));
        // When that account has several or no jeak rows, the prefill becomes the account code
        // rather than the typed text.
        return r4.Count == 1 ? (r4[0], "") : (null, code);
    }

    /// <summary>SmartSearchAsync/AccountFallbackAsync 공용 — jeak JOIN acco 조회를 Row 리스트로.</summary>
    private static async Task<System.Collections.Generic.List<Row>> QueryJeakAsync(string whereOrderClause, params (string, object)[] args)
    {
        // The caller's clause is appended after the fixed SELECT, so it must begin with WHERE and
        // carry its own ORDER BY and LIMIT. The LEFT JOIN keeps jeak rows that have no matching
        // acco row.
        var dt = await CalrirenDB.DtAsync("SELECT J.code, J.id, J.jname, A.name AS aname, A.gubu FROM jeak J LEFT JOIN acco A ON J.code=A.code " + whereOrderClause, args);
        var items = new System.Collections.Generic.List<Row>();
        // Code and Id are trimmed so CodeId joins them without padding, while the name fields are
        // kept as read.
        foreach (System.Data.DataRow t in dt.Rows)
            items.Add(new Row { Code = Calriren.CalrirenNull(t["code"]).Trim(), Id = Calriren.CalrirenNull(t["id"]).Trim(),
                Jname = Calriren.CalrirenNull(t["jname"]), Aname = Calriren.CalrirenNull(t["aname"]), Gubu = Calriren.CalrirenNull(t["gubu"]) });
        return items;
    }

    private async Task SearchAsync()
    {
        var q = (TxtQuery.Text ?? "").Trim();
        string sql;
        string like = "";
        if (string.IsNullOrEmpty(q))
        {
            // An empty query lists the first 200 rows in code order.
            sql = "SELECT J.code, J.id, J.jname, A.name AS aname FROM jeak J LEFT JOIN acco A ON J.code=A.code ORDER BY J.code, J.id LIMIT 200";
        }
        else
        {
            // A leading "*" turns the prefix match into a contains match: "*abc" gives "%abc%",
            // while "abc" gives "abc%". One pattern is tested against jname, code and account
            // name.
            bool startsWith = q.StartsWith("*");
            string esc = startsWith ? q.Substring(1) : q;
            like = startsWith ? "%" + esc + "%" : esc + "%";
            sql = "SELECT J.code, J.id, J.jname, A.name AS aname " +
                  "FROM jeak J LEFT JOIN acco A ON J.code=A.code " +
                  "WHERE J.jname LIKE @q OR J.code LIKE @q OR A.name LIKE @q " +
                  "ORDER BY J.code, J.id LIMIT 200";
        }
        // like stays empty when there is no query; that SQL has no @q.
        var dt = await CalrirenDB.DtAsync(sql, ("@q", like));
        var items = new System.Collections.Generic.List<Row>();
        foreach (System.Data.DataRow t in dt.Rows)
            items.Add(new Row { Code = Calriren.CalrirenNull(t["code"]).Trim(), Id = Calriren.CalrirenNull(t["id"]).Trim(),
                                Jname = Calriren.CalrirenNull(t["jname"]), Aname = Calriren.CalrirenNull(t["aname"]) });
        Grid.ItemsSource = items;
        TxtHint.Text = $"{items.Count}건";
        // The first row is preselected so Enter or OK confirms it at once.
        if (items.Count > 0) Grid.SelectedIndex = 0;
        // 단건이면 즉시 선택 후 닫기
        if (items.Count == 1) { Selected = items[0]; DialogResult = true; Close(); }
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        // After the search, focus moves to row 0 so the arrows and Enter work from the keyboard.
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

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Confirm();

    /// <summary>
    /// PreviewKeyDown takes Enter before the DataGrid handles it itself, which would otherwise move
    /// the selection down a row.
    /// </summary>
    private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { Confirm(); e.Handled = true; }
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Confirm();
    /// <summary>
    /// Leaves Selected unchanged.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    private void Confirm()
    {
        // With no selected row, only a message is shown and the window stays open.
        if (Grid.SelectedItem is Row row)
        {
            Selected = row;
            DialogResult = true;
            Close();
        }
        else MessageBox.Show("적요를 선택하세요.", "알림", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Selects row 0, sets it as the current cell and scrolls to it, then queues container focus at
    /// Input priority. If the row containers are not generated yet, it waits for StatusChanged
    /// first.
    /// </summary>
    private void FocusGridFirstRow()
    {
        // An empty grid just takes focus itself.
        if (Grid.Items.Count == 0) { Grid.Focus(); return; }
        Grid.SelectedIndex = 0;
        Grid.CurrentCell = new System.Windows.Controls.DataGridCellInfo(Grid.Items[0], Grid.Columns[0]);
        Grid.ScrollIntoView(Grid.Items[0]);
        if (Grid.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            Dispatcher.BeginInvoke(new Action(FocusFirstRowContainer), DispatcherPriority.Input);
        else
        {
            // Declared before it is assigned so the lambda can unsubscribe itself; it acts once,
            // on the first generated status.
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

    private void FocusFirstRowContainer()
    {
        // Focuses the grid first, then gives row 0 both logical and keyboard focus, making it
        // focusable if needed. If no row container exists, keyboard focus falls back to the grid.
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
