/*
 * Shows the memo editor UmemoPage in its own 700 by 500 window.
 */
using System.Windows;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc;

public partial class UmemoEditorFloatWindow : Window
{
    public UmemoEditorFloatWindow()
    {
        InitializeComponent();
    }
}
