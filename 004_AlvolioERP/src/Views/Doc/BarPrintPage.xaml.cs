/*
 * Wires the label-item screen's buttons and keys to the BarPrintViewModel found in DataContext.
 * F3, F5, F8, F9 and F12 mirror the buttons. Edits still in progress are committed before a save
 * or a lookup. Printing opens a modal window over the same view model, and F2 or Enter in the grid
 * opens a product picker whose choice is applied to the current item.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc;

public partial class BarPrintPage : UserControl
{
    /// <summary>
    /// Loaded can fire again whenever the control re-enters the visual tree, so this flag limits
    /// the initial load to a single run.
    /// </summary>
    private bool _initialized;

    public BarPrintPage()
    {
        InitializeComponent();
        Loaded    += OnLoaded;
        KeyDown   += OnKeyDown;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialized) return;
        _initialized = true;

        if (DataContext is BarPrintViewModel vm)
        {
            // Exceptions are swallowed so they cannot escape this async void handler.
            try   { await vm.LoadInitialAsync(); }
            catch { }
        }
    }

    private async void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not BarPrintViewModel vm) return;

        switch (e.Key)
        {
            // Like the reset button, F3 asks for confirmation before resetting.
            case Key.F3:
                Reset_Click(this, new RoutedEventArgs());
                e.Handled = true;
                break;
            case Key.F5:
                await vm.LoadAsync();
                e.Handled = true;
                break;
            case Key.F8:
                // Pushes a cell still being edited into its bound item before SaveAsync reads the
                // items.
                ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
                await vm.SaveAsync();
                e.Handled = true;
                break;
            case Key.F9:
                Print_Click(this, new RoutedEventArgs());
                e.Handled = true;
                break;
            case Key.F12:
                CloseBtn_Click(this, new RoutedEventArgs());
                e.Handled = true;
                break;
        }
    }

    private void AddRow_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not BarPrintViewModel vm) return;
        vm.AddRow();
        if (vm.SelectedItem != null)
            ItemsGrid.ScrollIntoView(vm.SelectedItem);
    }

    private void RemoveRow_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not BarPrintViewModel vm) return;
        vm.RemoveRow();
    }

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not BarPrintViewModel vm) return;
        if (MessageBox.Show("bar 테이블 전체를 초기화합니다. 진행할까요?", "초기화",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        await vm.ResetViewAsync();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // 셀 편집 중이면 확정
        ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (DataContext is not BarPrintViewModel vm) return;
        await vm.SaveAsync();
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not BarPrintViewModel vm) return;
        // An empty list never opens the print window.
        if (vm.Items.Count == 0)
        {
            MessageBox.Show("인쇄할 항목이 없습니다.", "인쇄", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var win = new BarPrintWindow(vm) { Owner = Window.GetWindow(this) };
        win.ShowDialog();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        var win = Window.GetWindow(this);
        // In the main tabbed window the selected tab is closed. In any other window, that window
        // closes.
        if (win?.DataContext is MainViewModel main)
        {
            if (main.SelectedTab is { } tab)
                main.CloseTabCommand.Execute(tab);
        }
        else
            win?.Close();
    }

    private void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // F2 opens the lookup from any column. Enter opens it only from the code or name column,
        // and then replaces the grid's usual move-down.
        if (e.Key != Key.F2 && e.Key != Key.Enter) return;
        if (DataContext is not BarPrintViewModel vm) return;
        if (ItemsGrid.CurrentItem is not BarPrintItem item) return;

        // Columns are recognised by header text, so these strings must match the XAML headers.
        var header = ItemsGrid.CurrentCell.Column?.Header?.ToString();
        bool fromScodeCol   = header == "상품코드";
        bool fromSnameCol   = header == "상품명";

        if (e.Key == Key.Enter && !fromScodeCol && !fromSnameCol) return;

        e.Handled = true;
        // Commits the cell and then the row, so the typed value is in the item before it is read
        // as the search.
        ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        ItemsGrid.CommitEdit(DataGridEditingUnit.Row,  true);

        // From the code column, a code of 1203 searches "1203" and a code of 0 gives an empty
        // search. From any other column, the trimmed name is used.
        string search = fromScodeCol
            ? (item.Scode > 0 ? item.Scode.ToString() : "")
            : (item.Sname?.Trim() ?? "");

        var picker = new Alvolio.ERP.Views.Dialogs.SangPickerWindow(search)
        {
            Owner = Window.GetWindow(this)
        };
        if (picker.ShowDialog() != true) return;

        // A multi-selection is used when present. Otherwise the single Selected row is wrapped in
        // a one-item list, and with neither, nothing changes.
        var picked = picker.SelectedList;
        if (picked == null || picked.Count == 0)
        {
            if (picker.Selected == null) return;
            picked = new List<Alvolio.ERP.Views.Dialogs.SangPickerWindow.Row> { picker.Selected };
        }
        vm.ApplySangMulti(item, picked);
    }
}
