/*
 * Renders each page of a fixed document to its own PNG file at a chosen DPI and returns how many
 * files it wrote. It lays out each page before drawing it. An empty document still creates the
 * folder and returns 0.
 */
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Imaging;

namespace Alvolio.ERP.Views.Doc;

public static class PrintExport
{
    /// <summary>
    /// FixedDocument 의 각 페이지를 PNG 로 저장. 파일명: folder/baseName_p1.png ... N.
    /// </summary>
    public static int SaveAsPng(FixedDocument doc, string folder, string baseName, double dpi = 150)
    {
        Directory.CreateDirectory(folder);
        int count = 0;
        foreach (PageContent pc in doc.Pages)
        {
            FixedPage page = pc.Child;
            // A page that has never been shown may have no layout, so it is measured and arranged
            // at its own size before rendering.
            page.Measure(new Size(page.Width, page.Height));
            page.Arrange(new Rect(0, 0, page.Width, page.Height));
            page.UpdateLayout();

            // WPF units are 1/96 inch, so the default 150 dpi gives a scale of 1.5625 and an
            // 800×1120 page becomes 1250×1750 pixels, with fractions truncated.
            double scale = dpi / 96.0;
            RenderTargetBitmap bmp = new RenderTargetBitmap(
                (int)(page.Width * scale), (int)(page.Height * scale), dpi, dpi,
                System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(page);

            // The count is raised before the name is built, so files are numbered from _p1.
            count++;
            string path = Path.Combine(folder, $"{baseName}_p{count}.png");
            PngBitmapEncoder enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using FileStream fs = File.Create(path);
            enc.Save(fs);
        }
        return count;
    }
}
