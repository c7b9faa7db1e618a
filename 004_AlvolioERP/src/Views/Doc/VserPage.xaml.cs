/*
 * The edit pane's code box: pressing Enter looks up the typed code through the editor view model.
 */
using Alvolio.ERP.ViewModels.Doc;
using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alvolio.ERP.Views.Doc;

/// <summary>
/// 서비스 등록 편집 화면.
/// </summary>
public partial class VserPage : System.Windows.Controls.UserControl
{
    public VserPage()
    {
        InitializeComponent();
    }

    // TxtCode에서 Enter → 코드로 조회
    // VserEditorViewModel.LookupGereAsync로 위임
    private async void TxtCode_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        if (DataContext is not VserEditorViewModel vm) return;
        // Enter is consumed as soon as an editor is bound. Text that is not an integer is ignored,
        // and no lookup is made.
        e.Handled = true;
        if (int.TryParse(TxtCode.Text, out int sCode))
            await vm.LookupGereAsync(sCode);
    }
}
