/*
 * Bindable fee row for an order with sender and receiver fields, whose generated properties raise
 * change notifications and whose one read-only property turns the boolean Igu into a display
 * label.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.Models
{
    public partial class OrdbgFeeRow : ObservableObject
    {
        [ObservableProperty] private string _xkey  = "";
        [ObservableProperty] private string _gcode = "";
        [ObservableProperty] private string _bdate = "";
        [ObservableProperty] private decimal _bgem1;
        [ObservableProperty] private decimal _bgem2;
        [ObservableProperty] private decimal _bgem;
        [ObservableProperty] private bool    _igu;
        [ObservableProperty] private decimal _bsgem;
        [ObservableProperty] private string _jname = "";
        [ObservableProperty] private string _jtel  = "";
        [ObservableProperty] private string _bname = "";
        [ObservableProperty] private string _btel  = "";
        [ObservableProperty] private string _bjuso = "";
        [ObservableProperty] private string _obno  = "";
        [ObservableProperty] private string _bigo  = "";
        [ObservableProperty] private string _gName = "";

        /// <summary>
        /// Evaluated on each read from Igu: true gives the first label and false the fallback mark,
        /// so the label has only two possible values.
        /// </summary>
        public string IguLabel => Igu ? "입금" : "Ｘ";
    }
}
