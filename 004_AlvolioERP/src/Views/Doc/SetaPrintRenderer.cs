/*
 * Draws a two-copy paper invoice onto a single A4 FixedDocument page, with every position given in
 * mm. The public Render overloads only build a PrintOpts and pass the invoice view model to one
 * private Render. That Render draws the same form twice, at vertical offsets 0 and 143, with a
 * divider between them. Each half is drawn by DrawHalf in a fixed order: the ruled grid first,
 * then the invoice data, then the supplier and buyer details. Supplier details come from the
 * shared static SupplierCache, not from the view model.
 */
using Alvolio.ERP.Services;
using Alvolio.Windows.WPF.Print;
using Alvolio.ERP.ViewModels.Doc;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static Alvolio.Windows.WPF.Print.PrintDraw;
using static Alvolio.Windows.WPF.Print.PrintMm;

namespace Alvolio.ERP.Views.Doc;

/// <summary>
/// 세타계산서 인쇄 전용 렌더러.
/// 좌표계는 mm(A4).
/// </summary>
public static class SetaPrintRenderer {
  /// <summary>
  /// Print switches used across one render: stamp image, dates (header and item rows), supplier
  /// block, and remark text.
  /// </summary>
  readonly record struct PrintOpts(bool ShowStamp, bool ShowDate, bool ShowSupplierName, bool ShowBigo);

  /// <summary>
  /// Font fallback list passed to every DrawText call, so one missing font does not change the
  /// layout.
  /// </summary>
  private const string FamG = "굴림, Gulim, 맑은 고딕, Malgun Gothic";
  /// <summary>
  /// The stamp is drawn as a square of this many mm on each side.
  /// </summary>
  const double StampSizeMm = 25.4;


  /// <summary>서식 여백 보정(mm). offsetX/Y가 양수이면 +,+ 방향.</summary>
  public static FixedDocument Render(SetaSearchViewModel vm, double offsetX = 0, double offsetY = 0) =>
    Render(vm.Editor, offsetX, offsetY, new PrintOpts(false, true, true, false));

  /// <summary>
  /// Same as the overload above, but every PrintOpts flag is given by the caller; the form is read
  /// from vm.Editor.
  /// </summary>
  public static FixedDocument Render(SetaSearchViewModel vm, double offsetX, double offsetY,
    bool showStamp, bool showDate, bool showSupplierName, bool showBigo) =>
    Render(vm.Editor, offsetX, offsetY, new PrintOpts(showStamp, showDate, showSupplierName, showBigo));

  /// <summary>단건 세타계산서(SetaViewModel) 인쇄용 렌더러.</summary>
  public static FixedDocument Render(SetaViewModel vm, double offsetX = 0, double offsetY = 0) =>
    Render(vm, offsetX, offsetY, new PrintOpts(false, true, true, false));

  /// <summary>
  /// The short overload above uses these defaults: no stamp, dates shown, supplier shown, remark
  /// hidden.
  /// </summary>
  public static FixedDocument Render(SetaViewModel vm, double offsetX, double offsetY,
    bool showStamp, bool showDate, bool showSupplierName, bool showBigo) =>
    Render(vm, offsetX, offsetY, new PrintOpts(showStamp, showDate, showSupplierName, showBigo));

  /// <summary>
  /// Builds a single page whose FixedPage and Canvas are both exactly A4 size. Offsets move the
  /// whole canvas, so both copies and the divider shift together.
  /// </summary>
  static FixedDocument Render(SetaViewModel vm, double offsetX, double offsetY, PrintOpts opts) {
    var fd = new FixedDocument();
    var pageSize = PrintMm.A4Portrait;
    fd.DocumentPaginator.PageSize = pageSize;

    var page = new FixedPage { Width = pageSize.Width, Height = pageSize.Height };
    var canvas = new Canvas { Width = pageSize.Width, Height = pageSize.Height };
    page.Children.Add(canvas);

    // The top copy starts at y 0 and the bottom copy at y 143. The cut line at 147.8 falls
    // in the gap just above the bottom copy's title text, which begins at 143 + 19.5.
    DrawHalf(canvas, vm, 0d, opts);
    DrawDividerLine(canvas, DividerKind.Cut, 147.8, 0, 0, 1);
    DrawHalf(canvas, vm, 143d, opts);

    // A4가 여백 0이라 서식 전체를 밀 수 없으므로, 인쇄 캔버스를 캔버스 단위로 이동(mm).
    if (offsetX != 0 || offsetY != 0) {
      // Skipped when both offsets are zero. Otherwise the mm offsets go through Dip before they
      // are set as the canvas position.
      FixedPage.SetLeft(canvas, Dip(offsetX));
      FixedPage.SetTop(canvas, Dip(offsetY));
    }

    var pageContent = new PageContent();
    ((System.Windows.Markup.IAddChild)pageContent).AddChild(page);
    fd.Pages.Add(pageContent);
    return fd;
  }

