/*
 * Empty control that only loads its XAML, a bare grid.
 */
using System.Windows.Controls;

namespace Alvolio.ERP.Views.Setup;

public partial class PrintFormPreviewControl : UserControl
{
    public PrintFormPreviewControl()
    {
        InitializeComponent();
    }
}
