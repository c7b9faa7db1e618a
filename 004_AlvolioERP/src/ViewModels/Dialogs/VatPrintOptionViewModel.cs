/*
 * Holds the choices for the VAT return print: base date, sales or purchase, an optional category
 * filter and its selection, period, total position and sort. GubunItems is a read-only reference
 * whose contents are filled from outside. IsGubunEnabled mirrors UseGubunFilter, so the category
 * selector is usable only while the filter is on. MonthHeaders starts as twelve null entries until
 * it is assigned.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Alvolio.ERP.ViewModels.Report;

namespace Alvolio.ERP.ViewModels.Dialogs;

/// <summary>
/// 부가가치세신고서(Vat) 인쇄 옵션 다이얼로그 ViewModel.
/// VatPrintOptionDialog.xaml 1:1 대응.
/// </summary>
public partial class VatPrintOptionViewModel : ObservableObject
{
    /// <summary>"최근 3개월" 옵션의 실측 기간 텍스트 (예: "(202603~202606)").</summary>
    public string Recent3RangeText { get; set; } = "";

    /// <summary>기준일.</summary>
    [ObservableProperty] private DateTime _baseDate = DateTime.Today;

    /// <summary>거래유형 — 매출(false) / 매입(true).</summary>
    [ObservableProperty] private bool _isPurchase;

    /// <summary>구분 필터 사용.</summary>
    [ObservableProperty] private bool _useGubunFilter;

    /// <summary>구분 목록.</summary>
    public ObservableCollection<GubunGItem> GubunItems { get; } = new();

    /// <summary>선택된 구분 항목.</summary>
    [ObservableProperty] private GubunGItem? _selectedGubun;

    /// <summary>구분 필터 활성 시 선택 박스 가드. UseGubunFilter에 묶임.</summary>
    public bool IsGubunEnabled => UseGubunFilter;

    /// <summary>UseGubunFilter 변경 시 IsGubunEnabled 바인딩 갱신 (CommunityToolkit ObservableProperty가 자동 생성하지 않으므로 수동 호출).</summary>
    partial void OnUseGubunFilterChanged(bool value)
    {
        // UseGubunFilter starts false. Without this call, a control bound to IsGubunEnabled would
        // stay disabled after the filter is turned on.
        OnPropertyChanged(nameof(IsGubunEnabled));
    }

    /// <summary>데이터 기간</summary>
    [ObservableProperty] private PeriodOption _period = PeriodOption.Recent3Months;

    /// <summary>합계 위치</summary>
    [ObservableProperty] private SumPosition _sumPos = SumPosition.LastPage;

    /// <summary>정렬</summary>
    [ObservableProperty] private SortOrder _sort = SortOrder.Name;

    /// <summary>
    /// 인쇄 리포트에 표시되는 1~12월 헤더.
    /// 옵션 창 표시 시 참고용.
    /// </summary>
    public string[] MonthHeaders { get; set; } = new string[12];

    /// <summary>
    /// Period and SumPos have the same shape as in the other print option view models, but they are
    /// separate nested types.
    /// </summary>
    public enum PeriodOption { Recent3Months, Quarter4 }
    public enum SumPosition { EachPage, LastPage }
    /// <summary>
    /// The values are explicit: casting gives Name 0, Code 1, Balance 3. No member has the value 2,
    /// so casting 2 yields an unnamed value. The default Sort is Name.
    /// </summary>
    public enum SortOrder { Name = 0, Code = 1, Balance = 3 }
}