  /// <summary>
  /// yy is the vertical origin of this copy, so every coordinate below is a form position plus yy.
  /// Grid and labels come first, then the data on top of them.
  /// </summary>
  static void DrawHalf(Canvas c, SetaViewModel vm, double yy, PrintOpts opts) {
    // Comparing with a tolerance instead of == 0 picks the top copy (yy 0) for blue lines; any
    // other origin, such as 143, gets red.
    var colorOuter = Math.Abs(yy) < 0.01 ? Color.FromRgb(0, 0, 192) : Color.FromRgb(192, 0, 0);
    var pen = new SolidColorBrush(colorOuter);

    DrawTitleBox(c, yy, pen);
    DrawTopGrid(c, yy, pen);
    DrawAmountGrid(c, yy, pen);
    DrawItemGrid(c, yy, pen);
    DrawBottomGrid(c, vm, yy, pen);
    DrawData(c, vm, yy, opts);
    DrawSupplier(c, yy, opts);
    DrawRecipient(c, vm, yy);
  }

  /// <summary>
  /// Outer frame 155 x 114 mm from (30, yy+23), followed by the title, copy label, and book/serial
  /// number boxes.
  /// </summary>
  static void DrawTitleBox(Canvas c, double yy, SolidColorBrush color) {
    DrawRect(c, 30, yy + 23, 155, 114, 3, color);
    DrawText(c, 30, yy + 19.5, "[별지 제11호 서식]", 8, "L", 0, "", null, FamG);
    DrawText(c, 56, yy + 26.5, "계   산   서", 17, "L", 0, "", null, FamG);
    // The top copy is labelled as the buyer's copy and the bottom copy as the supplier's copy. The
    // same yy test also picks the colour.
    if (Math.Abs(yy) < 0.01) {
      DrawText(c, 104.2, yy + 26, "공급받는자", 8, "L", 0, "", null, FamG);
      DrawText(c, 104.2, yy + 30, "보  관  용", 9, "L", 0, "", null, FamG);
    } else {
      DrawText(c, 104.2, yy + 26, "공  급  자", 9, "L", 0, "", null, FamG);
      DrawText(c, 104.2, yy + 30, "보  관  용", 9, "L", 0, "", null, FamG);
    }
    DrawText(c, 137, yy + 25, "책 번 호", 9, "L", 0, "", null, FamG);
    DrawText(c, 137, yy + 30, "일련번호", 8, "L", 0, "", null, FamG);
    DrawText(c, 163, yy + 25, "권", 9, "L", 0, "", null, FamG);
    DrawText(c, 181, yy + 25, "호", 9, "L", 0, "", null, FamG);

    DrawLine(c, 150, yy + 23, 150, yy + 35, 1, color);
    DrawLine(c, 167, yy + 23, 167, yy + 29, 1, color);
    DrawLine(c, 150, yy + 29, 185, yy + 29, 1, color);
    for (int i = 0; i <= 7; i++) DrawLine(c, 150 + i * 4, yy + 29, 150 + i * 4, yy + 35, 1, color);
  }

