namespace Alvolio.House.Cad;

/// <summary>
/// 배치 규칙 — 조합 코드별 부재 간격·개수·출입문 크기 등의 배치 값.
/// </summary>
/// <param name="RafterPitch">서까래 간격(m).</param>
/// <param name="PurlinRows">길이방향(Y) 도리·가로지지개 열 수.</param>
/// <param name="GablePosts">양측벽 기둥 쌍 수.</param>
/// <param name="GableBeams">양측벽 연결보 개수.</param>
/// <param name="VentAxisRatio">환기 축 비율.</param>
/// <param name="DoorW">출입문 폭(m).</param>
/// <param name="DoorH">출입문 높이(m).</param>
/// <param name="Spans">스팬 수(단동=1, 그 이상=연동).</param>
/// <param name="ColumnPitch">연동 칸막이 기둥 피치(m). 0 이면 칸막이 미배치.</param>
/// <param name="WindWall">연동 환기창 측벽 길이(m). 0 이면 환기창 미배치.</param>
/// <param name="TrussDepth">연동 환기창 측벽 들어간 거리(m).</param>
/// <param name="ArcSegments3D">3D 아치(곡면) 분할 수</param>
/// <param name="RafterN1">서까래 부품번호</param>
/// <param name="RafterDivisor">서까래 그룹 수량 분모</param>
/// <param name="Note">규칙 설명</param>
public sealed record PlacementRules(
    double RafterPitch    = 0.6,
    int    PurlinRows     = 5,
    int    GablePosts     = 5,
    int    GableBeams     = 3,
    double VentAxisRatio  = 0.7,
    double DoorW          = 1.3,
    double DoorH          = 1.75,
    int    Spans          = 1,
    double ColumnPitch    = 0.0,
    double WindWall       = 0.0,
    double TrussDepth     = 0.0,
    int    ArcSegments3D  = 24,
    int    RafterN1       = 1001,
    double RafterDivisor  = 1.0,
    string Note           = "배치규칙: 단동 기본")
{
    /// <summary>측벽 세그먼트 수(고정값).</summary>
    public const int WindWallSegments = 8;

    /// <summary>단동 여부 — 스팬이 하나이고 환기창 측벽이 없으면 참.</summary>
    public bool IsSingleSpan => Spans == 1 && WindWall == 0;

    /// <summary>
    /// 조합 코드별 규칙. 200801(08-연동-1형)은 연동 3동 규칙, 그 외는 단동 기본 규칙.
    /// </summary>
    public static PlacementRules For(int hnameCode)
        => hnameCode == 200801
            ? new PlacementRules(RafterPitch: 0.6, PurlinRows: 3, GablePosts: 3, GableBeams: 3,
                                 VentAxisRatio: 0.5, DoorW: 1.2, DoorH: 2.2,
                                 Spans: 3, ColumnPitch: 4.0, WindWall: 1.5, TrussDepth: 0.45,
                                 ArcSegments3D: 12, RafterN1: 2010, RafterDivisor: 6.0,
                                 Note: "배치규칙: 연동 3동(08-연동-1형 개념도)")
            : new PlacementRules();

    /// <summary>
    /// Supported holds 201003 and 200801, but For gives a distinct rule set only to 200801; any
    /// other code, supported or not, gets the single-span defaults.
    /// </summary>
    public static bool IsSupported(int hnameCode) => Supported.Contains(hnameCode);

    /// <summary>
    /// Initialized after IsSupported in text order, but static fields initialize before any static
    /// member runs, so IsSupported never sees null.
    /// </summary>
    private static readonly HashSet<int> Supported = new() { 201003, 200801 };
}
