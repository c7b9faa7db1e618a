using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.Windows.WPF.Print;

/// <summary>
/// 양식본문 (V_PRINT_FORM_ITEM 1행).
/// PI_TXT 가 채워지면 키값/문자상수로, 비면 PI_GU 숫자값으로 해석.
///
/// 단위:
///   위치/크기: mm — MmToDip 상수로 WPF DIP 변환
///   선굵기: 1/10 mm
///   폰트: pt
///
/// PI_GU 91: 선 (Line)
/// PI_GU 92: 사각형 (Box)
/// PI_GU 99: 이미지 파일
/// PI_GU 90: 시스템 이미지
/// PI_GU 94: 줄 건너뛰기
/// </summary>
public partial class PrintFormItem : ObservableObject
{
    // ── DB 컬럼 (원시) ──
    public int PiId { get; set; }
    public int PfCode { get; set; }
    public string PfType { get; set; } = "";  // 양식구분
    public int? PiNo { get; set; }            // 정렬순서
    public byte PiGu { get; set; }            // bind key/시스템 분기
    public string? PiTxt { get; set; }        // 문자상수 (내용)
    public decimal PiXx { get; set; }         // 시작위치 가로
    public decimal PiYy { get; set; }         // 시작위치 세로
    public byte PiCnt { get; set; }           // 행수
    public string? PiFnt { get; set; }        // 글꼴명
    public decimal PiSz { get; set; }         // 글자크기 (pt 소수지원)
    public byte PiBold { get; set; }          // 글자스타일 (0=일반, 1=굵게, 2=기울임, 3=밑줄)
    public decimal? PiX2 { get; set; }        // 출력길이 (폭)
    public decimal? PiY2 { get; set; }        // 줄 두께 (mm)
    public string? PiWi { get; set; }         // 줄 색상
    public string? PiBs { get; set; }         // 배경색 (#RRGGBB)
    public decimal? PiH { get; set; }         // 가로넓이 (1/100mm)
    public decimal? PiW { get; set; }         // 세로길이 (1/100mm)

    // ── WPF 파생 (DIP 변환) ──
    public const double MmToDip = 96.0 / 25.4; // = 3.7795275590551185

    public double XDip => (double)PiXx * MmToDip;
    public double YDip => (double)PiYy * MmToDip;
    /// <summary>
    /// Width is the distance from the start position to PI_X2, e.g. PiXx 10 and PiX2 60 gives 50 mm
    /// ≈ 189 DIP; a missing or non-positive PI_X2 yields 0.
    /// </summary>
    public double WidthDip => PiX2.HasValue && PiX2.Value > 0
                              ? (double)(PiX2.Value - PiXx) * MmToDip
                              : 0;
    public double HeightDip => PiY2.HasValue && PiY2.Value > 0
                               ? (double)(PiY2.Value - PiYy) * MmToDip
                               : 0;
    /// <summary>
    /// PI_SZ is read as 1/10 mm here, e.g. 5 gives 0.5 mm ≈ 1.89 DIP; zero falls back to 0.5 DIP.
    /// </summary>
    public double StrokeDip => PiSz > 0
                               ? ((double)PiSz / 10.0) * MmToDip   // 1/10mm → DIP
                               : 0.5;                                // 기본값

    /// <summary>선/박스/이미지/본문 구분 (UI 색상·아이콘 분기용) — 91 선, 92 박스, 99 이미지파일, 90 시스템이미지, 94 건너뛰기</summary>
    public string ItemKind => PiGu switch
    {
        91 => "line",
        92 => "box",
        99 => "image_file",
        90 => "image_system",
        94 => "skip",           // 줄 건너뛰기
        _ => string.IsNullOrWhiteSpace(PiTxt) ? "bind" : "text",
    };

    /// <summary>A-B-C 구역 색상 분류</summary>
    public string PiArea { get; set; } = "";  // "A1", "A2", "B1", "B2", "B3", "C1", "C2", ""

    /// <summary>A-B-C 구역 색상 배경 (디자이너 시각 가이드)</summary>
    public string AreaColor => PiArea switch
    {
        "A1" => "#FFE5E5",  // 상단 헤더 (연한 빨강)
        "A2" => "#FFF0E0",  // 상단 푸터 (연한 주황)
        "B1" => "#FFFCE0",  // 중단 헤더 (연한 노랑)
        "B2" => "#E5FFE5",  // 중단 본문 (연한 초록)
        "B3" => "#E0F7FA",  // 중단 푸터 (연한 청록)
        "C1" => "#E5E5FF",  // 하단 헤더 (연한 파랑)
        "C2" => "#F3E5FF",  // 하단 푸터 (연한 보라)
        _    => "Transparent",
    };
    /// <summary>
    /// 디자이너 / 본문 표시용 라벨.
    /// 문자상수는 그대로, bind는 키값(⟨gu⟩) + PI_TXT 병기, 그 외는 빈 문자열.
    /// </summary>
    public string DisplayText => ItemKind switch
    {
        "text" => PiTxt ?? "",
        "bind" => $"⟨{PiGu}⟩" + (PiTxt is not null ? " " + PiTxt : ""),
        _ => "",
    };

    [ObservableProperty]
    private bool _isSelected;
}
