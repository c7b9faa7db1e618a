/*
 * Holds one editable line item of a receipt or shipment document; each private field becomes a
 * generated observable property that bound views follow. Quantity and the two unit prices feed two
 * computed amounts, which are re-announced whenever an input changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Doc
{
    /// <summary>
    /// 구매입고, 판매출고 등 품목 행
    /// Tgem = Su*Tg, Igem = Su*Ig 로 계산한다.
    /// </summary>
    public partial class MitgItem : ObservableObject
    {
        [ObservableProperty] private int _no1;
        [ObservableProperty] private string _sno = "";
        [ObservableProperty] private long _scode;
        [ObservableProperty] private string _sname = "";
        [ObservableProperty] private string _kug = "";
        [ObservableProperty] private string _unit = "";

        /// <summary>
        /// Su notifies both Tgem and Igem because both products use it; without either attribute a
        /// bound amount would stay stale.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Tgem))]
        [NotifyPropertyChangedFor(nameof(Igem))]
        private decimal _su;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Tgem))]
        private decimal _tg;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Igem))]
        private decimal _ig;

        [ObservableProperty] private int _prt = 1;
        [ObservableProperty] private string _pbg = "";
        [ObservableProperty] private int _cno;
        [ObservableProperty] private string _lotno = "";
        [ObservableProperty] private long _idno;
        [ObservableProperty] private long _icode;
        [ObservableProperty] private string _bg = "";

        /// <summary>
        /// These plain properties raise no change notification, so bound views do not refresh when
        /// they are set.
        /// </summary>
        public string MasterSname { get; set; } = "";
        public string MasterKug { get; set; } = "";
        public string MasterUnit { get; set; } = "";

        /// <summary>
        /// For example, Su 3 and Tg 1500 give Tgem 4500.
        /// </summary>
        public decimal Tgem => Su * Tg;

        public decimal Igem => Su * Ig;
    }
}
