/*
 * Defines a plain lookup item and the observable row models behind lists of customers, trade
 * entries, per-period totals and quotes. Each [ObservableProperty] field becomes a generated
 * public property that raises change notification, so bound rows can be edited in place; GeguItem
 * has plain properties without notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Code
{
    public class GeguItem
    {
        public int Gcode { get; set; }
        public string Name { get; set; } = "";
    }

    public partial class CustomerHubRow : ObservableObject
    {
        /// <summary>
        /// The toolkit strips the underscore and capitalises the field name, so bindings use the
        /// generated properties Code, Name, Tel and so on.
        /// </summary>
        [ObservableProperty] private long _code;
        [ObservableProperty] private string _name = "";
        [ObservableProperty] private string _tel = "";
        [ObservableProperty] private string _htel = "";
        [ObservableProperty] private string _fax = "";
        [ObservableProperty] private string _juso = "";
        [ObservableProperty] private string _gcode = "";
        [ObservableProperty] private string _bsaup = "";
        [ObservableProperty] private string _bdepo = "";
        [ObservableProperty] private string _bigo = "";
    }

    public partial class TradingRow : ObservableObject
    {
        [ObservableProperty] private int _mgu;       // 21 매출, 그 외 매입
        [ObservableProperty] private string _mday = "";
        [ObservableProperty] private int _no1;
        [ObservableProperty] private decimal _gs;
        [ObservableProperty] private decimal _vat;
        [ObservableProperty] private decimal _tgs;
        [ObservableProperty] private decimal _ig;
        [ObservableProperty] private int _igub;
        [ObservableProperty] private string _bigo = "";

        /// <summary>
        /// Only exactly 21 yields 매출; every other value, including the default 0, reads as 매입.
        /// </summary>
        public string GuLabel => Mgu == 21 ? "매출" : "매입";
        /// <summary>
        /// The unpaid balance is recomputed on each read: Tgs 110000 with Ig 40000 gives 70000, and
        /// an Ig larger than Tgs gives a negative result.
        /// </summary>
        public decimal Misg => Tgs - Ig;
    }

    public partial class SillRow : ObservableObject
    {
        [ObservableProperty] private string _period = "";
        [ObservableProperty] private decimal _salGs;
        [ObservableProperty] private decimal _salVat;
        [ObservableProperty] private decimal _salTgs;
        [ObservableProperty] private decimal _salIg;
        [ObservableProperty] private decimal _buyGs;
        [ObservableProperty] private decimal _buyTgs;
        [ObservableProperty] private decimal _buyIg;
    }

    public partial class EstimateRow : ObservableObject
    {
        [ObservableProperty] private string _kcode = "";
        [ObservableProperty] private string _kday = "";
        [ObservableProperty] private decimal _kgs;
        [ObservableProperty] private decimal _kvat;
        [ObservableProperty] private string _bigo = "";
    }
}
