/*
 * Decodes NAS image bytes into a frozen preview bitmap under byte and pixel limits, one decode at
 * a time. DecodeAsync waits on a shared semaphore and runs Decode on the thread pool. Decode
 * checks the first frame's size and EXIF orientation, then decodes the same stream again into a
 * bitmap, shrinking very large images, and wraps it in a flip or rotation when needed. ErrorText
 * turns the resulting failures into display text.
 */
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace NasDesk;

/// <summary>Sizing result presented by the independent image-viewer window.</summary>
public sealed record PreviewPicture(BitmapSource Bitmap, int OriginalWidth, int OriginalHeight, int Frames, bool Reduced);

/// <summary>Small single-image decoder with bounded memory for untrusted NAS files.</summary>
public static class ImagePreview
{
    public const int MaxBytes = 64 * 1024 * 1024;
    const long MaxPixels = 100_000_000;
    static readonly SemaphoreSlim DecodeGate = new(1);
    static readonly string[] Extensions = [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff"];

    /// <summary>
    /// Only the extension is matched, ignoring case; the file content is not checked here.
    /// </summary>
    public static bool CanOpen(string path) => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public static async Task<PreviewPicture> DecodeAsync(byte[] bytes, CancellationToken ct)
    {
        // Decode one image at a time to reduce decoder memory pressure.
        await DecodeGate.WaitAsync(ct).ConfigureAwait(false);
        // If cancellation happens during the wait, the exception comes before the try, so no
        // release is owed; the finally releases only a slot that was taken.
        try { return await Task.Run(() => Decode(bytes), ct).ConfigureAwait(false); }
        finally { DecodeGate.Release(); }
    }

    public static PreviewPicture Decode(byte[] bytes)
    {
        if (bytes.Length is 0 or > MaxBytes) throw new InvalidDataException(DesktopText.Get("ImagePreview.EmptyOrTooLarge"));
        using var source = new MemoryStream(bytes, writable: false);
        var decoder = BitmapDecoder.Create(source, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
        var frame = decoder.Frames[0];
        int width = frame.PixelWidth, height = frame.PixelHeight;
        // Multiplying as long prevents int overflow; for example, 50000 by 50000 is 2.5 billion,
        // which is above int's limit.
        if (width <= 0 || height <= 0 || (long)width * height > MaxPixels) throw new InvalidDataException(DesktopText.Get("ImagePreview.ResolutionTooLarge"));
        int orientation = Orientation(frame.Metadata as BitmapMetadata);
        // Above 24 million pixels the longer side is decoded at 4096; for example, a 6000 by 5000
        // image becomes 4096 wide with its height scaled to match.
        bool reduce = (long)width * height > 24_000_000;
        // The first decoder read this stream, so it is rewound; OnLoad reads all pixels during
        // EndInit, before the stream is disposed.
        source.Position = 0;
        var image = new BitmapImage();
        image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad;
        if (reduce) { if (width >= height) image.DecodePixelWidth = 4096; else image.DecodePixelHeight = 4096; }
        image.StreamSource = source; image.EndInit(); image.Freeze();
        BitmapSource display = image;
        var transform = new TransformGroup();
        // Orientations 2, 4, 5 and 7 are mirrored; the flip is added before the rotation, so for 7
        // the image is flipped and then turned 90 degrees.
        bool mirrored = orientation is 2 or 4 or 5 or 7;
        if (mirrored) transform.Children.Add(new ScaleTransform(-1, 1));
        int rotation = orientation switch { 3 or 4 => 180, 5 or 8 => 270, 6 or 7 => 90, _ => 0 };
        if (rotation != 0) transform.Children.Add(new RotateTransform(rotation));
        if (transform.Children.Count > 0) { transform.Freeze(); display = new TransformedBitmap(image, transform); display.Freeze(); }
        // Orientations 5 to 8 swap the axes, so a 4000 by 3000 frame with orientation 6 reports
        // 3000 by 4000.
        return new PreviewPicture(display, orientation >= 5 ? height : width, orientation >= 5 ? width : height, decoder.Frames.Count, reduce);
    }

    // EXIF Orientation tag 274. Both the JPEG app1 and the plain ifd paths are checked; unreadable/unknown data means 1.
    static int Orientation(BitmapMetadata? metadata)
    {
        if (metadata is null) return 1;
        foreach (var query in new[] { "/app1/ifd/{ushort=274}", "/ifd/{ushort=274}" })
        {
            // A query that is unsupported or malformed is skipped and the next path is tried.
            try { if (metadata.GetQuery(query) is ushort value && value is >= 1 and <= 8) return value; } catch (Exception error) when (error is NotSupportedException or ArgumentException) { }
        }
        return 1;
    }

    public static string ErrorText(Exception error) => error is InvalidDataException invalid ? invalid.Message
        : error is NotSupportedException or FileFormatException ? DesktopText.Get("ImagePreview.DecodeFailed") : FileStation.ErrorText(error);
}
