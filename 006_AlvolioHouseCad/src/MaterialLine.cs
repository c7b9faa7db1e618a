namespace Alvolio.House.Cad;

/// <summary>자재 목록의 한 행(부품번호, 품명, 규격, 단위, 수량, 구분).</summary>
public sealed record MaterialLine(int N1, string Name, string Spec, string Unit, double Qty, string Dn);
