/*
 * Holds the order screen's bindable state as CommunityToolkit.Mvvm observable fields. The source
 * generator turns each underscored field into a public property that raises PropertyChanged only
 * when the new value differs from the old one. The edit-mode, lock, OSP and product-modified flags
 * also raise change notices for ShowOspTab, IsEditModeNot and IsCheck5Enabled, so bindings to
 * those names re-read them whenever any of these inputs changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class OrderManageViewModel : ObservableObject
{
    /// <summary>
    /// The loss panel starts closed whenever a new instance is created.
    /// </summary>
    [ObservableProperty]
    private bool _isLossPanelOpen = false;

    /// <summary>
    /// Changing edit mode notifies both IsEditModeNot and ShowOspTab, because each may depend on
    /// this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditModeNot))]
    [NotifyPropertyChangedFor(nameof(ShowOspTab))]
    private bool _isEditMode;

    // ★ 체크박스5 잠금 상태
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCheck5Enabled))]
    private bool _isCheck5Locked;

    // ★ OSP 체크박스
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowOspTab))]
    [NotifyPropertyChangedFor(nameof(IsCheck5Enabled))]
    private bool _hasOsp;

    // ★ 제품 상세정보 수정 여부
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowOspTab))]
    [NotifyPropertyChangedFor(nameof(IsCheck5Enabled))]
    private bool _hasProductModified;

    /// <summary>
    /// Starts on the first tab, index 0.
    /// </summary>
    [ObservableProperty]
    private int _selectedTabIndex = 0;

    [ObservableProperty]
    private string _xkey;

    [ObservableProperty]
    private string _jdate;

    [ObservableProperty]
    private string _kdate;

    [ObservableProperty]
    private bool _kgu;

    [ObservableProperty]
    private bool _isPaid;

    [ObservableProperty]
    private bool _isMtig;

    [ObservableProperty]
    private string _jname;

    [ObservableProperty]
    private string _jtel;

    [ObservableProperty]
    private string _bname;

    [ObservableProperty]
    private string _btel;

    [ObservableProperty]
    private string _bzip;

    [ObservableProperty]
    private string _bjuso;

    [ObservableProperty]
    private string _bmsg;

    [ObservableProperty]
    private string _bno;

    [ObservableProperty]
    private long _gereCode;

    [ObservableProperty]
    private string _gereName;

    [ObservableProperty]
    private string _workDate;

    [ObservableProperty]
    private bool _isIgSlip;

    /// <summary>
    /// The money values use decimal, so sums of these fields avoid binary floating-point rounding.
    /// </summary>
    [ObservableProperty]
    private decimal _osg;

    [ObservableProperty]
    private decimal _obg1;

    [ObservableProperty]
    private decimal _obg2;

    [ObservableProperty]
    private decimal _oig;

    [ObservableProperty]
    private decimal _hg;

    [ObservableProperty]
    private string _bigo;

    [ObservableProperty]
    private string _packerCode;

    [ObservableProperty]
    private string _oXkey;

    [ObservableProperty]
    private string _oPcode;

    [ObservableProperty]
    private long _oSgu;

    [ObservableProperty]
    private decimal _oSgem;
}
