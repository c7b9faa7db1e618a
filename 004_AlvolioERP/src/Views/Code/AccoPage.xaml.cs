/*
 * Maps function keys to AccoViewModel commands, checks a new three-digit code against the acco
 * table, and asks before grid selection changes or tab closing when edits are pending. All
 * view-model work goes through the AccoViewModel in DataContext, and the handlers do nothing when
 * DataContext is anything else. The two grid handlers share one suppress flag, so putting a
 * selection back does not raise its own prompt again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvolio.ERP.ViewModels.Code;
using Alvolio.ERP.Views.Dialogs;
using Alvolio.ERP.ViewModels;

namespace Alvolio.ERP.Views.Code;

public partial class AccoPage : UserControl
{
    // 선택을 되돌리는 동안 전환 확인을 건너뛰는 플래그
    private bool _suppressGridSelectionCheck = false;
    /// <summary>
    /// Loaded fires again whenever the page is re-attached to the tree, and without this flag the
    /// data would reload and the selection would jump back to the first row.
    /// </summary>
    private bool _initialized = false;

    public AccoPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        // PreviewKeyDown tunnels from the page down, so these shortcuts run before the focused
        // text box or grid sees the key, and marking them handled stops, for example, Ctrl+A from
        // also selecting text. The exact modifier checks let combinations such as Shift+F8 pass
        // through.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F8 && Keyboard.Modifiers == ModifierKeys.None)
            {
                if (DataContext is AccoViewModel vm2)
                    vm2.SaveAccoCommand.Execute(null);

                e.Handled = true;
            }

            if (e.Key == Key.F9 && Keyboard.Modifiers == ModifierKeys.None)
            {
                Print_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }

            if (e.Key == Key.F12 && Keyboard.Modifiers == ModifierKeys.None)
            {
                CloseBtn_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }

            if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (DataContext is AccoViewModel vm)
                    vm.NewJeakCommand.Execute(null);

                e.Handled = true;
            }

            if (e.Key == Key.D && Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (DataContext is AccoViewModel vm)
                    vm.DeleteJeakCommand.Execute(null);

                e.Handled = true;
            }
        };

    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialized) return;
        _initialized = true;

        // ★ async 로드 후 자동 포커스
        if (DataContext is AccoViewModel vm)
        {
            await vm.LoadAsync();

            // Runs after the awaited load; an empty result leaves nothing selected and focus where
            // it was.
            if (AccoGrid.Items.Count > 0)
            {
                AccoGrid.SelectedIndex = 0;
                AccoGrid.ScrollIntoView(AccoGrid.SelectedItem);
                AccoGrid.Focus();
            }
        }
    }

    private void TxJname_KeyDown(object sender, KeyEventArgs e)
    {
        // ★ Enter = 저장
        if (e.Key == Key.Enter)
        {
            if (DataContext is AccoViewModel vm)
                vm.SaveJeakCommand.Execute(null);

            e.Handled = true;
        }
    }

    private async void TxCode_KeyDown(object sender, KeyEventArgs e)
    {
        // ↵(Enter) 또는 ↑/↓ 키
        if (e.Key is Key.Enter or Key.Up or Key.Down)
        {
            var vm = DataContext as AccoViewModel;
            if (vm is null) return;

            // Only a trimmed, exactly three-digit code in New mode is checked: " 012 " passes,
            // while "12" and "1A3" stop here without a message; char.IsDigit also accepts
            // non-ASCII decimal digits.
            string code = (vm.Code ?? "").Trim();

            // 코드 3자리 검사
            if (code.Length != 3) return;
            if (!code.All(char.IsDigit)) return;
            if (vm.AccoMode != AccEditMode.New) return;

            // 중복 검사
            decimal cnt = Calriren.CalrirenInt(await CalrirenDB.ScalarAsync(
            "SELECT COUNT(*) FROM acco WHERE code = @code", ("@code", code)));

            if (cnt > 0)
                vm.StatusText = $"⚠️ [{code}] 이미 존재하는 코드입니다.";
            else
                vm.StatusText = $"[{code}] 사용 가능한 코드입니다.";
        }
    }

    // ★ 추가: 그리드 선택 변경 시 전환가드
    private void AccoGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // 선택을 되돌리는 중이면 전환가드 즉시 통과
        if (_suppressGridSelectionCheck) return;

        if (DataContext is not AccoViewModel vm) return;

        // 수정된 데이터가 있으면 확인 메시지
        if (vm.IsDirty && (vm.AccoMode != AccEditMode.None || vm.JeakMode != AccEditMode.None))
        {
            var r = MessageBox.Show("저장하지 않은 변경사항이 있습니다. 계속 이동하시겠습니까?",
                                    "확인", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (r == MessageBoxResult.No)
            {
                // Setting SelectedItem raises SelectionChanged again, and the flag makes that
                // nested call return at once; finally resets it even if the assignment throws.
                // With nothing selected before, RemovedItems is empty and the new row stays.
                _suppressGridSelectionCheck = true;
                try
                {
                    if (e.RemovedItems.Count > 0)
                        AccoGrid.SelectedItem = e.RemovedItems[0];
                }
                finally
                {
                    _suppressGridSelectionCheck = false;
                }
            }
        }
    }


    private void JeakGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressGridSelectionCheck) return;
        if (DataContext is not AccoViewModel vm) return;

        // 수정된 데이터가 있으면 확인 메시지
        if (vm.IsDirty && vm.JeakMode != AccEditMode.None)
        {
            var r = MessageBox.Show("저장하지 않은 변경사항이 있습니다. 계속 이동하시겠습니까?",
                                    "확인", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (r == MessageBoxResult.No)
            {
                _suppressGridSelectionCheck = true;
                try
                {
                    if (e.RemovedItems.Count > 0)
                        JeakGrid.SelectedItem = e.RemovedItems[0];
                }
                finally
                {
                    _suppressGridSelectionCheck = false;
                }
            }
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Modal and owned by this page's window; any failure while building or showing it is
            // reported in a message box.
            var win = new AccoPrintWindow() { Owner = Window.GetWindow(this) };
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"인쇄 창 열기 실패: {ex.Message}", "오류",MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is AccoViewModel vm)
        {
            // 수정 중이면 확인 메시지
            if (vm.AccoMode != AccEditMode.None || vm.JeakMode != AccEditMode.None)
            {
                var r = MessageBox.Show("저장하지 않은 변경사항이 있습니다. 탭을 닫으시겠습니까?", "확인", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (r == MessageBoxResult.No) return;
            }
        }
        // Closes whichever tab the main window's view model has selected; with no MainViewModel or
        // no selected tab, nothing closes.
        var mainVm = Window.GetWindow(this)?.DataContext as MainViewModel;
        if (mainVm?.SelectedTab is { } current)
            mainVm.CloseTabCommand.Execute(current);
    }
}
