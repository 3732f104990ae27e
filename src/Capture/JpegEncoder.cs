using System.Drawing.Imaging;

namespace RemoteDesk.Agent.Capture;

/// <summary>
/// JPEG encoding shared by the capture workers. All frame-producing code
/// funnels through this single entry point.
/// </summary>
public static class JpegEncoder
{
    public const long DefaultQuality = 70L;

    /// <summary>
    /// Resolved once at type load. If no JPEG encoder is registered, First throws and the type
    /// cannot initialize.
    /// </summary>
    private static readonly ImageCodecInfo Codec =
        ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    public static byte[] Encode(System.Drawing.Bitmap bitmap, long quality = DefaultQuality)
    {
        using var enc = new EncoderParameters(1);
        // Quality runs from 0 to 100. Higher values give larger, less compressed frames.
        enc.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
        using var ms = new MemoryStream();
        bitmap.Save(ms, Codec, enc);
        return ms.ToArray();
    }
}
