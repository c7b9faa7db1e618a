/*
 * Builds a one-page A4 FixedDocument holding two copies of the same invoice, one drawn at 0 mm and
 * one at 143 mm down the page. The public Render overloads gather four print flags into a
 * PrintOpts and call the private Render, which runs DrawHalf once for each copy and draws a cut
 * line between them. Each DrawHalf first draws the ruled form, blue for the top copy and red
 * for the bottom one. It then lays the view model's data, the supplier details from SupplierCache
 * and an optional stamp image over the form. All coordinates are millimetres handed to PrintDraw,
 * and the optional offsets shift the whole canvas at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Alvolio.ERP.Services;
using Alvolio.Windows.WPF.Print;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc;

/// <summary>
/// Keeps no state between calls: every render builds fresh brushes, canvas and page, and shares
/// only the constants and the supplier data read from SupplierCache.
/// </summary>
public static class SetgPrintRenderer
{
    private static readonly double[] YOffsets = { 0, 143 };

    /// <summary>
    /// A comma-separated WPF font fallback list: each glyph uses the first family that is
    /// installed, so the Korean text still prints when one of the fonts is missing.
    /// </summary>
    private const string FamG = "굴림, Gulim, 맑은 고딕, Malgun Gothic";

    // 도장 25.4×25.4mm 고정
    private const double StampSizeMm = 25.4;

    /// <summary>
    /// Takes the four print flags from vm.Editor and renders that editor, so the printout follows
    /// the editor's current values and not the search list.
    /// </summary>
    public static FixedDocument Render(SetgSearchViewModel vm, double offsetX = 0, double offsetY = 0)
    {
        var ed = vm.Editor;
        var opts = new PrintOpts(ed.PrintShowStamp, ed.PrintShowDate, ed.PrintShowSupplierName, ed.PrintShowBigo);
        return Render(ed, offsetX, offsetY, opts);
    }

    /// <summary>
    /// Same as the overload above, but the flags come from the view model itself.
    /// </summary>
    public static FixedDocument Render(SetgViewModel vm, double offsetX = 0, double offsetY = 0)
    {
        var opts = new PrintOpts(vm.PrintShowStamp, vm.PrintShowDate, vm.PrintShowSupplierName, vm.PrintShowBigo);
        return Render(vm, offsetX, offsetY, opts);
    }

    /// <summary>
    /// Lets the caller override the flags stored on the view model, for example to print without
    /// the stamp whatever the stored setting is.
    /// </summary>
    public static FixedDocument Render(SetgViewModel vm, double offsetX, double offsetY,
        bool showStamp, bool showDate, bool showSupplierName, bool showBigo)
    {
        var opts = new PrintOpts(showStamp, showDate, showSupplierName, showBigo);
        return Render(vm, offsetX, offsetY, opts);
    }

    /// <summary>
    /// Bundles the four flags so they travel as one value through DrawHalf into DrawData,
    /// DrawSupplier and DrawRecipient.
    /// </summary>
    private readonly record struct PrintOpts(bool ShowStamp, bool ShowDate, bool ShowSupplierName, bool ShowBigo);

    private static FixedDocument Render(SetgViewModel vm, double offsetX, double offsetY, PrintOpts opts)
    {
        var fd = new FixedDocument();
        var a4 = PrintMm.A4Portrait;
        fd.DocumentPaginator.PageSize = a4;

        var page = new FixedPage { Width = a4.Width, Height = a4.Height };

        // Everything is drawn on one canvas the size of the page, so moving this canvas moves both
        // copies together.
        var c = new Canvas { Width = a4.Width, Height = a4.Height };
        page.Children.Add(c);

        // The buyer copy is drawn at origin 0 and the seller copy at 143 mm; DrawHalf chooses its
        // colour and label from this origin.
        DrawHalf(c, vm, 0, opts);
        // Each copy spans 19.5 to 137 mm of its own space, so the cut line at 147.8 mm falls
        // between the top frame's bottom at 137 mm and the lower copy's form label at 162.5 mm.
        PrintDraw.DrawDividerLine(c, Alvolio.Windows.WPF.Print.PrintDraw.DividerKind.Cut, 147.8, 0, 0, 1);
        DrawHalf(c, vm, 143, opts);

        // The offsets are in millimetres: offsetX 2 goes through PrintMm.Dip and moves every mark
        // 2 mm to the right. With both offsets at zero the canvas stays at its default top-left
        // position.
        if (offsetX != 0 || offsetY != 0)
        {
            FixedPage.SetLeft(c, Alvolio.Windows.WPF.Print.PrintMm.Dip(offsetX));
            FixedPage.SetTop(c, Alvolio.Windows.WPF.Print.PrintMm.Dip(offsetY));
        }

        // A FixedDocument accepts pages only inside a PageContent, and the IAddChild call attaches
        // the FixedPage as its child.
        var pc = new PageContent();
        ((IAddChild)pc).AddChild(page);
        fd.Pages.Add(pc);
        return fd;
    }

    /// <summary>
    /// yy is the copy's vertical origin in millimetres. Every coordinate below is offset by it, so
    /// both copies share one layout.
    /// </summary>
    private static void DrawHalf(Canvas c, SetgViewModel vm, double yy, PrintOpts opts)
    {
        var blue = new SolidColorBrush(Color.FromRgb(0x00, 0x00, 0xC0));
        var red = new SolidColorBrush(Color.FromRgb(0xC0, 0x00, 0x00));
        // Only the copy at origin 0 is blue, and any other origin, here 143, is red. DrawTitleBox
        // uses the same test to pick the buyer or seller label, so colour and label always stay
        // paired.
        var color = Math.Abs(yy) < 0.01 ? blue : red;

        // The ruling is drawn before the data so that text and digits sit on top of the lines. The
        // stamp is pushed behind everything through its z-index instead.
        DrawTitleBox(c, vm, yy, color);
        DrawTopGrid(c, vm, yy, color);
        DrawAmountGrid(c, vm, yy, color);
        DrawItemGrid(c, vm, yy, color);
        DrawBottomGrid(c, vm, yy, color);

        DrawData(c, vm, yy, opts);
        DrawSupplier(c, yy, opts);
        DrawRecipient(c, vm, yy, opts);
    }

    // ─── 격자 ───

    private static void DrawTitleBox(Canvas c, SetgViewModel vm, double yy, SolidColorBrush color)
    {
        // This is the copy's outer frame, from x 30 to 185 and y 23 to 137 mm relative to yy. It
        // is drawn thicker than the inner lines, and every grid below stays inside it.
        PrintDraw.DrawRect(c, 30, yy + 23, 155, 114, 3, color);

        // 별지 제11호 서식
        PrintDraw.DrawText(c, 30, yy + 19.5, "[별지 제11호 서식]", 8, fontFamily: FamG);

        // 제목
        string title = vm.IsVatDoc ? "세 금 계 산 서" : "계   산   서";
        // IsVatDoc selects the tax invoice title; the same flag later adds the tax columns to the
        // amount and item grids.
        PrintDraw.DrawText(c, 56, yy + 26.5, title, 17, fontFamily: FamG);

        // 보관용
        if (Math.Abs(yy) < 0.01)
        {
            // The top copy (yy 0) carries the buyer's storage label and the bottom copy carries
            // the seller's.
            PrintDraw.DrawText(c, 104.2, yy + 26, "공급받는자", 8, fontFamily: FamG);
            PrintDraw.DrawText(c, 104.2, yy + 30, "보  관  용", 9, fontFamily: FamG);
        }
        else
        {
            PrintDraw.DrawText(c, 104.2, yy + 26, "공  급  자", 9, fontFamily: FamG);
            PrintDraw.DrawText(c, 104.2, yy + 30, "보  관  용", 9, fontFamily: FamG);
        }

        // 책번호
        PrintDraw.DrawText(c, 137, yy + 25, "책 번 호", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 137, yy + 30, "일련번호", 8, fontFamily: FamG);
        PrintDraw.DrawText(c, 163, yy + 25, "권", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 181, yy + 25, "호", 9, fontFamily: FamG);

        PrintDraw.DrawLine(c, 150, yy + 23, 150, yy + 35, 1, color);
        PrintDraw.DrawLine(c, 167, yy + 23, 167, yy + 29, 1, color);
        PrintDraw.DrawLine(c, 150, yy + 29, 185, yy + 29, 1, color);
        for (int k = 0; k <= 7; k++)
            PrintDraw.DrawLine(c, 150 + k * 4, yy + 29, 150 + k * 4, yy + 35, 1, color);
    }

    /// <summary>
    /// Splits the band from 35 to 71 mm into the seller block (x 35 to 104) and the buyer block (x
    /// 109 to 185), each with four 9 mm rows. DrawSupplier and DrawRecipient place their values at
    /// matching offsets inside these rows.
    /// </summary>
    private static void DrawTopGrid(Canvas c, SetgViewModel vm, double yy, SolidColorBrush color)
    {
        // 공급자 세로라벨
        PrintDraw.DrawText(c, 31, yy + 40, "공", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 31, yy + 50, "급", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 31, yy + 60, "자", 9, fontFamily: FamG);

        // 상단 셀 경계
        PrintDraw.DrawLine(c, 30, yy + 35, 185, yy + 35, 1, color);

        // 공급자 셀
        PrintDraw.DrawRect(c, 35, yy + 35, 69, 18, 4, color);
        PrintDraw.DrawLine(c, 35, yy + 44, 104, yy + 44, 1, color);
        PrintDraw.DrawText(c, 36.2, yy + 36, "등록", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 36.2, yy + 40, "번호", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 36.2, yy + 45, "상호", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 35.1, yy + 49, "(법인명)", 6.5, fontFamily: FamG);
        PrintDraw.DrawRect(c, 76, yy + 44, 5, 9, 1, color);
        PrintDraw.DrawText(c, 77, yy + 45, "성", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 77, yy + 49, "명", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 35.2, yy + 54, "사업장", 8, fontFamily: FamG);
        PrintDraw.DrawText(c, 35.8, yy + 58, "주 소", 8.5, fontFamily: FamG);
        PrintDraw.DrawText(c, 36.2, yy + 65, "업태", 9, fontFamily: FamG);
        PrintDraw.DrawRect(c, 71, yy + 62, 5, 9, 1, color);
        PrintDraw.DrawText(c, 72, yy + 63, "종", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 72, yy + 67, "목", 9, fontFamily: FamG);

        // 공급받는자 세로라벨
        PrintDraw.DrawText(c, 105, yy + 40, "공", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 105, yy + 45, "급", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 105, yy + 50, "받", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 105, yy + 55, "는", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 105, yy + 60, "자", 9, fontFamily: FamG);

        // 우측 셀
        PrintDraw.DrawRect(c, 109, yy + 35, 76, 9, 4, color);
        PrintDraw.DrawText(c, 110.1, yy + 36, "등록", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 110.1, yy + 40, "번호", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 110.1, yy + 45, "상호", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 109.1, yy + 49, "(법인명)", 6.5, fontFamily: FamG);
        PrintDraw.DrawRect(c, 157, yy + 44, 5, 9, 1, color);
        PrintDraw.DrawText(c, 158, yy + 45, "성", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 158, yy + 49, "명", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 109.2, yy + 54, "사업장", 8, fontFamily: FamG);
        PrintDraw.DrawText(c, 109.7, yy + 58, "주 소", 8.5, fontFamily: FamG);
        PrintDraw.DrawText(c, 110.1, yy + 65, "업태", 9, fontFamily: FamG);
        PrintDraw.DrawRect(c, 152, yy + 62, 5, 9, 1, color);
        PrintDraw.DrawText(c, 153, yy + 63, "종", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 153, yy + 67, "목", 9, fontFamily: FamG);

        // 수직선
        PrintDraw.DrawLine(c, 35, yy + 35, 35, yy + 71, 1, color);
        PrintDraw.DrawLine(c, 44, yy + 35, 44, yy + 71, 1, color);
        PrintDraw.DrawLine(c, 104, yy + 35, 104, yy + 71, 1, color);
        PrintDraw.DrawLine(c, 109, yy + 35, 109, yy + 71, 1, color);
        PrintDraw.DrawLine(c, 118, yy + 35, 118, yy + 71, 1, color);

        // 수평선
        PrintDraw.DrawLine(c, 109, yy + 53, 185, yy + 53, 1, color);
        PrintDraw.DrawLine(c, 35, yy + 62, 104, yy + 62, 1, color);
        PrintDraw.DrawLine(c, 109, yy + 62, 185, yy + 62, 1, color);

        // 하단 경계
        PrintDraw.DrawLine(c, 30, yy + 71, 185, yy + 71, 1, color);
    }

    /// <summary>
    /// Lays out the cells that DrawData fills. Year, month and day take x 30 to 50, the blank count
    /// takes 50 to 60, and from 60 mm there is one 4 mm cell per digit. Labels sit in the 75 to 80
    /// row and values are written at 83 mm.
    /// </summary>
    private static void DrawAmountGrid(Canvas c, SetgViewModel vm, double yy, SolidColorBrush color)
    {
        bool isVat = vm.IsVatDoc;

        if (isVat)
        {
            // On a tax invoice the amount frame widens to 136 mm, and a line at 100 mm separates
            // the supply-amount digits from the tax digits.
            PrintDraw.DrawRect(c, 30, yy + 71, 106, 18, 4, color);
            PrintDraw.DrawLine(c, 30, yy + 80, 136, yy + 80, 1, color);
            PrintDraw.DrawLine(c, 100, yy + 71, 100, yy + 89, 1, color);
        }
        else
        {
            PrintDraw.DrawRect(c, 30, yy + 71, 70, 18, 4, color);
            PrintDraw.DrawLine(c, 30, yy + 80, 100, yy + 80, 1, color);
        }

        // 행 상단에 수평 구분선 추가
        PrintDraw.DrawLine(c, 30, yy + 75, 185, yy + 75, 1, color);

        PrintDraw.DrawText(c, 35.5, yy + 71.5, "작   성", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 63.5, yy + 71.5, "공  급  가  액", 9, fontFamily: FamG);

        if (isVat)
        {
            PrintDraw.DrawText(c, 109.5, yy + 71.5, "세         액", 9, fontFamily: FamG);
            PrintDraw.DrawText(c, 147, yy + 71.5, "비            고", 9, fontFamily: FamG);
        }
        else
        {
            PrintDraw.DrawText(c, 127, yy + 71.5, "비                  고", 9, fontFamily: FamG);
        }

        // 날짜 셀 수직선을 y+75에서 시작
        for (int k = 2; k <= 3; k++)
            PrintDraw.DrawLine(c, 30 + k * 5, yy + 75, 30 + k * 5, yy + 89, 1, color);

        PrintDraw.DrawText(c, 33.5, yy + 76, "년", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 41, yy + 76, "월", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 46, yy + 76, "일", 9, fontFamily: FamG);

        PrintDraw.DrawLine(c, 50, yy + 71, 50, yy + 89, 1, color);
        // 첫 셀(공란수) 오른쪽 수직선을 y+75에서 시작
        PrintDraw.DrawLine(c, 60, yy + 75, 60, yy + 89, 1, color);

        PrintDraw.DrawText(c, 50.5, yy + 76, "공란수", 9, fontFamily: FamG);

        // maxCells is the index of the last cell, not a count, so the loop draws maxCells + 1
        // lines and labels. With 18 the cells start at 60, 64, … 132 mm: ten from 60 to 100 for
        // the supply amount and nine from 100 to 136 for the tax, matching the frame widths above.
        int maxCells = isVat ? 18 : 9;
        // Each string has exactly maxCells + 1 place characters, one per cell, so unitChars[k]
        // never runs past the end.
        string unitChars = isVat ? "십억천백십만천백십일억천백십만천백십일" : "십억천백십만천백십일";
        for (int k = 0; k <= maxCells; k++)
        {
            PrintDraw.DrawLine(c, 60 + k * 4, yy + 75, 60 + k * 4, yy + 89, 1, color);
            PrintDraw.DrawText(c, 60.5 + k * 4, yy + 76, unitChars[k].ToString(), 9, fontFamily: FamG);
        }

        PrintDraw.DrawLine(c, 30, yy + 89, 185, yy + 89, 1, color);
    }

    /// <summary>
    /// A header row from 89 to 93 mm is followed by four 8 mm item rows from 93 to 125. Column
    /// lines fall at 35, 40, 75, 90, 105, 120 and 150 mm, plus 175 on tax invoices.
    /// </summary>
    private static void DrawItemGrid(Canvas c, SetgViewModel vm, double yy, SolidColorBrush color)
    {
        bool isVat = vm.IsVatDoc;

        // 품목 행 상단/하단
        PrintDraw.DrawLine(c, 30, yy + 93, 185, yy + 93, 1, color);

        // 품목 셀 수직선
        PrintDraw.DrawLine(c, 35, yy + 89, 35, yy + 125, 1, color);
        PrintDraw.DrawLine(c, 40, yy + 89, 40, yy + 125, 1, color);
        PrintDraw.DrawLine(c, 75, yy + 89, 75, yy + 125, 1, color);
        PrintDraw.DrawLine(c, 90, yy + 89, 90, yy + 125, 1, color);
        PrintDraw.DrawLine(c, 105, yy + 89, 105, yy + 125, 1, color);
        PrintDraw.DrawLine(c, 120, yy + 89, 120, yy + 125, 1, color);
        PrintDraw.DrawLine(c, 150, yy + 89, 150, yy + 125, 1, color);
        if (isVat)
            PrintDraw.DrawLine(c, 175, yy + 89, 175, yy + 125, 1, color);

        PrintDraw.DrawText(c, 31, yy + 89.5, "월", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 36, yy + 89.5, "일", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 47.5, yy + 89.5, "품            목", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 77.5, yy + 89.5, "규   격", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 92.5, yy + 89.5, "수   량", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 107.5, yy + 89.5, "단   가", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 125, yy + 89.5, "공  급  가  액", 9, fontFamily: FamG);

        if (isVat)
        {
            PrintDraw.DrawText(c, 157, yy + 89.5, "세     액", 9, fontFamily: FamG);
            PrintDraw.DrawText(c, 176.3, yy + 89.5, "비 고", 9, fontFamily: FamG);
        }
        else
        {
            PrintDraw.DrawText(c, 160, yy + 89.5, "비        고", 9, fontFamily: FamG);
        }

        // 품목 내부 수평선
        PrintDraw.DrawLine(c, 30, yy + 101, 185, yy + 101, 1, color);
        PrintDraw.DrawLine(c, 30, yy + 109, 185, yy + 109, 1, color);
        PrintDraw.DrawLine(c, 30, yy + 117, 185, yy + 117, 1, color);

        // 하단 경계
        PrintDraw.DrawLine(c, 30, yy + 125, 185, yy + 125, 1, color);
    }

    /// <summary>
    /// The totals band runs from 125 to 137 mm, with labels above the line at 129 and values below
    /// it. Gu equal to 1 puts the 8×6 mm ellipse at 163 mm, and any other value puts it at 155 mm.
    /// </summary>
    private static void DrawBottomGrid(Canvas c, SetgViewModel vm, double yy, SolidColorBrush color)
    {
        // 합계영역
        PrintDraw.DrawLine(c, 30, yy + 129, 135, yy + 129, 1, color);
        PrintDraw.DrawLine(c, 55, yy + 125, 55, yy + 137, 1, color);
        PrintDraw.DrawLine(c, 75, yy + 125, 75, yy + 137, 1, color);
        PrintDraw.DrawLine(c, 95, yy + 125, 95, yy + 137, 1, color);
        PrintDraw.DrawLine(c, 115, yy + 125, 115, yy + 137, 1, color);
        PrintDraw.DrawLine(c, 135, yy + 125, 135, yy + 137, 1, color);

        PrintDraw.DrawText(c, 34.5, yy + 125.5, "합 계 금 액", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 59.2, yy + 125.8, "현    금", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 79.2, yy + 125.8, "수    표", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 99.2, yy + 125.8, "어    음", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 117, yy + 125.5, "외상미수금", 9, fontFamily: FamG);
        PrintDraw.DrawText(c, 140, yy + 129, "이 금액을 청구(영수)함.", 10, fontFamily: FamG);

        // 영수/청구 구분 원
        if (vm.Gu == 1)
            PrintDraw.DrawEllipse(c, 163, yy + 127, 8, 6, 1);
        else
            PrintDraw.DrawEllipse(c, 155, yy + 127, 8, 6, 1);
    }

    // ─── 데이터 ───

    private static void DrawData(Canvas c, SetgViewModel vm, double yy, PrintOpts opts)
    {
        var ed = vm;

        // 책번호/일련번호
        PrintDraw.DrawText(c, 162, yy + 25, ed.Kno ?? "", 9, "R", fontFamily: FamG);
        // Both numbers are right-aligned ("R") so they end just before the units printed at 163
        // and 181 mm. A null Kno prints as an empty string.
        PrintDraw.DrawText(c, 180, yy + 25, ed.Sno.ToString(), 9, "R", fontFamily: FamG);

        // 년월일
        if (opts.ShowDate)
        {
            // Month and day are zero-padded, so 5 March prints month 03 and day 05.
            PrintDraw.DrawText(c, 32.5, yy + 83, ed.Mday.Year.ToString(), 9, fontFamily: FamG);
            PrintDraw.DrawText(c, 41, yy + 83, ed.Mday.Month.ToString("D2"), 9, fontFamily: FamG);
            PrintDraw.DrawText(c, 46, yy + 83, ed.Mday.Day.ToString("D2"), 9, fontFamily: FamG);
        }
        // Remarks need both the option and a non-empty Bg. x 140 mm lies inside the remarks cell
        // on either layout.
        if (opts.ShowBigo && !string.IsNullOrEmpty(ed.Bg))
            PrintDraw.DrawText(c, 140, yy + 83, ed.Bg, 9, fontFamily: FamG);

        // 금액
        string gemStr = ((long)ed.TotalGem).ToString();
        // The cast to long drops any fraction before the digits are counted: 1234500.7 becomes
        // "1234500", seven digits.
        int gemLen = gemStr.Length;
        if (gemLen > 0)
        {
            // The blank count is 10 minus the digit count, so seven digits give 3, printed as
            // "03".
            int tens = 10 - gemLen;
            PrintDraw.DrawText(c, 53, yy + 83, tens.ToString("D2"), 12, fontFamily: FamG, fontBIU: "B");

            // Digit k goes to x = 61 + (10 − len + k)·4 mm. For "1234500" the first digit lands at
            // 73 mm and the last at 97 mm, in the ones cell, so shorter amounts shift right and
            // leave their leading cells empty.
            for (int k = 0; k < gemLen; k++)
                PrintDraw.DrawText(c, 61 + ((10 - gemLen + k) * 4), yy + 83, gemStr[k].ToString(), 12, fontFamily: FamG, fontBIU: "B");
        }

        // Only tax invoices get tax digits, matching the cells that DrawAmountGrid adds.
        if (ed.IsVatDoc)
        {
            // Tax digits follow the same scheme from 101 mm with a base of 9. A six-digit tax such
            // as 123450 puts its first digit at 113 mm and its last at 133 mm.
            string vatStr = ((long)ed.TotalVat).ToString();
            int vatLen = vatStr.Length;
            if (vatLen > 0)
            {
                for (int k = 0; k < vatLen; k++)
                    PrintDraw.DrawText(c, 101 + ((9 - vatLen + k) * 4), yy + 83, vatStr[k].ToString(), 12, fontFamily: FamG, fontBIU: "B");
            }
        }

        // 품목
        for (int k = 0; k < 4; k++)
        {
            // Rows sit 8 mm apart at 96, 104, 112 and 120 mm relative to yy, each inside its ruled
            // item row.
            double dy = yy + 96 + (k * 8);
            // Items must hold at least four entries, because the loop indexes 0 through 3 directly
            // without checking the count.
            var item = ed.Items[k];

            // Row dates follow the same ShowDate option as the header date.
            if (opts.ShowDate)
            {
                if (!string.IsNullOrWhiteSpace(item.Mm)) PrintDraw.DrawText(c, 31, dy, item.Mm, 9, fontFamily: FamG);
                if (!string.IsNullOrWhiteSpace(item.Dd)) PrintDraw.DrawText(c, 36, dy, item.Dd, 9, fontFamily: FamG);
            }

            if (!string.IsNullOrWhiteSpace(item.Sku)) PrintDraw.DrawText(c, 41, dy, item.Sku, 10, fontFamily: FamG);
            // Zero values are skipped so that empty rows stay blank. Quantity and unit price keep
            // up to two decimals ("#,0.##" prints 1,250.5 for 1250.5), while amounts keep none.
            // Each value is right-aligned 1 mm left of the next column line.
            if (item.Su != 0) PrintDraw.DrawText(c, 104, dy, item.Su.ToString("#,0.##"), 10, "R", fontFamily: FamG);
            if (item.Dan != 0) PrintDraw.DrawText(c, 119, dy, item.Dan.ToString("#,0.##"), 10, "R", fontFamily: FamG);
            if (item.Gem != 0) PrintDraw.DrawText(c, 149, dy, item.Gem.ToString("#,0"), 10, "R", fontFamily: FamG);
            if (ed.IsVatDoc && item.VatAmt != 0) PrintDraw.DrawText(c, 174, dy, item.VatAmt.ToString("#,0"), 10, "R", fontFamily: FamG);
        }

        // 합계
        decimal total = ed.IsVatDoc ? ed.TotalGem + ed.TotalVat : ed.TotalGem;
        // The total comes from TotalGem, plus TotalVat only on tax invoices, and is not summed
        // from the item rows. It is right-aligned at 53 mm, inside the total cell that ends at 55
        // mm.
        PrintDraw.DrawText(c, 53, yy + 131, total.ToString("#,0"), 10, "R", fontFamily: FamG, fontBIU: "B");
    }

    // ─── 공급자 (레이블 제거, 데이터만) ───

    private static void DrawSupplier(Canvas c, double yy, PrintOpts opts)
    {
        // Turning off the supplier name hides the whole supplier block, stamp included, since
        // nothing below this line runs.
        if (!opts.ShowSupplierName) return;

        // 도장 먼저 그림 (배경)
        if (opts.ShowStamp)
            DrawStamp(c, 87, yy + 38);

        // The values come from the shared SupplierCache and not from the view model, so every
        // invoice and both copies show the same supplier.
        PrintDraw.DrawText(c, 47, yy + 38, SupplierCache.Regno, 12, fontFamily: FamG);
        PrintDraw.DrawText(c, 47, yy + 47, SupplierCache.Name, 11, fontFamily: FamG, fontBIU: "B");
        PrintDraw.DrawText(c, 82, yy + 47, SupplierCache.Ceo, 11, fontFamily: FamG);
        PrintDraw.DrawText(c, 47, yy + 56, SupplierCache.Addr, 11, fontFamily: FamG);
        PrintDraw.DrawText(c, 47, yy + 65, SupplierCache.Uptae, 11, fontFamily: FamG);
        PrintDraw.DrawText(c, 77, yy + 65, SupplierCache.Upjong, 10, fontFamily: FamG);
    }

    // ─── 공급받는자 (레이블 제거, 데이터만) ───

    private static void DrawRecipient(Canvas c, SetgViewModel vm, double yy, PrintOpts opts)
    {
        var ed = vm;

        // 사업자번호 공백 추가 (VBDigit)
        string bsaupSp = string.IsNullOrEmpty(ed.Bsaup) ? ""
            : string.Join(" ", ed.Bsaup.Select(ch => ch.ToString()));
        // Each character of Bsaup is followed by one space, so "1234567890" prints as "1 2 3 4 5 6
        // 7 8 9 0". Dashes are spaced the same way, and a null or empty value prints nothing.
        PrintDraw.DrawText(c, 120, yy + 38, bsaupSp, 12, fontFamily: FamG);

        // Null buyer fields print as empty strings, so the rest of the block still draws.
        PrintDraw.DrawText(c, 120, yy + 47, ed.Bname ?? "", 11, fontFamily: FamG, fontBIU: "B");
        PrintDraw.DrawText(c, 163, yy + 47, ed.Bdepo ?? "", 11, fontFamily: FamG);
        PrintDraw.DrawText(c, 120, yy + 56, ed.Bjuso ?? "", 11, fontFamily: FamG);
        PrintDraw.DrawText(c, 120, yy + 65, ed.But ?? "", 11, fontFamily: FamG);
        PrintDraw.DrawText(c, 158, yy + 65, ed.Buj ?? "", 10, fontFamily: FamG);
    }

    /// <summary>
    /// x and y are canvas millimetres. The image is always 25.4 mm square, whatever the bitmap's
    /// pixel size, and Uniform scaling keeps its aspect ratio.
    /// </summary>
    private static void DrawStamp(Canvas c, double x, double y)
    {
        // The stamp bitmap is looked up in the bmp folder under the application's base directory.
        // Without that file the stamp is silently left out.
        var stampPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bmp", "도장.bmp");
        if (!File.Exists(stampPath)) return;
        // Any load failure, such as an unreadable or corrupt file, is swallowed and the page
        // prints without the stamp.
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(stampPath, UriKind.Absolute);
            // OnLoad reads the whole image during EndInit, so the file is not kept open after
            // rendering.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            // Freezing makes the bitmap read-only, which lets threads other than its creator use
            // it.
            bmp.Freeze();

            var img = new Image
            {
                Source = bmp,
                Width = PrintMm.Dip(StampSizeMm),
                Height = PrintMm.Dip(StampSizeMm),
                Stretch = Stretch.Uniform
            };
            Canvas.SetLeft(img, PrintMm.Dip(x));
            Canvas.SetTop(img, PrintMm.Dip(y));
            // A negative z-index draws the stamp beneath every other child of the canvas,
            // including the supplier text added after it.
            Panel.SetZIndex(img, -1);
            c.Children.Add(img);
        }
        catch { }
    }
}
