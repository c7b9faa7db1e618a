using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Alvolio.Windows.WPF.Print;

/// <summary>
/// 인쇄 — Canvas 드로잉 API 모음.
///
/// 원본의
///   Sm_line, Sm_text, Sm_text_w, Call_박스B, Call_박스BB
/// 를 WPF Canvas API로 재현.
///
/// 좌표 단위: mm.
/// </summary>
public static class PrintDraw
{
    // ─────────────────────────────────────────────────────────────────────────
    // 기본 도형
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// 선 그리기 (Sm_line 재현).
    /// </summary>
    public static void DrawLine(
        Canvas c,
        double x1Mm, double y1Mm,
        double x2Mm, double y2Mm,
        double stroke = 5.0,
        Brush? color = null)
    {
        // Stroke uses the same unit CalrirenPrint.CalrirenLine expects; this wrapper only fixes argument
        // order.
        CalrirenPrint.CalrirenLine(c, x1Mm, y1Mm, x2Mm, y2Mm, stroke, color);
    }

    /// <summary>
    /// 사각형 테두리 그리기.
    /// </summary>
    public static void DrawRect(
        Canvas c,
        double xMm, double yMm,
        double wMm, double hMm,
        double stroke = 6.0,
        Brush? color = null,
        bool dashed = false)
    {
        // Width and height are turned into the opposite corner, e.g. x 10, w 50 gives right edge
        // 60.
        CalrirenPrint.CalrirenBox(c, xMm, yMm, xMm + wMm, yMm + hMm, stroke, color, dashed);
    }

    /// <summary>
    /// 이중선 (2줄) 그리기.
    /// </summary>
    public static void DrawDoubleLineColor(
        Canvas c,
        double x1Mm, double x2Mm,
        double yMm,
        double gapMm = 1.0,
        double stroke = 10.0,
        Brush? color = null)
    {
        CalrirenPrint.CalrirenLine(c, x1Mm, yMm, x2Mm, yMm, stroke, color);
        // The second line sits gapMm below the first, so the pair spans gapMm plus the stroke.
        CalrirenPrint.CalrirenLine(c, x1Mm, yMm + gapMm, x2Mm, yMm + gapMm, stroke, color);
    }

    /// <summary>구분선 종류.</summary>
    public enum DividerKind
    {
        /// <summary>cut 실선(재단선) — 가로선.</summary>
        Cut = 0,
        /// <summary>center 중심선 — 세로선.</summary>
        Center = 1,
    }

    /// <summary>
    /// 구분선 — 재단선(가로)/중심선(세로).
    ///
    /// 매핑:
    ///   Cut + y1=세로위치 → x 5~200mm 가로선
    ///   Center + x=중심 + y1/y2=시작/끝 → 세로선
    /// </summary>
    public static void DrawDividerLine(
        Canvas c,
        DividerKind kind,
        double y1Mm,
        double y2Mm = 0,
        double xMm = 0,
        double stroke = 5.0,
        Brush? color = null)
    {
        if (kind == DividerKind.Cut)
        {
            // A cut line always runs from x 5 to x 200 mm regardless of xMm and y2Mm.
            CalrirenPrint.CalrirenLine(c, 5, y1Mm, 200, y1Mm, stroke, color);
        }
        else
        {
            CalrirenPrint.CalrirenLine(c, xMm, y1Mm, xMm, y2Mm, stroke, color);
        }
    }

    /// <summary>
    /// 문자열 출력 (Sm_text_w 재현).
    /// boxW > 0이면 PutTextClip, boxW=0이면 CalrirenText 경로.
    /// </summary>
    public static void DrawText(
        Canvas c,
        double xMm, double yMm,
        string text,
        double fontSize,
        string align = "L",
        double boxH = 0,
        string fontBIU = "",
        Brush? color = null,
        string? fontFamily = null,
        double paddingMm = 0,
        double boxW = 0)
    {
        // A positive box width selects the clipped path; with width 0 the text is placed at its
        // anchor with no width limit.
        if (boxW > 0)
        {
            CalrirenText.PutTextClip(c, xMm, yMm, text, fontSize, align, boxW, boxH, color, fontBIU, fontFamily);
        }
        else
        {
            CalrirenPrint.CalrirenText(c, xMm, yMm, text, fontSize, align, color, fontBIU, boxH, fontFamily, paddingMm);
        }
    }

