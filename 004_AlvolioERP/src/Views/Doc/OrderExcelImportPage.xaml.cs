/*
 * Binds F8 anywhere on the page to the import view model's Excel-loading command.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc
{
    /// <summary>
    /// 주문서 Excel 가져오기 페이지
    /// F8=Excel열기
    /// </summary>
    public partial class OrderExcelImportPage : UserControl
    {
        public OrderExcelImportPage()
        {
            InitializeComponent();

            // PreviewKeyDown tunnels from the page downward, so F8 is caught even while a child
            // control has focus. Nothing happens when the command cannot execute.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.F8 && DataContext is OrderExcelImportViewModel vm && vm.LoadExcelCommand.CanExecute(null))
                {
                    vm.LoadExcelCommand.Execute(null);
                    e.Handled = true;
                }
            };
        }
    }
}
