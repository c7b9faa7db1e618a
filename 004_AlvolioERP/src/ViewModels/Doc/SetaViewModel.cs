/*
 * Defines the row types for an editable item grid, company combo choices and tax-invoice search
 * results. SetaItem recomputes Gem from Su and Dan as either changes. SetaSearchRow turns stored
 * numeric codes into display labels through computed properties.
 */
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MySqlConnector;
using Alvolio.ERP.Data.Doc;
using Alvolio.ERP.Data.Mac;
using Alvolio.ERP.Services;
using Alvolio.Windows.WPF.Msg;
using Alvolio.Windows.WPF.Sheet;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>세타 엔진 행 (편집 그리드).</summary>
public partial class SetaItem : ObservableObject
{
    [ObservableProperty] private string _mm = "";
    [ObservableProperty] private string _dd = "";
    [ObservableProperty] private string _sku = "";
    [ObservableProperty] private decimal _su;
    [ObservableProperty] private decimal _dan;
    [ObservableProperty] private decimal _gem;

    /// <summary>
    /// Gem changes only when both values are nonzero. With Su 3 and Dan 1500, Gem becomes 4500;
    /// setting Su to 0 afterwards leaves Gem at 4500.
    /// </summary>
    partial void OnSuChanged(decimal value) { if (Su != 0 && Dan != 0) Gem = Su * Dan; }
    partial void OnDanChanged(decimal value) { if (Su != 0 && Dan != 0) Gem = Su * Dan; }
}

/// <summary>회사 항목 (지출/수취 콤보용).</summary>
public class SetaCompany : ObservableObject
{
    public int Com { get; set; }
    public string CName { get; set; } = "";
    /// <summary>
    /// Com is padded to two digits, so Com 5 with CName "A" shows "05 A".
    /// </summary>
    public override string ToString() => $"{Com:D2} {CName}";
}

/// <summary>세금계산서 조회 결과 행.</summary>
public partial class SetaSearchRow : ObservableObject
{
    /// <summary>
    /// IsChecked is the only property that raises change notifications; the label properties are
    /// computed on read and raise no notifications.
    /// </summary>
    [ObservableProperty] private bool _isChecked;

    public int Mgu { get; set; }
    /// <summary>
    /// Only 21 shows 발급; every other value, including 0, shows 수취.
    /// </summary>
    public string MguLabel => Mgu == 21 ? "발급" : "수취";
    public string Kno { get; set; } = "";
    public int Sno { get; set; }
    public string Mday { get; set; } = "";
    public string Cname { get; set; } = "";
    public string Bname { get; set; } = "";
    public string Bsaup { get; set; } = "";
    public string Bg { get; set; } = "";
    public decimal Gem { get; set; }
    public string Pubcode { get; set; } = "";
    public string Issueid { get; set; } = "";
    public int Tbgu { get; set; }
    /// <summary>
    /// Codes with no entry in the map show as the bare number, so 12 displays "12".
    /// </summary>
    public string TbguLabel => TbguMap.TryGetValue(Tbgu, out var l) ? l : Tbgu.ToString();
    public string Tbtxt { get; set; } = "";
    public int Gu { get; set; }
    /// <summary>
    /// Only 1 shows 영수; any other value shows 청구.
    /// </summary>
    public string GuLabel => Gu == 1 ? "영수" : "청구";

    /// <summary>
    /// Each label carries its own code prefix, so TbguLabel for 4 reads "4.수신자 승인".
    /// </summary>
    private static readonly Dictionary<int, string> TbguMap = new()
    {
        [0] = "0.세금계산서등록", [1] = "1.전송대기", [2] = "2.전송처리",
        [3] = "3.수신자 미승인", [4] = "4.수신자 승인", [5] = "5.수신자 반송",
        [6] = "6.발행취소 요청", [7] = "7.발행취소/전송오류", [8] = "8.국세청 접수중",
        [9] = "9.국세청 전송",
    };
}