  /// <summary>
  /// Supplier block on the left (x 35–104) and buyer block on the right (x 109–185). Both have rows
  /// at y 35/44/53/62/71, matching where DrawSupplier and DrawRecipient place their text.
  /// </summary>
  static void DrawTopGrid(Canvas c, double yy, SolidColorBrush pen) {
    DrawText(c, 31, yy + 40, "공", 9, "L", 0, "", null, FamG);
    DrawText(c, 31, yy + 50, "급", 9, "L", 0, "", null, FamG);
    DrawText(c, 31, yy + 60, "자", 9, "L", 0, "", null, FamG);
    DrawLine(c, 30, yy + 35, 185, yy + 35, 1, pen);

    // 공급자
    DrawRect(c, 35, yy + 35, 69, 18, 4, pen);
    DrawLine(c, 35, yy + 44, 104, yy + 44, 1, pen);
    DrawText(c, 36.2, yy + 36, "등록", 9, "L", 0, "", null, FamG);
    DrawText(c, 36.2, yy + 40, "번호", 9, "L", 0, "", null, FamG);
    DrawText(c, 36.2, yy + 45, "상호", 9, "L", 0, "", null, FamG);
    DrawText(c, 35.1, yy + 49, "(법인명)", 6.5, "L", 0, "", null, FamG);
    DrawRect(c, 76, yy + 44, 5, 9, 1, pen);
    DrawText(c, 77, yy + 45, "성", 9, "L", 0, "", null, FamG);
    DrawText(c, 77, yy + 49, "명", 9, "L", 0, "", null, FamG);
    DrawText(c, 35.2, yy + 54, "사업장", 8, "L", 0, "", null, FamG);
    DrawText(c, 35.8, yy + 58, "주 소", 8.5, "L", 0, "", null, FamG);
    DrawText(c, 36.2, yy + 65, "업태", 9, "L", 0, "", null, FamG);
    DrawRect(c, 71, yy + 62, 5, 9, 1, pen);
    DrawText(c, 72, yy + 63, "종", 9, "L", 0, "", null, FamG);
    DrawText(c, 72, yy + 67, "목", 9, "L", 0, "", null, FamG);

    // 공급받는자
    DrawText(c, 105, yy + 40, "공", 9, "L", 0, "", null, FamG);
    DrawText(c, 105, yy + 45, "급", 9, "L", 0, "", null, FamG);
    DrawText(c, 105, yy + 50, "받", 9, "L", 0, "", null, FamG);
    DrawText(c, 105, yy + 55, "는", 9, "L", 0, "", null, FamG);
    DrawText(c, 105, yy + 60, "자", 9, "L", 0, "", null, FamG);
    DrawRect(c, 109, yy + 35, 76, 9, 4, pen);
    DrawText(c, 110.1, yy + 36, "등록", 9, "L", 0, "", null, FamG);
    DrawText(c, 110.1, yy + 40, "번호", 9, "L", 0, "", null, FamG);
    DrawText(c, 110.1, yy + 45, "상호", 9, "L", 0, "", null, FamG);
    DrawText(c, 109.1, yy + 49, "(법인명)", 6.5, "L", 0, "", null, FamG);
    DrawRect(c, 157, yy + 44, 5, 9, 1, pen);
    DrawText(c, 158, yy + 45, "성", 9, "L", 0, "", null, FamG);
    DrawText(c, 158, yy + 49, "명", 9, "L", 0, "", null, FamG);
    DrawText(c, 109.2, yy + 54, "사업장", 8, "L", 0, "", null, FamG);
    DrawText(c, 109.7, yy + 58, "주 소", 8.5, "L", 0, "", null, FamG);
    DrawText(c, 110.1, yy + 65, "업태", 9, "L", 0, "", null, FamG);
    DrawRect(c, 152, yy + 62, 5, 9, 1, pen);
    DrawText(c, 153, yy + 63, "종", 9, "L", 0, "", null, FamG);
    DrawText(c, 153, yy + 67, "목", 9, "L", 0, "", null, FamG);

    DrawLine(c, 35, yy + 35, 35, yy + 71, 1, pen);
    DrawLine(c, 44, yy + 35, 44, yy + 71, 1, pen);
    DrawLine(c, 104, yy + 35, 104, yy + 71, 1, pen);
    DrawLine(c, 109, yy + 35, 109, yy + 71, 1, pen);
    DrawLine(c, 118, yy + 35, 118, yy + 71, 1, pen);
    DrawLine(c, 109, yy + 53, 185, yy + 53, 1, pen);
    DrawLine(c, 35, yy + 62, 104, yy + 62, 1, pen);
    DrawLine(c, 109, yy + 62, 185, yy + 62, 1, pen);

    DrawLine(c, 30, yy + 71, 185, yy + 71, 1, pen);
  }

