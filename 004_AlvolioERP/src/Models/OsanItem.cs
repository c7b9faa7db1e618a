/*
 * One editable item row for data binding: OckDisplay fronts the integer Ock as text, and the
 * computed flags Sg1Changed and StockShort are re-announced whenever the fields they read change.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.Models;

/// <summary>
/// 오선 품목 입력 행.
/// </summary>
public partial class OsanItem : ObservableObject
{
    /// <summary>
    /// Ock 입력/표시용 문자열 (0이면 빈칸, 0 이상의 정수만 반영).
    /// </summary>
    public string OckDisplay
    {
        // Zero shows as an empty cell.
        get => Ock != 0 ? Ock.ToString() : "";
        set
        {
            // Blank or whitespace text resets Ock to 0.
            if (string.IsNullOrWhiteSpace(value))
            {
                Ock = 0;
                return;
            }

            // Unparsable or negative text is ignored and Ock keeps its value; " 12 " stores 12,
            // "-3" changes nothing.
            if (int.TryParse(value.Trim(), out var n) && n >= 0)
                Ock = n;
        }
    }

    /// <summary>기존 옵션번호(gc1)와 다르게 수정했는지</summary>
    public bool Sg1Changed
        => !string.IsNullOrEmpty(Gc1)
           && string.Equals(Sg1 ?? "", Gc1 ?? "", StringComparison.Ordinal) == false;

    /// <summary>
    /// 화면 표시용 부족 여부 — 공급량(cjg)이 주문요청량(osu)보다 적으면 부족.
    /// </summary>
    public bool StockShort => Osu > Cjg && Cjg > 0;

    /// <summary>
    /// OckDisplay has no backing field, so this hook re-announces it whenever Ock changes,
    /// including changes made from code.
    /// </summary>
    partial void OnOckChanged(int value) => OnPropertyChanged(nameof(OckDisplay));

    [ObservableProperty] private int _ock;
    /// <summary>
    /// Sg1Changed is true only when Gc1 is non-empty and Sg1 differs from it by ordinal comparison,
    /// so rows without Gc1 never count as edited.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Sg1Changed))] private string _sg1 = "";        // 옵션번호
    [ObservableProperty] private string _sName = "";     // 품목명
    [ObservableProperty] private string _kug = "";       // 규격
    [ObservableProperty] private string _unit = "";      // 단위
    [ObservableProperty] private int _cno = 1;           // 수량 (기본 1)
    /// <summary>
    /// StockShort needs Cjg above zero and below Osu: Osu 10 with Cjg 4 is short, while Cjg 0 is
    /// not flagged.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StockShort))] private decimal _cjg;       // 공급량 (cjg)
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StockShort))] private decimal _osu;       // 주문요청량 (osu)
    [ObservableProperty] private decimal _otg;          // 출고량 (otg)
    [ObservableProperty] private decimal _otgem;        // 출고잔량 (otgem)
    [ObservableProperty] private string _osna = "";     // 요청업체명 (osna)
    [ObservableProperty] private string _osku = "";     // 요청업체 거래처코드 (osku)
    [ObservableProperty] private string _okey = "";     // 담당직원명 (okey)
    [ObservableProperty] private string _osc = "";      // 연락처 (osc)
    [ObservableProperty] private string _obno = "";     // 담당자명 (obno)
    [ObservableProperty] private string _bigo = "";     // 비고 (bigo)
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Sg1Changed))] private string _gc1 = "";        // gc1 = 기존 옵션번호(수정 비교용)
    [ObservableProperty] private string _ogu1 = "";
    [ObservableProperty] private string _ogu2 = "";
    [ObservableProperty] private string _ogu3 = "";
    [ObservableProperty] private string _ogu4 = "";
    [ObservableProperty] private string _ogu5 = "";
    [ObservableProperty] private string _ogu6 = "";
    [ObservableProperty] private string _ogu = "";
    [ObservableProperty] private long? _scode;    // (로컬) 품목 선택 시 연결용
}
