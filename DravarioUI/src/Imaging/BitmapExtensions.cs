/*
 * Scales an int grid between its own lowest and highest value onto 0..255 grey and writes it row
 * by row into a new Bgra8888 bitmap.
 */
using System;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Dravario.UI.Imaging;

public static class BitmapExtensions
{
    /// <summary>
    /// Draws values[row, column] as an opaque grey bitmap, the lowest value black and the highest
    /// white.
    /// </summary>
    public static unsafe WriteableBitmap ToWriteableBitmap(this int[,] values)
    {
        int height = values.GetLength(0);
        int width = values.GetLength(1);
        int min = int.MaxValue, max = int.MinValue;
        foreach (int v in values)
        {
            min = Math.Min(min, v);
            max = Math.Max(max, v);
        }
        // At least 1, so a grid of one value maps wholly to black instead of dividing by zero.
        double span = Math.Max(1, (double)max - min);
        var bmp = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Unpremul);
        using var fb = bmp.Lock();
        for (int y = 0; y < height; y++)
        {
            uint* row = (uint*)((byte*)fb.Address + y * fb.RowBytes);
            for (int x = 0; x < width; x++)
            {
                // With min 10 and max 20, a value of 15 gives 127.5, rounded to 128.
                uint grey = (uint)Math.Round(255 * (values[y, x] - min) / span);
                row[x] = 0xFF000000u | grey << 16 | grey << 8 | grey;
            }
        }
        return bmp;
    }
}