  /// <summary>
  /// Row y 71–89: the date cells, then the blank count, then the ten-column amount, with the remark
  /// area to the right.
  /// </summary>
  static void DrawAmountGrid(Canvas c, double yy, SolidColorBrush pen) {
    DrawRect(c, 30, yy + 71, 70, 18, 4, pen);
    DrawLine(c, 30, yy + 80, 100, yy + 80, 1, pen);
    DrawLine(c, 30, yy + 75, 185, yy + 75, 1, pen);
    DrawText(c, 35.5, yy + 71.5, "작   성", 9, "L", 0, "", null, FamG);
    DrawText(c, 63.5, yy + 71.5, "공  급  가  액", 9, "L", 0, "", null, FamG);
    DrawText(c, 127, yy + 71.5, "비                  고", 9, "L", 0, "", null, FamG);

    // i = 2 and 3 give the lines at x 40 and 45, which divide the year, month and day cells.
    for (int i = 2; i <= 3; i++) DrawLine(c, 30 + i * 5, yy + 75, 30 + i * 5, yy + 89, 1, pen);
    DrawText(c, 33.5, yy + 76, "년", 9, "L", 0, "", null, FamG);
    DrawText(c, 41, yy + 76, "월", 9, "L", 0, "", null, FamG);
    DrawText(c, 46, yy + 76, "일", 9, "L", 0, "", null, FamG);
    DrawLine(c, 50, yy + 71, 50, yy + 89, 1, pen);
    DrawLine(c, 60, yy + 75, 60, yy + 89, 1, pen);
    DrawText(c, 50.5, yy + 76, "공란수", 9, "L", 0, "", null, FamG);
    // One heading character per amount column. Ten columns, each 4 mm wide, start at x 60 and
    // match the digit placement in DrawData.
    var digits = "십억천백십만천백십일";
    for (int i = 0; i <= 9; i++) {
      DrawLine(c, 60 + i * 4, yy + 75, 60 + i * 4, yy + 89, 1, pen);
      DrawText(c, 60.5 + i * 4, yy + 76, digits[i].ToString(), 9, "L", 0, "", null, FamG);
    }
    DrawLine(c, 30, yy + 89, 185, yy + 89, 1, pen);
  }

  /// <summary>
  /// Header row y 89–93, then four item rows of 8 mm each (ending at 101, 109, 117, 125). Column
  /// lines are at x 35/40/75/90/105/120/150.
  /// </summary>
  static void DrawItemGrid(Canvas c, double yy, SolidColorBrush pen) {
    DrawLine(c, 30, yy + 93, 185, yy + 93, 1, pen);
    DrawLine(c, 35, yy + 89, 35, yy + 125, 1, pen);
    DrawLine(c, 40, yy + 89, 40, yy + 125, 1, pen);
    DrawLine(c, 75, yy + 89, 75, yy + 125, 1, pen);
    DrawLine(c, 90, yy + 89, 90, yy + 125, 1, pen);
    DrawLine(c, 105, yy + 89, 105, yy + 125, 1, pen);
    DrawLine(c, 120, yy + 89, 120, yy + 125, 1, pen);
    DrawLine(c, 150, yy + 89, 150, yy + 125, 1, pen);
    DrawText(c, 31, yy + 89.5, "월", 9, "L", 0, "", null, FamG);
    DrawText(c, 36, yy + 89.5, "일", 9, "L", 0, "", null, FamG);
    DrawText(c, 47.5, yy + 89.5, "품            목", 9, "L", 0, "", null, FamG);
    DrawText(c, 77.5, yy + 89.5, "규   격", 9, "L", 0, "", null, FamG);
    DrawText(c, 92.5, yy + 89.5, "수   량", 9, "L", 0, "", null, FamG);
    DrawText(c, 107.5, yy + 89.5, "단   가", 9, "L", 0, "", null, FamG);
    DrawText(c, 125, yy + 89.5, "공  급  가  액", 9, "L", 0, "", null, FamG);
    DrawText(c, 160, yy + 89.5, "비        고", 9, "L", 0, "", null, FamG);
    DrawLine(c, 30, yy + 101, 185, yy + 101, 1, pen);
    DrawLine(c, 30, yy + 109, 185, yy + 109, 1, pen);
    DrawLine(c, 30, yy + 117, 185, yy + 117, 1, pen);
    DrawLine(c, 30, yy + 125, 185, yy + 125, 1, pen);
  }

