/*
 * Window code-behind that only builds its XAML-defined content.
 */
using System.Windows;

namespace Alvolio.ERP.Views.Doc
{
    public partial class OrderManageFloatingWindow : Window
    {
        public OrderManageFloatingWindow()
        {
            InitializeComponent();
        }
    }
}
