/*
 * Code-behind for the memo editor form, whose fields bind to Mday, Jek and Txt.
 */
using System.Windows.Controls;

namespace Alvolio.ERP.Views.Doc;

/// <summary>
/// UmemoPage.xaml에 대한 상호 작용 논리
/// </summary>
public partial class UmemoPage : UserControl
{
    public UmemoPage()
    {
        InitializeComponent();
    }
}
