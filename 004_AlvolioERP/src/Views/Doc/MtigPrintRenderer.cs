/*
 * Builds WPF FixedDocuments of sales slips by drawing text, lines, boxes and an optional stamp
 * image onto one Canvas per FixedPage, with every position given in millimetres and turned into
 * device-independent units through PrintMm.Dip. Render, RenderMulti and AppendItemToDoc filter the
 * view model's item rows, split them into pages with PrintPaginator.Plan and call BuildPage once
 * per page, which picks a layout by form index. RenderFromSchema and the user-form branch of
 * AppendItemToDoc instead hand a PrintForm, a data source and a supplier-drawing callback to
 * PrintFormRenderer. Most layouts draw the same slip twice per sheet, shifted by a top/bottom y
 * offset or a left/right x offset, so each drawing helper adds that offset to fixed coordinates.
 * Nothing is cached between calls: every call reads the view model and the supplier cache afresh
 * and reloads the stamp file from the application folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.Views.Doc;

/// <summary>
/// 거래명세서 인쇄 렌더러.
///
/// 양식 변형:
/// - 기본 (A4 세로, formIndex 0/4/5): 위/아래 2장, ln=12, pp=80mm, rh=4.2mm
/// - formIndex 1: 기본 배치 + 컬러 테두리 (위=고객용 BLUE, 아래=보관용 RED)
/// - formIndex 2: 위/아래 2장, ln=7, pp=80mm, rh=7mm
/// - formIndex 3: 위/아래 2장, ln=13, pp=64mm, rh=5mm
/// - formIndex 8/9 (A4 가로): 좌/우 2장, x=0mm/145mm, ln=27 (9는 테두리+중앙 절취선)
/// - formIndex 6 (T,6 양식, A4 세로): 첫장 38행/이후 44행
///
/// xx/yy는 mm 좌표. PrintMm.Dip으로 device-independent 단위로 변환.
/// </summary>
public static class MtigPrintRenderer
{
    /// <summary>
    /// Font family list handed as fontName to every PrintDraw and CalrirenText call in this class, so
    /// all text on every layout uses the same face list.
    /// </summary>
    private const string FamG = "굴림, Gulim, 맑은 고딕, Malgun Gothic";

    // 위/아래 2분할: yy=-3, 141 mm
    private static readonly double[] YOffsets = { -3, 141 };

    // 좌/우 2분할: xx=0, 145 mm
    private static readonly double[] XOffsets89 = { 0, 145 };

    // ===================================================================
    // 기본 인쇄 양식 (formIndex == 0, 1, 4, 5)
    // ===================================================================
    private const int Ln = 12;          // 본체 행수 (기본값)
    /// <summary>
    /// Body start and row height used only by DrawHalf (and as the y of the first notice line in
    /// RenderFromSchema). With Ln = 12 rows of 4.2 mm the body runs from yy+80 to yy+130.4 mm, just
    /// above the footer row that DrawFooter and DrawFooterBox start at yy+131.
    /// </summary>
    private const double Pp = 80;       // 본체 시작 y (mm, 기본값)
    /// <summary>
    /// Kept as a double because the default rows are 4.2 mm apart; the formIndex 2/3 layouts pass
    /// their own integer row heights instead of this constant.
    /// </summary>
    private const double RowH = 4.2;    // 행 높이 (mm, 기본값)

    // 도장: bmp/도장.bmp, WPF 표시 단위 = DIP. 25.4mm = 96DIP(양식들 공통 도장 크기).
    private const double StampSizeMm = 25.4;

    /// <summary>지정 양식 + 제목으로 인쇄 문서를 렌더링합니다.
    /// formIndex==6(T,6)이면 첫장 37행/이후 43행으로 나누고, 그 외 인덱스는 양식별 행수로 나눕니다</summary>
    public static FixedDocument Render(MtigViewModel vm, string title = "거래명세서",
        int formIndex = 0, double offsetX = 0, double offsetY = 0)
    {
        // Only form indexes 8 and 9 use landscape A4; every other index, including 6 and any
        // unknown number, is laid out on portrait A4.
        Size pageSize = formIndex == 8 || formIndex == 9
            ? PrintMm.A4Landscape
            : PrintMm.A4Portrait;

        // The paginator page size is set here, and BuildPage also gives each FixedPage its own
        // Width/Height from the same size, so the document and its pages agree.
        var doc = new FixedDocument
        {
            DocumentPaginator = { PageSize = pageSize },
        };
        // A single call appends all pages for this slip; the offsets shift the whole canvas of
        // each page, not individual items.
        AppendToDoc(doc, vm, title, formIndex, offsetX, offsetY, pageSize);
        return doc;
    }

    /// <summary>여러 양식을 한 문서로 이어붙입니다.
    /// 양식별 페이지 크기가 다를 수 있어 첫 양식 크기로 문서를 만들고 각 페이지는
    /// 자신만의 Width/Height를 유지합니다</summary>
    public static FixedDocument RenderMulti(IEnumerable<(MtigViewModel Vm, string Title, int FormIndex)> items)
    {
        // The document starts with no page size; it is taken from the first item, because items
        // may mix portrait and landscape forms and each page keeps its own size.
        var doc = new FixedDocument();
        bool first = true;
        foreach (var (vm, title, formIndex) in items)
        {
            Size pageSize = formIndex == 8 || formIndex == 9
                ? PrintMm.A4Landscape
                : PrintMm.A4Portrait;
            // Only the first item decides the paginator size. For example items with forms 0, 9, 0
            // give a portrait document whose second slip's pages are still 297 mm wide FixedPages.
            if (first)
            {
                doc.DocumentPaginator.PageSize = pageSize;
                first = false;
            }
            // Offsets are always zero here, so multi-slip output is never shifted on the sheet.
            AppendToDoc(doc, vm, title, formIndex, 0, 0, pageSize);
        }
        // 항목이 없으면 기본 페이지 크기 지정
        if (first)
        {
            // An empty item list still yields a document with a portrait page size but no pages.
            doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;
        }
        return doc;
    }

    private static void AppendToDoc(
        FixedDocument doc,
        MtigViewModel vm,
        string title,
        int formIndex,
        double offsetX,
        double offsetY,
        Size pageSize)
    {
        // Rows are kept if they have a positive code, a non-blank name or spec, a positive
        // quantity or a positive unit price. A row whose only data is a negative quantity, for
        // example Su = -2 with Tg = 0 and no name or code, does not pass this filter and is not
        // printed.
        var items = vm.Items.Where(it =>
            it.Scode > 0
            || !string.IsNullOrWhiteSpace(it.Sname)
            || !string.IsNullOrWhiteSpace(it.Kug)
            || it.Su > 0
            || it.Tg > 0).ToList();

        // Form 6 is the only layout with a different row count on the first page, so it has its
        // own pagination path and returns before the shared path below.
        if (formIndex == 6)
        {
            // ===== T,6 양식(A4 세로): 첫장 37행/이후 43행 =====
            var pages6 = PrintPaginator.Plan(items, 37, 43);
            for (int p = 0; p < pages6.Count; p++)
            {
                var pg = pages6[p];
                // Each planned page carries its own slice of rows plus first/last flags and page
                // numbers; BuildPage uses the flags to decide where the totals, the carry-over
                // notice and the trailing-space marker go.
                var fixedPage = BuildPage(vm, title, pageSize, pg.Rows.ToList(), pg.IsFirst, pg.IsLast, pg.PageNo, pg.TotalPages, formIndex);
                // The offset is applied to the canvas that BuildPage placed as the page's only
                // child, moving every drawn element by offsetX/offsetY mm at once; when both are
                // zero the canvas keeps its default position.
                if (offsetX != 0 || offsetY != 0)
                {
                    if (fixedPage.Children.Count > 0 && fixedPage.Children[0] is Canvas c)
                    {
                        FixedPage.SetLeft(c, PrintMm.Dip(offsetX));
                        FixedPage.SetTop(c, PrintMm.Dip(offsetY));
                    }
                }
                // IAddChild.AddChild attaches the FixedPage as the PageContent's content before
                // the page is added to doc.Pages; pages are appended in plan order, after any
                // pages the document already has.
                var page = new PageContent();
                ((System.Windows.Markup.IAddChild)page).AddChild(fixedPage);
                doc.Pages.Add(page);
            }
            return;
        }

        // ===== formIndex 0,1,2,3,4,5,7,8,9: 양식별 행수로 렌더 =====
        int ln = formIndex switch
        {
            2 => 7,
            3 => 13,
            8 => 27,
            9 => 27,
            _ => Ln,
        };

        // Rows per page depend on the form: 7 for form 2, 13 for form 3, 27 for forms 8 and 9, and
        // Ln = 12 for everything else. For example 30 rows on form 0 are planned with 12 rows per
        // page, and every page draws the same rows on both copies.
        var pages = PrintPaginator.Plan(items, ln);
        for (int p = 0; p < pages.Count; p++)
        {
            var pg = pages[p];
            var fixedPage = BuildPage(vm, title, pageSize, pg.Rows.ToList(), pg.IsFirst, pg.IsLast, pg.PageNo, pg.TotalPages, formIndex);
            // Same canvas offset as the form 6 path: BuildPage always inserts one Canvas first, so
            // Children[0] is that canvas.
            if (offsetX != 0 || offsetY != 0)
            {
                // BuildPage는 Canvas 하나(Children[0])를 넣으므로 그것에 FixedPage.Left/Top 오프셋 적용
                if (fixedPage.Children.Count > 0 && fixedPage.Children[0] is Canvas c)
                {
                    FixedPage.SetLeft(c, PrintMm.Dip(offsetX));
                    FixedPage.SetTop(c, PrintMm.Dip(offsetY));
                }
            }
            var page = new PageContent();
            ((System.Windows.Markup.IAddChild)page).AddChild(fixedPage);
            doc.Pages.Add(page);
        }
    }

    private static FixedPage BuildPage(
        MtigViewModel vm,
        string title,
        Size pageSize,
        List<TsanItem> slice,
        bool isFirst,
        bool isLast,
        int pageNo,
        int totalPages,
        int formIndex)
    {
        // The FixedPage and its canvas get the same size so that mm coordinates converted by
        // PrintMm.Dip map to the same place on the page and on the canvas.
        var fixedPage = new FixedPage
        {
            Width = pageSize.Width,
            Height = pageSize.Height,
        };

        var canvas = new Canvas
        {
            Width = pageSize.Width,
            Height = pageSize.Height,
        };
        fixedPage.Children.Add(canvas);

        // Form 1 draws the standard half twice with a colour frame: the upper copy in blue and the
        // lower copy in red, split by the cut line drawn between the two calls.
        if (formIndex == 1)
        {
            // ===== formIndex=1: 한 페이지에 2장 렌더 (위=고객용, 아래=보관용) =====
            var blue = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 192));
            var red  = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(192, 0, 0));
            DrawHalf(canvas, vm, title, slice, yy: YOffsets[0], isFirst, isLast,
                pageNo, totalPages, formIndex: 1, boxColor: blue);    // 위 (고객용)
            DrawCutLine(canvas);
            DrawHalf(canvas, vm, title, slice, yy: YOffsets[1], isFirst, isLast,
                pageNo, totalPages, formIndex: 1, boxColor: red);     // 아래 (보관용)
        }
        else if (formIndex == 2 || formIndex == 3)
        {
            // ===== formIndex=2: 위/아래 2장, 행 7mm =====
            // ===== formIndex=3: 동일 레이아웃, 행 5mm =====
            bool isA4 = formIndex == 3;
            // These values repeat the row count chosen in AppendToDoc (7 or 13), so the body grid
            // and the rows planned per page match. Both pairs end at the same place: 64 + 13 × 5 =
            // 129 mm and 80 + 7 × 7 = 129 mm, where DrawForm23Footer starts its first row.
            int ln = isA4 ? 13 : 7;
            int rowH = isA4 ? 5 : 7;
            int pp = isA4 ? 64 : 80;
            var blue = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 192));
            var red  = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(192, 0, 0));
            // The slip is drawn twice from the same slice: at yy = -3 mm for the upper copy and at
            // yy = 141 mm for the lower copy, with only the frame colour and the copy label
            // differing.
            DrawForm23Half(canvas, vm, title, slice, YOffsets[0], isFirst, isLast, pageNo, totalPages, isA4, blue, rowH, pp, ln);
            DrawCutLine(canvas);
            DrawForm23Half(canvas, vm, title, slice, YOffsets[1], isFirst, isLast, pageNo, totalPages, isA4, red, rowH, pp, ln);
        }
        else if (formIndex == 8 || formIndex == 9)
        {
            // ===== formIndex=8: 좌/우 2장 (A4 가로, ln=27) =====
            // ===== formIndex=9: 좌/우 2장 (A4 가로, ln=27, 테두리 포함) =====
            var blue = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 192));
            var red  = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(192, 0, 0));
            // The landscape sheet holds two copies side by side, at x = 0 and x = 145 mm; the
            // first is blue and labelled as the customer copy, the second red and labelled as the
            // file copy.
            DrawForm89Half(canvas, vm, title, slice, xx: XOffsets89[0], isFirst, isLast, pageNo, totalPages, formIndex, blue);
            DrawForm89Half(canvas, vm, title, slice, xx: XOffsets89[1], isFirst, isLast, pageNo, totalPages, formIndex, red);
            // formIndex=9 만 중앙 절취선
            if (formIndex == 9)
            {
                // Only form 9 gets the vertical dotted divider; form 8 prints without frames or
                // divider.
                DrawForm89DividerLine(canvas);
            }
        }
        else if (formIndex == 6)
        {
            // ===== formIndex=6: T,6 양식 A4 세로 =====
            DrawForm6Page(canvas, vm, title, slice, isFirst, isLast, pageNo, totalPages);
            // Form 6 fills the whole page once rather than as two copies, so it returns right
            // after its page is drawn.
            return fixedPage;
        }
        else
        {
            // Forms 0, 4, 5, 7 and any other index fall here: two plain copies at yy = -3 and 141
            // mm, with formIndex left at 0 so no colour frame is drawn.
            foreach (var yy in YOffsets)
            {
                DrawHalf(canvas, vm, title, slice, yy, isFirst, isLast, pageNo, totalPages);
            }
        }

        return fixedPage;
    }

    /// <summary>절반 페이지 렌더(yy mm 오프셋): pp=80, ln=12, rh=4.2.
    /// formIndex=1이면 boxColor로 양식 테두리/라벨을 함께 그립니다</summary>
    private static void DrawHalf(
        Canvas canvas,
        MtigViewModel vm,
        string title,
        List<TsanItem> slice,
        double yy,
        bool isFirst,
        bool isLast,
        int pageNo,
        int totalPages,
        int formIndex = 0,
        System.Windows.Media.SolidColorBrush? boxColor = null)
    {
        // 도장(PrintShowStamp일 때): 위치 x=178mm, y=yy+32mm, 크기 25.4mm(96dpi)
        if (vm.PrintShowStamp)
        {
            // The stamp file is looked up under a bmp folder in the application base directory;
            // when it is absent the stamp is simply not drawn and the rest of the slip is
            // unaffected.
            string stampPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bmp", "도장.bmp");
            if (File.Exists(stampPath))
            {
                // Any failure while reading or decoding the image is swallowed so that the slip
                // still prints without a stamp.
                try
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(stampPath, UriKind.Absolute);
                    // OnLoad reads the whole image during EndInit, so the file is not held open
                    // while the document is shown or printed.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    // Freezing makes the bitmap read-only, so it can be shared by the rendering
                    // pipeline without further change notifications.
                    bmp.Freeze();
                    var img = new System.Windows.Controls.Image
                    {
                        Source = bmp,
                        Width = PrintMm.Dip(StampSizeMm),
                        Height = PrintMm.Dip(StampSizeMm),
                        Stretch = System.Windows.Media.Stretch.Uniform,
                    };
                    // The stamp sits at x = 178 mm and 32 mm below the copy's top offset: y = 29
                    // mm for the upper copy and 173 mm for the lower one.
                    Canvas.SetLeft(img, PrintMm.Dip(178d));
                    Canvas.SetTop(img, PrintMm.Dip(yy + 32d));
                    // A z-index of -1 places the stamp beneath all other canvas children, which
                    // keep the default 0, so the supplier text drawn later stays on top of it.
                    Panel.SetZIndex(img, -1);
                    canvas.Children.Add(img);
                }
                catch { /* 도장 파일 손상 시 생략 */ }
            }
        }
        // ===== formIndex=1: 컬러 박스 (위:BLUE/아래:RED) =====
        if (formIndex == 1 && boxColor != null)
        {
            // The frame and labels are drawn before any data so the data text for form 1 lands
            // inside the boxes that DrawTitleBox and DrawFooterBox lay out at the same yy.
            DrawTitleBox(canvas, vm, title, yy, boxColor);
            DrawFooterBox(canvas, vm, yy, boxColor);
        }

        // 제목
        PrintDraw.DrawText(canvas, xMm: 83, yMm: yy + 21, text: SpaceTitle(title), fontSize: 15, align: "L", boxH: 0, fontBIU: "", color: null, fontFamily: FamG);

        // 공급자정보(PrintShowSupplierName일 때), x=123mm 기준
        if (vm.PrintShowSupplierName)
        {
            // MtigBindHeader.Get returns the text for each supplier cell from a field number; the
            // y values +31, +39.5, +48 and +56.5 mm are the same row lines that DrawTitleBox draws
            // for form 1, so each value lands in its labelled cell.
            PrintDraw.DrawTextW(canvas, xMm: 123, yMm: yy + 31, text: Infrastructure.MtigBindHeader.Get(70, vm, null, pageNo, title), fontSize: 12, boxW: 50, boxH: 8.5, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
            PrintDraw.DrawTextW(canvas, xMm: 123, yMm: yy + 39.5, text: Infrastructure.MtigBindHeader.Get(71, vm, null, pageNo, title), fontSize: 11, boxW: 36, boxH: 8.5, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
            PrintDraw.DrawTextW(canvas, xMm: 168, yMm: yy + 39.5, text: Infrastructure.MtigBindHeader.Get(72, vm, null, pageNo, title), fontSize: 11, boxW: 30, boxH: 8.5, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
            PrintDraw.DrawTextW(canvas, xMm: 123, yMm: yy + 48, text: Infrastructure.MtigBindHeader.Get(73, vm, null, pageNo, title), fontSize: 11, boxW: 70, boxH: 8.5, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
            // The last supplier row shows one pair of fields when PrintShowTel is off and another
            // pair when it is on, matching the two label sets DrawTitleBox chooses with the same
            // flag.
            if (!vm.PrintShowTel)
            {
                PrintDraw.DrawTextW(canvas, xMm: 123, yMm: yy + 56.5, text: Infrastructure.MtigBindHeader.Get(74, vm, null, pageNo, title), fontSize: 11, boxW: 26, boxH: 8.5, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
                PrintDraw.DrawTextW(canvas, xMm: 159.5, yMm: yy + 56.5, text: Infrastructure.MtigBindHeader.Get(75, vm, null, pageNo, title), fontSize: 11, boxW: 26, boxH: 8.5, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
            }
            else
            {
                PrintDraw.DrawTextW(canvas, xMm: 123, yMm: yy + 56.5, text: Infrastructure.MtigBindHeader.Get(76, vm, null, pageNo, title), fontSize: 11, boxW: 26, boxH: 8.5, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
                PrintDraw.DrawTextW(canvas, xMm: 159.5, yMm: yy + 56.5, text: Infrastructure.MtigBindHeader.Get(79, vm, null, pageNo, title), fontSize: 11, boxW: 26, boxH: 8.5, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
            }
        }

        // 전표번호(x=43mm, 3자리)
        var no1Text = vm.No1 > 0
            ? vm.No1.ToString("D3")
            : "   ";
        // The slip number is padded to three digits with "D3", so 7 prints as "007"; a zero or
        // negative No1 prints three spaces instead.
        PrintDraw.DrawTextW(canvas, xMm: 43, yMm: yy + 25, text: no1Text, fontSize: 10, boxW: 15, boxH: 0, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);

        // 주문처(xkey 있으면 배송지 전화, 없으면 업체 전화/팩스)
        if (!string.IsNullOrEmpty(vm.Xkey))
        {
            // 배송지 전화
            var deliveryTel = vm.OrdPrintTel ?? "";
            // When Xkey is set the delivery phone from OrdPrintTel replaces the customer's own
            // numbers; only without Xkey, and only with PrintShowTel on, are Tel, HTel and Fax
            // printed.
            PrintDraw.DrawTextW(canvas, xMm: 62, yMm: yy + 31, text: deliveryTel, fontSize: 8, boxW: 73, boxH: 4, minFont: 5, fontBIU: "", align: "M", color: null, fontFamily: FamG);
        }
        else if (vm.PrintShowTel)
        {
            // Null numbers become empty strings, so a customer with only Tel set prints as
            // "Tel:123,  Fax:".
            var tel = $"Tel:{vm.Tel ?? ""},{vm.HTel ?? ""}  Fax:{vm.Fax ?? ""}";
            PrintDraw.DrawTextW(canvas, xMm: 62, yMm: yy + 31, text: tel, fontSize: 8, boxW: 73, boxH: 4, minFont: 5, fontBIU: "", align: "M", color: null, fontFamily: FamG);
        }

        // 거래처상호
        string? cnameSource;
        // The delivery name OrdPrintCname is used only when both Xkey and that name are non-empty;
        // otherwise the customer name Cname is printed, and a null result prints as empty text.
        if (!string.IsNullOrEmpty(vm.Xkey) && !string.IsNullOrEmpty(vm.OrdPrintCname))
        {
            cnameSource = vm.OrdPrintCname;
        }
        else
        {
            cnameSource = vm.Cname;
        }
        var cname = cnameSource ?? "";
        PrintDraw.DrawTextW(canvas, xMm: 60, yMm: yy + 37, text: cname, fontSize: 13, boxW: 55, boxH: 0, minFont: 5, fontBIU: "B", align: "M", color: null, fontFamily: FamG);

        // 일자
        if (vm.PrintShowDate)
        {
            // Year, month and day are drawn as three separate pieces so they fall into the 년/월/일
            // gaps that DrawTitleBox draws at x = 72, 84 and 96 mm; month and day are zero-padded
            // to two digits.
            var yyyy = vm.Mday.Year.ToString();
            var mm = vm.Mday.Month.ToString("D2");
            var dd = vm.Mday.Day.ToString("D2");
            PrintDraw.DrawTextW(canvas, xMm: 60+1.5, yMm: yy + 54, text: yyyy, fontSize: 11, boxW: 12, boxH: 0, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
            PrintDraw.DrawTextW(canvas, xMm: 78, yMm: yy + 54, text: mm, fontSize: 11, boxW: 8, boxH: 0, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
            PrintDraw.DrawTextW(canvas, xMm: 89.5, yMm: yy + 54, text: dd, fontSize: 11, boxW: 8, boxH: 0, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
        }

        // 합계 금액(첫 장만, 공급가액+부가세)
        if (isFirst && vm.PrintShowPrice)
        {
            // The grand total is supply amount plus VAT, shown only on the first page. For example
            // Gs = 100,000 and Vat = 10,000 give 110,000, drawn as words from Calriren.CalrirenHan on the
            // left and as "₩110,000.-" right-aligned at x = 181 mm.
            var total = vm.Gs + vm.Vat;
            var moana = Calriren.CalrirenHan(total, "한글");
            var fmt = $"₩{total:#,0}.-";
            PrintDraw.DrawTextW(canvas, xMm: 50, yMm: yy + 67, text: moana, fontSize: 12, boxW: 90, boxH: 0, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
            PrintDraw.DrawText(canvas, xMm: 181, yMm: yy + 67, text: fmt, fontSize: 12, align: "R", boxH: 0, fontBIU: "", color: null, fontFamily: FamG);
        }

        // 본체 행
        for (int i = 0; i < slice.Count; i++)
        {
            // Row i sits at Pp + i × RowH below the copy's offset: in the upper copy (yy = -3) row
            // 0 is at 77 mm and row 11 at 123.2 mm.
            double yOff = Pp + (i * RowH);
            DrawBodyRow(canvas, slice[i], yy + yOff, vm.PrintShowPrice, vm.PrintShowBarcode);
        }

        // The trailing-space marker goes in the first unused row of the last page, so with 5 rows
        // it is drawn at yy + 80 + 5 × 4.2 = yy + 101 mm; a full last page of 12 rows gets no
        // marker.
        if (isLast && slice.Count < Ln)
            // 행이 모자라면 마지막 행 다음에 이하여백 표시
        {
            double emptyY = Pp + (slice.Count * RowH);
            PrintDraw.DrawTextW(canvas, xMm: 105, yMm: yy + emptyY, text: "※ 이 하 여 백 ※", fontSize: 9, boxW: 160, boxH: 0, minFont: 5, fontBIU: "", align: "M", color: null, fontFamily: FamG);
        }

        if (!isLast)
        {
            // On every page but the last, the carry-over notice goes at a fixed yy + 132.4 mm,
            // just below the body, in place of the footer totals.
            double afterY = 132.4;
            PrintDraw.DrawTextW(canvas, xMm: 105, yMm: yy + afterY, text: "※ 후  면  계  속 ※", fontSize: 9, boxW: 160, boxH: 0, minFont: 5, fontBIU: "", align: "M", color: null, fontFamily: FamG);
        }

        if (isLast && vm.PrintShowPrice)
        {
            // Footer totals appear only on the last page and only when prices are shown, so a page
            // run with prices hidden ends without amounts or balances.
            DrawFooter(canvas, vm, yy);
        }

        // 안내문: 위쪽 절반에만, x=20mm, y=yy+144mm
        if (vm.PrintShowGuide && !string.IsNullOrWhiteSpace(vm.GuideText) && Math.Abs(yy - YOffsets[0]) < 0.01)
        {
            // The guide text is drawn only for the upper copy, whose yy is -3 mm, putting it at
            // 141 mm between the two copies; the tolerance compare avoids exact equality on
            // doubles.
            PrintDraw.DrawTextW(canvas, xMm: 20, yMm: yy + 144, text: vm.GuideText, fontSize: 12, boxW: 175, boxH: 0, minFont: 5, fontBIU: "B", align: "L", color: null, fontFamily: FamG);
        }
    }

    /// <summary>본체 한 행 그리기(바코드/단가 표시 옵션 반영)</summary>
    private static void DrawBodyRow(Canvas c, TsanItem item, double y, bool showPrice, bool showBarcode)
    {
        // Without barcodes, name and spec get separate 43 and 45 mm columns; with barcodes, the
        // barcode takes the first column and name and spec share the second.
        if (!showBarcode)
            // 바코드 미표시: 품명/규격을 별도 칸으로
        {
            PrintDraw.DrawTextW(c, xMm: 26, yMm: y, text: item.Sname ?? "", fontSize: 8.5, boxW: 43, boxH: 0, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
            PrintDraw.DrawTextW(c, xMm: 69, yMm: y, text: item.Kug ?? "", fontSize: 8.5, boxW: 45, boxH: 0, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
            PrintDraw.DrawTextW(c, xMm: 114, yMm: y, text: item.Unit ?? "", fontSize: 8.5, boxW: 19, boxH: 0, minFont: 5, fontBIU: "", align: "M", color: null, fontFamily: FamG);
            PrintDraw.DrawTextW(c, xMm: 133, yMm: y, text: item.Su != 0 ? item.Su.ToString("#,0.##") : "", fontSize: 8.5, boxW: 14, boxH: 0, minFont: 5, fontBIU: "", align: "R", color: null, fontFamily: FamG);
            if (showPrice)
            {
                PrintDraw.DrawTextW(c, xMm: 158, yMm: y, text: item.Tg != 0 ? item.Tg.ToString("#,0.##") : "", fontSize: 8.5, boxW: 25, boxH: 0, minFont: 5, fontBIU: "", align: "R", color: null, fontFamily: FamG);
                // The line amount is quantity times unit price formatted with no decimals. For
                // example Su = 2.5 and Tg = 1,234 give 3,085.0 and print as "3,085"; a zero result
                // prints as empty.
                var gongVal = item.Su * item.Tg;
                PrintDraw.DrawTextW(c, xMm: 188, yMm: y, text: gongVal != 0 ? gongVal.ToString("#,0") : "", fontSize: 8.5, boxW: 28, boxH: 0, minFont: 5, fontBIU: "", align: "R", color: null, fontFamily: FamG);
            }

            // Returning here keeps the barcode layout below from also drawing over the same row.
            return;
        }

        // 바코드 표시: 바코드(x=26) + 품명/규격(x=69) + 단위(x=114) + 수량(x=133) + 단가(x=158) + 공급가액(x=188)
        PrintDraw.DrawTextW(c, xMm: 26, yMm: y, text: item.Bar ?? "", fontSize: 8.5, boxW: 40, boxH: 0, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
        // 품명+규격
        var combinedSpec = (item.Sname + (string.IsNullOrEmpty(item.Kug) ? "" : " " + item.Kug)).TrimEnd();
        // Name and spec are joined with one space only when the spec is non-empty, then trailing
        // spaces are trimmed, so an item with spec only still begins with its name text.
        PrintDraw.DrawTextW(c, xMm: 69, yMm: y, text: combinedSpec, fontSize: 8.5, boxW: 40, boxH: 0, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
        // The unit column is narrower (10 mm) in the barcode layout than in the plain one (19 mm),
        // though both start at x = 114 mm.
        PrintDraw.DrawTextW(c, xMm: 114, yMm: y, text: item.Unit ?? "", fontSize: 8.5, boxW: 10, boxH: 0, minFont: 5, fontBIU: "", align: "M", color: null, fontFamily: FamG);
        PrintDraw.DrawTextW(c, xMm: 133, yMm: y, text: item.Su != 0 ? item.Su.ToString("#,0.##") : "", fontSize: 8.5, boxW: 14, boxH: 0, minFont: 5, fontBIU: "", align: "R", color: null, fontFamily: FamG);
        if (showPrice)
        {
            PrintDraw.DrawTextW(c, xMm: 158, yMm: y, text: item.Tg != 0 ? item.Tg.ToString("#,0.##") : "", fontSize: 8.5, boxW: 25, boxH: 0, minFont: 5, fontBIU: "", align: "R", color: null, fontFamily: FamG);
            var gongVal = item.Su * item.Tg;
            PrintDraw.DrawTextW(c, xMm: 188, yMm: y, text: gongVal != 0 ? gongVal.ToString("#,0") : "", fontSize: 8.5, boxW: 28, boxH: 0, minFont: 5, fontBIU: "", align: "R", color: null, fontFamily: FamG);
        }
    }

    /// <summary>마지막 장 하단: 적요 + 공급가액/세액/합계 + 전일잔액/입금액/현잔액</summary>
    private static void DrawFooter(Canvas c, MtigViewModel vm, double yy)
    {
        // 적요(x=37mm, y=yy+131mm)
        if (!string.IsNullOrWhiteSpace(vm.Bigo))
        {
            // The remark shares the yy+131 mm row with the amounts and is drawn only when it has
            // non-blank text.
            PrintDraw.DrawTextW(c, xMm: 37, yMm: yy + 131, text: vm.Bigo, fontSize: 9, boxW: 130, boxH: 6, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
        }

        // 공급가액 / 세액 / 합계
        PrintDraw.DrawTextW(c, xMm: 106, yMm: yy + 131, text: vm.Gs.ToString("#,0"), fontSize: 11, boxW: 44, boxH: 6, minFont: 5, fontBIU: "", align: "R", color: null, fontFamily: FamG);
        // VAT prints empty when zero, while the supply amount and the total always print, so a
        // tax-free slip shows "0"-free VAT cell next to filled amounts.
        PrintDraw.DrawTextW(c, xMm: 144, yMm: yy + 131, text: vm.Vat != 0 ? vm.Vat.ToString("#,0") : "", fontSize: 11, boxW: 38, boxH: 6, minFont: 5, fontBIU: "", align: "R", color: null, fontFamily: FamG);
        PrintDraw.DrawTextW(c, xMm: 188, yMm: yy + 131, text: (vm.Gs + vm.Vat).ToString("#,0"), fontSize: 11, boxW: 41, boxH: 6, minFont: 5, fontBIU: "", align: "R", color: null, fontFamily: FamG);

        // 전일잔액 (전일잔액=현잔액[Hms]-(공급가액+세액)+입금액[Ig]+할인[Dcg], 입금액은 Ig>0 있을 때만)
        if (vm.PrintShowPrevBalance)
        {
            // The previous balance is derived, not stored: current balance minus this slip's total
            // plus the payment and discount. For example Hms = 500,000, total 110,000, Ig = 50,000
            // and Dcg = 0 give 440,000.
            var calcPrevBalance = vm.Hms - (vm.Gs + vm.Vat) + vm.Ig + vm.Dcg;
            PrintDraw.DrawTextW(c, xMm: 26, yMm: yy + 139, text: $"전일잔액 : {calcPrevBalance:#,0}", fontSize: 11, boxW: 78, boxH: 0, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
            // The payment amount is printed only when Ig is positive; otherwise the label is shown
            // with no figure.
            PrintDraw.DrawTextW(c, xMm: 107, yMm: yy + 139, text: (vm.Ig > 0 ? $"입 금 액 : {vm.Ig:#,0}" : "입 금 액 :"), fontSize: 11, boxW: 78, boxH: 0, minFont: 5, fontBIU: "", align: "M", color: null, fontFamily: FamG);
            PrintDraw.DrawTextW(c, xMm: 188, yMm: yy + 139, text: $"현 잔 액 : {vm.Hms:#,0}", fontSize: 11, boxW: 78, boxH: 0, minFont: 5, fontBIU: "", align: "R", color: null, fontFamily: FamG);
        }

        // 도장은 페이지 렌더에서 출력
    }

    /// <summary>위/아래 2분할 양식(formIndex=1,2,3)의 중간 절취선(147.8mm)</summary>
    private static void DrawCutLine(Canvas c)
    {
        // Draws the cut line at 147.8 mm, between the upper copy's last drawn text (at most 141 mm
        // for the guide) and the lower copy's frame, which starts at 158 mm.
        PrintDraw.DrawDividerLine(c, PrintDraw.DividerKind.Cut, 147.8, 0, 0, 1, null);
    }

    /// <summary>formIndex=1 전용: 컬러 양식 테두리/라벨(제목, 공급자 칸, 본체 헤더)</summary>
    private static void DrawTitleBox(Canvas c, MtigViewModel vm, string title, double yy, System.Windows.Media.SolidColorBrush color)
    {
        // 전체 테두리 박스 (x=23mm, y=yy+17mm, 폭=167mm, 높이=120mm)
        PrintDraw.DrawRect(c, xMm: 23, yMm: yy + 17, wMm: 167, hMm: 120, stroke: 3, color: color);
        
        // 전표번호 라벨 + 제목 밑 이중선
        PrintDraw.DrawText(c, xMm: 25, yMm: yy + 25, text: "전표번호:", fontSize: 10, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 20);
        // The double line runs under the title, which DrawHalf places at x = 83 mm and yy + 21 mm.
        PrintDraw.DrawDoubleLineColor(c, x1Mm: 73, x2Mm: 155, yMm: yy + 27, gapMm: 1, stroke: 2, color: color);
        
        // 위는 고객용, 아래는 보관용
        var compressLabel = Math.Abs(yy - YOffsets[0]) < 0.01 ? "(고 객 용)" : "(보 관 용)";
        // The copy label comes from the y offset: -3 mm gives the customer copy label, any other
        // offset the file copy label.
        PrintDraw.DrawText(c, xMm: 137, yMm: yy + 22, text: compressLabel, fontSize: 11, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 50);
        
        // 귀하
        PrintDraw.DrawRect(c, xMm: 23, yMm: yy + 31, wMm: 167, hMm: 34, stroke: 1, color: color);
        // The underline below the customer name sits at yy + 42, just under the name DrawHalf
        // writes at yy + 37.
        PrintDraw.DrawLine(c, x1Mm: 33, y1Mm: yy + 42, x2Mm: 95, y2Mm: yy + 42, stroke: 1, color: color);
        PrintDraw.DrawText(c, xMm: 86, yMm: yy + 37, text: "귀하", fontSize: 12, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 30);
        
        // 아래와 같이 ~합니다 / ~일자
        var label2 = GetT2(title);  // 납품/견적/청구/계산
        // Both labels come from the title: delivery, quote and bill titles map to their own words,
        // and any other title falls back to 계산 for the first line and 거래 for the date label.
        var label3 = GetT3(title); // 납품/견적/청구/거래
        PrintDraw.DrawText(c, xMm: 34, yMm: yy + 44, text: $"아래와 같이 {label2}합니다.", fontSize: 11, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 60);
        
        PrintDraw.DrawText(c, xMm: 42, yMm: yy + 54, text: $"{label3}일자:", fontSize: 11, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 20);
        
        // 년 월 일
        PrintDraw.DrawText(c, xMm: 72, yMm: yy + 54, text: "년", fontSize: 11, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 5);
        PrintDraw.DrawText(c, xMm: 84, yMm: yy + 54, text: "월", fontSize: 11, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 5);
        PrintDraw.DrawText(c, xMm: 96, yMm: yy + 54, text: "일", fontSize: 11, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 5);
        
        // 공급자 섹션 (등록번호 / 상호,성명 / 주소 / 업태,종목 또는 전화,팩스)
        PrintDraw.DrawRect(c, xMm: 101.5, yMm: yy + 31, wMm: 6.5, hMm: 34, stroke: 1, color: color);
        // The three characters of the supplier heading are stacked 10 mm apart in a 6.5 mm wide
        // column at x = 101.5 mm.
        PrintDraw.DrawText(c, xMm: 103, yMm: yy + 37, text: "공", fontSize: 11, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 6);
        PrintDraw.DrawText(c, xMm: 103, yMm: yy + 47, text: "급", fontSize: 11, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 6);
        PrintDraw.DrawText(c, xMm: 103, yMm: yy + 57, text: "자", fontSize: 11, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 6);
        PrintDraw.DrawRect(c, xMm: 108, yMm: yy + 31, wMm: 11, hMm: 34, stroke: 1, color: color);
        PrintDraw.DrawLine(c, x1Mm: 108, y1Mm: yy + 39.5, x2Mm: 190, y2Mm: yy + 39.5, stroke: 1, color: color);
        PrintDraw.DrawLine(c, x1Mm: 108, y1Mm: yy + 48, x2Mm: 190, y2Mm: yy + 48, stroke: 1, color: color);
        PrintDraw.DrawLine(c, x1Mm: 108, y1Mm: yy + 56.5, x2Mm: 190, y2Mm: yy + 56.5, stroke: 1, color: color);
        PrintDraw.DrawText(c, xMm: 109.5, yMm: yy + 31.5, text: "등 록", fontSize: 10, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 10);
        PrintDraw.DrawText(c, xMm: 109.5, yMm: yy + 35.5, text: "번 호", fontSize: 10, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 10);
        PrintDraw.DrawText(c, xMm: 109.5, yMm: yy + 42, text: "상 호", fontSize: 10, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 10);
        PrintDraw.DrawText(c, xMm: 109.5, yMm: yy + 50.5, text: "주 소", fontSize: 10, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 10);
        // The last supplier row label depends on PrintShowTel, matching the field pair DrawHalf
        // prints in that row, so labels and values always change together.
        if (!vm.PrintShowTel)
        {
            PrintDraw.DrawText(c, xMm: 109.5, yMm: yy + 59, text: "업 태", fontSize: 10, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 10);
            PrintDraw.DrawRect(c, xMm: 151, yMm: yy + 56.5, wMm: 7, hMm: 8.5, stroke: 1, color: color);
            PrintDraw.DrawText(c, xMm: 153, yMm: yy + 57.5, text: "종", fontSize: 10, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 6);
            PrintDraw.DrawText(c, xMm: 153, yMm: yy + 61, text: "목", fontSize: 10, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 6);
        }
        else
        {
            PrintDraw.DrawText(c, xMm: 109.5, yMm: yy + 59, text: "전 화", fontSize: 10, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 10);
            PrintDraw.DrawRect(c, xMm: 151, yMm: yy + 56.5, wMm: 7, hMm: 8.5, stroke: 1, color: color);
            PrintDraw.DrawText(c, xMm: 153, yMm: yy + 57.5, text: "팩", fontSize: 10, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 6);
            PrintDraw.DrawText(c, xMm: 153, yMm: yy + 61, text: "스", fontSize: 10, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 6);
        }
        // The value area spans x = 119 to 190 mm, the same right edge as the outer frame; the
        // small box at x = 160 mm splits the second row for the representative's name.
        PrintDraw.DrawRect(c, xMm: 119, yMm: yy + 31, wMm: 71, hMm: 34, stroke: 1, color: color);
        PrintDraw.DrawRect(c, xMm: 160, yMm: yy + 39.5, wMm: 6, hMm: 8.5, stroke: 1, color: color);
        PrintDraw.DrawText(c, xMm: 161.5, yMm: yy + 40.5, text: "성", fontSize: 10, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 6);
        PrintDraw.DrawText(c, xMm: 161.5, yMm: yy + 44, text: "명", fontSize: 10, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 6);
        
        // 본체 헤더
        var headerWidths = new double[] { 43, 43.0, 10, 16, 25, 30 };
        // Column labels follow the same PrintShowBarcode flag that DrawBodyRow uses, so header and
        // row layout switch together.
        var headerText = vm.PrintShowBarcode
            ? new[] { "바 코 드", "품 명 / 규 격", "단위", "수 량", "단 가", "공 급 가 액" }
            : new[] { "품   명", "규   격", "단위", "수 량", "단 가", "공 급 가 액" };
        // The header box is 5.8 mm high from yy + 73, and the column lines below run 58 mm down to
        // yy + 131, the footer line.
        PrintDraw.DrawRect(c, xMm: 23, yMm: yy + 73, wMm: 167, hMm: 5.8, stroke: 1, color: color);
        {
            double headerX = 23;
            for (int cx = 0; cx < headerWidths.Length; cx++)
            {
                // Each label is centred in its column; the column widths add up to 167 mm, exactly
                // the frame width starting at x = 23 mm.
                PrintDraw.DrawText(c, xMm: headerX, yMm: yy + 73 + 1, text: headerText[cx], fontSize: 11, align: "M", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: headerWidths[cx]);
                headerX += headerWidths[cx];
                // The last boundary lands on x = 190 mm, the frame's own right edge, so the check
                // skips it instead of drawing a second line over the frame.
                if (headerX < 190)
                    PrintDraw.DrawLine(c, x1Mm: headerX, y1Mm: yy + 73, x2Mm: headerX, y2Mm: yy + 73 + 58, stroke: 1, color: color);
            }
        }
        
        // 합계금액 표시
        PrintDraw.DrawText(c, xMm: 27, yMm: yy + 67, text: "합계금액 :", fontSize: 12, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 100);
    }

    /// <summary>formIndex=1 전용: 하단 인수자/공급가액/세액/합계금액 칸</summary>
    private static void DrawFooterBox(Canvas c, MtigViewModel vm, double yy, System.Windows.Media.SolidColorBrush color)
    {
        // 본체 하단 라인(yy+131mm) 기준
        double footerY = yy + 131;
        
        // footerY 기준선
        PrintDraw.DrawLine(c, x1Mm: 23, y1Mm: footerY, x2Mm: 190, y2Mm: footerY, stroke: 1, color: color);
        // The short vertical line at x = 36 mm closes the receiver label cell that DrawTextW
        // centres at x = 29.5 mm.
        PrintDraw.DrawLine(c, x1Mm: 36, y1Mm: footerY, x2Mm: 36, y2Mm: footerY + 6, stroke: 1, color: color);
        
        // 라벨 박스 (x=65, 108, 145)
        PrintDraw.DrawRect(c, xMm: 65, yMm: footerY, wMm: 15, hMm: 6, stroke: 1, color: color);
        // The three label boxes sit just left of where DrawFooter right-aligns the supply amount,
        // VAT and total on the same yy + 131 row.
        PrintDraw.DrawRect(c, xMm: 108, yMm: footerY, wMm: 13, hMm: 6, stroke: 1, color: color);
        PrintDraw.DrawRect(c, xMm: 145, yMm: footerY, wMm: 15, hMm: 6, stroke: 1, color: color);
        
        // 인수자/공급가액/세액/합계금액 텍스트
        PrintDraw.DrawTextW(c, xMm: 29.5, yMm: footerY, text: "인수자", fontSize: 10, boxW: 13, boxH: 6, minFont: 5, fontBIU: "", align: "M", color: color, fontFamily: FamG);
        PrintDraw.DrawTextW(c, xMm: 72.5, yMm: footerY, text: "공급가액", fontSize: 10, boxW: 15, boxH: 6, minFont: 5, fontBIU: "", align: "M", color: color, fontFamily: FamG);
        PrintDraw.DrawTextW(c, xMm: 114.5, yMm: footerY, text: "세 액", fontSize: 10, boxW: 13, boxH: 6, minFont: 5, fontBIU: "", align: "M", color: color, fontFamily: FamG);
        PrintDraw.DrawTextW(c, xMm: 152.5, yMm: footerY, text: "합계금액", fontSize: 10, boxW: 15, boxH: 6, minFont: 5, fontBIU: "", align: "M", color: color, fontFamily: FamG);
    }

    /// <summary>
    /// Maps a title to the verb used in the "as below" sentence; any title other than the three
    /// listed gets 계산.
    /// </summary>
    private static string GetT2(string title)
    {
        return title switch
        {
            "납품서" => "납품",
            "견적서" => "견적",
            "청구서" => "청구",
            _ => "계산"
        };
    }

    /// <summary>
    /// Same mapping for the date label, but the fallback is 거래, so a standard statement reads as a
    /// trade date.
    /// </summary>
    private static string GetT3(string title)
    {
        return title switch
        {
            "납품서" => "납품",
            "견적서" => "견적",
            "청구서" => "청구",
            _ => "거래"
        };
    }

    /// <summary>
    /// 제목 출력 시 글자 사이에 공간 추가:
    /// 5자(거래명세서) → "거 래 명 세 서", 3자(납품서 등) → "납    품    서"
    /// 빈 값은 "거 래 명 세 서"
    /// </summary>
    public static string SpaceTitle(string? s)
    {
        // Null or padded titles are trimmed first, so a null or blank title prints as the standard
        // statement title.
        var t = (s ?? "").Trim();
        // Known titles have fixed spacings; other titles of three characters get four spaces
        // between letters ("ABC" → "A    B    C"), five-character titles get one space, and any
        // other length prints unchanged.
        return t switch
        {
            "" => "거 래 명 세 서",
            "거래명세서" => "거 래 명 세 서",
            "납품서" => "납    품    서",
            "견적서" => "견    적    서",
            "청구서" => "청    구    서",
            "내역서" => "내    역    서",
            "영수증" => "영    수    증",
            _ => t.Length == 3
                ? string.Join("    ", t.Select(c => c.ToString()))
                : (t.Length == 5
                    ? string.Join(" ", t.Select(c => c.ToString()))
                    : t)
        };
    }

    /// <summary>정렬 기준 X좌표 계산(0=왼쪽, 1=오른쪽, 2=가운데)</summary>
    private static double CalcX(double xx, decimal? piW, byte cnt, double measuredWmm)
    {
        double pw = piW.HasValue && piW.Value > 0 ? (double)piW.Value : 0;
        return cnt switch
        {
            0 => xx,                              // left
            1 => pw > 0 ? xx + pw - measuredWmm : xx - measuredWmm,
            2 => pw > 0 ? xx + pw / 2 - measuredWmm / 2 : xx - measuredWmm / 2,
            _ => xx,
        };
    }

    private static double CalcY(double yMm, decimal? piH, double measuredHmm)
    {
        double ph = piH.HasValue && piH.Value > 0 ? (double)piH.Value : 0;
        if (ph <= 0) return yMm;
        return yMm + ph / 2 - measuredHmm / 2;
    }

    /// <summary>셀의 컬럼 인덱스 기반 X좌표 계산(0=왼쪽, 1=오른쪽, 2=가운데)</summary>
    private static double CalcAutoX(int colIdx, double[] colWidths, byte cnt)
    {
        if (colIdx < 0 || colIdx >= colWidths.Length) return 0;
        double leftX = 0;
        for (int i = 0; i < colIdx; i++) leftX += colWidths[i];
        double cellW = colWidths[colIdx];
        return cnt switch
        {
            0 => leftX + 1,              // left
            1 => leftX + cellW - 1,      // right
            2 => leftX + cellW / 2,      // center
            _ => leftX,
        };
    }

    /// <summary>"3,74,10" 형식 문자열을 double[]로 파싱(숫자가 아니면 0)</summary>
    private static double[] ParseSeries(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<double>();
        return raw.Split(',')
            .Select(s => double.TryParse(s.Trim(), out var v) ? v : 0.0)
            .ToArray();
    }

    /// <summary>grid 형식의 본체 박스 그리기
    ///
    /// borders: [외곽선, 가로보더, 셀경계선] (값/10 을 선 두께로 사용)
    /// colWidths: 각 컬럼의 x 폭 (mm)
    /// headers: 각 컬럼의 제목
    /// fontSize: 글꼴 크기(pt)</summary>
    private static void DrawBoxGrid(
        Canvas canvas,
        double x, double y, double rowHeight, int rowCount,
        double[] borders, double[] colWidths, string[] headers,
        double fontSize, bool bold = false)
    {
        if (colWidths.Length == 0 || rowCount <= 0) return;

        double outerLineW = borders.Length > 0 ? borders[0] / 10.0 : 0.27;
        double hLineW     = borders.Length > 1 ? borders[1] / 10.0 : 0.11;
        double vLineW     = borders.Length > 2 ? borders[2] / 10.0 : 0.19;

        double totalW = colWidths.Sum();
        double totalH = rowHeight * rowCount;
        double rightX  = x + totalW;
        double bottomY = y + totalH;

        // 좌측 세로선 (1줄만)
        PrintDraw.DrawLine(canvas, x1Mm: x, y1Mm: y, x2Mm: x, y2Mm: bottomY,
            stroke: outerLineW, color: null);

        // 셀 제목 + 우측 세로선
        double cx = x;
        for (int i = 0; i < colWidths.Length; i++)
        {
            double cw = colWidths[i];
            if (i < headers.Length && !string.IsNullOrEmpty(headers[i]))
            {
                string title = headers[i];
                double fontPt = fontSize * 96.0 / 72.0;
                double textW = CalrirenText.PxToMm(CalrirenText.CalrirenWidth(title, fontPt, bold: bold, italic: false, FamG));
                double textH = CalrirenText.PxToMm(CalrirenText.CalrirenHeight(title, fontPt, bold: bold, italic: false, FamG));

                PrintDraw.DrawText(
                    canvas,
                    xMm: cx + cw / 2 - textW / 2,
                    yMm: y + rowHeight / 2 - textH / 2,
                    text: title,
                    fontSize: fontSize,
                    align: "L",
                    boxH: 0,
                    fontBIU: bold ? "B" : "",
                    color: null,
                    fontFamily: FamG);
            }
            cx += cw;

            // 마지막 컬럼은 외곽선 굵기, 나머지는 셀 경계선 굵기
            bool isLast = (i == colWidths.Length - 1);
            double lw = isLast ? outerLineW : vLineW;
            PrintDraw.DrawLine(canvas, x1Mm: cx, y1Mm: y, x2Mm: cx, y2Mm: bottomY,
                stroke: lw, color: null);
        }

        // 가로선 (rowCount + 1 줄)
        for (int r = 0; r <= rowCount; r++)
        {
            double ypos = y + (r * rowHeight);
            double lw2 = (r == 0 || r == 1 || r == rowCount) ? outerLineW : hLineW;
            PrintDraw.DrawLine(canvas, x1Mm: x, y1Mm: ypos, x2Mm: rightX, y2Mm: ypos,
                stroke: lw2, color: null);
        }
    }

    /// <summary>기존 문서에 현재 전표 1건을 이어붙입니다.
    /// 지정 출력양식이 선택되어 있으면 설계 렌더러로, 없으면 내장 템플릿 렌더로 출력합니다</summary>
    public static void AppendItemToDoc(FixedDocument targetDoc, MtigViewModel vm)
    {
        // A null or blank selected title falls back to the standard statement title, so the later
        // title lookups always have a value.
        var title = (vm.SelectedPrintTitle ?? "거래명세서").Trim();
        if (string.IsNullOrWhiteSpace(title))
            title = "거래명세서";

        // 지정 출력양식 → 설계 렌더러
        if (vm.SelectedPrintForm is PrintForm pf)
        {
            // A user form with PfOx = 0 appends nothing and returns, leaving the target document
            // unchanged.
            if (pf.PfOx == 0) return; // 3단 연속용지(pf_ox=0)는 미지원
            // PfOx = 2 means a landscape sheet; every other non-zero value is treated as portrait.
            var availSize = pf.PfOx == 2 ? PrintMm.A4Landscape : PrintMm.A4Portrait;
            // The paginator size is set only while the document is empty, so the first appended
            // slip decides it and later slips keep their own page sizes.
            if (targetDoc.Pages.Count == 0) targetDoc.DocumentPaginator.PageSize = availSize;
            // The data source wraps the view model and the chosen title; PrintFormRenderer reads
            // slip data through it rather than from the view model directly.
            var ds = new Services.Print.MtigDataSource(vm, title);
            // 공급자 항목: 설정된 위치에 직접 출력
            System.Action<System.Windows.Controls.Canvas, double, double> sup = (cc, bx, by) =>
            {
                // The callback draws each cached supplier item at its stored X/Y added to the
                // origin the renderer passes in (bx, by), so the items move with the box they
                // belong to.
                foreach (var si in Services.SupplierCache.PrtSetSupplierItems)
                {
                    // Bold is chosen when the style string contains a B in either case; other
                    // style letters are not applied.
                    var bold = !string.IsNullOrEmpty(si.FontBIU) && si.FontBIU.IndexOf('B', System.StringComparison.OrdinalIgnoreCase) >= 0;
                    // Items with a zero or negative font size are drawn at 9 pt.
                    var fs = si.FontSize > 0 ? si.FontSize : 9;
                    PrintDraw.DrawText(cc, bx + si.X, by + si.Y, si.Text, fs, "L", 0, bold ? "B" : "", null, FamG);
                }
            };
            // The user-form path returns here, so the built-in templates below are not also
            // appended for the same slip.
            PrintFormRenderer.AppendToDoc(targetDoc, pf, ds, availSize, sup);
            return;
        }

        // The selected built-in template id picks a form index; a missing template or an unlisted
        // id, such as no selection at all, prints the default two-copy layout, index 0.
        var formIndex = vm.SelectedPrintTemplate?.BuiltinId switch
        {
            "M2" => 1,
            "M3" => 2,
            "M4" => 3,
            "M7" => 6,
            "M9" => 8,
            "M10" => 9,
            _ => 0,
        };

        // Same portrait/landscape rule as Render, but the size is applied to the document only if
        // it has no pages yet.
        var pageSize = (formIndex == 8 || formIndex == 9)
            ? PrintMm.A4Landscape
            : PrintMm.A4Portrait;
        if (targetDoc.Pages.Count == 0)
            targetDoc.DocumentPaginator.PageSize = pageSize;

        // Offsets are zero: slips appended to an existing document are never shifted.
        AppendToDoc(targetDoc, vm, title, formIndex, 0, 0, pageSize);
    }

    /// <summary>설계 기반 렌더: 지정 출력양식(PrintForm)으로 문서를 만듭니다.
    /// 3단 연속용지(pf_ox=0)는 안내 페이지를 돌려줍니다</summary>
    public static FixedDocument RenderFromSchema(MtigViewModel vm, PrintForm form, string title = "거래명세서")
    {
        // 3단 연속용지(pf_ox=0): 미지원 안내 페이지
        if (form.PfOx == 0)
        {
            // For PfOx = 0 a one-page portrait document holding a short notice is returned instead
            // of the slip, so callers always get a printable document.
            var fdFb = new FixedDocument { DocumentPaginator = { PageSize = PrintMm.A4Portrait } };
            var fpFb = new FixedPage { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
            var cvFb = new Canvas { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
            // The notice starts at y = Pp (80 mm) and its second line follows at 92 mm.
            PrintDraw.DrawText(cvFb, xMm: 20, yMm: Pp, text: "※ 3단 연속용지(pf_ox=0) 양식은 1차 미지원입니다.", fontSize: 11, align: "L", boxH: 0, fontBIU: "", color: null, fontFamily: FamG);
            PrintDraw.DrawText(cvFb, xMm: 20, yMm: 92, text: "   T,5 검수서A4 또는 T,6 양식(A4) 양식을 선택하세요.", fontSize: 11, align: "L", boxH: 0, fontBIU: "", color: null, fontFamily: FamG);
            fpFb.Children.Add(cvFb);
            var pageFb = new PageContent();
            ((System.Windows.Markup.IAddChild)pageFb).AddChild(fpFb);
            fdFb.Pages.Add(pageFb);
            return fdFb;
        }

        // Same landscape rule as the user-form branch of AppendItemToDoc: PfOx = 2 gives
        // landscape, other non-zero values portrait.
        var availSize = form.PfOx == 2 ? PrintMm.A4Landscape : PrintMm.A4Portrait;
        var ds = new Services.Print.MtigDataSource(vm, title);
        // 공급자 항목: 박스 렌더 후 설정된 위치에 직접 출력
        System.Action<System.Windows.Controls.Canvas, double, double> sup = (cc, bx, by) =>
        {
            foreach (var si in Services.SupplierCache.PrtSetSupplierItems)
            {
                var bold = !string.IsNullOrEmpty(si.FontBIU) && si.FontBIU.IndexOf('B', System.StringComparison.OrdinalIgnoreCase) >= 0;
                var fs = si.FontSize > 0 ? si.FontSize : 9;
                PrintDraw.DrawText(cc, bx + si.X, by + si.Y, si.Text, fs, "L", 0, bold ? "B" : "", null, FamG);
            }
        };
        // The supplier callback is identical to the one in AppendItemToDoc; here the renderer
        // builds a new document instead of appending to one.
        return PrintFormRenderer.Render(form, ds, availSize, sup);
    }

    // ===== formIndex=2/3: 위/아래 2분할 렌더 =====
    private static void DrawForm23Half(
        Canvas canvas,
        MtigViewModel vm,
        string title,
        List<TsanItem> slice,
        double yy,
        bool isFirst,
        bool isLast,
        int pageNo,
        int totalPages,
        bool compressed,
        System.Windows.Media.SolidColorBrush color,
        int rowH,
        int pp,
        int ln)
    {
        // ===== 도장 =====
        if (vm.PrintShowStamp)
        {
            // Same stamp loading as DrawHalf, but placed at x = 180 mm and 19 mm (form 3) or 21 mm
            // (form 2) below the copy's offset.
            string stampPath = System.IO.Path.Combine(
                System.AppDomain.CurrentDomain.BaseDirectory, "bmp", "도장.bmp");
            if (System.IO.File.Exists(stampPath))
            {
                try
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(stampPath, UriKind.Absolute);
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    var img = new System.Windows.Controls.Image
                    {
                        Source = bmp,
                        Width = PrintMm.Dip(StampSizeMm),
                        Height = PrintMm.Dip(StampSizeMm),
                        Stretch = System.Windows.Media.Stretch.Uniform,
                    };
                    Canvas.SetLeft(img, PrintMm.Dip(180d));
                    Canvas.SetTop(img, PrintMm.Dip(yy + (compressed ? 19 : 21)));
                    Panel.SetZIndex(img, -1);
                    canvas.Children.Add(img);
                }
                catch { }
            }
        }

        // 제목란
        DrawForm23TitleBox(canvas, vm, title, yy, color, compressed, rowH);

        // 제목 텍스트
        PrintDraw.DrawText(canvas, xMm: 83, yMm: yy + 16, text: SpaceTitle(title),
            fontSize: 15, align: "L", boxH: 5, fontBIU: "", color: null, fontFamily: FamG);

        // 전표번호 헤더: "Code-yyyyMMdd-No  [HH:mm:ss]"
        long supCode = long.TryParse(vm.CodeText, out var codeNum) ? codeNum : 0;
        // The header line is built as code-yyyyMMdd-slip number followed by the current clock
        // time, so each print records when it was made. When CodeText does not parse to a positive
        // number only a dash and the time are printed.
        var headerText = supCode > 0
            ? $"{supCode}-{vm.Mday:yyyyMMdd}-{vm.No1}  [{DateTime.Now:HH:mm:ss}]"
            : $"-  [{DateTime.Now:HH:mm:ss}]";
        PrintDraw.DrawTextW(canvas, xMm: 26, yMm: yy + 24, text: headerText,
            fontSize: 8, boxW: 60, boxH: rowH, minFont: 5,
            fontBIU: "", align: "L", color: null, fontFamily: FamG);

        // 일자
        if (vm.PrintShowDate)
        {
            // The date is drawn as one string in the second header row, one row height below the
            // slip number.
            var dateStr = $"{vm.Mday:yyyy}년 {vm.Mday:MM}월 {vm.Mday:dd}일";
            PrintDraw.DrawTextW(canvas, xMm: 26, yMm: yy + 24 + rowH, text: dateStr,
                fontSize: 10, boxW: 60, boxH: rowH, minFont: 5,
                fontBIU: "", align: "L", color: null, fontFamily: FamG);
        }

        // 거래처명
        PrintDraw.DrawTextW(canvas, xMm: 50, yMm: yy + 24 + 3 * rowH, text: vm.Cname ?? "",
            fontSize: compressed ? Ln : 13, boxW: 43, boxH: rowH, minFont: 5,
            fontBIU: "B", align: "M", color: null, fontFamily: FamG);

        // Tel/Fax
        if (vm.PrintShowTel)
        {
            var tel = $"Tel:{vm.Tel ?? ""},{vm.HTel ?? ""}  Fax:{vm.Fax ?? ""}";
            PrintDraw.DrawTextW(canvas, xMm: 10, yMm: yy + 24 + 4 * rowH, text: tel,
                fontSize: 8, boxW: 83, boxH: rowH, minFont: 5,
                fontBIU: "", align: "L", color: null, fontFamily: FamG);
        }

        // 공급자 등록 정보 (오른쪽)
        if (vm.PrintShowSupplierName)
        {
            // Supplier fields fill the six header rows from yy+24 one rowH apart, the same lines
            // DrawForm23TitleBox draws at k × rowH; the representative's name is right-aligned on
            // the second row with an (인) mark.
            var fontSize = compressed ? 11 : 12;
            PrintDraw.DrawTextW(canvas, xMm: 102, yMm: yy + 24,
                text: Infrastructure.MtigBindHeader.Get(71, vm, null, pageNo, title),
                fontSize: fontSize, boxW: 98, boxH: rowH, minFont: 5,
                fontBIU: "", align: "L", color: null, fontFamily: FamG);
            PrintDraw.DrawTextW(canvas, xMm: 102, yMm: yy + 24 + rowH,
                text: Infrastructure.MtigBindHeader.Get(70, vm, null, pageNo, title),
                fontSize: fontSize, boxW: 60, boxH: rowH, minFont: 5,
                fontBIU: "", align: "L", color: null, fontFamily: FamG);
            // A null field value concatenates as empty text, so the representative line still
            // prints its label and the (인) mark.
            var daepyo = "대표 : " + Infrastructure.MtigBindHeader.Get(72, vm, null, pageNo, title) + "   (인)";
            PrintDraw.DrawTextW(canvas, xMm: 195, yMm: yy + 24 + rowH, text: daepyo,
                fontSize: 11, boxW: 95, boxH: rowH, minFont: 5,
                fontBIU: "", align: "R", color: null, fontFamily: FamG);
            PrintDraw.DrawTextW(canvas, xMm: 102, yMm: yy + 24 + 2 * rowH,
                text: Infrastructure.MtigBindHeader.Get(73, vm, null, pageNo, title),
                fontSize: 10, boxW: 98, boxH: rowH, minFont: 5,
                fontBIU: "", align: "L", color: null, fontFamily: FamG);
            PrintDraw.DrawTextW(canvas, xMm: 102, yMm: yy + 24 + 3 * rowH,
                text: Infrastructure.MtigBindHeader.Get(74, vm, null, pageNo, title),
                fontSize: 10, boxW: 98, boxH: rowH, minFont: 5,
                fontBIU: "", align: "L", color: null, fontFamily: FamG);
            PrintDraw.DrawTextW(canvas, xMm: 102, yMm: yy + 24 + 4 * rowH,
                text: Infrastructure.MtigBindHeader.Get(75, vm, null, pageNo, title),
                fontSize: 10, boxW: 98, boxH: rowH, minFont: 5,
                fontBIU: "", align: "L", color: null, fontFamily: FamG);
            // Phone and fax come from two fields joined into one line in the sixth header row.
            var contactLine = "Tel." + Infrastructure.MtigBindHeader.Get(76, vm, null, pageNo, title)
                + " / Fax." + Infrastructure.MtigBindHeader.Get(79, vm, null, pageNo, title);
            PrintDraw.DrawTextW(canvas, xMm: 102, yMm: yy + 24 + 5 * rowH,
                text: contactLine, fontSize: 10, boxW: 98, boxH: rowH,
                minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
        }

        // 합계금액: 헤더 6행 아래
        double rowsStartY = yy + 24 + 6 * rowH;

        // The total row sits directly below the six header rows (rowsStartY) and is filled only on
        // the first page with prices shown; the figure is printed in parentheses, for example
        // "(110,000)".
        if (isFirst && vm.PrintShowPrice)
        {
            var total = vm.Gs + vm.Vat;
            var moana = Calriren.CalrirenHan(total, "한글");
            var fmt = $"({total:#,0})";
            var fsTotal = compressed ? 11 : Ln;
            PrintDraw.DrawTextW(canvas, xMm: 40, yMm: rowsStartY + 1, text: moana,
                fontSize: fsTotal, boxW: 89, boxH: 0, minFont: 5,
                fontBIU: "", align: "L", color: null, fontFamily: FamG);
            PrintDraw.DrawTextW(canvas, xMm: 186, yMm: rowsStartY + 1, text: fmt,
                fontSize: compressed ? 11 : Ln, boxW: 56, boxH: 0, minFont: 5,
                fontBIU: "", align: "R", color: null, fontFamily: FamG);
        }

        // 본체 행 (formIndex=2/3)
        var fs = compressed ? 8.5 : 9.5;
        for (int i = 0; i < slice.Count; i++)
        {
            // Rows start at pp below the copy offset: form 3 places row 0 at yy + 64 and row 12 at
            // yy + 124; form 2 places row 0 at yy + 80 and row 6 at yy + 122.
            double rowY = pp + (i * rowH);
            DrawForm23BodyRow(canvas, slice[i], yy + rowY, vm.PrintShowPrice, fs, rowNo: i + 1, compressed);
        }

        // The marker goes in the first unused row of the last page; a last page filled to ln rows
        // gets none.
        if (isLast && slice.Count < ln)
        {
            double emptyY = pp + (slice.Count * rowH);
            PrintDraw.DrawTextW(canvas, xMm: 105, yMm: yy + emptyY, text: "※ 이 하 여 백 ※",
                fontSize: 9, boxW: 160, boxH: 0, minFont: 5, fontBIU: "",
                align: "M", color: null, fontFamily: FamG);
        }

        if (!isLast)
        {
            // The carry-over notice sits right after the last possible row, at pp + ln × rowH,
            // which is yy + 129 mm for both forms, where the footer would otherwise begin.
            double afterY = pp + (ln * rowH);
            PrintDraw.DrawTextW(canvas, xMm: 105, yMm: yy + afterY, text: "※ 후  면  계  속 ※",
                fontSize: 9, boxW: 160, boxH: 0, minFont: 5, fontBIU: "",
                align: "M", color: null, fontFamily: FamG);
        }

        // Footer (마지막 장)
        if (isLast && vm.PrintShowPrice)
        {
            // Footer amounts and balances appear only on the last page with prices shown.
            DrawForm23Footer(canvas, vm, yy, compressed, rowH, color);
        }

        // 안내문
        if (vm.PrintShowGuide && !string.IsNullOrWhiteSpace(vm.GuideText) && Math.Abs(yy - YOffsets[0]) < 0.01)
        {
            PrintDraw.DrawTextW(canvas, xMm: 20, yMm: yy + 144, text: vm.GuideText,
                fontSize: 12, boxW: 175, boxH: 0, minFont: 5, fontBIU: "B",
                align: "L", color: null, fontFamily: FamG);
        }
    }

    /// <summary>formIndex=2/3 전용: 제목 + 공급자/공급받는자 영역 + 본체 헤더/격자</summary>
    private static void DrawForm23TitleBox(
        Canvas c,
        MtigViewModel vm,
        string title,
        double yy,
        System.Windows.Media.SolidColorBrush color,
        bool compressed,
        int rowH)
    {
        // The header area is six rows tall. With rowH = 5 the total row starts at yy + 54 and the
        // column header row at yy + 59; with rowH = 7 they start at yy + 66 and yy + 73.
        double bodyRowsStart = 6 * rowH;  // 헤더 영역 높이 (rows 0~5)
        // These y values chain one row each, so the body grid starts at footerRow2Y + rowH: yy +
        // 64 for form 3 and yy + 80 for form 2, the same pp values DrawForm23Half uses to place
        // rows.
        double footerRow1Y   = yy + 24 + bodyRowsStart;
        double footerRow2Y   = footerRow1Y + rowH;

        // [공급받는자용]/[공급자용] 텍스트
        PrintDraw.DrawDoubleLineColor(c, x1Mm: 73, x2Mm: 155, yMm: yy + 21.5, gapMm: 0.5, stroke: 2, color: color);
        // The upper copy (yy = -3) is labelled for the receiver and the lower copy for the
        // supplier.
        var compressLabel = Math.Abs(yy - YOffsets[0]) < 0.01 ? "[공급받는자용]" : "[공급자용]";
        PrintDraw.DrawText(c, xMm: 130, yMm: yy + 17, text: compressLabel, fontSize: 9, align: "L",
            boxH: 4, fontBIU: "", color: color, fontFamily: FamG);

        // 공급받는자 영역 (x=8, width=86 at y=24)
        PrintDraw.DrawRect(c, xMm: 8, yMm: yy + 24, wMm: 86, hMm: bodyRowsStart, stroke: 2, color: color);
        // The left box gets two inner lines at rows 2 and 4, dividing it into slip number/date,
        // customer name, and phone/"as below" areas.
        PrintDraw.DrawLine(c, x1Mm: 9, y1Mm: yy + 24 + 2 * rowH, x2Mm: 80, y2Mm: yy + 24 + 2 * rowH, stroke: 2, color: color);
        PrintDraw.DrawLine(c, x1Mm: 9, y1Mm: yy + 24 + 4 * rowH, x2Mm: 90, y2Mm: yy + 24 + 4 * rowH, stroke: 2, color: color);

        // 공/급/자 (x=94, width=6)
        PrintDraw.DrawRect(c, xMm: 94, yMm: yy + 24, wMm: 6, hMm: bodyRowsStart, stroke: 2, color: color);
        // The three heading characters are spread over the six-row column; their y positions
        // differ by form because the column is 30 mm tall for form 3 and 42 mm for form 2.
        double gY = compressed ? yy + 27 : yy + 29;
        double gY2 = compressed ? yy + 37 : yy + 43;
        double gY3 = compressed ? yy + 47 : yy + 57;
        PrintDraw.DrawText(c, xMm: 95, yMm: gY, text: "공", fontSize: 11, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 6);
        PrintDraw.DrawText(c, xMm: 95, yMm: gY2, text: "급", fontSize: 11, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 6);
        PrintDraw.DrawText(c, xMm: 95, yMm: gY3, text: "자", fontSize: 11, align: "L", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 6);

        // 공급자 항목 영역 (x=100, width=100)
        PrintDraw.DrawRect(c, xMm: 100, yMm: yy + 24, wMm: 100, hMm: bodyRowsStart, stroke: 2, color: color);
        // 6개 항목 구분선
        for (int k = 1; k < 6; k++)
        {
            // Five lines at 1 to 5 row heights split the supplier box into the six rows that
            // DrawForm23Half fills.
            PrintDraw.DrawLine(c, x1Mm: 100, y1Mm: yy + 24 + k * rowH, x2Mm: 200, y2Mm: yy + 24 + k * rowH, stroke: 1, color: color);
        }

        // "전표번호:", "거래일자:", "아래와 같이 ~합니다.", "귀하"
        PrintDraw.DrawText(c, xMm: 10, yMm: yy + 24, text: "전표번호:",
            fontSize: 10, align: "L", boxH: rowH, fontBIU: "", color: color, fontFamily: FamG, boxW: 0);
        PrintDraw.DrawText(c, xMm: 10, yMm: yy + 24 + rowH, text: "거래일자:",
            fontSize: 10, align: "L", boxH: rowH, fontBIU: "", color: color, fontFamily: FamG, boxW: 0);
        var label2 = GetT2(title);
        PrintDraw.DrawText(c, xMm: 10, yMm: yy + 24 + 5 * rowH, text: $"아래와 같이 {label2}합니다.",
            fontSize: 10, align: "L", boxH: rowH, fontBIU: "", color: color, fontFamily: FamG, boxW: 0);
        PrintDraw.DrawText(c, xMm: 79, yMm: yy + 24 + 3 * rowH, text: "귀하",
            fontSize: 10, align: "R", boxH: rowH, fontBIU: "", color: color, fontFamily: FamG, boxW: 0);

        // 합계금액 행
        PrintDraw.DrawRect(c, xMm: 8, yMm: footerRow1Y, wMm: 192, hMm: rowH, stroke: 2, color: color);
        // The line at x = 32 mm separates the 합계금액 label cell (x = 8 to 32) from the amount area.
        PrintDraw.DrawLine(c, x1Mm: 32, y1Mm: footerRow1Y, x2Mm: 32, y2Mm: footerRow1Y + rowH, stroke: 1, color: color);
        var totalName = "합계금액";
        PrintDraw.DrawText(c, xMm: 8, yMm: footerRow1Y + 1, text: totalName,
            fontSize: 10, align: "M", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 24);

        // 본체 헤더: No, 품명, 규격, 단위, 수량, 단가, 금액, 비고
        var colWidths = new double[] { 10, 40, 40, 10, 16, 25, 25, 26 };
        // Column widths add up to 192 mm, exactly the body box width starting at x = 8, so the
        // last boundary falls on x = 200 and is skipped by the check below.
        var headers = new[] { "No", "품     명", "규    격", "단위", "수 량", "단   가", "금   액", "비  고" };
        // 본체 행수: 5mm 행은 13행, 7mm 행은 7행
        int footerRows = compressed ? 13 : 7;
        // The body box holds footerRows data rows under the header row: 13 rows of 5 mm or 7 rows
        // of 7 mm, both ending at bodyBottomY = yy + 129.
        double bodyRectY = footerRow2Y + rowH;
        double bodyBottomY = footerRow2Y + (1 + footerRows) * rowH;
        PrintDraw.DrawRect(c, xMm: 8, yMm: footerRow2Y, wMm: 192, hMm: rowH, stroke: 1, color: color);
        PrintDraw.DrawRect(c, xMm: 8, yMm: bodyRectY, wMm: 192, hMm: footerRows * rowH, stroke: 1, color: color);
        // Row lines start at r = 2 because the header box and the body box already draw the lines
        // at r = 0, 1 and the bottom.
        for (int r = 2; r < 1 + footerRows; r++)
        {
            double yLine = footerRow2Y + r * rowH;
            PrintDraw.DrawLine(c, x1Mm: 8, y1Mm: yLine, x2Mm: 200, y2Mm: yLine, stroke: 1, color: color);
        }
        // 헤더 텍스트 + 세로 경계선
        double ocx = 8;
        for (int i = 0; i < colWidths.Length; i++)
        {
            PrintDraw.DrawText(c, xMm: ocx, yMm: footerRow2Y + 1, text: headers[i],
                fontSize: 9, align: "M", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: colWidths[i]);
            ocx += colWidths[i];
            // Column lines run from the header row down to the body bottom; the final boundary at
            // x = 200 mm is the box edge and is not drawn twice.
            if (ocx < 200)
                PrintDraw.DrawLine(c, x1Mm: ocx, y1Mm: footerRow2Y, x2Mm: ocx, y2Mm: bodyBottomY, stroke: 1, color: color);
        }
    }

    /// <summary>formIndex=2/3 전용: 본체 한 행(순번/품명/규격/단위/수량/단가/금액/비고)</summary>
    private static void DrawForm23BodyRow(Canvas c, TsanItem item, double y, bool showPrice, double fontSize, int rowNo, bool compressed = false)
    {
        // Each text falls back to the master record value when the slip's own value is blank, so
        // rows entered without a name still show the item's master name.
        var sname = string.IsNullOrWhiteSpace(item.Sname) ? item.MasterSname : item.Sname;
        var kug = string.IsNullOrWhiteSpace(item.Kug) ? item.MasterKug : item.Kug;
        var unit = string.IsNullOrWhiteSpace(item.Unit) ? item.MasterUnit : item.Unit;

        // 5mm 행은 글자를 작게, 7mm 행은 크게
        double rh = compressed ? 5 : 7;
        // Font sizes follow the row height: 9/8/8 pt for 5 mm rows and 10/10/9 pt for 7 mm rows;
        // the caller's fontSize is used only for the rows' quantities and prices through fs.
        double fs = compressed ? 9 : 10;
        double unitFs = compressed ? 8 : 10;
        double bigoFs = compressed ? 8 : 9;

        PrintDraw.DrawTextW(c, xMm: 13, yMm: y, text: rowNo.ToString(), fontSize: 9, boxW: 10, boxH: rh, minFont: 5, fontBIU: "", align: "M", color: null, fontFamily: FamG);
        PrintDraw.DrawTextW(c, xMm: 19, yMm: y, text: sname ?? "", fontSize: fs, boxW: 38, boxH: rh, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
        PrintDraw.DrawTextW(c, xMm: 59, yMm: y, text: kug ?? "", fontSize: fs, boxW: 38, boxH: rh, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
        PrintDraw.DrawTextW(c, xMm: 103, yMm: y, text: unit ?? "", fontSize: unitFs, boxW: 10, boxH: rh, minFont: 5, fontBIU: "", align: "M", color: null, fontFamily: FamG);
        PrintDraw.DrawTextW(c, xMm: 123, yMm: y, text: item.Su != 0 ? item.Su.ToString("#,0.##") : "", fontSize: fs, boxW: 15, boxH: rh, minFont: 5, fontBIU: "", align: "R", color: null, fontFamily: FamG);
        if (showPrice)
        {
            PrintDraw.DrawTextW(c, xMm: 148, yMm: y, text: item.Tg != 0 ? item.Tg.ToString("#,0.##") : "", fontSize: fs, boxW: 24, boxH: rh, minFont: 5, fontBIU: "", align: "R", color: null, fontFamily: FamG);
            // The amount is quantity × price, shown with no decimals and left empty when zero.
            var gongVal = item.Su * item.Tg;
            PrintDraw.DrawTextW(c, xMm: 173, yMm: y, text: gongVal != 0 ? gongVal.ToString("#,0") : "", fontSize: fs, boxW: 24, boxH: rh, minFont: 5, fontBIU: "", align: "R", color: null, fontFamily: FamG);
        }
        // The per-row remark is printed only when it has non-blank text.
        if (!string.IsNullOrWhiteSpace(item.Pbg))
        {
            PrintDraw.DrawTextW(c, xMm: 175, yMm: y, text: item.Pbg, fontSize: bigoFs, boxW: 24, boxH: rh, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
        }
    }

    /// <summary>formIndex=2/3 전용: 하단 금액/적요/잔액/인수자</summary>
    private static void DrawForm23Footer(
        Canvas c,
        MtigViewModel vm,
        double yy,
        bool compressed,
        int rowH,
        System.Windows.Media.SolidColorBrush color)
    {
        // Footer rows
        double row4Y = yy + 129;
        // Three footer rows start at yy + 129, right after the body grid, each one rowH tall.
        double row5Y = row4Y + rowH;
        double row6Y = row5Y + rowH;

        // 첫 행: 공급액, 부가세, 합계액, 입금액, 전잔액
        var footerSuppliers = new[] { 16, 22, 16, 22, 16, 22, 16, 22, 16, 24 };
        // Names and widths pair by index: labelled cells alternate with empty value cells, and the
        // widths add up to 192 mm, so the row fills x = 8 to 200.
        var footerNames = new[] { "공급액", "", "부가세", "", "합계액", "", "입금액", "", "전잔액", "" };
        PrintDraw.DrawRect(c, xMm: 8, yMm: row4Y, wMm: 192, hMm: rowH, stroke: 2, color: color);
        double sx = 8;
        for (int i = 0; i < footerSuppliers.Length; i++)
        {
            if (!string.IsNullOrEmpty(footerNames[i]))
            {
                // Each label is centred in its own cell: the first label cell spans 8 to 24 mm, so
                // its centre is 16 mm.
                double nameX = sx + footerSuppliers[i] / 2.0;
                PrintDraw.DrawTextW(c, xMm: nameX, yMm: row4Y, text: footerNames[i],
                    fontSize: 9, boxW: footerSuppliers[i], boxH: rowH, minFont: 5,
                    fontBIU: "", align: "M", color: color, fontFamily: FamG);
            }
            sx += footerSuppliers[i];
            // Dividers are drawn after every cell except the one ending at x = 200 mm, which is
            // the row box's edge.
            if (sx < 200)
                PrintDraw.DrawLine(c, x1Mm: sx, y1Mm: row4Y, x2Mm: sx, y2Mm: row4Y + rowH, stroke: 1, color: color);
        }

        // 둘째 행: 적요, 할인액, 현잔액
        var footer2Suppliers = new[] { 16, 98, 16, 22, 16, 24 };
        var footer2Names = new[] { "적 요", "", "할인액", "", "현잔액", "" };
        PrintDraw.DrawRect(c, xMm: 8, yMm: row5Y, wMm: 192, hMm: rowH, stroke: 2, color: color);
        double sx2 = 8;
        for (int i = 0; i < footer2Suppliers.Length; i++)
        {
            if (!string.IsNullOrEmpty(footer2Names[i]))
            {
                double nameX = sx2 + footer2Suppliers[i] / 2.0;
                PrintDraw.DrawTextW(c, xMm: nameX, yMm: row5Y, text: footer2Names[i],
                    fontSize: 9, boxW: footer2Suppliers[i], boxH: rowH, minFont: 5,
                    fontBIU: "", align: "M", color: color, fontFamily: FamG);
            }
            sx2 += footer2Suppliers[i];
            if (sx2 < 200)
                PrintDraw.DrawLine(c, x1Mm: sx2, y1Mm: row5Y, x2Mm: sx2, y2Mm: row5Y + rowH, stroke: 1, color: color);
        }

        // 셋째 행: 인수자
        PrintDraw.DrawText(c, xMm: 10, yMm: row6Y, text: "인수자 :                         (인)",
            fontSize: 10, align: "R", fontBIU: "", color: color, fontFamily: FamG, boxW: 0, boxH: 185);

        // 금액 데이터
        double fs = compressed ? 10 : 11;
        // Values are right-aligned at the right edge of each empty value cell: 45, 83 and 121 mm
        // are where the second, fourth and sixth cells end.
        PrintDraw.DrawTextW(c, xMm: 45, yMm: row4Y, text: vm.Gs.ToString("#,0"),
            fontSize: fs, boxW: 21, boxH: rowH, minFont: 5, fontBIU: "", align: "R", color: null, fontFamily: FamG);
        PrintDraw.DrawTextW(c, xMm: 83, yMm: row4Y, text: vm.Vat != 0 ? vm.Vat.ToString("#,0") : "",
            fontSize: fs, boxW: 21, boxH: rowH, minFont: 5, fontBIU: "", align: "R", color: null, fontFamily: FamG);
        PrintDraw.DrawTextW(c, xMm: 121, yMm: row4Y, text: (vm.Gs + vm.Vat).ToString("#,0"),
            fontSize: fs, boxW: 21, boxH: rowH, minFont: 5, fontBIU: "", align: "R", color: null, fontFamily: FamG);

        // 적요
        if (!string.IsNullOrWhiteSpace(vm.Bigo))
        {
            PrintDraw.DrawTextW(c, xMm: 26, yMm: row5Y, text: vm.Bigo,
                fontSize: 9, boxW: 96, boxH: rowH, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
        }

        // 입금/전잔액/할인/현잔액 (PrintShowPrevBalance)
        if (vm.PrintShowPrevBalance)
        {
            // Same derived previous balance as DrawFooter: Hms − (Gs + Vat) + Ig + Dcg. Payment
            // and discount cells are left empty when zero, while both balances always print.
            var calcPrevBalance = vm.Hms - (vm.Gs + vm.Vat) + vm.Ig + vm.Dcg;
            PrintDraw.DrawTextW(c, xMm: 159, yMm: row4Y, text: vm.Ig != 0 ? vm.Ig.ToString("#,0") : "",
                fontSize: fs, boxW: 21, boxH: rowH, minFont: 5, fontBIU: "", align: "R", color: null, fontFamily: FamG);
            PrintDraw.DrawTextW(c, xMm: 199, yMm: row4Y, text: calcPrevBalance.ToString("#,0"),
                fontSize: fs, boxW: 23, boxH: rowH, minFont: 5, fontBIU: "", align: "R", color: null, fontFamily: FamG);
            PrintDraw.DrawTextW(c, xMm: 159, yMm: row5Y, text: vm.Dcg != 0 ? vm.Dcg.ToString("#,0") : "",
                fontSize: fs, boxW: 21, boxH: rowH, minFont: 5, fontBIU: "", align: "R", color: null, fontFamily: FamG);
            PrintDraw.DrawTextW(c, xMm: 199, yMm: row5Y, text: vm.Hms.ToString("#,0"),
                fontSize: fs, boxW: 23, boxH: rowH, minFont: 5, fontBIU: "", align: "R", color: null, fontFamily: FamG);
        }
    }

    // ===== formIndex=8/9: 좌/우 2분할 =====
    private static void DrawForm89DividerLine(Canvas c)
    {
        // Draws the dotted vertical divider that separates the two landscape copies; only form 9
        // calls it.
        PrintDraw.DrawDividerLine(c, PrintDraw.DividerKind.Center, 6, 199, 148, 1, null);
    }

    /// <summary>
    /// Draws one landscape copy at horizontal offset xx; all y values are absolute page millimetres
    /// because the two copies sit side by side at the same height.
    /// </summary>
    private static void DrawForm89Half(
        Canvas canvas,
        MtigViewModel vm,
        string title,
        List<TsanItem> slice,
        double xx,
        bool isFirst,
        bool isLast,
        int pageNo,
        int totalPages,
        int formIndex,
        System.Windows.Media.SolidColorBrush boxColor)
    {
        // x=0 → "(고객용)" / x=145 → "(보관용)"
        var compressLabel = Math.Abs(xx - XOffsets89[0]) < 0.01 ? "(고객용)" : "(보관용)";

        // 테두리 (formIndex=9 전용)
        if (formIndex == 9)
        {
            DrawForm89TitleBox(canvas, vm, title, xx, compressLabel, boxColor);
        }

        // 공급자 정보 (PrintShowSupplierName일 때)
        if (vm.PrintShowSupplierName)
        {
            // 도장 (bmp/도장.bmp, 25.4mm, 위치: 8은 xx+120, 9는 xx+125)
            if (vm.PrintShowStamp)
            {
                string stampPath = System.IO.Path.Combine(
                    System.AppDomain.CurrentDomain.BaseDirectory, "bmp", "도장.bmp");
                if (System.IO.File.Exists(stampPath))
                {
                    try
                    {
                        var bmp = new System.Windows.Media.Imaging.BitmapImage();
                        bmp.BeginInit();
                        bmp.UriSource = new Uri(stampPath, UriKind.Absolute);
                        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bmp.EndInit();
                        bmp.Freeze();
                        // On form 8 the stamp sits 120 mm into the copy, on form 9 125 mm; it is
                        // drawn only when both the supplier name and the stamp flags are on.
                        var stampX = (formIndex == 9 ? xx + 125 : xx + 120);
                        var img = new System.Windows.Controls.Image
                        {
                            Source = bmp,
                            Width = PrintMm.Dip(StampSizeMm),
                            Height = PrintMm.Dip(StampSizeMm),
                            Stretch = System.Windows.Media.Stretch.Uniform
                        };
                        Canvas.SetLeft(img, PrintMm.Dip(stampX));
                        // The stamp's top is at 22 mm, the first supplier row.
                        Canvas.SetTop(img, PrintMm.Dip(22));
                        Panel.SetZIndex(img, -1);
                        canvas.Children.Add(img);
                    }
                    catch { }
                }
            }

            // 공급자 항목: x=xx+106, y=22+i*4.5, w=36, h=4.5 (8행)
            double[] fys = { 22, 26.5, 31, 35.5, 40, 44.5, 49, 53.5 };
            // Field numbers pair with the eight row positions by index through Zip, so each field
            // lands in the row that DrawForm89TitleBox labels at 22 + i × 4.5 mm.
            int[] facts = { 70, 71, 72, 73, 74, 75, 76, 79 };
            // A null field value is printed as empty text.
            foreach (var (fy, fact) in fys.Zip(facts))
            {
                var factText = Infrastructure.MtigBindHeader.Get(fact, vm, null, pageNo, title) ?? "";
                PrintDraw.DrawTextW(canvas, xMm: xx + 106, yMm: fy, text: factText, fontSize: 10, boxW: 36, boxH: 4.5, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
            }
        }

        // 제목 / 전표번호
        PrintDraw.DrawTextCenter(canvas, xx + 48, 60, 15, title, 15, "", FamG, 5, null);
        // The slip number always prints with three digits; unlike DrawHalf, a zero number prints
        // as "000".
        PrintDraw.DrawText(canvas, xMm: xx + 25, yMm: 16, text: vm.No1.ToString("000"), fontSize: 8,
            align: "L", boxH: 4, fontBIU: "", color: null, fontFamily: FamG);

        if (vm.PrintShowTel)
        {
            PrintDraw.DrawText(canvas, xMm: xx + 12, yMm: 22, text: "TEL. " + vm.Tel, fontSize: 7,
                align: "L", boxH: 5, fontBIU: "", color: null, fontFamily: FamG);
            PrintDraw.DrawText(canvas, xMm: xx + 12, yMm: 25, text: "TEL. " + vm.HTel, fontSize: 7,
                align: "L", boxH: 5, fontBIU: "", color: null, fontFamily: FamG);
            PrintDraw.DrawText(canvas, xMm: xx + 12, yMm: 28, text: "FAX. " + vm.Fax, fontSize: 7,
                align: "L", boxH: 5, fontBIU: "", color: null, fontFamily: FamG);
        }

        // 상호, 일자
        PrintDraw.DrawTextW(canvas, xMm: xx + 40, yMm: 34, text: vm.Cname ?? "",
            fontSize: 13, boxW: 52, boxH: 5, minFont: 5, fontBIU: "B", align: "M", color: null, fontFamily: FamG);
        if (vm.PrintShowDate)
        {
            PrintDraw.DrawText(canvas, xMm: xx + 36, yMm: 49, text: vm.Mday.Year.ToString(),
                fontSize: 10, align: "L", boxH: 5, fontBIU: "", color: null, fontFamily: FamG);
            PrintDraw.DrawText(canvas, xMm: xx + 53, yMm: 49, text: vm.Mday.Month.ToString("D2"),
                fontSize: 10, align: "L", boxH: 5, fontBIU: "", color: null, fontFamily: FamG);
            PrintDraw.DrawText(canvas, xMm: xx + 66, yMm: 49, text: vm.Mday.Day.ToString("D2"),
                fontSize: 10, align: "L", boxH: 5, fontBIU: "", color: null, fontFamily: FamG);
        }

        // 합계금액 (한글 + 숫자)
        var total = vm.Gs + vm.Vat;
        // offWidth is passed as the y position, so the total line sits at 58 mm on form 9 and 58.5
        // mm on form 8, the row DrawForm89TitleBox labels with 합계금액; offX and padMM shift the
        // words and the figure slightly per form.
        var offX = (formIndex == 9 ? xx + 30 : xx + 35);
        var offWidth = (formIndex == 9 ? 58.0 : 58.5);
        var padMM = (formIndex == 9 ? 5.0 : 4.5);
        // A zero total leaves both the words and the figure blank.
        var moan = total != 0 ? Calriren.CalrirenHan(total, "한글") : "";
        PrintDraw.DrawTextW(canvas, xMm: offX, yMm: offWidth, text: moan, fontSize: 10,
            boxW: 70, boxH: 4.5, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
        // The figure is prefixed with a backslash character and ends in ".-", for example
        // "\110,000.-".
        var moanText = total != 0 ? "\\" + total.ToString("#,0") + ".-" : "";
        PrintDraw.DrawText(canvas, xMm: xx + 135, yMm: offWidth, text: moanText, fontSize: 10,
            align: "R", boxH: padMM, fontBIU: "", color: null, fontFamily: FamG);

        // 본체 행 (y=67.5mm부터 4.5mm 간격)
        for (int i = 0; i < slice.Count; i++)
        {
            // Rows start at 67.5 mm, one 4.5 mm row below the body header at 63 mm; 27 rows end at
            // 189 mm, right before the footer at 190 mm.
            DrawForm89BodyRow(canvas, slice[i], xx, i, 67.5, 4.5);
        }

        // 이하여백 / 후면계속
        if (isLast && slice.Count < 27)
        {
            // The marker sits in the first unused row: with 10 rows it is at 10 × 4.5 + 67.5 =
            // 112.5 mm; a full page of 27 rows gets none.
            var afterY = (slice.Count * 4.5) + 67.5;
            PrintDraw.DrawTextCenter(canvas, xx + 48, 60, afterY, "※ 이  하  여  백 ※", 8, "", FamG, 4.5, null);
        }
        if (!isLast)
        {
            // The carry-over notice is at a fixed 194 mm, below the footer row.
            PrintDraw.DrawTextCenter(canvas, xx + 48, 60, 194, "※ 후  면  계  속 ※", 8, "", FamG, 4.5, null);
        }

        var fmtGs = vm.Gs != 0 ? vm.Gs.ToString("#,0") : "";
        var fmtVat = vm.Vat != 0 ? vm.Vat.ToString("#,0") : "";
        var fmtTotal = total != 0 ? total.ToString("#,0") : "";
        PrintDraw.DrawText(canvas, xMm: xx + 73, yMm: 190, text: fmtGs, fontSize: 9,
            align: "R", boxH: 4.5, fontBIU: "", color: null, fontFamily: FamG);
        PrintDraw.DrawText(canvas, xMm: xx + 102, yMm: 190, text: fmtVat, fontSize: 9,
            align: "R", boxH: 4.5, fontBIU: "", color: null, fontFamily: FamG);
        PrintDraw.DrawText(canvas, xMm: xx + 140, yMm: 190, text: fmtTotal, fontSize: 9,
            align: "R", boxH: 4.5, fontBIU: "", color: null, fontFamily: FamG);

        if (isLast && vm.PrintShowPrevBalance)
        {
            // Same derived previous balance as the portrait forms; the payment figure always
            // prints here, including 0.
            var calcPrevBalance = vm.Hms - total + vm.Ig + vm.Dcg;
            // 전일잔액(L) / 입금액(가운데) / 현잔액(R)
            PrintDraw.DrawText(canvas, xMm: xx + 10, yMm: 194, text: "전일잔액 : " + calcPrevBalance.ToString("#,0"), fontSize: 9, align: "L", boxH: 4.5, fontBIU: "", color: null, fontFamily: FamG);
            PrintDraw.DrawTextCenter(canvas, xx + 48, 60, 194, "입 금 액 : " + vm.Ig.ToString("#,0"), 9, "", FamG, 4.5, null);
            PrintDraw.DrawText(canvas, xMm: xx + 140, yMm: 194, text: "현 잔 액 : " + vm.Hms.ToString("#,0"), fontSize: 9, align: "R", boxH: 4.5, fontBIU: "", color: null, fontFamily: FamG);
        }
    }

    /// <summary>
    /// Draws the blue or red frame for one form-9 copy: header box, supplier label column, body
    /// grid and footer row, all offset by xx.
    /// </summary>
    private static void DrawForm89TitleBox(
        Canvas c,
        MtigViewModel vm,
        string title,
        double xx,
        string compressLabel,
        System.Windows.Media.SolidColorBrush color)
    {
        // 제목+일자 박스 (y=13mm, 높이 50mm)
        PrintDraw.DrawRect(c, xMm: xx + 9, yMm: 13, wMm: 132, hMm: 50, stroke: 2, color: color);

        // "전표번호:" + 밑줄 + 고객용/보관용
        PrintDraw.DrawText(c, xMm: xx + 11, yMm: 16, text: "전표번호:", fontSize: 8, align: "L",
            boxH: 4, fontBIU: "", color: null, fontFamily: FamG);
        // Underline under the title area, which DrawForm89Half centres 48 mm into the copy.
        PrintDraw.DrawLine(c, x1Mm: xx + 48, y1Mm: 21, x2Mm: xx + 108, y2Mm: 21, stroke: 2, color: color);
        PrintDraw.DrawText(c, xMm: xx + 125, yMm: 16, text: compressLabel, fontSize: 8,
            align: "L", boxH: 4, fontBIU: "", color: null, fontFamily: FamG);

        PrintDraw.DrawRect(c, xMm: xx + 9, yMm: 22, wMm: 132, hMm: 36, stroke: 1, color: color);

        // 귀하
        PrintDraw.DrawText(c, xMm: xx + 70, yMm: 34, text: "귀하", fontSize: 12, align: "L",
            boxH: 5, fontBIU: "", color: null, fontFamily: FamG);

        PrintDraw.DrawLine(c, x1Mm: xx + 12, y1Mm: 40, x2Mm: xx + 80, y2Mm: 40, stroke: 2, color: color);
        // 아래와 같이 ~합니다 (제목에 따라 견적/영수/청구)
        var label2 = title.Contains("견적") ? "견적"
                   : title.Contains("영수") ? "영수"
                   : "청구";
        // Labels here check whether the title contains the quote or receipt word; every other
        // title, including the standard statement, uses the bill verb and the trade date label.
        PrintDraw.DrawText(c, xMm: xx + 12, yMm: 41, text: $"아래와 같이 {label2}합니다.",
            fontSize: 10, align: "L", boxH: 0, fontBIU: "", color: null, fontFamily: FamG);
        // ~일자 (제목에 따라 견적/영수/거래)
        var label3 = title.Contains("견적") ? "견적"
                   : title.Contains("영수") ? "영수"
                   : "거래";
        PrintDraw.DrawText(c, xMm: xx + 16, yMm: 49, text: $"{label3}일자:            년        월         일",
            fontSize: 10, align: "L", boxH: 5, fontBIU: "", color: null, fontFamily: FamG);

        // 공/급/자
        PrintDraw.DrawRect(c, xMm: xx + 85, yMm: 22, wMm: 6, hMm: 36, stroke: 1, color: color);
        var gLabels = new[] { "공", "급", "자" };
        for (int i = 0; i < 3; i++)
        {
            // The three heading characters sit at 29, 38 and 47 mm, 9 mm apart inside the 36 mm
            // tall column.
            PrintDraw.DrawTextW(c: c, xMm: xx + 88, yMm: 20 + ((i + 1) * 9d), text: gLabels[i], fontSize: 10,
                boxW: 6, boxH: 4.5, minFont: 5, fontBIU: "", align: "M",
                color: null, fontFamily: FamG);
        }

        // 공급자 항목 라벨 (8행, 4.5mm)
        PrintDraw.DrawRect(c, xMm: xx + 91, yMm: 22, wMm: 14, hMm: 36, stroke: 1, color: color);
        var labelY = new[] { "등록번호", "상    호", "대 표 자", "주    소", "업    태", "업    종", "전    화", "팩    스" };
        for (int i = 0; i < 8; i++)
        {
            // Eight rows of 4.5 mm from 22 mm fill the 36 mm supplier box exactly (8 × 4.5 = 36).
            double yv = 22 + (i * 4.5);
            PrintDraw.DrawTextW(c, xMm: xx + 98, yMm: yv, text: labelY[i], fontSize: 10, boxW: 14, boxH: 4.5, minFont: 5, fontBIU: "", align: "M", color: null, fontFamily: FamG);
            PrintDraw.DrawLine(c, x1Mm: xx + 91, y1Mm: yv, x2Mm: xx + 141, y2Mm: yv, stroke: 1, color: color);
        }

        // 합계금액 라벨 (y=58mm)
        PrintDraw.DrawText(c, xMm: xx + 12, yMm: 58, text: "합계금액:                                                                    (                            )",
            fontSize: 10, align: "L", boxH: 5, fontBIU: "", color: null, fontFamily: FamG);

        // 본체: 품명및규격/단위/수량/단가/금액 (28행, 4.5mm)
        double bodyX = xx + 9;
        double bodyY = 63;
        double bodyRowH = 4.5;
        // Body column widths add up to 132 mm, the frame width, so the last boundary is the frame
        // edge and is not drawn.
        double[] bodyColW = { 68, 11, 15, 18, 20 };
        string[] bodyHeaders = { "품   명   및   규   격", "단위", "수 량", "단   가", "금   액" };
        // 28 rows of 4.5 mm are one header row plus 27 data rows, matching the 27 rows per page
        // planned for forms 8 and 9.
        int bodyRows = 28;
        PrintDraw.DrawRect(c, xMm: bodyX, yMm: bodyY, wMm: 132, hMm: bodyRows * bodyRowH, stroke: 2, color: color);
        PrintDraw.DrawLine(c, x1Mm: bodyX, y1Mm: bodyY + bodyRowH, x2Mm: bodyX + 132, y2Mm: bodyY + bodyRowH, stroke: 1, color: color);
        // Row lines start at r = 2 because the frame gives the top line and the header line is
        // drawn above.
        for (int r = 2; r < bodyRows; r++)
        {
            PrintDraw.DrawLine(c, x1Mm: bodyX, y1Mm: bodyY + r * bodyRowH, x2Mm: bodyX + 132, y2Mm: bodyY + r * bodyRowH, stroke: 1, color: color);
        }
        double colX = bodyX;
        for (int ci = 0; ci < bodyColW.Length; ci++)
        {
            PrintDraw.DrawTextW(c, xMm: colX + bodyColW[ci] / 2, yMm: bodyY, text: bodyHeaders[ci], fontSize: 10, boxW: bodyColW[ci], boxH: bodyRowH, minFont: 5, fontBIU: "", align: "M", color: null, fontFamily: FamG);
            colX += bodyColW[ci];
            if (ci < bodyColW.Length - 1)
                PrintDraw.DrawLine(c, x1Mm: colX, y1Mm: bodyY, x2Mm: colX, y2Mm: bodyY + bodyRows * bodyRowH, stroke: 2, color: color);
        }

        // 하단 합계 행: 인수자/공급가액/세액/합계금액
        double footX = xx + 9;
        double footY = 190;
        // Footer widths also add up to 132 mm; labels alternate with empty value cells where
        // DrawForm89Half right-aligns the amounts at 73, 102 and 140 mm.
        double[] footColW = { 12, 20, 15, 18, 12, 17, 18, 20 };
        string[] footNames = { "인수자", "", "공급가액", "", "세액", "", "합계금액", "" };
        PrintDraw.DrawRect(c, xMm: footX, yMm: footY, wMm: 132, hMm: bodyRowH, stroke: 2, color: color);
        double footColX = footX;
        for (int fi = 0; fi < footColW.Length; fi++)
        {
            if (!string.IsNullOrEmpty(footNames[fi]))
                PrintDraw.DrawTextW(c, xMm: footColX + footColW[fi] / 2, yMm: footY, text: footNames[fi], fontSize: 10, boxW: footColW[fi], boxH: bodyRowH, minFont: 5, fontBIU: "", align: "M", color: null, fontFamily: FamG);
            footColX += footColW[fi];
            if (fi < footColW.Length - 1)
                PrintDraw.DrawLine(c, x1Mm: footColX, y1Mm: footY, x2Mm: footColX, y2Mm: footY + bodyRowH, stroke: 2, color: color);
        }
    }

    /// <summary>
    /// Draws one body row of a landscape copy; rowIdx is 0-based and pp89/rowH89 come from the
    /// caller (67.5 and 4.5).
    /// </summary>
    private static void DrawForm89BodyRow(Canvas canvas, TsanItem item, double xx, int rowIdx, double pp89, double rowH89)
    {
        // For example rowIdx 2 gives 2 × 4.5 + 67.5 = 76.5 mm.
        double rowY = rowIdx * rowH89 + pp89;
        var sname = string.IsNullOrWhiteSpace(item.Sname) ? item.MasterSname : item.Sname;
        var kug = string.IsNullOrWhiteSpace(item.Kug) ? item.MasterKug : item.Kug;
        var unit = string.IsNullOrWhiteSpace(item.Unit) ? item.MasterUnit : item.Unit;
        // Name and spec are joined with one space and trimmed, so a blank spec leaves just the
        // name and both blank leave an empty cell.
        var combinedName = (sname + " " + kug).Trim();

        PrintDraw.DrawTextW(canvas, xMm: xx + 10, yMm: rowY, text: combinedName, fontSize: 9, boxW: 65, boxH: rowH89, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
        PrintDraw.DrawText(canvas, xMm: xx + 82, yMm: rowY, text: unit ?? "", fontSize: 9, align: "M", boxH: rowH89, fontBIU: "", color: null, fontFamily: FamG);
        PrintDraw.DrawText(canvas, xMm: xx + 102, yMm: rowY, text: item.Su != 0 ? item.Su.ToString("#,0.##") : "", fontSize: 9, align: "R", boxH: rowH89, fontBIU: "", color: null, fontFamily: FamG);
        PrintDraw.DrawText(canvas, xMm: xx + 120, yMm: rowY, text: item.Tg != 0 ? item.Tg.ToString("#,0.##") : "", fontSize: 9, align: "R", boxH: rowH89, fontBIU: "", color: null, fontFamily: FamG);
        var gongVal = item.Su * item.Tg;
        PrintDraw.DrawText(canvas, xMm: xx + 140, yMm: rowY, text: gongVal != 0 ? gongVal.ToString("#,0") : "", fontSize: 9, align: "R", boxH: rowH89, fontBIU: "", color: null, fontFamily: FamG);
    }

    // ===== formIndex=6: T,6 양식 (A4 세로, 첫장 38행/이후 44행, 5mm 행) =====
    private static void DrawForm6Page(
        Canvas canvas,
        MtigViewModel vm,
        string title,
        List<TsanItem> slice,
        bool isFirstPage,
        bool isLast,
        int pageNo,
        int totalPages)
    {
        // The first page starts the body box at 74 mm below the header block; later pages have
        // only a date line and start at 43 mm.
        double yn = isFirstPage ? 74 : 43;
        int maxRows = isFirstPage ? 38 : 44;

        // The box is maxRows rows tall, but its first row is the column header, so at most maxRows
        // − 1 = eRows item rows fit: 37 on the first page and 43 after, the same counts passed to
        // PrintPaginator.Plan.
        int eRows = isFirstPage ? 37 : 43;
        // The title is centred in the 65 to 135 mm band that the underline below spans.
        PrintDraw.DrawTextCenter(canvas, 65, 70, 17, title, 18, "", FamG, 0, null);
        PrintDraw.DrawLine(canvas, x1Mm: 65, y1Mm: 25, x2Mm: 135, y2Mm: 25, stroke: 6, color: null);

        if (isFirstPage)
        {
            // ===== 1페이지 전용: 주문자/거래처/귀하/합계 =====
            DrawForm6Supplier(canvas, vm, pageNo, title);
            // With a delivery key the header shows the delivery phone and labels, and the receiver
            // name falls back to the customer name when OrdJname is empty; otherwise the
            // customer's own numbers and name are shown.
            if (!string.IsNullOrEmpty(vm.Xkey))
            {
                string delivTel = vm.OrdPrintTel ?? "";
                string ordJname = vm.OrdJname ?? "";
                PrintDraw.DrawText(canvas, xMm: 15, yMm: 15, text: "주문자/수령인: " + delivTel, fontSize: 8, align: "L", boxH: 0, fontBIU: "", color: null, fontFamily: FamG);
                PrintDraw.DrawText(canvas, xMm: 15, yMm: 18, text: "거래처: " + vm.Cname, fontSize: 8, align: "L", boxH: 0, fontBIU: "", color: null, fontFamily: FamG);
                PrintDraw.DrawText(canvas, xMm: 15, yMm: 21, text: "사이트: " + vm.Cname, fontSize: 8, align: "L", boxH: 0, fontBIU: "", color: null, fontFamily: FamG);
                var consigneeName = string.IsNullOrEmpty(ordJname) ? (vm.Cname ?? "") : ordJname;
                PrintDraw.DrawText(canvas, xMm: 50, yMm: 37, text: consigneeName, fontSize: 13, align: "M", boxH: 0, fontBIU: "B", color: null, fontFamily: FamG);
            }
            else
            {
                PrintDraw.DrawText(canvas, xMm: 15, yMm: 15, text: "TEL: " + vm.Tel, fontSize: 8, align: "L", boxH: 0, fontBIU: "", color: null, fontFamily: FamG);
                PrintDraw.DrawText(canvas, xMm: 15, yMm: 18, text: "TEL: " + vm.HTel, fontSize: 8, align: "L", boxH: 0, fontBIU: "", color: null, fontFamily: FamG);
                PrintDraw.DrawText(canvas, xMm: 15, yMm: 21, text: "FAX: " + vm.Fax, fontSize: 8, align: "L", boxH: 0, fontBIU: "", color: null, fontFamily: FamG);
                PrintDraw.DrawText(canvas, xMm: 50, yMm: 37, text: vm.Cname ?? "", fontSize: 13, align: "M", boxH: 0, fontBIU: "B", color: null, fontFamily: FamG);
            }

            PrintDraw.DrawText(canvas, xMm: 80, yMm: 37, text: "귀하", fontSize: 12, align: "L", boxH: 0, fontBIU: "", color: null, fontFamily: FamG);
            PrintDraw.DrawLine(canvas, x1Mm: 20, y1Mm: 42, x2Mm: 90, y2Mm: 42, stroke: 3, color: null);
            var label2 = GetT2(title);
            var label3 = GetT3(title);
            PrintDraw.DrawText(canvas, xMm: 26, yMm: 44, text: $"아래와 같이 {label2}합니다.",
                fontSize: 11, align: "L", boxH: 0, fontBIU: "", color: null, fontFamily: FamG);
            PrintDraw.DrawText(canvas, xMm: 22, yMm: 56, text: $"{label3}일자 :",
                fontSize: 11, align: "L", boxH: 0, fontBIU: "", color: null, fontFamily: FamG);
            if (vm.PrintShowDate)
            {
                PrintDraw.DrawText(canvas, xMm: 43, yMm: 56, text: vm.Mday.ToString("yyyy-MM-dd"),
                    fontSize: 11, align: "L", boxH: 0, fontBIU: "", color: null, fontFamily: FamG);
            }
            PrintDraw.DrawLine(canvas, x1Mm: 20, y1Mm: 61, x2Mm: 90, y2Mm: 61, stroke: 3, color: null);

            // The total of supply amount and VAT is printed as words and as a figure on the first
            // page only.
            decimal cGs = vm.Gs;
            decimal cVat = vm.Vat;
            decimal cTotal = cGs + cVat;
            PrintDraw.DrawText(canvas, xMm: 21, yMm: 68, text: "합계금액 :",
                fontSize: 11, align: "L", boxH: 0, fontBIU: "", color: null, fontFamily: FamG);
            PrintDraw.DrawTextW(canvas, xMm: 43, yMm: 68, text: Calriren.CalrirenHan(cTotal, "한글"),
                fontSize: 12, boxW: 80, boxH: 4, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
            PrintDraw.DrawTextW(canvas, xMm: 164, yMm: 68, text: $"( ₩{cTotal:#,0} )",
                fontSize: 12, boxW: 38, boxH: 4, minFont: 5, fontBIU: "", align: "R", color: null, fontFamily: FamG);

            if (vm.PrintShowStamp)
            {
                // The stamp is drawn only on the first page, at a fixed spot beside the supplier
                // block.
                DrawStamp6(canvas);
            }
        }
        else
        {
            // ===== 2페이지 이후: 일자/페이지 표시 =====
            var label3 = GetT3(title);
            PrintDraw.DrawText(canvas, xMm: 22, yMm: 37, text: $"{label3}일자 :",
                fontSize: 11, align: "L", boxH: 0, fontBIU: "", color: null, fontFamily: FamG);
            if (vm.PrintShowDate)
            {
                PrintDraw.DrawText(canvas, xMm: 43, yMm: 37, text: vm.Mday.ToString("yyyy-MM-dd"),
                    fontSize: 11, align: "L", boxH: 0, fontBIU: "", color: null, fontFamily: FamG);
            }
            // Later pages show their page number instead of the supplier block and totals.
            PrintDraw.DrawText(canvas, xMm: 170, yMm: 37, text: $"Page : {pageNo}",
                fontSize: 11, align: "L", boxH: 0, fontBIU: "", color: null, fontFamily: FamG);
        }

        // The box is drawn at full height regardless of how many rows the page holds, so short
        // pages keep the same frame.
        DrawForm6BodyBox(canvas, yn, slice.Count, maxRows);

        // The eRows limit keeps rows inside the box even if a slice holds more rows than fit.
        for (int i = 0; i < slice.Count && i < eRows; i++)
            DrawForm6BodyRow(canvas, slice[i], i, yn);

        if (isLast && slice.Count < eRows)
        {
            // The marker goes in the first empty row: with 5 rows on the first page it is at (5 +
            // 1) × 5 + 74 = 104 mm.
            double emptyY = (slice.Count + 1) * 5d + yn;
            PrintDraw.DrawText(canvas, xMm: 105, yMm: emptyY, text: "※    이       하       여       백    ※",
                fontSize: 10, align: "M", boxH: 5, fontBIU: "", color: null, fontFamily: FamG);
        }

        if (isLast)
        {
            // The totals box starts 1 mm below the body box: 38 × 5 + 74 + 1 = 265 mm on the first
            // page, 44 × 5 + 43 + 1 = 264 mm on later pages.
            double footerY = maxRows * 5d + yn + 1d;
            DrawForm6TotalBox(canvas, vm, footerY);
        }
        else
        {
            // Pages that are not last get the continuation box at the same place where the last
            // page puts its totals.
            double throughY = yn + maxRows * 5d + 1d;
            DrawForm6Carryover(canvas, throughY);
        }
    }

    /// <summary>
    /// Supplier items are placed at their stored X/Y offset from (125, 25) mm, with their own font
    /// size used unchanged and bold taken from a B in the style string.
    /// </summary>
    private static void DrawForm6Supplier(Canvas c, MtigViewModel vm, int pageNo, string title)
    {
        foreach (var it in Services.SupplierCache.PrtSetSupplierItems)
        {
            var boldF = !string.IsNullOrEmpty(it.FontBIU) && it.FontBIU.IndexOf('B', StringComparison.OrdinalIgnoreCase) >= 0;
            PrintDraw.DrawText(c, xMm: 125 + it.X, yMm: 25 + it.Y, text: it.Text, fontSize: it.FontSize,
                align: "L", boxH: 0, fontBIU: boldF ? "B" : "", color: null, fontFamily: FamG);
        }
    }

    /// <summary>
    /// Draws the frame, header line, column lines and row lines of the form-6 body; dataRows is not
    /// used for drawing, so the grid is always maxRows rows tall.
    /// </summary>
    private static void DrawForm6BodyBox(Canvas c, double yn, int dataRows, int maxRows)
    {
        double boxTop = yn;
        double boxBot = yn + maxRows * 5;
        PrintDraw.DrawRect(c, xMm: 15, yMm: boxTop, wMm: 181, hMm: boxBot - boxTop,
            stroke: 1, color: null);
        PrintDraw.DrawLine(c, x1Mm: 15, y1Mm: yn + 5, x2Mm: 196, y2Mm: yn + 5, stroke: 1, color: null);
        // The column widths add up to 181 mm, exactly the box from x = 15 to 196, so only the
        // seven inner boundaries are drawn.
        double[] colW = { 12.0, 36.0, 36.0, 10.0, 15.0, 24.0, 24.0, 24.0 };
        double vx = 15;
        for (int vi = 0; vi < colW.Length - 1; vi++)
        {
            vx += colW[vi];
            PrintDraw.DrawLine(c, x1Mm: vx, y1Mm: boxTop, x2Mm: vx, y2Mm: boxBot, stroke: 1, color: null);
        }

        string[] hdrs = { "순서", "품      명", "규      격", "단위", "수 량", "단   가", "금    액", "비    고" };
        // Header x positions are the centres of each column: the first column spans 15 to 27 mm,
        // so its centre is 21 mm.
        double[] hdrX = { 21, 45, 81, 104, 116.5, 136, 160, 184 };
        for (int hi = 0; hi < hdrs.Length; hi++)
            PrintDraw.DrawText(c: c, xMm: hdrX[hi], yMm: yn + 0.5, text: hdrs[hi], fontSize: 10,
                align: "M", boxH: 5, fontBIU: "", color: null, fontFamily: FamG);
        // Row lines start at 2 because the frame top and the header line at yn + 5 are drawn
        // separately.
        for (int ri = 2; ri < maxRows; ri++)
            PrintDraw.DrawLine(c, x1Mm: 15, y1Mm: yn + ri * 5, x2Mm: 196, y2Mm: yn + ri * 5, stroke: 1, color: null);
    }

    private static void DrawForm6BodyRow(Canvas c, TsanItem item, int rowIdx, double yn)
    {
        // 행(0-based) rowIdx → y = (rowIdx+1)*5 + yn
        double rowY = (rowIdx + 1) * 5d + yn;
        // The row number printed is the item's own No1, not its position on the page.
        PrintDraw.DrawText(c, xMm: 21, yMm: rowY, text: item.No1.ToString(), fontSize: 10, align: "M", boxH: 5, fontBIU: "", color: null, fontFamily: FamG);
        string sname;
        if (string.IsNullOrEmpty(item.Sname))
        {
            sname = item.MasterSname ?? "";
        }
        else
        {
            sname = item.Sname;
        }
        
        PrintDraw.DrawTextW(c: c, xMm: 29, yMm: rowY, text: sname, fontSize: 9, boxW: 34, boxH: 5, minFont: 5, fontBIU: "", align: "L",
             color: null, fontFamily: FamG);
        string kug;
        if (string.IsNullOrEmpty(item.Kug))
        {
            kug = item.MasterKug ?? "";
        }
        else
        {
            kug = item.Kug ?? "";
        }
        
        PrintDraw.DrawTextW(c: c, xMm: 65, yMm: rowY, text: kug, fontSize: 9, boxW: 34, boxH: 5, minFont: 5, fontBIU: "", align: "L", color: null, fontFamily: FamG);
        string unit;
        if (string.IsNullOrEmpty(item.Unit))
        {
            unit = item.MasterUnit ?? "";
        }
        else
        {
            unit = item.Unit ?? "";
        }
        
        PrintDraw.DrawText(c, xMm: 101, yMm: rowY, text: unit, fontSize: 9, align: "L", boxH: 5, fontBIU: "", color: null, fontFamily: FamG);
        PrintDraw.DrawText(c, xMm: 122, yMm: rowY, text: item.Su != 0 ? item.Su.ToString("#,0.##") : "", fontSize: 10, align: "R", boxH: 5, fontBIU: "", color: null, fontFamily: FamG);
        PrintDraw.DrawText(c, xMm: 146, yMm: rowY, text: item.Tg != 0 ? item.Tg.ToString("#,0.##") : "", fontSize: 10, align: "R", boxH: 5, fontBIU: "", color: null, fontFamily: FamG);
        var gongVal = item.Su * item.Tg;
        PrintDraw.DrawText(c, xMm: 170, yMm: rowY, text: gongVal != 0 ? gongVal.ToString("#,0") : "", fontSize: 10, align: "R", boxH: 5, fontBIU: "", color: null, fontFamily: FamG);
    }

    /// <summary>
    /// Draws the continuation box across the full body width; the caller passes the y just below
    /// the body box.
    /// </summary>
    private static void DrawForm6Carryover(Canvas c, double yn)
    {
        PrintDraw.DrawRect(c, xMm: 15, yMm: yn, wMm: 181, hMm: 6, stroke: 3, color: null);
        PrintDraw.DrawText(c, xMm: 105.5, yMm: yn, text: "※  다 음  페 이 지 에  계 속  ※",
            fontSize: 10, align: "M", boxH: 6, fontBIU: "", color: null, fontFamily: FamG);
    }

    /// <summary>
    /// Draws the totals row and, when balances are shown, a second row 1 mm below it; both use the
    /// same six-cell split.
    /// </summary>
    private static void DrawForm6TotalBox(Canvas c, MtigViewModel vm, double yn)
    {
        PrintDraw.DrawRect(c, xMm: 15, yMm: yn, wMm: 181, hMm: 6, stroke: 1, color: null);
        // The cell widths add up to 181 mm, matching the body box; boundaries fall at 35, 75, 95,
        // 135 and 155 mm.
        double[] hw = { 20, 40, 20, 40, 20, 41 };
        double hx = 15;
        for (int hi = 0; hi < hw.Length - 1; hi++)
        {
            hx += hw[hi];
            PrintDraw.DrawLine(c, x1Mm: hx, y1Mm: yn, x2Mm: hx, y2Mm: yn + 6, stroke: 1, color: null);
        }

        string[] hs = { "공급가액", "", "부가세액", "", "합계금액", "" };
        // Labels are centred in the first, third and fifth cells; values are right-aligned at 70,
        // 130 and 190 mm, near the right edge of each value cell.
        double[] hlx = { 25, 55, 85, 115, 145, 175.5 };
        for (int hi = 0; hi < hs.Length; hi++)
        {
            if (!string.IsNullOrEmpty(hs[hi]))
                PrintDraw.DrawText(c, xMm: hlx[hi], yMm: yn, text: hs[hi], fontSize: 10,
                    align: "M", boxH: 6, fontBIU: "", color: null, fontFamily: FamG);
        }
        PrintDraw.DrawText(c, xMm: 70, yMm: yn, text: vm.Gs.ToString("#,0"), fontSize: 10,
            align: "R", boxH: 6, fontBIU: "B", color: null, fontFamily: FamG);
        PrintDraw.DrawText(c, xMm: 130, yMm: yn, text: vm.Vat.ToString("#,0"), fontSize: 10,
            align: "R", boxH: 6, fontBIU: "B", color: null, fontFamily: FamG);
        PrintDraw.DrawText(c, xMm: 190, yMm: yn, text: (vm.Gs + vm.Vat).ToString("#,0"), fontSize: 10,
            align: "R", boxH: 6, fontBIU: "B", color: null, fontFamily: FamG);

        if (vm.PrintShowPrevBalance)
        {
            // The balance row starts one 6 mm row plus 1 mm below the totals row.
            double prevY = yn + 6 + 1;
            PrintDraw.DrawRect(c, xMm: 15, yMm: prevY, wMm: 181, hMm: 6, stroke: 1, color: null);
            double px = 15;
            for (int pi = 0; pi < hw.Length - 1; pi++)
            {
                px += hw[pi];
                PrintDraw.DrawLine(c, x1Mm: px, y1Mm: prevY, x2Mm: px, y2Mm: prevY + 6, stroke: 1, color: null);
            }

            string[] phs = { "전일잔액", "", "입 금 액", "", "현 잔 액", "" };
            for (int pi = 0; pi < phs.Length; pi++)
            {
                if (!string.IsNullOrEmpty(phs[pi]))
                    PrintDraw.DrawText(c: c, xMm: hlx[pi], yMm: prevY, text: phs[pi], fontSize: 10,
                        align: "M", boxH: 6, fontBIU: "", color: null, fontFamily: FamG);
            }

            // Same derived previous balance as the other forms; the payment figure always prints
            // here, including 0.
            var prevBalance = vm.Hms - (vm.Gs + vm.Vat) + vm.Ig + vm.Dcg;
            var inputAmt = vm.Ig;
            var subAmt = vm.Hms;
            PrintDraw.DrawText(c, xMm: 70, yMm: prevY, text: prevBalance.ToString("#,0"), fontSize: 10,
                align: "R", boxH: 6, fontBIU: "B", color: null, fontFamily: FamG);
            PrintDraw.DrawText(c, xMm: 130, yMm: prevY, text: inputAmt.ToString("#,0"), fontSize: 10,
                align: "R", boxH: 6, fontBIU: "B", color: null, fontFamily: FamG);
            PrintDraw.DrawText(c, xMm: 190, yMm: prevY, text: subAmt.ToString("#,0"), fontSize: 10,
                align: "R", boxH: 6, fontBIU: "B", color: null, fontFamily: FamG);
        }
    }

    /// <summary>
    /// Draws the stamp for the first page of form 6 at a fixed 178 mm, 48 mm position, skipping
    /// silently when the file is missing or cannot be read.
    /// </summary>
    private static void DrawStamp6(Canvas canvas)
    {
        // 도장: x=178mm y=48mm, 크기 25.4mm(96DIP)
        string stampPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bmp", "도장.bmp");
        if (!File.Exists(stampPath)) return;
        try
        {
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(stampPath, UriKind.Absolute);
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            var img = new System.Windows.Controls.Image
            {
                Source = bmp,
                Width = PrintMm.Dip(StampSizeMm),
                Height = PrintMm.Dip(StampSizeMm),
                Stretch = System.Windows.Media.Stretch.Uniform,
            };
            Canvas.SetLeft(img, PrintMm.Dip(178));
            // Same fixed spot for every page it is drawn on; only DrawForm6Page's first page calls
            // this method.
            Canvas.SetTop(img, PrintMm.Dip(48));
            Panel.SetZIndex(img, -1);
            canvas.Children.Add(img);
        }
        catch
        {
            // 도장 파일 손상 시 생략
        }
    }
}
