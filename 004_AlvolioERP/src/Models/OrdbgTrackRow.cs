/*
 * Grid row whose Ck status code drives three computed display properties: a text colour, a label
 * and a colour for the charge amount. The toolkit's generated setters also raise change
 * notifications for those properties, so bound cells repaint without extra calls.
 */
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.Models;

/// <summary>
/// 설정완료 그리드 행.
/// </summary>
public partial class OrdbgTrackRow : ObservableObject
{
    [ObservableProperty] private int _rowNo;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CkColor))]
    [NotifyPropertyChangedFor(nameof(CkLabel))]
    [NotifyPropertyChangedFor(nameof(BgemColor))]
    private string _ck = "";
    [ObservableProperty] private string _xkey = "";
    [ObservableProperty] private int _no1;
    [ObservableProperty] private string _shipName = "";
    [ObservableProperty] private string _obno = "";
    [ObservableProperty] private decimal _bgem1;
    /// <summary>
    /// Bgem and BsgemDb are the two amounts BgemColor compares, so changing either re-notifies it.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(BgemColor))] private decimal _bgem;
    [ObservableProperty] private decimal _bgemDoseo;
    [ObservableProperty] private decimal _bgemEtc;
    [ObservableProperty] private decimal _bgemBydo;
    [ObservableProperty] private decimal _bgemHaha;
    [ObservableProperty] private string _carrier = "";
    [ObservableProperty] private string _pickTime = "";
    [ObservableProperty] private string _addr = "";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(BgemColor))] private decimal _bsgemDb;
    [ObservableProperty] private string _prodName = "";
    [ObservableProperty] private string _bigo = "";
    [ObservableProperty] private bool _isSelected;

    public Brush CkColor => Ck switch
    {
        "A" => Brushes.Red,
        "U" => Brushes.Black,
        "B" => Brushes.Green,
        "N" => Brushes.Gray,
        "X" => Brushes.Blue,
        "E" => Brushes.DarkGray,
        _ => Brushes.Black,
    };

    public Brush BgemColor
    {
        get
        {
            // N, X and E rows skip the comparison. Otherwise equal amounts show green, e.g. Bgem
            // 3000 against BsgemDb 3000, while 3000 against 3500 shows red.
            if (Ck is "N" or "X" or "E") return Brushes.Black;
            return Bgem == BsgemDb ? Brushes.Green : Brushes.Red;
        }
    }

    /// <summary>
    /// A code outside the six letters, including the empty default, shows the raw code as its label
    /// and black in CkColor.
    /// </summary>
    public string CkLabel => Ck switch
    {
        "A" => "A 신규",
        "U" => "U 완료",
        "B" => "B 중복",
        "N" => "N 없음",
        "X" => "X 번호무",
        "E" => "E 오류",
        _ => Ck,
    };
}
