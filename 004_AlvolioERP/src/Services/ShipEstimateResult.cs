/*
 * Holds the outcome of a shipping fee estimate. Each row derives its fee from box count and
 * per-box fee and builds its own display line, and the result sums those fees into a total on each
 * read.
 */
namespace Alvolio.ERP.Services;

/// <summary>택배 예상운임 행</summary>
public class ShipEstimateRow
{
    public int     BoxCount   { get; set; }    // 박스 수
    public decimal FeePerBox  { get; set; }    // 건당 운임
    /// <summary>
    /// Computed on each read; for example, 3 boxes at 4,000 give 12,000.
    /// </summary>
    public decimal Fee => FeePerBox * BoxCount; // 총 운임
    public bool    IsObfee    { get; set; }
    public string  Display
    {
        get
        {
            // Rows with IsObfee set use the fixed-fee wording and omit BoxName. Other rows name
            // the box and show ×count unless BoxCount is exactly 1.
            if (!IsObfee)
                return BoxCount == 1
                    ? $"{ShipName}: {Fee:N0}원  ({BoxName})"
                    : $"{ShipName} ×{BoxCount}박스: {Fee:N0}원  ({BoxName})";
            return BoxCount > 1
                ? $"{ShipName}: {Fee:N0}원  (설정운임 ×{BoxCount}회)"
                : $"{ShipName}: {Fee:N0}원  (설정운임)";
        }
    }
    public string  Sg1        { get; set; } = "";
    public string  ShipName   { get; set; } = "";
    public string  BoxName    { get; set; } = "";
}

/// <summary>예상운임 전체 결과</summary>
public class ShipEstimateResult
{
    public List<ShipEstimateRow>  Rows  { get; set; } = [];
    /// <summary>
    /// Recomputed on every read; an empty list gives 0.
    /// </summary>
    public decimal                TotalFee => Rows.Sum(r => r.Fee);

    /// <summary>입력 품목 중 택배비 계산에서 제외된 품목</summary>
    public List<string>           ExcludedItems { get; set; } = [];
}
