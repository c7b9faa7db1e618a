/*
 * Holds a combination code and house dimensions, and checks width and the two heights before use.
 */
namespace Alvolio.House.Cad;

/// <summary>
/// 조합 입력 매개변수.
/// </summary>
public sealed record HouseParams(int Code, double Width, double Length, double Height, double Hg1, double Hg2)
{
    public void Validate()
    {
        if (Width  <= 0) throw new ArgumentException("폭은 0보다 커야 합니다.",   nameof(Width));
        // Zero is accepted here, unlike width and Hg2.
        if (Hg1    <  0) throw new ArgumentException("측벽높이는 0 이상이어야 합니다.", nameof(Hg1));
        if (Hg2    <= 0) throw new ArgumentException("어깨높이는 0보다 커야 합니다.", nameof(Hg2));
    }
}
