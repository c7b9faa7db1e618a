/*
 * Code-behind for the tracking-number import page; it only builds the XAML-defined page.
 */
namespace Alvolio.ERP.Views.Doc
{
    /// <summary>
    /// 송장등록 페이지.
    /// </summary>
    public partial class OrderTrackingImportPage
    {
        public OrderTrackingImportPage()
        {
            InitializeComponent();
        }
    }
}
