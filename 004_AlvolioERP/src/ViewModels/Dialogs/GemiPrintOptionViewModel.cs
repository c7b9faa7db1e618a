/*
 * Holds the stock list print choices as bindable properties: base date, purchase or client side,
 * whether to include all stock, an optional category range from GubunItems, sort order and paper
 * orientation. IsGubunEnabled is derived from UseGubunFilter and is re-announced whenever the
 * filter changes, so bound combo boxes enable and disable with it. The three remark column options
 * are kept mutually exclusive by their change handlers, so at most one of them is on at a time.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Dialogs;

/// <summary>
/// 재고목록표(gemi) 출력 옵션 ViewModel
/// VB: gemihap.frm 의 Form_Load + Option1_Click + Check3_Click 이관
/// </summary>
public partial class GemiPrintOptionViewModel : ObservableObject
{
    /// <summary>기준일 (사용자 지정 시 표시/편집)</summary>
    [ObservableProperty]
    private DateTime
        _baseDate = DateTime.Today;

    /// <summary>구매처/거래처 선택 (true=구매처, false=거래처)</summary>
    [ObservableProperty]
    private bool
        _isPurchase;

    /// <summary>모든 재고 포함 (true=전체, false=재고있는 자재만)</summary>
    [ObservableProperty]
    private bool _includeAll;

    /// <summary>구분상품 포함 필터 사용 여부</summary>
    [ObservableProperty]
    private bool _useGubunFilter;

    /// <summary>구분상품 "FROM" (VB: Combo1.Text)</summary>
    [ObservableProperty]
    private Report.GubunGItem?
        _gubunFrom;

    /// <summary>구분상품 "TO" (VB: Combo2.Text)</summary>
    [ObservableProperty]
    private Report.GubunGItem?
        _gubunTo;

    /// <summary>GubunItems 목록 (콤보박스용)</summary>
    public ObservableCollection<Report.GubunGItem>
        GubunItems { get; } = [];

    /// <summary>콤보박스 활성화 여부</summary>
    public bool IsGubunEnabled => UseGubunFilter;

    /// <summary>정렬</summary>
    [ObservableProperty]
    private SortOrder _sort;

    /// <summary>용지방향</summary>
    [ObservableProperty]
    private PrintOrientation _orientation;

    /// <summary>Htel+Phone: 재고합계 대신 h텔수량+p홀수량 별도 컬럼으로 표시</summary>
    [ObservableProperty]
    private bool _showHtelInPhone;

    /// <summary>Htel(h텔 상품구분) 항목을 비고에 표시</summary>
    [ObservableProperty]
    private bool _showHtelInBigo;

    /// <summary>그리기타입(DrawType) 항목을 비고에 표시</summary>
    [ObservableProperty]
    private bool _showGereBigoInBigo;

    // UseGubunFilter 변경 시 IsGubunEnabled 동기화
    partial void OnUseGubunFilterChanged(bool value)
        => OnPropertyChanged(nameof(IsGubunEnabled));

    /// <summary>
    /// Turning on the combined h-tel and phone columns clears both remark options. The handler
    /// writes the backing fields directly, so the other generated setters and their handlers do not
    /// run, and it raises PropertyChanged by hand so bound check boxes still refresh.
    /// </summary>
    partial void OnShowHtelInPhoneChanged(bool value)
    {
        // Only a change to true clears the others, so unchecking leaves all three off. For
        // example, if ShowHtelInBigo is on and ShowHtelInPhone is checked, both remark flags
        // become false and only ShowHtelInPhone stays true.
        if (!value) return;
        _showHtelInBigo = false;
        OnPropertyChanged(nameof(ShowHtelInBigo));
        _showGereBigoInBigo = false;
        OnPropertyChanged(nameof(ShowGereBigoInBigo));
    }

    /// <summary>
    /// Uses the same rule as the handler above: checking this option clears the other two options
    /// and announces their new values.
    /// </summary>
    partial void OnShowHtelInBigoChanged(bool value)
    {
        if (!value) return;
        _showHtelInPhone = false;
        OnPropertyChanged(nameof(ShowHtelInPhone));
        _showGereBigoInBigo = false;
        OnPropertyChanged(nameof(ShowGereBigoInBigo));
    }

    /// <summary>
    /// Uses the same rule again, so whichever of the three options was set to true last is the one
    /// that stays on.
    /// </summary>
    partial void OnShowGereBigoInBigoChanged(bool value)
    {
        if (!value) return;
        _showHtelInPhone = false;
        OnPropertyChanged(nameof(ShowHtelInPhone));
        _showHtelInBigo = false;
        OnPropertyChanged(nameof(ShowHtelInBigo));
    }

    /// <summary>
    /// 용지 방향 (VB: Option1 Landscape / Option2 Portrait)
    /// </summary>
    public enum PrintOrientation
    {
        /// <summary>
        /// Landscape is the first member, so _orientation starts as Landscape.
        /// </summary>
        Landscape,
        Portrait,
    }

    /// <summary>
    /// 정렬 순서 (VB: Combo1 0~3)
    /// </summary>
    public enum SortOrder
    {
        /// <summary>
        /// The explicit numbers keep each member tied to its integer, so an int from 0 to 3 casts
        /// straight to the same member even if the members are reordered.
        /// </summary>
        Name = 0,    // 품명
        Code = 1,    // 코드
        Gubun = 2,    // 구분
        Balance = 3,    // 잔고
    }
}
