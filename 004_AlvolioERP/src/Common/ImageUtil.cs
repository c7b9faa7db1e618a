/*
 * Scales an image into a fixed-size JPEG: the picture keeps its proportions and is centred on a
 * white canvas of the given size.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Alvolio.ERP.Common;

public static class ImageUtil
{
    public static byte[] ResizeToFixedSize(byte[] data, int width, int height)
    {
        using var src = new MemoryStream(data);
        var frame = BitmapDecoder.Create(src, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        // The smaller ratio makes the whole picture fit inside the canvas. Example: a 800×400
        // source into 200×200 gives scale = min(0.25, 0.5) = 0.25. The image is then drawn at
        // 200×100.
        double scale = Math.Min((double)width / frame.PixelWidth, (double)height / frame.PixelHeight);
        double w = frame.PixelWidth * scale, h = frame.PixelHeight * scale;

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            // Centring offsets: (200 - 200)/2 = 0 across and (200 - 100)/2 = 50 down, leaving
            // white bands above and below.
            dc.DrawImage(frame, new Rect((width - w) / 2, (height - h) / 2, w, h));
        }
        // At 96 DPI one device-independent unit equals one pixel, so the rectangles above map
        // directly to output pixels.
        var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);

        var enc = new JpegBitmapEncoder { QualityLevel = 90 };
        enc.Frames.Add(BitmapFrame.Create(target));
        using var dst = new MemoryStream();
        enc.Save(dst);
        return dst.ToArray();
    }
}
