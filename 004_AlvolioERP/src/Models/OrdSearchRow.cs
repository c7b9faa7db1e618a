/*
 * Holds one order's values for a data-bound search grid. Each field marked ObservableProperty
 * becomes a generated public property that raises change notification when it is set. The label
 * properties turn the numeric sales, status and payment codes into display text on every read.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.Models;

/// <summary>
/// ORD(주문) XKEY별 집계 행.
/// </summary>
public partial class OrdSearchRow : ObservableObject
{
    /// <summary>체크리스트 행 순번.</summary>
    public int CheckSeq { get; set; }

    [ObservableProperty]
    private string _xkey = "";

    [ObservableProperty]
    private string _gname = "";

    /// <summary>
    /// Only the value 1 reads as sales. Zero, 2 or any other code gives the full-width Ｘ mark.
    /// </summary>
    [ObservableProperty]
    private int _mgu;

    /// <summary>매출구분 한글 (1=매출 / 그 외=Ｘ)</summary>
    public string MguLabel => Mgu == 1 ? "매출" : "Ｘ";

    /// <summary>
    /// Codes missing from the switch, such as 4 or -1, show as their own digits, so Gu = 4 reads
    /// "4".
    /// </summary>
    [ObservableProperty]
    private int _gu;

    /// <summary>주문상태 한글 (0=입금전, 1=배송준비중, 2=배송완료, 3=포장중, 5=회수중, 6=취소완료, 7=교환완료)</summary>
    public string GuLabel => Gu switch
    {
        0 => "입금전",
        1 => "배송준비중",
        2 => "배송완료",
        3 => "포장중",
        5 => "회수중",
        6 => "취소완료",
        7 => "교환완료",
        _ => Gu.ToString()
    };

    /// <summary>
    /// As with Mgu, only 1 reads as paid and every other value shows Ｘ.
    /// </summary>
    [ObservableProperty]
    private int _oigub;

    /// <summary>입금구분 한글 (1=입금 / 그 외=Ｘ)</summary>
    public string IgubLabel => Oigub == 1 ? "입금" : "Ｘ";

    [ObservableProperty]
    private string _jdate = "";

    [ObservableProperty]
    private string _kdate = "";

    [ObservableProperty]
    private string _jname = "";

    [ObservableProperty]
    private string _jtel = "";

    [ObservableProperty]
    private string _bname = "";

    [ObservableProperty]
    private string _btel = "";

    [ObservableProperty]
    private string _bzip = "";

    [ObservableProperty]
    private string _bjuso = "";

    [ObservableProperty]
    private decimal _osg;

    [ObservableProperty]
    private decimal _obg1;

    [ObservableProperty]
    private int _bgu;

    [ObservableProperty]
    private string _bmsg = "";

    [ObservableProperty]
    private string _bno = "";

    [ObservableProperty]
    private string _bigo = "";

    /// <summary>
    /// The generated IsChecked property notifies on each change, so a two-way bound tick box shows
    /// the same value.
    /// </summary>
    [ObservableProperty]
    private bool _isChecked;
}
