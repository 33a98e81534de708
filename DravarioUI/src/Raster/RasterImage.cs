using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Dravario.Runtime.Colors;

namespace Dravario.UI.Raster;

/// <summary>
/// What this is: a picture of ArgbColor pixels, row after row, that an Image can show.
/// </summary>
public sealed class RasterImage : IImage
{
    private readonly WriteableBitmap _bitmap;

    public unsafe RasterImage(ArgbColor[] pixels, int width, int height)
    {
        _bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Unpremul);
        using var frame = _bitmap.Lock();
        for (int y = 0; y < height; y++)
        {
            // 0xAARRGGBB in memory order is B, G, R, A.
            uint* row = (uint*)((byte*)frame.Address + y * frame.RowBytes);
            for (int x = 0; x < width; x++)
                row[x] = pixels[y * width + x].Value;
        }
    }

    public Size Size => _bitmap.Size;

    void IImage.Draw(DrawingContext context, Rect sourceRect, Rect destRect)
        => ((IImage)_bitmap).Draw(context, sourceRect, destRect);
}
