/*
 * Models one order as a screen box. Items holds the rows, and the first row supplies the recipient
 * and delivery details. Totals and warning counts are computed from all rows on each read.
 * HeaderState holds the result of comparing the spreadsheet header with the stored order and
 * drives the state label, badge and border colours and the attention flag. HeaderDiffs lists each
 * differing field as a HeaderDiff.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.Models;

/// <summary>주문 하나에 대한 화면 모델. 상단 정보 + 우측 가격표 + 좌측 상품 목록.</summary>
public partial class OrderBoxModel : ObservableObject
{
    /// <summary>
    /// Setting HeaderState also raises change notification for StateLabel, StateBrush, BorderBrush
    /// and NeedAttention, because those are computed from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateLabel), nameof(StateBrush), nameof(BorderBrush), nameof(NeedAttention))]
    private OrderHeaderState _headerState;

    /// <summary>
    /// StateLabel reads HeaderDiffs.Count only when it is evaluated, and it is re-announced only on
    /// a HeaderState change. The differences must therefore be in place before HeaderState becomes
    /// Mismatch for the count to show.
    /// </summary>
    public ObservableCollection<HeaderDiff> HeaderDiffs { get; } = new();
    public ObservableCollection<OrderRow> Items { get; } = new();

    [ObservableProperty] private string _xkey = "";
    [ObservableProperty] private int    _ordGu = -1;  // >= 1 통합, == 0 개별
    [ObservableProperty] private bool   _saveSelected; // 저장 체크 여부

    /// <summary>총무 표: 이 주문을 펼쳐 보고 있는지 (접기 토글).</summary>
    [ObservableProperty] private bool _isExpanded = true;

    /// <summary>첫 행(대표 행)의 헤더. 상단 정보 표시용.</summary>
    public OrderRow? Header => Items.FirstOrDefault();

    // 바인딩 편의 프로퍼티 (XAML에서 {Binding Header.Jname} 대신 단순화)
    public string Jname   => Header?.Jname ?? "";
    /// <summary>
    /// With an empty Items list Header is null, so every header-derived string is empty and ShipFee
    /// is 0.
    /// </summary>
    public string Jtel    => Header?.Jtel ?? "";
    public string Bname   => Header?.Bname ?? "";
    public string Btel    => Header?.Btel ?? "";
    public string Bzip    => Header?.Bzip ?? "";
    public string Bjuso   => Header?.Bjuso ?? "";
    public string Jdate   => Header?.Jdate ?? "";
    public string Kdate   => Header?.Kdate ?? "";
    public string PayKind => Header?.PayKind ?? "";
    public string Bmsg    => Header?.Bmsg ?? "";
    public string Bno     => Header?.Bno ?? "";
    public decimal ShipFee => Header?.ShipFee ?? 0;

    /// <summary>
    /// Multiplies Su by Tg for each row and adds the results: rows (2, 1500) and (1, 3000) give
    /// 6000, and no rows give 0. ShipFee is not included.
    /// </summary>
    public decimal TotalAmt =>
        Items.Sum(i => i.Su * i.Tg);

    public int ItemCount => Items.Count;

    // ── 상품명 주의 표시 (현장 검토용) ──
    // 주소를 30자까지만 잘라 한 줄 요약으로 보여준다.
    public string BjusoSummary
    {
        get
        {
            var s = Bjuso ?? "";
            const int max = 30;
            // A 45-character address yields its first 30 characters plus "...", 33 in all; 30 or
            // fewer are returned unchanged.
            return s.Length <= max ? s : s.Substring(0, max) + "...";
        }
    }

    /// <summary>
    /// Any row whose ProductStatus is not Ok counts, so HasProductWarning is true exactly when
    /// WarningCount is above 0.
    /// </summary>
    public bool HasProductWarning =>
        Items.Any(i => i.ProductStatus != ProductStatus.Ok);
    public int WarningCount =>
        Items.Count(i => i.ProductStatus != ProductStatus.Ok);

    // ── 머리행 상태 표시 (개별/통합 행 모두) ──
    // StateLabel/StateBrush는 개별 주문·통합그룹 머리행 모두 HeaderState를
    // 근거로 같은 규칙을 쓴다.
    public string StateLabel => HeaderState switch
    {
        OrderHeaderState.New => "A 신규",
        OrderHeaderState.Match => "U-OK",
        OrderHeaderState.Mismatch => $"U 주의 ({HeaderDiffs.Count}건 다름)",
        _ => ""
    };

    // 행 전체가 아닌, 상태 배지(+테두리 보조 표시) 색만으로 인지하도록
    // 행 배경에 색칠하지 않는다.
    public Brush StateBrush => HeaderState switch
    {
        OrderHeaderState.New => new SolidColorBrush(Color.FromRgb(0x19, 0x76, 0xD2)), // 파랑: 신규=참고
        OrderHeaderState.Match => new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32)), // 초록: 잘 맞음=안심
        OrderHeaderState.Mismatch => new SolidColorBrush(Color.FromRgb(0xE6, 0x51, 0x00)), // 주황: 주의
        _ => Brushes.Gray
    };

    /// <summary>
    /// Each read creates a new brush for the three known states; any other state gets a shared
    /// light-gray brush.
    /// </summary>
    public Brush BorderBrush => HeaderState switch
    {
        OrderHeaderState.New => new SolidColorBrush(Color.FromRgb(0xBB, 0xDE, 0xFB)),
        OrderHeaderState.Match => new SolidColorBrush(Color.FromRgb(0xC8, 0xE6, 0xC9)),
        OrderHeaderState.Mismatch => new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x80)),
        _ => Brushes.LightGray
    };

    // 신규·맥락불일치만 현장에서 꼭 봐야 한다.
    public bool NeedAttention =>
        HeaderState == OrderHeaderState.New || HeaderState == OrderHeaderState.Mismatch;
}

/// <summary>엑셀 머리행 vs DB 주문 머리행의 필드 불일치 1건. 총무 검토용.</summary>
public partial class HeaderDiff : ObservableObject
{
    [ObservableProperty] private string _fieldName = "";
    [ObservableProperty] private string _excelValue = "";
    [ObservableProperty] private string _dbValue = "";
}
