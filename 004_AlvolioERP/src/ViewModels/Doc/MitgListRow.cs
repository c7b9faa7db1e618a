/*
 * Holds one row of a document search result as observable properties for a results list; it
 * computes nothing, so Gs, Vat, Ig and Hms show exactly the values assigned, and No1 is long here,
 * unlike MitgItem's int.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Doc
{
    /// <summary>
    /// 목록 조회 결과 행
    /// </summary>
    public partial class MitgListRow : ObservableObject
    {
        [ObservableProperty] private long _no1;
        [ObservableProperty] private string _mday = "";
        [ObservableProperty] private long _code;
        [ObservableProperty] private string _cname = "";
        [ObservableProperty] private decimal _gs;
        [ObservableProperty] private decimal _vat;
        [ObservableProperty] private decimal _ig;
        [ObservableProperty] private decimal _hms;
        [ObservableProperty] private string _bigo = "";
    }
}
