using System;
using System.Globalization;
using System.Windows;

namespace Alvolio.Windows.WPF.Print;

/// <summary>
/// mm 단위 인쇄 좌표 헬퍼.
///
/// <para>용어:</para>
/// <list type="bullet">
///   <item><b>DIP</b> — Device Independent Pixel (1/96 inch, WPF 좌표 단위). 96 DIP = 25.4 mm.</item>
///   <item><b>PT</b> — Point = 1/72 inch. 1 PT = 4/3 DIP (HTML 폰트 사이즈 단위 호환).</item>
///   <item><b>mm</b> — Millimeter. 1 mm = 96/25.4 = 3.7795... DIP.</item>
/// </list>
/// </summary>
public static class PrintMm
{
    /// <summary>1 mm 당 DIP (= 96 / 25.4).</summary>
    public const double DipPerMm = 96.0 / 25.4;

    /// <summary>1 PT 당 DIP (= 96 / 72).</summary>
    public const double DipPerPt = 96.0 / 72.0;

    /// <summary>1 inch 당 DIP (= 96).</summary>
    public const double DipPerInch = 96.0;

    /// <summary>
    /// Worked example: 10 mm gives 10 × 96 / 25.4 ≈ 37.8 DIP, and 210 mm (A4 width) gives about
    /// 793.7 DIP.
    /// </summary>
    public static double Dip(double mm) => mm * DipPerMm;
    public static double Pt(double pt)   => pt * DipPerPt;
    public static double Inch(double inch) => inch * DipPerInch;

    /// <summary>A4 사이즈 (210×297 mm) DIP 단위.</summary>
    public static Size A4Portrait   => new(Dip(210), Dip(297));
    /// <summary>
    /// Landscape sizes only swap the width and height of the portrait sheet. A3 landscape is 420 mm
    /// wide, which is twice the A4 short side.
    /// </summary>
    public static Size A4Landscape  => new(Dip(297), Dip(210));
    public static Size A3Landscape  => new(Dip(420), Dip(297));

    /// <summary>orient 가 "landscape" (대소문자 무시) 이면 A4 가로, 그 외는 A4 세로 (DIP).</summary>
    public static Size PageSize(string paper, string orient)
    {
        // paper 는 사용하지 않음. 시그니처는 호출자 호환.
        _ = paper;
        // A null orient compares unequal, so the page is A4 portrait. Any value other than
        // "landscape", such as "LANDSCAPE " with a trailing space, also gives portrait.
        return string.Equals(orient, "landscape", StringComparison.OrdinalIgnoreCase)
            ? A4Landscape
            : A4Portrait;
    }

    /// <summary>
    /// 고정 인쇄가능영역 (mm). 좌표 프레임 = 인쇄시트 기준: Left 10mm, Right = Left+Width.
    /// </summary>
    public static readonly PrintArea A4PortraitArea = new(leftMm: 10, widthMm: 190);
    /// <summary>A4 가로 — Left 10 + Width 277.</summary>
    public static readonly PrintArea A4LandscapeArea = new(leftMm: 10, widthMm: 277);
    /// <summary>A3 가로 — Left 10 + Width 400.</summary>
    public static readonly PrintArea A3LandscapeArea = new(leftMm: 10, widthMm: 400);

    /// <summary>인쇄가능영역 (mm). 좌표축 = 인쇄시트 기준. +X→오른쪽, +Y→아래.</summary>
    public readonly struct PrintArea(double leftMm, double widthMm)
    {
        /// <summary>시트 왼쪽 기준 가로 시작 (mm).</summary>
        public readonly double LeftMm = leftMm;
        /// <summary>가로길이 (mm).</summary>
        public readonly double WidthMm = widthMm;

        /// <summary>가로 중심 (mm).</summary>
        public double CenterXMm => LeftMm + WidthMm / 2.0;
        /// <summary>오른쪽 종료 (mm) = Left + Width.</summary>
        public double RightMm => LeftMm + WidthMm;
    }

    /// <summary>
    /// csv "1.5,0,3,0" → L/R/T/B mm tuple. 값이 없는 항목은 8 mm.
    /// </summary>
    public static (double L, double R, double T, double B) ParseMargin(string? csv)
    {
        // Every side starts at the 8 mm default. A missing entry or a blank csv leaves its side at
        // 8 mm.
        double l = 8.0, r = 8.0, t = 8.0, b = 8.0;
        if (!string.IsNullOrWhiteSpace(csv))
        {
            string[] parts = csv.Split(',');
            // An entry that fails to parse keeps its 8 mm default. So "abc,5" gives L=8, R=5.
            // Parsing uses the invariant culture, and an entry after the fourth comma is ignored.
            if (parts.Length >= 1 && double.TryParse(parts[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double v0)) l = v0;
            if (parts.Length >= 2 && double.TryParse(parts[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double v1)) r = v1;
            if (parts.Length >= 3 && double.TryParse(parts[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double v2)) t = v2;
            if (parts.Length >= 4 && double.TryParse(parts[3], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double v3)) b = v3;
        }

        return (l, r, t, b);
    }
}
