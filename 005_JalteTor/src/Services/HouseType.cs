namespace JalteTor.Services;

/// 비닐하우스제품 한 행 = 분류 하나. 치수 없이도 목록 카드와 도면 분류 검증에 쓰임.
public sealed record HouseType(
    int Code, string Name, decimal Width, decimal Length,
    decimal Height, decimal Hg1, decimal Hg2, string Bigo);
