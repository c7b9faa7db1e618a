/*
 * Code-behind for the status bar user control; it only loads its markup and adds no behavior.
 */
using System.Windows;
using System.Windows.Controls;

namespace Alvolio.ERP.Views.Shell
{
    /// <summary>
    /// StatusBarControl.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class StatusBarControl : UserControl
    {
        public StatusBarControl()
        {
            InitializeComponent();
        }
    }
}
