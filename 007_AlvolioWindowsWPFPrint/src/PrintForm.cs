using System.Collections.Generic;

namespace Alvolio.Windows.WPF.Print;

/// <summary>
/// 문서양식 마스터 (V_PRINT_FORM 1행).
/// 매입서·매출서가 PF_TYPE 컬럼으로 구분.
/// 단위: 밀리미터(mm).
/// </summary>
public class PrintForm
{
    public int PfId { get; set; }              // 양식식별번호
    public int PfCode { get; set; }            // 양식코드
    public string PfType { get; set; } = "";   // 양식구분 (매출서/매입서)
    public string PfName { get; set; } = "";   // 양식명
    // 가로
    public decimal PfMx { get; set; }       // 폭
    /// <summary>
    /// Decimal mm values hold fractional sizes.
    /// </summary>
    public decimal PfMy { get; set; }       // 높이
    public decimal PfAx { get; set; }       // 좌우여백
    public decimal PfAy { get; set; }       // 상하여백
    public int PfAc { get; set; }          // 가로간격
    // 세로
    public decimal PfBx { get; set; }       // 폭
    public decimal PfBy { get; set; }       // 높이
    public int PfBc { get; set; }          // 세로간격
    public decimal PfHi { get; set; }       // 옵션

    public int PfCx { get; set; }          // 예약필드
    public int PfCy { get; set; }          // 예약필드
    public byte PfOx { get; set; }          // 양식형식
    public byte PfDf { get; set; }          // 기본설정
    public string? PfDn { get; set; }        // 설명
    public List<PrintFormItem> Items { get; set; } = new();
}
