/*
 * Draws a source image onto a square 24-bit PNG canvas filled with a colour sampled from the
 * source. The image is scaled to a fraction of the canvas width, centred horizontally and raised
 * off the bottom edge.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

class ImageThumbnailer {
    static void Main(string[] args) {
        // args[0]=src args[1]=out args[2]=size args[3]=scale(of size) args[4]=bottom fraction
        Bitmap src = new Bitmap(args[0]);
        int size = int.Parse(args[2]);
        double scale = double.Parse(args[3], System.Globalization.CultureInfo.InvariantCulture);
        double bottom = double.Parse(args[4], System.Globalization.CultureInfo.InvariantCulture);
        // The source must be at least 5x5 pixels, or this pixel lookup throws.
        Color bg = src.GetPixel(4, 4);
        Bitmap outImg = new Bitmap(size, size, PixelFormat.Format24bppRgb);
        using (Graphics g = Graphics.FromImage(outImg)) {
            g.Clear(bg);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            int w = (int)(size * scale);
            // Height follows the source aspect ratio, e.g. size 200, scale 0.5 gives w 100, and a
            // 400x200 source gives h 50.
            int h = (int)((double)src.Height * w / src.Width);
            int x = (size - w) / 2;
            // With bottom 0.1 and size 200, a 20-pixel gap is left under the image.
            int y = (int)(size - h - size * bottom);
            g.DrawImage(src, new Rectangle(x, y, w, h));
        }
        outImg.Save(args[1], ImageFormat.Png);
        Console.WriteLine("bg " + bg);
    }
}
