/*
 * Declares plain data rows for a packing-performance report. They hold a gift item choice, a
 * per-packer totals row with flags for the totals and unassigned rows, and a detail row with an
 * order key, date, name, quantity and a numeric Pck value with its label.
 */
namespace Alvolio.ERP.ViewModels.Etc;

/// <summary>
/// A combo item for a gift product, keyed by a text goods code instead of an int.
/// </summary>
public class SagItem
{
    public string GCode { get; set; } = "";     // 사은품 코드 (goods key)
    public string Display { get; set; } = "";   // "코드 : 품명"
}

/// <summary>포장실적집계표 행(포장자)</summary>
public class PackStatsRow
{
    public int Code { get; set; }              // 포장자 코드 (p_code)
    public string Name { get; set; } = "";     // 포장자명
    public decimal Cn { get; set; }            // ord 배송건수
    public decimal Scn { get; set; }           // 포장상품종수 (osan)
    public decimal Pcn { get; set; }           // 포장건수
    public decimal Psu { get; set; }           // 포장상품수량
    public bool IsSummary { get; set; }        // 합계 행
    public bool IsNullOwner { get; set; }      // p_code NULL (미지정) 행 구분 배경색
}

/// <summary>포장실적 Detail 행</summary>
public class PackDetailRow
{
    public string Xkey { get; set; } = "";
    public string Jdate { get; set; } = "";
    public string Sname { get; set; } = "";
    public decimal Osu { get; set; }
    public int Pck { get; set; }
    public string PckLabel { get; set; } = "";
}
