/*
 * Loads an image at a requested decode width and trims a surrounding margin that is transparent
 * or, when the border is mostly dark, near-black. LoadCentered decodes and freezes the bitmap,
 * converts a copy to Bgra32 so ContentBounds can read four bytes per pixel, and crops the decoded
 * image to the returned rectangle. When nothing needs trimming, the decoded image is returned
 * uncropped.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace TordaLio;

public static class AdvertisementImageLoader
{
    public static BitmapSource LoadCentered(string path, int decodeWidth)
    {
        var source = new BitmapImage();
        source.BeginInit();
        // OnLoad reads the whole file during EndInit, so Freeze can follow. A decodeWidth below 1
        // is raised to 1.
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.DecodePixelWidth = Math.Max(1, decodeWidth);
        source.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
        source.EndInit();
        source.Freeze();

        var converted = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        converted.Freeze();
        var bounds = ContentBounds(converted);
        if (bounds == new Int32Rect(0, 0, converted.PixelWidth, converted.PixelHeight))
            return source;

        var cropped = new CroppedBitmap(source, bounds);
        cropped.Freeze();
        return cropped;
    }

    private static Int32Rect ContentBounds(BitmapSource image)
    {
        int stride = image.PixelWidth * 4;
        var bytes = new byte[stride * image.PixelHeight];
        image.CopyPixels(bytes, stride, 0);

        // Border pixels decide whether dark pixels count as margin. A pixel counts as dark when
        // its alpha is at most 12 or its brightest channel is at most 36.
        int borderSamples = 0;
        int darkBorderSamples = 0;
        void SampleBorder(int x, int y)
        {
            int index = y * stride + x * 4;
            byte b = bytes[index], g = bytes[index + 1], r = bytes[index + 2], a = bytes[index + 3];
            borderSamples++;
            if (a <= 12 || Math.Max(r, Math.Max(g, b)) <= 36)
                darkBorderSamples++;
        }

        for (int x = 0; x < image.PixelWidth; x++)
        {
            SampleBorder(x, 0);
            if (image.PixelHeight > 1)
                SampleBorder(x, image.PixelHeight - 1);
        }
        // The row loop already covered the corners, so this loop runs over interior rows only; a
        // 100x50 image samples 200 + 96 = 296 pixels.
        for (int y = 1; y < image.PixelHeight - 1; y++)
        {
            SampleBorder(0, y);
            if (image.PixelWidth > 1)
                SampleBorder(image.PixelWidth - 1, y);
        }

        // With 296 samples, at least 267 must be dark (0.90 x 296 = 266.4) before dark pixels are
        // treated as matte.
        bool darkMatte = borderSamples > 0 && darkBorderSamples >= borderSamples * 0.90;
        int left = image.PixelWidth, top = image.PixelHeight, right = -1, bottom = -1;
        for (int y = 0; y < image.PixelHeight; y++)
        {
            int row = y * stride;
            for (int x = 0; x < image.PixelWidth; x++)
            {
                int index = row + x * 4;
                byte b = bytes[index], g = bytes[index + 1], r = bytes[index + 2], a = bytes[index + 3];
                bool content = a > 12;
                if (content && darkMatte)
                    content = Math.Max(r, Math.Max(g, b)) > 36;

                if (!content)
                    continue;

                left = Math.Min(left, x);
                top = Math.Min(top, y);
                right = Math.Max(right, x);
                bottom = Math.Max(bottom, y);
            }
        }

        // When no content pixel is found, right stays at -1, so a fully transparent or fully matte
        // image keeps its full size.
        if (right < left || bottom < top || (left == 0 && top == 0 && right == image.PixelWidth - 1 && bottom == image.PixelHeight - 1))
            return new Int32Rect(0, 0, image.PixelWidth, image.PixelHeight);

        return new Int32Rect(left, top, right - left + 1, bottom - top + 1);
    }
}
