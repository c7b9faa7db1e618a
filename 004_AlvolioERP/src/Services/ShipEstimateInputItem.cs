/*
 * A plain data holder passed into the shipping fee estimate; it has no logic.
 */
namespace Alvolio.ERP.Services;

/// <summary>택배 운임 계산 입력용 수주 품목</summary>
public class ShipEstimateInputItem
{
    public long    Scode { get; set; }
    public decimal Su    { get; set; }
    public string  SName { get; set; } = "";  // 품목명
}