    /// <summary>
    /// 제목 텍스트 — 전체폭 중앙 정렬 (설계서·청구서 제목 등).
    /// </summary>
    public static void DrawFormTitle(
        Canvas c,
        double pageLeftMm,
        double pageWidthMm,
        double yMm,
        string text,
        double fontSize,
        string fontBIU = "B",
        string? fontFamily = null)
    {
        // Centre alignment "M" across the full page width puts the title in the page middle.
        DrawText(c, pageLeftMm, yMm, text, fontSize, "M", 0, fontBIU, null, fontFamily, 0, pageWidthMm);
    }

    /// <summary>
    /// 중심 박스 텍스트 — left + width 영역 수평 중앙 정렬.
    /// </summary>
    public static void DrawTextCenter(
        Canvas c,
        double leftMm, double widthMm,
        double yMm,
        string text,
        double fontSize,
        string fontBIU = "",
        string? fontFamily = null,
        double boxH = 0,
        Brush? color = null)
    {
        DrawText(c, leftMm, yMm, text, fontSize, "M", boxH, fontBIU, color, fontFamily, 0, widthMm);
    }

    /// <summary>
    /// 박스 내 텍스트 출력 (Sm_text_w 재현). 직접 CalrirenTextW 호출 버전.
    /// </summary>
    public static void DrawTextW(
        Canvas c,
        double xMm, double yMm,
        string text,
        double fontSize,
        double boxW,
        double boxH = 0,
        double minFont = 5.0,
        string fontBIU = "",
        string align = "L",
        Brush? color = null,
        string? fontFamily = null)
    {
        CalrirenPrint.CalrirenTextW(c, xMm, yMm, text, fontSize, align, color, fontBIU, boxH, boxW, minFont, fontFamily);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // 박스 함수 (Call_박스 재현)
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// 행 테두리 박스 (Call_박스B 재현).
    ///
    ///   - 상단 / 제목 아래 / 하단 가로선 → strokeW[0]
    ///   - 나머지 행경계 → strokeW[1]
    ///   - 수직 그리드선 → 외곽 strokeW[0], 내부 strokeW[2]
    /// </summary>
    public static void DrawBoxB(
        Canvas c,
        double x1Mm, double y1Mm,
        double rowHeightMm,
        int rows,
        double[] strokeW,
        double[] colWidths,
        string?[] headers,
        double fontSize = 11,
        string fontBIU = "")
    {
        // strokeW needs at least three entries: outer, row and inner column strokes.
        double totalWMm = colWidths.Sum();
        double totalHMm = rowHeightMm * rows;

        // 수직 그리드선
        double x = x1Mm;
        CalrirenPrint.CalrirenLine(c, x, y1Mm, x, y1Mm + totalHMm, strokeW[0]);
        for (int i = 0; i < colWidths.Length; i++)
        {
            // Headers may be shorter than the columns; missing or empty headers leave that column
            // untitled.
            if (i < headers.Length && !string.IsNullOrEmpty(headers[i]))
            {
                CalrirenPrint.CalrirenText(c, x + colWidths[i] / 2, y1Mm, headers[i], fontSize, "M", null, fontBIU, rowHeightMm);
            }
            x += colWidths[i];
            // Only the last column's right edge uses the outer stroke.
            double w = i == colWidths.Length - 1 ? strokeW[0] : strokeW[2];
            CalrirenPrint.CalrirenLine(c, x, y1Mm, x, y1Mm + totalHMm, w);
        }

        // 수평 행선: 상단·제목 아래·하단은 굵은 선, 나머지는 얇은 선
        for (int i = 0; i <= rows; i++)
        {
            double yy = y1Mm + rowHeightMm * i;
            // Rows 0 and 1 bound the header row, so the first data row boundary is also thick; a
            // zero row stroke skips thin lines entirely.
            double w = (i == 0 || i == 1 || i == rows) ? strokeW[0] : strokeW[1];
            if (w > 0) CalrirenPrint.CalrirenLine(c, x1Mm, yy, x1Mm + totalWMm, yy, w);
        }
    }

    /// <summary>
    /// 병합 셀 테두리 박스 (Call_박스BB 재현).
    ///
    ///   - cnArray 값 1 → 단일 셀 (제목+데이터 높이 전체)
    ///   - cnArray 값 n > 1 → n개 열 병합 제목 + 열별 데이터 셀
    ///   - heArray: [제목행 높이, 데이터 제목행 높이, 데이터 행 높이]
    /// </summary>
    public static void DrawBoxBB(
        Canvas c,
        double x1Mm, double y1Mm,
        double[] heArray,
        int rows,
        double[] strokeW,
        int[] cnArray,
        double[] colWidths,
        string[] text,
        double[] sizes,
        Brush? color = null,
        string? fontBIU = null)
    {
        double totalWMm = colWidths.Sum();
        // Height is header plus sub-header plus one data height per row, e.g. 8 + 6 + 5×3 = 29 mm.
        double totalHMm = heArray[0] + heArray[1] + heArray[2] * rows;

        // 외곽 수직선 (왼쪽 — 시작 굵기)
        CalrirenPrint.CalrirenLine(c, x1Mm, y1Mm, x1Mm, y1Mm + totalHMm, strokeW[0], color);

        double x = x1Mm;
        // textIndex and colIndex advance separately: a merged group uses one title text plus one
        // text per column.
        int textIndex = 0, colIndex = 0;

        for (int k = 0; k < cnArray.Length; k++)
        {
            int cn = cnArray[k];
            if (cn == 1)
            {
                // 단일 셀 — 제목 + 데이터 높이 전체에 텍스트
                if (textIndex < text.Length)
                {
                    DrawCenteredText(c, x + colWidths[colIndex] / 2, y1Mm, text[textIndex],
                        sizes[0], heArray[0] + heArray[1], fontBIU);
                }
                x += colWidths[colIndex];
                textIndex++;
                colIndex++;
            }
            else
            {
                // 병합 셀
                double totalSpan = 0;
                // colWidths must hold at least the sum of cnArray values, or this indexing
                // overruns.
                for (int i = 0; i < cn; i++) totalSpan += colWidths[colIndex + i];

                // 제목 텍스트
                if (textIndex < text.Length)
                {
                    DrawCenteredText(c, x + totalSpan / 2, y1Mm, text[textIndex], sizes[1], heArray[0], fontBIU);
                }
                textIndex++;

                // 제목/데이터 행 구분선
                CalrirenPrint.CalrirenLine(c, x, y1Mm + heArray[0], x + totalSpan, y1Mm + heArray[0], strokeW[4], color);

                // 데이터 행 셀 텍스트 + 수직 내부선
                int j = 0;
                while (j < cn)
                {
                    if (textIndex < text.Length)
                    {
                        DrawCenteredText(c, x + colWidths[colIndex] / 2, y1Mm + heArray[0], text[textIndex],
                            sizes[2], heArray[1], fontBIU);
                    }
                    x += colWidths[colIndex];
                    textIndex++;
                    colIndex++;
                    j++;

                    if (j < cn)
                    {
                        // 병합 셀 내부 수직선
                        CalrirenPrint.CalrirenLine(c, x, y1Mm + heArray[0], x, y1Mm + totalHMm, strokeW[4], color);
                    }
                }
            }

            // 마지막 열 오른쪽 외곽선
            double strokeRight = (k == cnArray.Length - 1) ? strokeW[0] : strokeW[2];
            // Group boundaries use the inner stroke; only the final group's right edge uses the
            // outer stroke.
            CalrirenPrint.CalrirenLine(c, x, y1Mm, x, y1Mm + totalHMm, strokeRight, color);
        }

        // 상단 외곽선 (제목행 위)
        CalrirenPrint.CalrirenLine(c, x1Mm, y1Mm, x1Mm + totalWMm, y1Mm, strokeW[0], color);
        // 제목-데이터 블록 하단 구분선
        CalrirenPrint.CalrirenLine(c, x1Mm, y1Mm + heArray[0] + heArray[1],
                        x1Mm + totalWMm, y1Mm + heArray[0] + heArray[1], strokeW[0], color);

        // 데이터 행 사이 수평 내부선
        double curY = y1Mm + heArray[0] + heArray[1];
        // Inner lines are drawn between data rows only; with rows 0 or 1 none are drawn.
        for (int i = 1; i < rows; i++)
        {
            curY += heArray[2];
            if (strokeW[1] > 0)
                CalrirenPrint.CalrirenLine(c, x1Mm, curY, x1Mm + totalWMm, curY, strokeW[1], color);
        }

        // 마지막 행 하단 외곽선
        curY += heArray[2];
        CalrirenPrint.CalrirenLine(c, x1Mm, curY, x1Mm + totalWMm, curY, strokeW[0], color);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // 셀 텍스트 헬퍼
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// 셀 중앙 텍스트.
    ///
    /// cellHeight > 0: 셀 높이(mm) 전달 시 CalrirenText가 수직 중앙 정렬.
    /// cellHeight=0이면 yMm(호출부 상단 기준).
    /// </summary>
    private static void DrawCenteredText(
        Canvas c,
        double xMm, double yMm,
        string text,
        double fontSize,
        double cellHeight,
        string fontBIU)
    {
        CalrirenPrint.CalrirenText(c, xMm, yMm, text, fontSize, "M", null, fontBIU ?? "", cellHeight);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // 원형
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// 원형 테두리 그리기.
    /// 도장 자리, 원형 QR 테두리 등.
    /// </summary>
    /// <param name="c">대상 Canvas.</param>
    /// <param name="xMm">원 좌상단 x (mm).</param>
    /// <param name="yMm">원 좌상단 y (mm).</param>
    /// <param name="wMm">원 폭 (mm).</param>
    /// <param name="hMm">원 높이 (mm).</param>
    /// <param name="strokeMWidth">선 굵기 (1/10 mm).</param>
    /// <param name="color">선 색상. null이면 Brushes.Black.</param>
    public static void DrawEllipse(
        Canvas c,
        double xMm, double yMm,
        double wMm, double hMm,
        double strokeMWidth = 1.0,
        Brush? color = null)
    {
        var ellipse = new Ellipse
        {
            Width = CalrirenPrint.Dip(wMm),
            Height = CalrirenPrint.Dip(hMm),
            Stroke = color ?? Brushes.Black,
            StrokeThickness = CalrirenPrint.Dip(strokeMWidth / 10),
        };
        Canvas.SetLeft(ellipse, CalrirenPrint.Dip(xMm));
        Canvas.SetTop(ellipse, CalrirenPrint.Dip(yMm));
        c.Children.Add(ellipse);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // 고정형 박스 (Call_박스K 재현)
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// 고정형 박스 — 서류 상단 결재란 (Call_박스K 재현).
    /// 왼쪽 라벨 셀 + 결재자 이름 셀 여러 개 + 하단 서명란.
    /// </summary>
    public static void CalrirenBoxK(
        Canvas cvs,
        double x, double y,
        double labelW, double cellW,
        double headerH, double signH,
        string labelText,
        string[] titles,
        int fontSize = 11)
    {
        int n = titles.Length;
        double totalW = labelW + cellW * n;
        double totalH = headerH + signH;
        DrawRect(cvs, x, y, totalW, totalH, stroke: 5);

        for (int i = 0; i <= n; i++)
        {
            double lx = x + labelW + cellW * i;
            // Outer verticals of the approver area are 5, inner dividers 3.
            double sw = (i == 0 || i == n) ? 5 : 3;
            DrawLine(cvs, lx, y, lx, y + totalH, sw);
        }
        DrawLine(cvs, x + labelW, y + headerH, x + totalW, y + headerH, 3);

        double lcx = x + labelW / 2.0;
        // lcy is half the total height, used as each line's box height when the label is split in
        // two.
        double lcy = totalH / 2.0;
        if (labelText == "결재")
        {
            // 2자 라벨 "결재"를 한 자씩 두 줄로 세로 배치하여 좁은 라벨 칸에 맞춤
            DrawText(cvs, lcx, y, "결", fontSize - 2, "M", lcy);
            DrawText(cvs, lcx, y + lcy, "재", fontSize - 2, "M", lcy);
        }
        else
        {
            // Label and titles are drawn two points smaller than fontSize.
            DrawText(cvs, lcx, y, labelText, fontSize - 2, "M", totalH);
        }

        for (int i = 0; i < n; i++)
        {
            double cx = x + labelW + cellW * i + cellW / 2.0;
            DrawText(cvs, cx, y, titles[i], fontSize - 2, "M", headerH);
        }
    }
}
