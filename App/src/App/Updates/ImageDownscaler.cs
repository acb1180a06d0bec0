/*
 * Blurs a BGRA32 frame in two passes. The first averages each block of pixels into one quantised
 * colour cell, one block row at a time. The second rebuilds every pixel by bilinear blending of
 * the four nearest cells. For a 1920×1080 frame the block is 96, giving 20 columns and 12 rows,
 * and the last row covers only 24 pixel lines.
 */
using System;

namespace App.Updates;
/// <summary>Pure, dependency-free math for producing coarse thumbnail frames.</summary>
public static class ImageDownscaler
{
    /// <summary>Block size in pixels: the longer side spans about 20 blocks, and a
    /// block is never smaller than 64 pixels.</summary>
    public static int ComputeBlockSize(int width, int height) =>
        Math.Max(64, Math.Max(width, height) / 20);

    /// <summary>Downscale packed BGRA32 by box-averaging into coarse cells, then
    /// interpolate bilinearly back up to full size.</summary>
    public static void Downscale(ReadOnlySpan<byte> source, Span<byte> destination, int width, int height)
    {
        // A non-positive size returns without writing to destination.
        if (width <= 0 || height <= 0)
            return;
        int block = ComputeBlockSize(width, height);
        int columns = (width + block - 1) / block;
        int rows = (height + block - 1) / block;
        // Three bytes per cell for channels 0 to 2; the source alpha byte is never read.
        byte[] cells = new byte[columns * rows * 3];
        // Sums cover a single row of cells and are cleared for each block row, so they need only
        // columns × 3 slots.
        long[] sums = new long[columns * 3];
        for (int row = 0; row < rows; row++)
        {
            Array.Clear(sums);
            int top = row * block, bottom = Math.Min(height, top + block);
            for (int y = top; y < bottom; y++)
            {
                // Rows are taken as tightly packed at width × 4 bytes, so source and destination
                // must each hold width × height × 4 bytes.
                int lineStart = y * width * 4;
                for (int x = 0; x < width; x++)
                {
                    int pixel = lineStart + x * 4, cell = (x / block) * 3;
                    sums[cell] += source[pixel];
                    sums[cell + 1] += source[pixel + 1];
                    sums[cell + 2] += source[pixel + 2];
                }
            }

            // Edge cells can be narrower or shorter than a block. Each cell is divided by its real
            // pixel count, so the border is not darkened: width 1000 with block 64 leaves a last
            // column 40 pixels wide. Quantising sends an average of 100 to 112, and the outputs
            // range from 16 to 240.
            for (int column = 0; column < columns; column++)
            {
                int cellWidth = Math.Min(width, (column + 1) * block) - column * block;
                long count = (long)cellWidth * (bottom - top);
                for (int channel = 0; channel < 3; channel++)
                    // Quantise each average to a 32-wide band, centred in the band.
                    cells[(row * columns + column) * 3 + channel] = (byte)(Math.Min(255L, sums[column * 3 + channel] / count) / 32 * 32 + 16);
            }
        }

        // Each pixel centre is mapped into cell coordinates and clamped, so pixels within half a
        // block of the border copy the edge cell. With block 96, y = 144 gives 0.505, a near-even
        // blend of rows 0 and 1.
        for (int y = 0; y < height; y++)
        {
            // Bilinear interpolation between neighbouring cells.
            double sourceY = Math.Clamp((y + 0.5) / block - 0.5, 0, rows - 1);
            int row0 = (int)sourceY, row1 = Math.Min(rows - 1, row0 + 1);
            double weightY = sourceY - row0;
            int lineStart = y * width * 4;
            for (int x = 0; x < width; x++)
            {
                double sourceX = Math.Clamp((x + 0.5) / block - 0.5, 0, columns - 1);
                int column0 = (int)sourceX, column1 = Math.Min(columns - 1, column0 + 1);
                double weightX = sourceX - column0;
                int pixel = lineStart + x * 4;
                for (int channel = 0; channel < 3; channel++)
                {
                    double upper = cells[(row0 * columns + column0) * 3 + channel] * (1 - weightX) + cells[(row0 * columns + column1) * 3 + channel] * weightX;
                    double lower = cells[(row1 * columns + column0) * 3 + channel] * (1 - weightX) + cells[(row1 * columns + column1) * 3 + channel] * weightX;
                    // Adding 0.5 before the cast rounds to the nearest value. Alpha is then forced
                    // to 255, so the output is always opaque.
                    destination[pixel + channel] = (byte)(upper * (1 - weightY) + lower * weightY + .5);
                }

                destination[pixel + 3] = 255;
            }
        }
    }
}
