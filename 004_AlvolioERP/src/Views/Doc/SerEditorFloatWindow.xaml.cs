/*
 * Hosts the editor in a separate window that closes itself when its VserEditorViewModel raises
 * CloseRequested.
 */
using System.Windows;

namespace Alvolio.ERP.Views.Doc;

/// <summary>
/// 에디터 부유창. ViewModel 의 CloseRequested 이벤트를 받아 Close() 한다.
/// </summary>
public partial class SerEditorFloatWindow : Window
{
    public SerEditorFloatWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the old view model stops a replaced one from still closing this window.
        if (e.OldValue is ViewModels.Doc.VserEditorViewModel oldVm)
            oldVm.CloseRequested -= OnCloseRequested;
        if (e.NewValue is ViewModels.Doc.VserEditorViewModel newVm)
            newVm.CloseRequested += OnCloseRequested;
    }

    private void OnCloseRequested() => Close();
}
