/*
 * Makes 24-bit downscaled copies of a bitmap and JPEG-encodes them under a byte cap, and detects
 * frames that are essentially all black. EncodeWithinCap first steps JPEG quality down by 15
 * toward a floor, then shrinks the size by a quarter per round, and gives up with null below a
 * minimum size. Both black checks sample a grid of about 64 by 64 points and call a pixel
 * non-black when any of its first three bytes exceeds 8.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace RemoteDesk.Agent.Screenshot;

public static class ScreenshotEncoder
{
    public delegate byte[] EncodeFn(Bitmap bitmap, long quality);

    /// <summary>
    /// The caller owns the returned bitmap; on any drawing failure it is disposed before the
    /// exception is rethrown.
    /// </summary>
    public static Bitmap Downscale(Bitmap src, int maxDim)
    {
        var (ow, oh) = ScreenshotSizing.FitLongEdge(src.Width, src.Height, maxDim);
        var bmp = new Bitmap(ow, oh, PixelFormat.Format24bppRgb);
        try
        {
            using var g = Graphics.FromImage(bmp);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // SourceCopy overwrites target pixels instead of blending, so source alpha does not
            // mix with the new bitmap's initial contents.
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.DrawImage(src, new Rectangle(0, 0, ow, oh), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel);
            return bmp;
        }
        catch
        {
            bmp.Dispose();
            throw;
        }
    }

    /// <summary>Cap provado no bitmap DOWNSCALED (o que é enviado, não a origem). Retorna null = estorou em 320px.</summary>
    public static (byte[] Jpeg, int W, int H)? EncodeWithinCap(Bitmap src, int maxDim, int quality,
        int capBytes, EncodeFn? encode = null)
    {
        // The encoder is injectable; without one the capture JPEG encoder is used.
        encode ??= (b, q) => RemoteDesk.Agent.Capture.JpegEncoder.Encode(b, q);
        // The first pass never asks for a longer edge than the source already has.
        int dim = Math.Min(maxDim, Math.Max(src.Width, src.Height));
        while (true)
        {
            using var img = Downscale(src, dim);
            int q = quality;
            // At most four encodes per size, e.g. quality 80 tries 80, 65, 50, 35 when the floor
            // is 35 or lower.
            for (int tries = 0; tries <= 3; tries++)
            {
                var bytes = encode(img, q);
                // The returned size is that of the image actually encoded, which may be smaller
                // than requested.
                if (bytes.Length <= capBytes) return (bytes, img.Width, img.Height);
                int nq = Math.Max(ScreenshotLimits.MinQuality, q - 15);
                // Once quality sits at the floor, another try would give the same bytes, so the
                // loop moves on to a smaller size.
                if (nq == q) break;
                q = nq;
            }
            // Each round keeps 75% of the size, e.g. 1920 to 1440 to 1080. The loop ends if the
            // result drops under the minimum or truncation no longer shrinks it.
            int next = (int)(dim * 0.75);
            if (next < ScreenshotLimits.MinMaxDim || next >= dim)
                return null;
            dim = next;
            // Smaller sizes start at the floor quality, so each of them gets exactly one encode.
            quality = ScreenshotLimits.MinQuality;
        }
    }

    /// <summary>
    /// Amostragem esparsa (passo width/64 x height/64 -> ateh ~4k amostras em 3840x2160) e early-exit no
    /// primeiro pixel acima do limiar.
    /// </summary>
    public static bool IsUniformlyBlack(ReadOnlySpan<byte> pixels, int width, int height, int stride, int bytesPerPixel)
    {
        // Empty sizes or fewer than three bytes per pixel are reported as black.
        if (width <= 0 || height <= 0 || bytesPerPixel < 3) return true;
        // For 3840x2160 the steps are 60 and 33, giving 64 columns by 66 rows of samples.
        int stepX = Math.Max(1, width / 64);
        int stepY = Math.Max(1, height / 64);
        for (int y = 0; y < height; y += stepY)
        {
            int row = y * stride;
            for (int x = 0; x < width; x += stepX)
            {
                int idx = row + x * bytesPerPixel;
                // Samples whose three bytes would run past the buffer are skipped, not read.
                if (idx + 2 >= pixels.Length) continue;
                if (pixels[idx] > 8 || pixels[idx + 1] > 8 || pixels[idx + 2] > 8) return false;
            }
        }
        return true;
    }

    // Conveniencia sobre Bitmap: LockBits e' mais barato que GetPixel.
    public static bool IsUniformlyBlack(Bitmap bmp)
    {
        var r = new Rectangle(0, 0, bmp.Width, bmp.Height);
        // Formats other than 24bpp are locked as 32bppArgb, so the byte layout and bpp are always
        // known.
        var fmt = bmp.PixelFormat == PixelFormat.Format24bppRgb ? PixelFormat.Format24bppRgb : PixelFormat.Format32bppArgb;
        int bpp = fmt == PixelFormat.Format24bppRgb ? 3 : 4;
        var data = bmp.LockBits(r, ImageLockMode.ReadOnly, fmt);
        try
        {
            int stepX = Math.Max(1, data.Width / 64);
            int stepY = Math.Max(1, data.Height / 64);
            for (int y = 0; y < data.Height; y += stepY)
                for (int x = 0; x < data.Width; x += stepX)
                {
                    int off = y * data.Stride + x * bpp;
                    // Only the first three bytes of each pixel are compared; the fourth byte of a
                    // 32-bit pixel is ignored.
                    if (Marshal.ReadByte(data.Scan0, off) > 8 || Marshal.ReadByte(data.Scan0, off + 1) > 8 || Marshal.ReadByte(data.Scan0, off + 2) > 8)
                        return false;
                }
            return true;
        }
        finally { bmp.UnlockBits(data); }
    }
}
