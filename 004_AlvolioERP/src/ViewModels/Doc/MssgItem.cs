/*
 * Holds one mssg_item line with quantity Su, unit price Tg and amount Tgem. Changing Su or Tg
 * announces a Tgem change but does not compute it; RecalcTgem sets Tgem from the two. IsEmpty and
 * Clone support blank-row checks and row duplication.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>
/// 공장일마감(mssg_item) 라인 1건.
/// </summary>
public partial class MssgItem : ObservableObject
{
    // 번호
    public int No1 { get; set; }
    // 품목코드
    public long Scode { get; set; }
    [ObservableProperty] private string _sname = "";
    [ObservableProperty] private string _kug = "";
    [ObservableProperty] private string _unit = "";
    // 수량·단가·금액
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(Tgem))]
    private decimal _su;

    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(Tgem))]
    private decimal _tg;
    [ObservableProperty] private decimal _tgem; // 금액 = 수량 × 단가
    public decimal Ig { get; set; }
    public int Prt { get; set; } = 1;
    public string Pbg { get; set; } = "";

    // ── 마스터에서 가져온 읽기 전용 표시용 필드 ──
    public string MasterSname { get; set; } = "";
    public string MasterKug { get; set; } = "";
    public string MasterUnit { get; set; } = "";

    // ── 헬퍼 ──

    /// <summary>수량 × 단가로 금액 재계산</summary>
    public void RecalcTgem()
    {
        // Tgem is left as it was when either factor is zero, so setting Su to 0 keeps the earlier
        // amount; Su 3 and Tg 1500 gives 4500.
        if (Su != 0 && Tg != 0)
            Tgem = Su * Tg;
    }

    /// <summary>행이 비어 있는가 (품목 미선택)</summary>
    public bool IsEmpty => Scode == 0 && string.IsNullOrWhiteSpace(Sname) && string.IsNullOrWhiteSpace(Kug) && Su == 0 && Tg == 0;

    /// <summary>데이터 복사 (행 복제 기능에 사용)</summary>
    public MssgItem Clone() => new()
    {
        No1 = No1, Scode = Scode, Sname = Sname, Kug = Kug, Unit = Unit,
        Su = Su, Tg = Tg, Tgem = Tgem, Ig = Ig,
        Prt = Prt, Pbg = Pbg,
        MasterSname = MasterSname, MasterKug = MasterKug, MasterUnit = MasterUnit
    };
}
