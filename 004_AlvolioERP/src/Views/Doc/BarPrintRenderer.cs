/*
 * Lays out item labels on A4 FixedDocument pages: Render picks a grid geometry from the form
 * index, repeats each item by its Su count, skips the cells before the chosen start position and
 * fills the rest page by page. For each filled cell DrawLabel dispatches to a per-format routine
 * that places a QR code, the zero-padded Scode, an optional Tg price, Sname, Kug and an optional
 * guide frame at mm offsets from the cell's top-left corner. All positions are millimetres handed
 * to PrintDraw and PrintMm.Dip.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Alvolio;
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.Windows.WPF.Print;
using QRCoder;
using Size = System.Windows.Size;

namespace Alvolio.ERP.Views.Doc;

/// <summary>바코드 라벨 출력 렌더러 — 모든 좌표・폰트・선굵기는 mm 단위. WPF 변환을 Alvolio.Windows.WPF 로 위임.</summary>
public static class BarPrintRenderer
{
    private const string BarFont = "굴림, Gulim, 맑은 고딕, Malgun Gothic";
    private const double STR_THIN = 1.3; // 얇은 선 (1.3mm)

    /// <summary>
    /// Always returns at least one page, even for an empty item list.
    /// </summary>
    public static FixedDocument Render(IReadOnlyList<BarPrintItem> items, BarPrintSettings settings)
    {
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;

        int formIndex = settings.FormIndex;
        int cols, rows;
        double itemWidth, itemHeight, initialLeftMm, initialTopMm;

        // Each case sets columns, rows, cell size and sheet origin in mm; 1 shares 0's geometry, 5
        // shares 4's, and unknown indexes get the 5×12 grid.
        switch (formIndex)
        {
            case 0:
            case 1:
                cols = 5; rows = 12;
                itemWidth = 40.6; itemHeight = 21.1;
                initialLeftMm = 2.0; initialTopMm = 5.0;
                break;

            case 2:
                cols = 5; rows = 14;
                itemWidth = 40.6; itemHeight = 19.2;
                initialLeftMm = 2.0; initialTopMm = 5.0;
                break;

            case 3:
                cols = 6; rows = 16;
                itemWidth = 32.0; itemHeight = 16.0;
                initialLeftMm = 2.0; initialTopMm = 5.0;
                break;

            case 4:
            case 5:
                cols = 3; rows = 7;
                itemWidth = 63.0; itemHeight = 39.0;
                initialLeftMm = 5.0; initialTopMm = 5.0;
                break;

            default:
                cols = 5; rows = 12;
                itemWidth = 40.6; itemHeight = 21.1;
                initialLeftMm = 2.0; initialTopMm = 5.0;
                break;
        }

        int piecesPerPage = cols * rows;
        // Start row and column are 1-based, with values below 1 clamped to the first cell; the
        // offset counts skipped cells row by row, so StartRow 2, StartCol 3 on 5 columns skips
        // 1*5+2 = 7 cells, and a column past the sheet width wraps into later rows.
        int startRow = Math.Max(1, settings.StartRow) - 1;
        int startCol = Math.Max(1, settings.StartCol) - 1;
        int offsetPieces = (startRow * cols) + startCol;

        // Margins shift the whole grid, not single labels.
        initialLeftMm += settings.MarginLeft;
        initialTopMm  += settings.MarginTop;

        // Each item is repeated Su times, truncated to int with a minimum of one: Su 0 prints one
        // label, Su 2.7 prints two.
        var printList = new List<BarPrintItem>();
        foreach (var item in items)
        {
            int cnt = Math.Max(1, (int)item.Su);
            for (int i = 0; i < cnt; i++)
                printList.Add(item);
        }

        // Skipped cells count toward the page total: 7 skipped plus 60 labels on a 60-cell sheet
        // is 67, and ceil(67/60) = 2 pages; an offset larger than a sheet leaves whole leading
        // pages empty.
        int totalPieces = offsetPieces + printList.Count;
        int totalPages = Math.Max(1, (int)Math.Ceiling((double)totalPieces / piecesPerPage));

        for (int page = 0; page < totalPages; page++)
        {
            var fp = new FixedPage
            {
                Width = PrintMm.A4Portrait.Width,
                Height = PrintMm.A4Portrait.Height
            };

            var canvas = new Canvas
            {
                Width = PrintMm.A4Portrait.Width,
                Height = PrintMm.A4Portrait.Height
            };
            fp.Children.Add(canvas);

            for (int pos = 0; pos < piecesPerPage; pos++)
            {
                // Continuing the example, page 1 pos 0 gives 60 + 0 - 7 = 53; negative indexes are
                // the skipped cells and indexes past the list are trailing cells, both left blank.
                int globalPieceIndex = (page * piecesPerPage) + pos - offsetPieces;
                if (globalPieceIndex < 0 || globalPieceIndex >= printList.Count)
                    continue;

                var item = printList[globalPieceIndex];
                // Cells fill left to right, then down: pos 7 on 5 columns is row 1, column 2, so
                // format 0 with zero margins puts the label at bx = 2.0 + 2*40.6 = 83.2, by = 5.0
                // + 21.1 = 26.1.
                int col = pos % cols;
                int row = pos / cols;

                double bx = initialLeftMm + (col * itemWidth);
                double by = initialTopMm  + (row * itemHeight);

                DrawLabel(canvas, item, bx, by, formIndex, settings);
            }

            // A FixedPage has to be wrapped in PageContent through IAddChild before it can be
            // added to the document's pages.
            var pageContent = new PageContent();
            ((IAddChild)pageContent).AddChild(fp);
            doc.Pages.Add(pageContent);
        }

        return doc;
    }

    /// <summary>
    /// Uses the same index grouping as Render; any other index draws nothing, leaving the cell
    /// blank.
    /// </summary>
    private static void DrawLabel(Canvas c, BarPrintItem item, double bx, double by, int formIndex, BarPrintSettings settings)
    {
        switch (formIndex)
        {
            case 0:
            case 1:
                DrawBar60Dan(c, item, bx, by, settings);
                break;
            case 2:
                DrawBar70(c, item, bx, by, settings);
                break;
            case 3:
                DrawBar96(c, item, bx, by, settings);
                break;
            case 4:
            case 5:
                DrawBar21Dan(c, item, bx, by, settings);
                break;
        }
    }

    private static void DrawBar60Dan(Canvas c, BarPrintItem item, double bx, double by, BarPrintSettings settings)
    {
        DrawQrCode(c, bx + 1.0, by + 1.0, 11.0, item.Scode);

        PrintDraw.DrawText(c, bx + 14.0, by + 2.0, item.Scode.ToString("00000"), 8.0, "L", 0, "", null, BarFont, 0, 0);

        if (settings.PrintShowPrice && item.Tg > 0)
        {
            PrintDraw.DrawText(c, bx + 35.0, by + 6.0, item.Tg.ToString("#,0") + " 원", 9.0, "R", 0, "", null, BarFont, 0, 0);
        }

        PrintDraw.DrawTextW(c, bx + 1.0, by + 13.0, item.Sname ?? "", 6.0, 37.0, 0, 4.0, "", "L", null, BarFont);
        PrintDraw.DrawTextW(c, bx + 1.0, by + 16.5, item.Kug ?? "", 6.0, 37.0, 0, 4.0, "", "L", null, BarFont);

        if (settings.PrintGuideLine)
        {
            PrintDraw.DrawRect(c, bx - 3.0, by, 39.0, 20.0, STR_THIN, Brushes.Gray, true);
        }
    }

    private static void DrawBar70(Canvas c, BarPrintItem item, double bx, double by, BarPrintSettings settings)
    {
        DrawQrCode(c, bx + 1.0, by + 1.0, 10.0, item.Scode);

        PrintDraw.DrawText(c, bx + 13.0, by + 2.0, item.Scode.ToString("00000"), 8.0, "L", 0, "", null, BarFont, 0, 0);

        if (settings.PrintShowPrice && item.Tg > 0)
        {
            PrintDraw.DrawText(c, bx + 35.0, by + 6.0, item.Tg.ToString("#,0") + " 원", 9.0, "R", 0, "", null, BarFont, 0, 0);
        }

        PrintDraw.DrawTextW(c, bx + 1.0, by + 11.0, item.Sname ?? "", 6.0, 37.0, 0, 4.0, "", "L", null, BarFont);
        PrintDraw.DrawTextW(c, bx + 1.0, by + 14.5, item.Kug ?? "", 6.0, 37.0, 0, 4.0, "", "L", null, BarFont);

        if (settings.PrintGuideLine)
        {
            PrintDraw.DrawRect(c, bx - 3.0, by, 39.0, 18.0, STR_THIN, Brushes.Gray, true);
        }
    }

    /// <summary>
    /// The 6×16 form carries only the QR code and Scode; the price setting is ignored.
    /// </summary>
    private static void DrawBar96(Canvas c, BarPrintItem item, double bx, double by, BarPrintSettings settings)
    {
        DrawQrCode(c, bx + 1.0, by + 1.0, 12.0, item.Scode);
        PrintDraw.DrawText(c, bx + 23.5, by + 10.0, item.Scode.ToString("00000"), 8.0, "M", 0, "", null, BarFont, 0, 0);

        if (settings.PrintGuideLine)
        {
            PrintDraw.DrawRect(c, bx, by + 1.0, 31.0, 15.0, STR_THIN, Brushes.Gray, true);
        }
    }

    private static void DrawBar21Dan(Canvas c, BarPrintItem item, double bx, double by, BarPrintSettings settings)
    {
        DrawQrCode(c, bx + 2.0, by + 3.0, 22.0, item.Scode);

        PrintDraw.DrawText(c, bx + 28.0, by + 7.0, item.Scode.ToString("00000"), 12.0, "L", 0, "", null, BarFont, 0, 0);

        if (settings.PrintShowPrice && item.Tg > 0)
        {
            PrintDraw.DrawText(c, bx + 58.0, by + 18.0, item.Tg.ToString("#,0") + " 원", 16.0, "R", 0, "", null, BarFont, 0, 0);
        }

        PrintDraw.DrawTextW(c, bx + 2.0, by + 26.0, item.Sname ?? "", 11.0, 56.0, 0, 7.0, "", "L", null, BarFont);
        PrintDraw.DrawTextW(c, bx + 2.0, by + 32.0, item.Kug ?? "", 11.0, 56.0, 0, 7.0, "", "L", null, BarFont);

        if (settings.PrintGuideLine)
        {
            PrintDraw.DrawRect(c, bx, by, 60.0, 38.0, STR_THIN, Brushes.Gray, true);
        }
    }

    /// <summary>QR 코드를 mm 좌표에 PNG 이미지로 삽입</summary>
    private static void DrawQrCode(Canvas c, double xMm, double yMm, double sizeMm, long scode)
    {
        // The QR payload is the plain decimal Scode while the printed number is zero-padded: Scode
        // 42 encodes "42" but shows "00042".
        string text = scode.ToString();

        try
        {
            var gen = new QRCodeGenerator();
            var qrData = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
            var qrCode = new PngByteQRCode(qrData);

            // 모듈당 20px 로 QR PNG 생성
            byte[] pngBytes = qrCode.GetGraphic(20);

            using var ms = new MemoryStream(pngBytes);
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = ms;
            // OnLoad decodes the whole stream during EndInit, so the MemoryStream can be disposed
            // when the try block ends; the frozen bitmap can no longer change.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();

            var img = new Image
            {
                Source = bmp,
                Width = PrintMm.Dip(sizeMm),
                Height = PrintMm.Dip(sizeMm)
            };

            Canvas.SetLeft(img, PrintMm.Dip(xMm));
            Canvas.SetTop(img, PrintMm.Dip(yMm));
            c.Children.Add(img);
        }
        catch
        {
            // QR 생성 실패 시 무시 (앱 크래시 방지)
        }
    }
}
