/*
 * Draws sales transaction statements onto fixed A4 pages. Every public entry point funnels into
 * AppendToDoc, which drops blank item rows, splits the rest into pages through PrintPaginator and
 * asks BuildPage for one FixedPage per planned page. BuildPage places one page-sized canvas and
 * then draws by form index: the same half twice (form 0), two framed colored copies with a dotted
 * divider (form 1), or one long list page (form 2). All positions are millimetres passed through
 * PrintMm.Dip, and the half-page methods add a vertical origin to every Y. The first page carries
 * the grand total, the last page the totals footer, and other pages a continuation note.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.Windows.WPF.Print;
using static Alvolio.Windows.WPF.Print.PrintDraw;

namespace Alvolio.ERP.Views.Doc;

/// <summary>
/// 거래명세서 인쇄.
/// A4(210×297mm) 세로 한 장에 상/하 두 쪽을 그리며, 본문은 쪽당 12행 단위로 페이지네이션.
/// 좌표 단위는 mm.
/// </summary>
public static class MitgPrintRenderer
{
    /// <summary>
    /// Vertical origin of the top half; every Y in DrawHalf, DrawTitleBox and DrawFooterBox is
    /// added to it, so the top copy is shifted 3mm up.
    /// </summary>
    private const double YOffsetFirst = -3;     // 상단 쪽
    /// <summary>
    /// Vertical origin of the bottom half, 144mm below the top one; the top half's guide line at yy
    /// + 144 lands exactly on this origin (-3 + 144 = 141).
    /// </summary>
    private const double YOffsetSecond = 141.0;  // 하단 쪽
    /// <summary>
    /// Order matters: index 0 is the top copy, which DrawTitleBox labels 고객용 and the only half
    /// where DrawHalf prints the guide text.
    /// </summary>
    private static readonly double[] YOffsets = [YOffsetFirst, YOffsetSecond];
    /// <summary>
    /// Comma-separated family list, so WPF falls back through the names in order when a font is
    /// missing.
    /// </summary>
    private const string FamG = "굴림, Gulim, 맑은 고딕, Malgun Gothic"; // 원본 "굴림"
    /// <summary>
    /// Rows per half in forms 0 and 1, used by the paginator and by the end-of-list check; 12 rows
    /// end at 80 + 12 × 4.2 = 130.4mm, just above the footer line at 131mm.
    /// </summary>
    private const int Ln = 12;       // 한 페이지당 본문 행수
    private const double Pp = 80.0;   // 본문 시작 Y(mm)
    private const double RowH = 4.2;  // 행 높이
    /// <summary>
    /// Stamp edge in mm (one inch), used for both width and height with uniform stretch.
    /// </summary>
    private const double StampSizeMm = 25.4;

    /// <summary>
    /// 지정 mitg(현재 항목)의 페이지들을 하나의 FixedDocument로 렌더.
    /// formIndex: 0=공급받는자용, 1=거래명세서(두쪽), 2=6x6 거래명세서.
    /// offsetX/Y(mm): 명세서 그리기 좌표 전체 평행이동.
    /// </summary>
    public static FixedDocument Render(MitgViewModel vm, string title = "거래명세서", int formIndex = 0,
                                      double offsetX = 0, double offsetY = 0)
    {
        // The same A4 size goes to the paginator and to AppendToDoc, so each FixedPage and its
        // canvas match the document.
        var pageSize = PrintMm.A4Portrait; // 210×297mm
        var doc = new FixedDocument { DocumentPaginator = { PageSize = pageSize } };
        
        AppendToDoc(doc, vm, title, formIndex, offsetX, offsetY, pageSize);
        
        return doc;
    }

    /// <summary>
    /// 여러 계산서(mitg)를 하나의 FixedDocument로 렌더.
    /// </summary>
    public static FixedDocument RenderMulti(IEnumerable<(MitgViewModel vm, string title, int formIndex)> items)
    {
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;

        // Statements are appended in order and each starts on a fresh page, since AppendToDoc only
        // adds pages; shift offsets are always zero here.
        foreach (var (vm, title, formIndex) in items)
        {
            AppendToDoc(doc, vm, title, formIndex, 0, 0, PrintMm.A4Portrait);
        }

        return doc;
    }

    /// <summary>
    /// 단건 추가: 기존 FixedDocument에 한 거래명세서를 추가.
    /// vm.SelectedPrintTitle/SelectedPrintTemplate.BuiltinId로부터 title/form 자동 결정.
    /// </summary>
    public static void AppendItemToDoc(FixedDocument targetDoc, MitgViewModel vm)
    {
        // Null, blank or padded titles fall back to the default; the trimmed text is what
        // SpaceTitle, GetT2 and GetT3 match, so " 납품서 " selects the delivery wording.
        var title = (vm.SelectedPrintTitle ?? "거래명세서").Trim();
        if (string.IsNullOrWhiteSpace(title)) title = "거래명세서";

        // "I2" selects the colored two-copy form, "I7" the long list, and anything else, including
        // a null template, the stacked two-half form.
        var formIndex = vm.SelectedPrintTemplate?.BuiltinId switch
        {
            "I2" => 1, // 두쪽
            "I7" => 2, // 6x6
            _ => 0,    // 공급받는자용
        };

        // 첫 항목이면 페이지 크기 설정
        if (targetDoc.Pages.Count == 0)
        {
            // Page size is set only on an empty document, so appending to a document started
            // elsewhere keeps its size.
            targetDoc.DocumentPaginator.PageSize = PrintMm.A4Portrait;
        }

        AppendToDoc(targetDoc, vm, title, formIndex, 0, 0, PrintMm.A4Portrait);
    }
    
    private static void AppendToDoc(FixedDocument doc, MitgViewModel vm, string title, int formIndex,
                                   double offsetX, double offsetY, Size pageSize)
    {
        // A row stays if it has a positive code, quantity or unit price, or a non-blank name or
        // spec; a row whose only content is a zero or negative quantity is dropped.
        var items = vm.Items.Where(it => it.Scode > 0 || !string.IsNullOrWhiteSpace(it.Sname) ||
                                         !string.IsNullOrWhiteSpace(it.Kug) || it.Su > 0 || it.Ig > 0).ToList();
        
        IReadOnlyList<PrintPaginator.PrintPage<MitgItem>> plan;
        // Form 2 passes first-page and later-page capacities of 37 and 43, the same numbers
        // DrawForm6Page uses as maxFitRows.
        if (formIndex == 2) // 6x6
        {
            // 6x6 양식: 첫 페이지는 헤더 때문에 37줄, 이후 페이지는 43줄 수용
            plan = PrintPaginator.Plan(items, 37, 43);
            for (int p = 0; p < plan.Count; p++)
            {
                var page = plan[p];
                var fixedPage = BuildPage(vm, title, pageSize, page.Rows.ToList(), page.IsFirst, page.IsLast, page.PageNo, page.TotalPages, formIndex);
                // Only the first child canvas is moved, which BuildPage always creates; offsets
                // are mm, so offsetX 2 shifts the whole statement 2mm right.
                if (offsetX != 0 || offsetY != 0)
                {
                    if (fixedPage.Children.Count > 0 && fixedPage.Children[0] is Canvas c)
                    {
                        FixedPage.SetLeft(c, PrintMm.Dip(offsetX));
                        FixedPage.SetTop(c, PrintMm.Dip(offsetY));
                    }
                }
                var pc = new PageContent();
                ((System.Windows.Markup.IAddChild)pc).AddChild(fixedPage);
                doc.Pages.Add(pc);
            }
        }
        else
        {
            // Both halves of a form 0 or 1 page repeat the same slice, so a page holds at most Ln
            // distinct items.
            plan = PrintPaginator.Plan(items, Ln);
            for (int p = 0; p < plan.Count; p++)
            {
                var page = plan[p];
                var fixedPage = BuildPage(vm, title, pageSize, page.Rows.ToList(), page.IsFirst, page.IsLast, page.PageNo, page.TotalPages, formIndex);
                if (offsetX != 0 || offsetY != 0)
                {
                    if (fixedPage.Children.Count > 0 && fixedPage.Children[0] is Canvas c)
                    {
                        FixedPage.SetLeft(c, PrintMm.Dip(offsetX));
                        FixedPage.SetTop(c, PrintMm.Dip(offsetY));
                    }
                }
                var pc = new PageContent();
                ((System.Windows.Markup.IAddChild)pc).AddChild(fixedPage);
                doc.Pages.Add(pc);
            }
        }
    }

    /// <summary>
    /// Builds one page; the canvas is the page's only child, which the offset code in AppendToDoc
    /// relies on.
    /// </summary>
    private static FixedPage BuildPage(MitgViewModel vm, string title, Size pageSize,
                                       List<MitgItem> slice, bool isFirst, bool isLast,
                                       int pageNo, int totalPages, int formIndex)
    {
        var fp = new FixedPage { Width = pageSize.Width, Height = pageSize.Height };

        var canvas = new Canvas { Width = pageSize.Width, Height = pageSize.Height };
        fp.Children.Add(canvas);

        if (formIndex == 1) // TwoCopy
        {
            // Top copy is framed in blue (0,0,192), bottom copy in red (192,0,0), with the dotted
            // divider drawn between them.
            var color1 = new SolidColorBrush(Color.FromRgb(0, 0, 192));
            var color2 = new SolidColorBrush(Color.FromRgb(192, 0, 0));
            
            DrawHalf(canvas, vm, title, slice, YOffsets[0], isFirst, isLast, pageNo, totalPages, formIndex, color1);
            DrawCutLine(canvas);
            DrawHalf(canvas, vm, title, slice, YOffsets[1], isFirst, isLast, pageNo, totalPages, formIndex, color2);
        }
        else if (formIndex == 2) // Form6
        {
            DrawForm6Page(canvas, vm, title, slice, isFirst, isLast, pageNo, totalPages);
        }
        else // Undersupplier
        {
            // Form 0 draws the same content at both origins with formIndex 0 and no color, so no
            // frames or labels appear, only values.
            foreach (var yy in YOffsets)
                DrawHalf(canvas, vm, title, slice, yy, isFirst, isLast, pageNo, totalPages, 0, null);
        }

        return fp;
    }
    
    /// <summary>
    /// Draws one copy at vertical origin yy: optional stamp, frames for form 1, title, customer and
    /// supplier details, date, first-page total, body rows, page markers, last-page footer and
    /// guide text.
    /// </summary>
    private static void DrawHalf(Canvas canvas, MitgViewModel vm, string title,
                                   List<MitgItem> slice, double yy,
                                   bool isFirst, bool isLast, int pageNo, int totalPages,
                                   int formIndex = 0, SolidColorBrush? boxColor = null)
    {
        // 우상단 회사 도장 (X=178, Y=yy+32, 25.4mm×25.4mm, 텍스트 뒤)
        if (vm.PrintShowStamp)
        {
            // The stamp is read from a bmp folder beside the executable; a missing file or a load
            // failure skips it silently.
            var bmpPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bmp", "도장.bmp");
            if (File.Exists(bmpPath))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(bmpPath, UriKind.Absolute);
                    // OnLoad reads the whole file during EndInit so it is not kept open, and
                    // Freeze makes the bitmap read-only; each half loads it again.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    var img = new Image
                    {
                        Source = bmp,
                        Width = PrintMm.Dip(StampSizeMm),
                        Height = PrintMm.Dip(StampSizeMm),
                        Stretch = Stretch.Uniform,
                    };
                    Canvas.SetLeft(img, PrintMm.Dip(178));
                    Canvas.SetTop(img, PrintMm.Dip(yy + 32));
                    // Negative z-index keeps the stamp under the text added later to the same
                    // canvas.
                    Panel.SetZIndex(img, -1); // 텍스트 뒤에 그림
                    canvas.Children.Add(img);
                }
                catch { /* 이미지 로드 실패 시 무시 */ }
            }
        }

        // Frames and labels exist only in form 1; the values below use the same positions in every
        // half-page form.
        if (formIndex == 1 && boxColor != null)
        {
            DrawTitleBox(canvas, vm, title, yy, boxColor);
            DrawFooterBox(canvas, vm, yy, boxColor);
        }

        // 제목 (Left 83mm, Top=yy+21mm, Font 굴림 15)
        // 거래명세서→"거 래 명 세 서", 납품서→"납    품    서" 등
        DrawText(canvas, 83, yy + 21, SpaceTitle(title), 15, "L", 0, "", null, FamG, 0, 0);

        // Customer values come from MitgBindHeader by numeric field id and land in the rows
        // DrawTitleBox draws at yy+31, 39.5, 48 and 56.5.
        if (vm.PrintShowSupplierName)
        {
            // 공급받는자상호/사업자번호/사업장주소/종목
            DrawTextW(canvas, 123, yy + 31, MitgBindHeader.Get(40, vm, null, pageNo, title), 12, 50, 8.5, 5, "", "L", null, FamG);
            DrawTextW(canvas, 123, yy + 39.5, MitgBindHeader.Get(41, vm, null, pageNo, title), 11, 36, 8.5, 5, "", "L", null, FamG);
            DrawTextW(canvas, 168, yy + 39.5, MitgBindHeader.Get(42, vm, null, pageNo, title), 11, 30, 8.5, 5, "", "L", null, FamG);
            DrawTextW(canvas, 123, yy + 48, MitgBindHeader.Get(43, vm, null, pageNo, title), 11, 70, 8.5, 5, "", "L", null, FamG);
            // 전화 or 팩스
            if (!vm.PrintShowTel)
            {
                // With PrintShowTel off the last row holds fields 44 and 45 under the 업태/종목
                // labels; with it on, fields 31 and 32 go under 전화/팩스.
                DrawTextW(canvas, 123, yy + 56.5, MitgBindHeader.Get(44, vm, null, pageNo, title), 11, 26, 8.5, 5, "", "L", null, FamG);
                DrawTextW(canvas, 159.5, yy + 56.5, MitgBindHeader.Get(45, vm, null, pageNo, title), 11, 26, 8.5, 5, "", "L", null, FamG);
            }
            else
            {
                DrawTextW(canvas, 123, yy + 56.5, MitgBindHeader.Get(31, vm, null, pageNo, title), 11, 26, 8.5, 5, "", "L", null, FamG);
                DrawTextW(canvas, 159.5, yy + 56.5, MitgBindHeader.Get(32, vm, null, pageNo, title), 11, 26, 8.5, 5, "", "L", null, FamG);
            }
        }

        // 전표 번호 (Top=yy+25mm, Font 굴림10, Width=15mm)
        var sliNoStr = vm.No1 > 0 ? vm.No1.ToString("D3") : "   ";
        // Slip number is zero-padded to three digits, so 7 prints "007"; zero or negative prints
        // three spaces.
        DrawTextW(canvas, 43, yy + 25, sliNoStr, 10, 15, 0, 5, "", "L", null, FamG);

        // 공급자 Tel,Fax — 굴림8 Top=yy+31mm Width=73mm
        if (vm.PrintShowTel)
        {
            // Supplier phone and fax appear only when PrintShowTel is on, the same switch that
            // changes the customer's last row.
            var supInfo = "Tel:" + SupplierCache.Tel + ",  Fax:" + SupplierCache.Fax;
            DrawTextW(canvas, 62, yy + 31, supInfo, 8, 73, 4, 5, "", "M", null, FamG);
        }

        // 공급자 상호
        var supName = SupplierCache.Name ?? "";
        // A null supplier name prints empty, centered in a 55mm field.
        DrawTextW(canvas, 60, yy + 37, supName, 13, 55, 0, 5, "B", "M", null, FamG);

        // 날짜 (년도 Width=12mm, 월 Width=8mm, 일 Width=8mm, Top=yy+54mm)
        if (vm.PrintShowDate)
        {
            // Month and day are zero-padded, so month 3 prints "03"; the three fields line up with
            // the 년/월/일 labels at 72, 84 and 96mm in the two-copy frame.
            string nen = vm.Mday.Year.ToString();
            string gwol = vm.Mday.Month.ToString("D2");
            string il = vm.Mday.Day.ToString("D2");
            DrawTextW(canvas, 61.5, yy + 54, nen, 11, 12, 0, 5, "", "L", null, FamG);
            DrawTextW(canvas, 78, yy + 54, gwol, 11, 8, 0, 5, "", "L", null, FamG);
            DrawTextW(canvas, 89.5, yy + 54, il, 11, 8, 0, 5, "", "L", null, FamG);
        }

        // 총합계금액/돈표시금액 줄 (isFirst 시) — 굴림12 Top=yy+67mm
        if (isFirst && vm.PrintShowPrice)
        {
            // Grand total is Gs + Vat, shown only on the first page, in Korean words via
            // Calriren.CalrirenHan and in figures, where 1234567 becomes "₩1,234,567.-".
            var total = vm.Gs + vm.Vat;
            var moneyStr = Calriren.CalrirenHan(total, "한글");
            var sDon = $"₩{total:#,0}.-";
            DrawTextW(canvas, 50, yy + 67, moneyStr, 12, 90, 0, 5, "", "L", null, FamG);
            DrawText(canvas, 181, yy + 67, sDon, 12, "R", 0, "", null, FamG, 0, 0);
        }

        // 본문 행 (yNew = yy + 80mm + i*4.2mm)
        for (int i = 0; i < slice.Count; i++)
        {
            // Rows start 80mm below the origin at 4.2mm pitch; the twelfth row (i = 11) sits at
            // 126.2mm.
            var yNew = Pp + i * RowH;
            DrawBodyRow(canvas, slice[i], yy + yNew, vm.PrintShowPrice, vm.PrintShowBarcode);
        }

        // 이하 여백 or 후면 계속 (굴림9 Width=160mm, 가운데 정렬)
        if (isLast && slice.Count < Ln)
        {
            // The end marker takes the row after the last item: 5 rows put it at 80 + 5 × 4.2 =
            // 101mm; a full last page of 12 rows gets no marker.
            var yNew = Pp + slice.Count * RowH;
            DrawTextW(canvas, 105, yy + yNew, "※ 이 하 여 백 ※", 9, 160, 0, 5, "", "M", null, FamG);
        }
        if (!isLast)
        {
            // Non-last pages print the continuation note at a fixed 132.4mm, in the band where the
            // last page prints its footer.
            var yNew = 132.4;
            DrawTextW(canvas, 105, yy + yNew, "※ 후  면  계  속 ※", 9, 160, 0, 5, "", "M", null, FamG);
        }

        // 마지막 페이지에만 합계, 지출액, 미지급금, 비고
        if (isLast && vm.PrintShowPrice)
        {
            // The footer needs both the last page and PrintShowPrice, so hiding prices also hides
            // the balance line.
            DrawFooter(canvas, vm, yy);
        }

        // 폼 안내문: 상단 쪽에만 표시.
        if (vm.PrintShowGuide && !string.IsNullOrWhiteSpace(vm.GuideText) && Math.Abs(yy - YOffsetFirst) < 0.01)
        {
            // The yy check limits the guide to the top half.
            DrawTextW(canvas, 20, yy + 144, vm.GuideText!, 12, 175, 0, 5, "B", "L", null, FamG);
        }
    }
    
    /// <summary>
    /// Draws one item row at absolute Y; the barcode switch changes which fields fill the first two
    /// columns.
    /// </summary>
    private static void DrawBodyRow(Canvas c, MitgItem item, double y, bool showPrice, bool showBarcode)
    {
        // Without barcodes, name and spec get separate 43mm and 45mm columns; with barcodes, Sno
        // takes the first column and name and spec share the second.
        if (!showBarcode)
        {
            // 바코드 미표시 (품명 Width=43mm)
            DrawTextW(c, 26, y, item.Sname ?? "", 8.5, 43, 0, 5, "", "L", null, FamG);
            DrawTextW(c, 69, y, item.Kug ?? "", 8.5, 45, 0, 5, "", "L", null, FamG);
            DrawTextW(c, 114, y, item.Unit ?? "", 8.5, 19, 0, 5, "", "M", null, FamG);
            // Zero values print blank; quantity and unit price keep up to two decimals (1234.5
            // prints "1,234.5") while the amount is rounded to whole units.
            DrawTextW(c, 133, y, item.Su != 0 ? item.Su.ToString("#,0.##") : "", 8.5, 14, 0, 5, "", "R", null, FamG);
            if (showPrice)
            {
                DrawTextW(c, 158, y, item.Ig != 0 ? item.Ig.ToString("#,0.##") : "", 8.5, 25, 0, 5, "", "R", null, FamG);
                DrawTextW(c, 188, y, item.Igem != 0 ? item.Igem.ToString("#,0") : "", 8.5, 28, 0, 5, "", "R", null, FamG);
            }
        }
        else
        {
            // 바코드 표시 시 (Sno Width=40, 품명/규격 Width=40, Unit Width=10)
            DrawTextW(c, 26, y, item.Sno ?? "", 8.5, 40, 0, 5, "", "L", null, FamG);
            // A null Sname joins as empty; the space is added only when a spec exists, and TrimEnd
            // drops trailing blanks.
            var sname = item.Sname + (string.IsNullOrEmpty(item.Kug) ? "" : " " + item.Kug);
            DrawTextW(c, 69, y, sname.TrimEnd(), 8.5, 40, 0, 5, "", "L", null, FamG);
            DrawTextW(c, 114, y, item.Unit ?? "", 8.5, 10, 0, 5, "", "M", null, FamG);
            DrawTextW(c, 133, y, item.Su != 0 ? item.Su.ToString("#,0.##") : "", 8.5, 14, 0, 5, "", "R", null, FamG);
            if (showPrice)
            {
                DrawTextW(c, 158, y, item.Ig != 0 ? item.Ig.ToString("#,0.##") : "", 8.5, 25, 0, 5, "", "R", null, FamG);
                DrawTextW(c, 188, y, item.Igem != 0 ? item.Igem.ToString("#,0") : "", 8.5, 28, 0, 5, "", "R", null, FamG);
            }
        }
    }
    
    /// <summary>
    /// Prints the last-page totals line and, if enabled, the balance line for one half.
    /// </summary>
    private static void DrawFooter(Canvas c, MitgViewModel vm, double yy)
    {
        // 비고 (굴림9 Top=yy+131mm, Left=37mm, Width=130mm)
        if (!string.IsNullOrWhiteSpace(vm.Bigo))
            DrawTextW(c, 37, yy + 131, vm.Bigo, 9, 130, 6, 5, "", "L", null, FamG);

        // 합계금액/부가세액/집계금액 (굴림11 Top=yy+131mm, 오른쪽 정렬)
        DrawTextW(c, 106, yy + 131, vm.Gs.ToString("#,0"), 11, 44, 6, 5, "", "R", null, FamG);
        // Zero VAT prints blank while supply amount and total always print; the total is
        // recomputed as Gs + Vat.
        DrawTextW(c, 144, yy + 131, vm.Vat != 0 ? vm.Vat.ToString("#,0") : "", 11, 38, 6, 5, "", "R", null, FamG);
        DrawTextW(c, 188, yy + 131, (vm.Gs + vm.Vat).ToString("#,0"), 11, 41, 6, 5, "", "R", null, FamG);

        // 전일잔액/지급액/미지급금 (굴림11 Width=78mm Top=yy+139mm)
        if (vm.PrintShowPrevBalance)
        {
            // Previous balance is worked back from the outstanding amount Hms: Hms 500,000, Gs
            // 100,000, Vat 10,000, Ig 50,000 and Dcg 0 give 500,000 − 110,000 + 50,000 = 440,000;
            // vm.Ig is printed as the payment.
            var jeonil = vm.Hms - (vm.Gs + vm.Vat) + vm.Ig + vm.Dcg;

            DrawTextW(c, 26, yy + 139, $"전일잔액 : {jeonil:#,0}", 11, 78, 0, 5, "", "L", null, FamG);
            // The payment figure appears only when positive; otherwise the label alone prints.
            DrawTextW(c, 107, yy + 139, vm.Ig > 0 ? $"지 급 액 : {vm.Ig:#,0}" : "지 급 액 :", 11, 78, 0, 5, "", "M", null, FamG);
            DrawTextW(c, 188, yy + 139, $"미지급금 : {vm.Hms:#,0}", 11, 78, 0, 5, "", "R", null, FamG);
        }
    }

    private static void DrawCutLine(Canvas c)
    {
        DrawDividerLine(c, DividerKind.Cut, 147.8, 0, 0, 1, null);
    }

    /// <summary>
    /// Draws the colored frame, labels and column grid of one copy in form 1; DrawHalf writes the
    /// values into it.
    /// </summary>
    private static void DrawTitleBox(Canvas c, MitgViewModel vm, string title, double yy, SolidColorBrush color)
    {
        // 상단 테두리
        DrawRect(c, 23, yy + 17, 167, 120, 3, color, false);

        // 전표번호 / (고객용)/(보관용)
        DrawText(c, 25, yy + 25, "전표번호:", 10, "L", 0, "", color, FamG, 0, 20);
        // Underline for the slip number, which DrawHalf writes at yy+25.
        DrawDoubleLineColor(c, 73, 155, yy + 27, 1, 2, color);

        // The copy label follows the origin: top reads 고객용, bottom 보관용.
        var gubun = Math.Abs(yy - YOffsets[0]) < 0.01 ? "(고 객 용)" : "(보 관 용)";
        DrawText(c, 137, yy + 22, gubun, 11, "L", 0, "", color, FamG, 0, 50);

        // (제목 상자) "귀하", 아래와 같이..., 일자
        DrawRect(c, 23, yy + 31, 167, 34, 1, color, false);
        DrawLine(c, 33, yy + 42, 95, yy + 42, 1, color);
        DrawText(c, 86, yy + 37, "귀하", 12, "L", 0, "", color, FamG, 0, 30);
        
        // Wording follows the title: "납품서" yields "아래와 같이 납품합니다." and "납품일자:"; other titles fall
        // back to 계산 and 거래.
        var t2 = GetT2(title);
        var t3 = GetT3(title);
        DrawText(c, 34, yy + 44, $"아래와 같이 {t2}합니다.", 11, "L", 0, "", color, FamG, 0, 60);
        DrawText(c, 42, yy + 54, $"{t3}일자:", 11, "L", 0, "", color, FamG, 0, 20);
        DrawText(c, 72, yy + 54, "년", 11, "L", 0, "", color, FamG, 0, 5);
        DrawText(c, 84, yy + 54, "월", 11, "L", 0, "", color, FamG, 0, 5);
        DrawText(c, 96, yy + 54, "일", 11, "L", 0, "", color, FamG, 0, 5);

        // 공급자 라벨 상자
        DrawRect(c, 101.5, yy + 31, 6.5, 34, 1, color, false);
        DrawText(c, 103, yy + 37, "공", 11, "L", 0, "", color, FamG, 0, 6);
        DrawText(c, 103, yy + 47, "급", 11, "L", 0, "", color, FamG, 0, 6);
        DrawText(c, 103, yy + 57, "자", 11, "L", 0, "", color, FamG, 0, 6);

        // (공급자 우측 테이블)
        DrawRect(c, 108, yy + 31, 11, 34, 1, color, false);

        // Rules split the customer area into four rows 8.5mm apart, the rows DrawHalf fills with
        // header fields.
        DrawLine(c, 108, yy + 39.5, 190, yy + 39.5, 1, color);
        DrawLine(c, 108, yy + 48, 190, yy + 48, 1, color);
        DrawLine(c, 108, yy + 56.5, 190, yy + 56.5, 1, color);

        DrawText(c, 109.5, yy + 31.5, "등 록", 10, "L", 0, "", color, FamG, 0, 10);
        DrawText(c, 109.5, yy + 35.5, "번 호", 10, "L", 0, "", color, FamG, 0, 10);
        DrawText(c, 109.5, yy + 42, "상 호", 10, "L", 0, "", color, FamG, 0, 10);
        DrawText(c, 109.5, yy + 50.5, "주 소", 10, "L", 0, "", color, FamG, 0, 10);
        // Last-row labels follow PrintShowTel, matching the fields DrawHalf puts there.
        if (!vm.PrintShowTel)
        {
            DrawText(c, 109.5, yy + 59, "업 태", 10, "L", 0, "", color, FamG, 0, 10);
            DrawRect(c, 151, yy + 56.5, 7, 8.5, 1, color, false);
            DrawText(c, 153, yy + 57.5, "종", 10, "L", 0, "", color, FamG, 0, 6);
            DrawText(c, 153, yy + 61, "목", 10, "L", 0, "", color, FamG, 0, 6);
        }
        else
        {
            DrawText(c, 109.5, yy + 59, "전 화", 10, "L", 0, "", color, FamG, 0, 10);
            DrawRect(c, 151, yy + 56.5, 7, 8.5, 1, color, false);
            DrawText(c, 153, yy + 57.5, "팩", 10, "L", 0, "", color, FamG, 0, 6);
            DrawText(c, 153, yy + 61, "스", 10, "L", 0, "", color, FamG, 0, 6);
        }
        
        DrawRect(c, 119, yy + 31, 71, 34, 1, color, false);
        DrawRect(c, 160, yy + 39.5, 6, 8.5, 1, color, false);
        DrawText(c, 161.5, yy + 40.5, "성", 10, "L", 0, "", color, FamG, 0, 6);
        DrawText(c, 161.5, yy + 44, "명", 10, "L", 0, "", color, FamG, 0, 6);

        // (헤더 품목 테이블)
        var headSizes = new double[] { 43, 43, 10, 16, 25, 30 };
        // Widths sum to 167mm, the frame from 23 to 190mm; with barcodes the first two headers
        // match what DrawBodyRow prints.
        var headNames = vm.PrintShowBarcode
            ? new[] { "바 코 드", "품 명 / 규 격", "단위", "수 량", "단 가", "공 급 가 액" }
            : new[] { "품   명", "규   격", "단위", "수 량", "단 가", "공 급 가 액" };
        
        DrawRect(c, 23, yy + 73, 167, 5.8, 1, color, false);
        var currX = 23.0;
        for (int i = 0; i < headSizes.Length; i++)
        {
            DrawText(c, currX, yy + 73 + 1, headNames[i], 11, "M", 0, "", color, FamG, 0, headSizes[i]);
            currX += headSizes[i];
            // Dividers run from the header top to the footer line at yy+131; none is drawn at
            // 190mm, where currX ends, because the frame closes the table.
            if (currX < 190) DrawLine(c, currX, yy + 73, currX, yy + 131, 1, color);
        }

        // (합계금액 라벨)
        DrawText(c, 27, yy + 67, "합계금액 :", 12, "L", 0, "", color, FamG, 0, 100);
    }
    
    private static void DrawFooterBox(Canvas c, MitgViewModel vm, double yy, SolidColorBrush color)
    {
        // 하단 행 (인수자/공급가액/세액/합계금액)
        DrawLine(c, 23, yy + 131, 190, yy + 131, 1, color);
        // The footer band is 6mm tall, from 131 to 137mm.
        DrawLine(c, 36, yy + 131, 36, yy + 137, 1, color);
        
        // 테이블 구분선
        DrawRect(c, 65, yy + 131, 15, 6, 1, color, false);
        // Label cells sit at 65, 108 and 145mm; DrawFooter right-aligns values at 106, 144 and
        // 188mm, each just before the next label cell or the frame.
        DrawRect(c, 108, yy + 131, 13, 6, 1, color, false);
        DrawRect(c, 145, yy + 131, 15, 6, 1, color, false);
        
        DrawTextW(c, 29.5, yy + 131, "인수자", 10, 13, 6, 5, "", "M", color, FamG);
        DrawTextW(c, 72.5, yy + 131, "공급가액", 10, 15, 6, 5, "", "M", color, FamG);
        DrawTextW(c, 114.5, yy + 131, "세 액", 10, 13, 6, 5, "", "M", color, FamG);
        DrawTextW(c, 152.5, yy + 131, "합계금액", 10, 15, 6, 5, "", "M", color, FamG);
    }

    /// <summary>
    /// Draws one page of the long list form: full header on page one, date and page number later,
    /// then the grid, rows and either totals or a carry-over note.
    /// </summary>
    private static void DrawForm6Page(Canvas canvas, MitgViewModel vm, string title,
                                      List<MitgItem> slice, bool isFirstPage, bool isLast,
                                      int pageNo, int totalPages)
    {
        // maxRows counts 5mm rows including the header row; maxFitRows is the data capacity,
        // matching the 37 and 43 given to PrintPaginator.Plan.
        double 本文開始Y = isFirstPage ? 74 : 43;
        int maxRows = isFirstPage ? 38 : 44;
        int maxFitRows = isFirstPage ? 37 : 43;

        // 1. 제목 및 구분선
        DrawTextCenter(canvas, 65, 70, 17, title, 18, "", FamG, 0, null);
        DrawLine(canvas, 65, 25, 135, 25, 6, null);

        // 2. 공급자 및 회사대표 (1페이지 전용)
        if (isFirstPage)
        {
            DrawForm6Supplier(canvas, vm, pageNo, title);
            // 대표 전화/팩스
            DrawText(canvas, 15, 15, "TEL: " + SupplierCache.Tel, 8, "L", 0, "", null, FamG, 0, 0);
            DrawText(canvas, 15, 18, "FAX: " + SupplierCache.Fax, 8, "L", 0, "", null, FamG, 0, 0);

            // 상호
            DrawText(canvas, 50, 37, SupplierCache.Name ?? "", 13, "M", 0, "B", null, FamG, 0, 0);
            // 귀하
            DrawText(canvas, 80, 37, "귀하", 12, "L", 0, "", null, FamG, 0, 0);
            DrawLine(canvas, 20, 42, 90, 42, 3, null);

            string t2 = GetT2(title);
            string t3 = GetT3(title);
            DrawText(canvas, 26, 44, $"아래와 같이 {t2}합니다.", 11, "L", 0, "", null, FamG, 0, 0);
            DrawText(canvas, 22, 56, $"{t3}일자 :", 11, "L", 0, "", null, FamG, 0, 0);
            // Unlike the halves, this form writes the date as one yyyy-MM-dd string and prints
            // totals without checking PrintShowPrice.
            if (vm.PrintShowDate)
                DrawText(canvas, 43, 56, vm.Mday.ToString("yyyy-MM-dd"), 11, "L", 0, "", null, FamG, 0, 0);
            DrawLine(canvas, 20, 61, 90, 61, 3, null);

            // 합계금액
            decimal totalGs = vm.Gs;
            decimal totalVat = vm.Vat;
            decimal sum = totalGs + totalVat;
            DrawText(canvas, 21, 68, "합계금액 :", 11, "L", 0, "", null, FamG, 0, 0);
            DrawTextW(canvas, 43, 68, Calriren.CalrirenHan(sum, "한글"), 12, 80, 4, 5, "", "L", null, FamG);
            DrawTextW(canvas, 164, 68, $"( ₩{sum:#,0} )", 12, 38, 4, 5, "", "R", null, FamG);

            // 도장
            if (vm.PrintShowStamp)
            {
                DrawStamp6(canvas);
            }
        }
        else
        {
            string t3 = GetT3(title);
            // 2페이지~ 일자 및 페이지
            DrawText(canvas, 22, 37, $"{t3}일자 :", 11, "L", 0, "", null, FamG, 0, 0);
            if (vm.PrintShowDate)
                DrawText(canvas, 43, 37, vm.Mday.ToString("yyyy-MM-dd"), 11, "L", 0, "", null, FamG, 0, 0);
            // Later pages repeat the date line and show the page number instead of the header.
            DrawText(canvas, 170, 37, $"Page : {pageNo}", 11, "L", 0, "", null, FamG, 0, 0);
        }

        // 3. 중간 테이블 바운딩 박스
        DrawForm6BodyBox(canvas, 本文開始Y, slice.Count, maxRows);

        // 4. 데이터 행 (5mm 간격 출력)
        for (int i = 0; i < slice.Count && i < maxFitRows; i++)
        {
            // Rows beyond maxFitRows are never drawn, so a longer slice cannot spill into the
            // totals box.
            DrawForm6BodyRow(canvas, slice[i], i, 本文開始Y);
        }

        // 5. 하단 또는 여백
        if (isLast && slice.Count < maxFitRows)
        {
            // The end marker sits in the row after the last item: 3 items on page one give (3 + 1)
            // × 5 + 74 = 94mm; a full page gets none.
            double pos = ((slice.Count + 1) * 5) + 本文開始Y;
            DrawText(canvas, 105, pos, "※    이       하       여       백    ※", 10, "M", 5, "", null, FamG, 0, 0);
        }

        if (isLast)
        {
            // The totals box starts 1mm below the grid: 38 × 5 + 74 + 1 = 265mm on page one, 44 ×
            // 5 + 43 + 1 = 264mm later; the balance row ends 13mm further down.
            double total1Yn = (maxRows * 5) + 本文開始Y + 1;
            DrawForm6TotalBox(canvas, vm, total1Yn);
        }
        else
        {
            double carryStart = 本文開始Y + (maxRows * 5) + 1;
            DrawForm6Carryover(canvas, carryStart);
        }
    }

    private static void DrawForm6Supplier(Canvas canvas, MitgViewModel vm, int pageNo, string title)
    {
        // 거래처 상호, 전화, 팩스
        DrawText(canvas, 125, 28, vm.Cname ?? "", 10, "L", 0, "B", null, FamG, 0, 0);
        // A null Tel or Fax concatenates as empty, leaving just the label.
        DrawText(canvas, 125, 34, "Tel: " + vm.Tel, 9, "L", 0, "", null, FamG, 0, 0);
        DrawText(canvas, 125, 39, "Fax: " + vm.Fax, 9, "L", 0, "", null, FamG, 0, 0);
    }

    private static void DrawForm6BodyBox(Canvas canvas, double yn, int dataRows, int maxRows)
    {
        double topY = yn;
        // Grid height is maxRows × 5mm whatever the data count: 190mm on page one, 220mm later.
        double bottomY = yn + (maxRows * 5);

        // 1. 테두리
        DrawRect(canvas, 15, yn, 181, (bottomY - yn), 1, null, false);

        // 2. 수평선
        DrawLine(canvas, 15, yn + 5, 196, yn + 5, 1, null);
        
        // 3. 수직선
        double[] columnWidths = { 12, 36, 36, 10, 15, 24, 24, 24 };
        // Widths sum to 181mm, the frame from 15 to 196mm; the last divider is skipped since the
        // frame closes it.
        double currentX = 15;
        for (int col = 0; col < columnWidths.Length - 1; col++)
        {
            currentX += columnWidths[col];
            DrawLine(canvas, currentX, topY, currentX, bottomY, 1, null);
        }

        // 4. 테이블 헤더
        string[] headers = { "순서", "품      명", "규      격", "단위", "수 량", "단   가", "금    액", "비    고" };
        // Header X values are column centers: the first column spans 15–27mm, centered at 21, the
        // second 27–63mm, centered at 45.
        double[] headerStarts = { 21, 45, 81, 104, 116.5, 136, 160, 184 };
        for (int i = 0; i < headers.Length; i++)
        {
            DrawText(canvas, headerStarts[i], yn + 0.5, headers[i], 10, "M", 5, "", null, FamG, 0, 0);
        }

        // 5. 데이터 행 그리드 라인
        for (int r = 2; r < maxRows; r++)
        {
            // Starts at r = 2 because the header underline at yn + 5 is drawn above; the frame
            // supplies the bottom edge.
            DrawLine(canvas, 15, yn + r * 5, 196, yn + r * 5, 1, null);
        }
    }

    private static void DrawForm6BodyRow(Canvas canvas, MitgItem item, int rowIdx, double yn)
    {
        // Row 0 sits one 5mm step under the header: yn 74 puts it at 79mm.
        double y = ((rowIdx + 1) * 5) + yn;

        // 순서
        DrawText(canvas, 21, y, item.No1.ToString(), 10, "M", 5, "", null, FamG, 0, 0);

        // 품명 (비어 있으면 마스터 품명)
        var sname = string.IsNullOrEmpty(item.Sname) ? (item.MasterSname ?? "") : item.Sname;
        // A row without its own name takes name, spec and unit from the Master fields; a row with
        // a name uses its own spec and unit even when empty.
        DrawTextW(canvas, 29, y, sname, 9, 34, 5, 5, "", "L", null, FamG);

        // 규격
        var kug = string.IsNullOrEmpty(item.Sname) ? (item.MasterKug ?? "") : (item.Kug ?? "");
        DrawTextW(canvas, 65, y, kug, 9, 34, 5, 5, "", "L", null, FamG);

        // 단위
        var unit = string.IsNullOrEmpty(item.Sname) ? (item.MasterUnit ?? "") : (item.Unit ?? "");
        DrawText(canvas, 101, y, unit, 9, "L", 5, "", null, FamG, 0, 0);

        // 수량
        DrawText(canvas, 122, y, item.Su != 0 ? item.Su.ToString("#,0.##") : "", 10, "R", 5, "", null, FamG, 0, 0);

        // 단가
        DrawText(canvas, 146, y, item.Ig != 0 ? item.Ig.ToString("#,0.##") : "", 10, "R", 5, "", null, FamG, 0, 0);

        // 금액
        DrawText(canvas, 170, y, item.Igem != 0 ? item.Igem.ToString("#,0") : "", 10, "R", 5, "", null, FamG, 0, 0);
    }

    private static void DrawForm6Carryover(Canvas canvas, double yn)
    {
        // Thick frame with the continuation note, placed where the last page draws its totals box.
        DrawRect(canvas, 15, yn, 181, 6, 3, null, false);
        DrawText(canvas, 105.5, yn, "※  다 음  페 이 지 에  계 속  ※", 10, "M", 6, "", null, FamG, 0, 0);
    }

    private static void DrawForm6TotalBox(Canvas canvas, MitgViewModel vm, double yn)
    {
        // 합계 행 테두리
        DrawRect(canvas, 15, yn, 181, 6, 1, null, false);

        // Cells alternate 20mm labels and 40/41mm values; labels are centered at 25, 85 and 145mm
        // and values right-aligned at 70, 130 and 190mm.
        double[] widths = { 20, 40, 20, 40, 20, 41 };
        double cx = 15;
        for (int i = 0; i < widths.Length - 1; i++)
        {
            cx += widths[i];
            DrawLine(canvas, cx, yn, cx, yn + 6, 1, null);
        }

        // 라벨
        string[] labels = { "공급가액", "", "부가세액", "", "합계금액", "" };
        double[] labelCx = { 25, 55, 85, 115, 145, 175.5 };
        for (int i = 0; i < labels.Length; i++)
        {
            if (!string.IsNullOrEmpty(labels[i]))
            {
                DrawText(canvas, labelCx[i], yn, labels[i], 10, "M", 6, "", null, FamG, 0, 0);
            }
        }

        // 값
        DrawText(canvas, 70, yn, vm.Gs.ToString("#,0"), 10, "R", 6, "B", null, FamG, 0, 0);
        // VAT prints even when zero, unlike the half-page footer.
        DrawText(canvas, 130, yn, vm.Vat.ToString("#,0"), 10, "R", 6, "B", null, FamG, 0, 0);
        DrawText(canvas, 190, yn, (vm.Gs + vm.Vat).ToString("#,0"), 10, "R", 6, "B", null, FamG, 0, 0);

        if (vm.PrintShowPrevBalance)
        {
            // 2행 (전일잔액/지급액/미지급금)
            double yn2 = yn + 6 + 1;
            // The balance row sits 1mm below the totals row and reuses its cell layout.
            DrawRect(canvas, 15, yn2, 181, 6, 1, null, false);
            double cx2 = 15;
            for (int i = 0; i < widths.Length - 1; i++)
            {
                cx2 += widths[i];
                DrawLine(canvas, cx2, yn2, cx2, yn2 + 6, 1, null);
            }

            string[] labels2 = { "전일잔액", "", "지 급 액", "", "미지급금", "" };
            for (int i = 0; i < labels2.Length; i++)
            {
                if (!string.IsNullOrEmpty(labels2[i]))
                {
                    DrawText(canvas, labelCx[i], yn2, labels2[i], 10, "M", 6, "", null, FamG, 0, 0);
                }
            }

            // Same derivation as DrawFooter; here the payment prints even when zero.
            decimal jeonil = vm.Hms - (vm.Gs + vm.Vat) + vm.Ig + vm.Dcg;
            decimal jiKeum = vm.Ig;
            decimal mij = vm.Hms;

            DrawText(canvas, 70, yn2, jeonil.ToString("#,0"), 10, "R", 6, "B", null, FamG, 0, 0);
            DrawText(canvas, 130, yn2, jiKeum.ToString("#,0"), 10, "R", 6, "B", null, FamG, 0, 0);
            DrawText(canvas, 190, yn2, mij.ToString("#,0"), 10, "R", 6, "B", null, FamG, 0, 0);
        }
    }

    private static void DrawStamp6(Canvas canvas)
    {
        var bmpPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bmp", "도장.bmp");
        // One stamp at fixed 178, 48mm, on page one only; a missing or unreadable file leaves it
        // out.
        if (!File.Exists(bmpPath)) return;
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(bmpPath, UriKind.Absolute);
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            var img = new Image
            {
                Source = bmp,
                Width = PrintMm.Dip(StampSizeMm),
                Height = PrintMm.Dip(StampSizeMm),
                Stretch = Stretch.Uniform,
            };
            Canvas.SetLeft(img, PrintMm.Dip(178));
            Canvas.SetTop(img, PrintMm.Dip(48)); // Left 178mm, Top 48mm, 25.4mm size
            Panel.SetZIndex(img, -1);
            canvas.Children.Add(img);
        }
        catch { /* 이미지 로드 실패 시 무시 */ }
    }

    // 제목 자간
    public static string SpaceTitle(string? s) => s?.Trim() switch
    {
        null or "" or "거래명세서" => "거 래 명 세 서",
        "납품서" => "납    품    서",
        "반품서" => "반    품    서",
        "견적서" => "견    적    서",
        "청구서" => "청    구    서",
        "내역서" => "내    역    서",
        "매입내역서" => "매 입 내 역 서",
        { Length: 3 } t => string.Join("    ", t.Select(c => c.ToString())),
        { Length: 5 } t => string.Join(" ", t.Select(c => c.ToString())),
        var t => t,
    };

    /// <summary>
    /// Verb stem for "아래와 같이 …합니다."; matching is exact, so an untrimmed title falls back to 계산.
    /// </summary>
    private static string GetT2(string title) => title switch
    {
        "납품서" => "납품",
        "반품서" => "반품",
        "견적서" => "견적",
        "청구서" => "청구",
        _ => "계산",
    };

    /// <summary>
    /// Date-label prefix; it differs from GetT2 only in its default, 거래.
    /// </summary>
    private static string GetT3(string title) => title switch
    {
        "납품서" => "납품",
        "반품서" => "반품",
        "견적서" => "견적",
        "청구서" => "청구",
        _ => "거래",
    };
}