  /// <summary>
  /// Totals row y 125–137, split into total, cash, cheque, bill and receivable, with the sentence
  /// at x 140.
  /// </summary>
  static void DrawBottomGrid(Canvas c, SetaViewModel vm, double yy, SolidColorBrush pen) {
    DrawLine(c, 30, yy + 129, 135, yy + 129, 1, pen);
    DrawLine(c, 55, yy + 125, 55, yy + 137, 1, pen);
    DrawLine(c, 75, yy + 125, 75, yy + 137, 1, pen);
    DrawLine(c, 95, yy + 125, 95, yy + 137, 1, pen);
    DrawLine(c, 115, yy + 125, 115, yy + 137, 1, pen);
    DrawLine(c, 135, yy + 125, 135, yy + 137, 1, pen);
    DrawText(c, 34.5, yy + 125.5, "합 계 금 액", 9, "L", 0, "", null, FamG);
    DrawText(c, 59.2, yy + 125.8, "현    금", 9, "L", 0, "", null, FamG);
    DrawText(c, 79.2, yy + 125.8, "수    표", 9, "L", 0, "", null, FamG);
    DrawText(c, 99.2, yy + 125.8, "어    음", 9, "L", 0, "", null, FamG);
    DrawText(c, 117, yy + 125.5, "외상미수금", 9, "L", 0, "", null, FamG);
    DrawText(c, 140, yy + 129, "이 금액을 청구(영수)함.", 10, "L", 0, "", null, FamG);
    // Marks the sentence with an 8 x 6 mm ellipse at x 163 when Gu is 1; any other Gu marks it at
    // x 155.
    if (vm.Gu == 1) DrawEllipse(c, 163, yy + 127, 8, 6, 1, null);
    else DrawEllipse(c, 155, yy + 127, 8, 6, 1, null);
  }

  static void DrawData(Canvas c, SetaViewModel vm, double yy, PrintOpts opts) {
    // The book number is right-aligned to end at x 162, just left of the label at 163. The serial
    // number likewise ends at 180, before the label at 181.
    DrawText(c, 162, yy + 25, vm.Kno ?? "", 9, "R", 0, "", null, FamG);
    DrawText(c, 180, yy + 25, vm.Sno.ToString(), 9, "R", 0, "", null, FamG);
    if (opts.ShowDate) {
      DrawText(c, 32.5, yy + 83, vm.Mday.Year.ToString(), 9, "L", 0, "", null, FamG);
      DrawText(c, 41, yy + 83, vm.Mday.Month.ToString("D2"), 9, "L", 0, "", null, FamG);
      DrawText(c, 46, yy + 83, vm.Mday.Day.ToString("D2"), 9, "L", 0, "", null, FamG);
    }
    // The remark is printed only when the option is on and Bg has text.
    if (opts.ShowBigo && !string.IsNullOrEmpty(vm.Bg))
      DrawText(c, 140, yy + 83, vm.Bg, 9, "L", 0, "", null, FamG);

    // The cast to long drops any fraction before the digits are split. For example, 1234500.7
    // becomes "1234500".
    string total = ((long)vm.TotalGem).ToString();
    int len = total.Length;
    if (len > 0) {
      // Blank count is 10 minus the digit count. For 1234500, len is 7, so "03" is printed in bold
      // at x 53.
      DrawText(c, 53, yy + 83, (10 - len).ToString("D2"), 12, "L", 0, "B", null, FamG);
      // Each character i is drawn at x = 61 + (10 − len + i) × 4. For len 7 the digits land at x
      // 73, 77, …, 97.
      for (int i = 0; i < len; i++)
        DrawText(c, 61 + (10 - len + i) * 4, yy + 83, total[i].ToString(), 12, "L", 0, "B", null, FamG);
    }

    // Reads exactly the first four entries of Items. Row i is drawn at y yy+96+i×8, which gives
    // 96, 104, 112 and 120.
    for (int i = 0; i < 4; i++) {
      double ty = yy + 96 + i * 8;
      var it = vm.Items[i];
      // The item month and day follow the same ShowDate switch as the header date.
      if (opts.ShowDate) {
        if (!string.IsNullOrWhiteSpace(it.Mm)) DrawText(c, 31, ty, it.Mm, 9, "L", 0, "", null, FamG);
        if (!string.IsNullOrWhiteSpace(it.Dd)) DrawText(c, 36, ty, it.Dd, 9, "L", 0, "", null, FamG);
      }
      if (!string.IsNullOrWhiteSpace(it.Sku)) DrawText(c, 41, ty, it.Sku, 10, "L", 0, "", null, FamG);
      // A zero quantity, price or amount leaves its cell blank. Quantity and price show up to two
      // decimals (1234.5 → "1,234.5"); the amount shows none.
      if (it.Su != 0) DrawText(c, 104, ty, it.Su.ToString("#,0.##"), 10, "R", 0, "", null, FamG);
      if (it.Dan != 0) DrawText(c, 119, ty, it.Dan.ToString("#,0.##"), 10, "R", 0, "", null, FamG);
      if (it.Gem != 0) DrawText(c, 149, ty, it.Gem.ToString("#,0"), 10, "R", 0, "", null, FamG);
    }
    // The grand total is right-aligned in bold at x 53 in the totals row, with thousands
    // separators.
    DrawText(c, 53, yy + 131, vm.TotalGem.ToString("#,0"), 10, "R", 0, "B", null, FamG);
  }

