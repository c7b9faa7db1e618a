/*
 * Bindable payment row whose underscored fields become change-notifying properties through the
 * toolkit, with two read-only properties deriving a sum and a text label from them.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.Models
{
    public partial class MtigBriefItem : ObservableObject
    {
        [ObservableProperty] private string _mday = "";
        [ObservableProperty] private long   _no1;
        [ObservableProperty] private string _name = "";
        [ObservableProperty] private string _tel  = "";
        [ObservableProperty] private decimal _gs;
        [ObservableProperty] private decimal _vat;
        [ObservableProperty] private int     _igub;
        [ObservableProperty] private decimal _ig;
        [ObservableProperty] private decimal _dcg;
        [ObservableProperty] private decimal _hms2;
        [ObservableProperty] private string _bigo = "";

        /// <summary>
        /// Computed on each read, so Gs 1000 and Vat 100 give 1100.
        /// </summary>
        public decimal Total => Gs + Vat;
        /// <summary>
        /// Codes 0 through 5 map to fixed labels; any other code, negatives included, yields an
        /// empty string.
        /// </summary>
        public string  IgubLabel => Igub switch { 0 => "현금", 1 => "은행", 2 => "어음", 3 => "카드", 4 => "기타", 5 => "상품권", _ => "" };
    }
}
