/*
 * Holds one order line as bindable state for a grid row. The CommunityToolkit.Mvvm source
 * generator turns each underscored field into a public property that raises PropertyChanged when
 * it is set to a different value. Read-only members derive an icon and a tooltip text from
 * ProductStatus, and an excluded flag from Okey. Each instance keeps only its own state.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.Models;

/// <summary>
/// 주문 한 건 (Jorder 테이블 row) — 주문 그리드 1행.
/// Okey 가 비어 있으면 "올배송" 상태 (관리제외).
/// </summary>
public partial class OrderRow : ObservableObject
{
    /// <summary>
    /// The generated property drops the underscore and capitalises the name, so _no becomes No and
    /// _sCode becomes SCode. Assign the property rather than the field, because writing the field
    /// raises no change notification.
    /// </summary>
    [ObservableProperty] private int _no;                             // 행 번호 (1~N)

    /// <summary>
    /// String fields start as "" so bindings and the IsNullOrWhiteSpace check in IsIgnored see
    /// empty text instead of null until a value is loaded.
    /// </summary>
    [ObservableProperty] private string _ck = "";                     // 체크박스 (Jorder.ck)
    [ObservableProperty] private bool _selected;                      // UI 상태 only
    [ObservableProperty] private string _sCode = "";                  // S_Code — 쇼핑몰 상품코드
    [ObservableProperty] private string _sName = "";                  // S_name — 쇼핑몰 상품명
    [ObservableProperty] private string _kug = "";                    // kug — 10(일반)/20(용기)
    [ObservableProperty] private string _unit = "";                   // unit — 소/중 구분
    /// <summary>
    /// IsIgnored does not read this value; exclusion is decided from Okey alone.
    /// </summary>
    [ObservableProperty] private string _xkey = "";                   // xkey — '올배송' 마커
    /// <summary>
    /// An empty or whitespace-only value such as "  " makes IsIgnored true. Assigning null also
    /// counts as excluded.
    /// </summary>
    [ObservableProperty] private string _okey = "";                   // okey — 임의상품코드
    [ObservableProperty] private string _orderState = "";             // order_state — 현상태
    [ObservableProperty] private string _jname = "";                  // jname — 쇼핑몰 주문번호
    /// <summary>
    /// Quantity and money columns are decimal, so values like 1.5 keep their exact digits with no
    /// floating-point rounding.
    /// </summary>
    [ObservableProperty] private decimal _su;                         // su — 주문수량
    [ObservableProperty] private decimal _tg;                         // tg
    [ObservableProperty] private string _orderProductName = "";       // order_product_name
    [ObservableProperty] private string _orderProductSpec = "";       // order_product_spec
    /// <summary>
    /// The order and payment date-times are kept as text, so nothing here parses or checks them,
    /// and any sort on them compares characters.
    /// </summary>
    [ObservableProperty] private string _jdate = "";                  // jdate — 쇼핑몰 주문일시
    [ObservableProperty] private string _kdate = "";                  // kdate — 결제일시
    [ObservableProperty] private string _payKind = "";                // pay_kind
    [ObservableProperty] private string _payMethod = "";              // pay_method
    [ObservableProperty] private string _payCompany = "";             // pay_company
    [ObservableProperty] private string _jtel = "";                   // jtel — 구매자 전화
    [ObservableProperty] private string _selfCode = "";               // self_code
    [ObservableProperty] private string _mallCode = "";               // mall_code
    [ObservableProperty] private string _shipInfo = "";               // ship_info
    [ObservableProperty] private decimal _shipFee;                    // ship_fee
    [ObservableProperty] private string _shipKind = "";               // ship_kind
    [ObservableProperty] private string _bname = "";                  // bname — 수취인
    [ObservableProperty] private string _bzip = "";                   // bzip
    [ObservableProperty] private string _bjuso = "";                  // bjuso
    [ObservableProperty] private string _btel = "";                   // btel
    [ObservableProperty] private string _bmsg = "";                   // bmsg
    /// <summary>
    /// BuyAmt and TotalAmt are stored separately; nothing here derives one from the other or from
    /// Su.
    /// </summary>
    [ObservableProperty] private decimal _buyAmt;                     // buyamt
    [ObservableProperty] private decimal _totalAmt;                   // totalamt
    [ObservableProperty] private string _bno = "";                   // bno
    [ObservableProperty] private string _gubun = "";                  // gubun
    [ObservableProperty] private string _ogu1 = "";                   // ogubun1
    [ObservableProperty] private string _ogu2 = "";                   // ogubun2
    [ObservableProperty] private string _ogu3 = "";                   // ogubun3

    /// <summary>상품 매칭 상태 (UI 강조용, 메모리 only).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProductStatusIcon))]
    [NotifyPropertyChangedFor(nameof(ProductStatusText))]
    private ProductStatus _productStatus;

    /// <summary>상품 매칭 상태별 UI 표시 아이콘.</summary>
    public string ProductStatusIcon => ProductStatus switch
    {
        ProductStatus.Ok       => "✅",
        ProductStatus.NoMaster => "⚠",
        ProductStatus.NoScode  => "❌",
        _                      => "",
    };

    /// <summary>매칭 상태 한국어 텍스트 (DataGrid ToolTip 용).</summary>
    public string ProductStatusText => ProductStatus switch
    {
        ProductStatus.Ok       => "정상",
        ProductStatus.NoMaster => "마스터 없음",
        ProductStatus.NoScode  => "쇼핑몰 코드없음",
        _                      => "",
    };

    /// <summary>Okey 가 비어있으면 "올배송" 처리 (관리제외).</summary>
    public bool IsIgnored => string.IsNullOrWhiteSpace(Okey);
}