  static void DrawSupplier(Canvas c, double yy, PrintOpts opts) {
    // Turning off the supplier name hides the whole supplier block, the stamp included, because
    // the stamp is drawn only after this check.
    if (!opts.ShowSupplierName) return;

    // The stamp is added first. DrawStamp also sets its ZIndex to -1, so the supplier text stays
    // above the image.
    if (opts.ShowStamp) DrawStamp(c, x: 87, y: yy + 38);
    DrawText(c, 47, yy + 38, SupplierCache.Regno, 12, "L", 0, "", null, FamG);
    DrawText(c, 47, yy + 47, SupplierCache.Name, 11, "L", 0, "B", null, FamG);
    DrawText(c, 82, yy + 47, SupplierCache.Ceo, 11, "L", 0, "", null, FamG);
    DrawText(c, 47, yy + 56, SupplierCache.Addr, 11, "L", 0, "", null, FamG);
    DrawText(c, 47, yy + 65, SupplierCache.Uptae, 11, "L", 0, "", null, FamG);
    DrawText(c, 77, yy + 65, SupplierCache.Upjong, 10, "L", 0, "", null, FamG);
  }

  static void DrawRecipient(Canvas c, SetaViewModel vm, double yy) {
    // Puts a space between every character of the registration number. For example, "123-45"
    // becomes "1 2 3 - 4 5". Null or empty Bsaup prints nothing.
    string regno = string.IsNullOrEmpty(vm.Bsaup) ? ""
      : string.Join(" ", vm.Bsaup.Select(ch => ch.ToString()));
    DrawText(c, 120, yy + 38, regno, 12, "L", 0, "", null, FamG);
    // Null buyer fields become empty strings, so the layout calls always receive text.
    DrawText(c, 120, yy + 47, vm.Bname ?? "", 11, "L", 0, "B", null, FamG);
    DrawText(c, 163, yy + 47, vm.Bdepo ?? "", 11, "L", 0, "", null, FamG);
    DrawText(c, 120, yy + 56, vm.Bjuso ?? "", 11, "L", 0, "", null, FamG);
    DrawText(c, 120, yy + 65, vm.But ?? "", 11, "L", 0, "", null, FamG);
    DrawText(c, 158, yy + 65, vm.Buj ?? "", 10, "L", 0, "", null, FamG);
  }

  /// <summary>
  /// Loads the stamp image from a fixed file under the application base directory. If the file is
  /// missing it returns without drawing, and any load error leaves the page without a stamp.
  /// </summary>
  static void DrawStamp(Canvas c, double x, double y) {
    string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bmp", "도장.bmp");
    if (!File.Exists(path)) return;
    try {
      var bi = new BitmapImage();
      bi.BeginInit();
      bi.UriSource = new Uri(path, UriKind.Absolute);
      // OnLoad reads the whole image at EndInit, so the file is not kept open afterwards. Freeze
      // makes the bitmap read-only for the rest of the render.
      bi.CacheOption = BitmapCacheOption.OnLoad;
      bi.EndInit();
      bi.Freeze();
      var img = new Image { Source = bi, Width = Dip(StampSizeMm), Height = Dip(StampSizeMm), Stretch = Stretch.Fill };
      Canvas.SetLeft(img, Dip(x));
      Canvas.SetTop(img, Dip(y));
      // A negative ZIndex places the image behind every other child on this canvas, so nearby text
      // draws over it.
      Panel.SetZIndex(img, -1);
      c.Children.Add(img);
    } catch { }
  }
}
