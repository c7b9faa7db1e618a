/*
 * Code-behind for a box-handling control that only builds its XAML-defined content.
 */
using System.Windows.Controls;

namespace Alvolio.ERP.Views.Doc
{
    /// <summary>
    /// 상자 처리 컨트롤
    /// </summary>
    public partial class OrderBoxControl : UserControl
    {
        public OrderBoxControl()
        {
            InitializeComponent();
        }
    }
}
