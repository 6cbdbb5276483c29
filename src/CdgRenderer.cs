/*
 * Renders CD+G graphics from a file read fully into memory as 24-byte packets. RenderThrough
 * applies packets in order up to a requested count; each packet changes a 300x216 array of 4-bit
 * colour indices or the 16-entry palette. The indices are then converted to colours in one reused
 * WriteableBitmap. State persists between calls, so moving forward applies only new packets, while
 * moving backward replays from the first packet.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TordaLio;

internal sealed class CdgRenderer
{
    private const int ScreenWidth = 300, ScreenHeight = 216, PacketLength = 24;
    /// <summary>
    /// The inner drawing area spans x 6 to 293 and y 12 to 203; ContentY also serves as the
    /// 12-pixel tile height.
    /// </summary>
    private const int ContentX = 6, ContentY = 12, ContentWidth = 288, ContentHeight = 192;
    private readonly byte[] _data;
    private readonly byte[] _pixels = new byte[ScreenWidth * ScreenHeight];
    private readonly Color[] _palette = new Color[16];
    private readonly WriteableBitmap _bitmap = new(ScreenWidth, ScreenHeight, 96, 96, PixelFormats.Bgra32, null);
    private readonly int[] _frame = new int[ScreenWidth * ScreenHeight];
    /// <summary>
    /// Index of the next packet to apply; all earlier packets are already reflected in _pixels and
    /// _palette.
    /// </summary>
    private long _nextPacket;

    public CdgRenderer(string filePath)
    {
        _data = File.ReadAllBytes(filePath);
        Array.Fill(_palette, Colors.Black);
        Array.Fill(_pixels, (byte)0);
    }

    public BitmapSource RenderThrough(long packetCount)
    {
        // Only whole packets count, so a 100-byte file gives 4. Going backward resets to black and
        // replays from the start, since a packet's effect cannot be undone.
        long target = Math.Min(packetCount, _data.Length / PacketLength);
        var changed = false;
        if (target < _nextPacket)
        {
            _nextPacket = 0;
            Array.Fill(_pixels, (byte)0);
            Array.Fill(_palette, Colors.Black);
            changed = true;
        }

        while (_nextPacket < target)
        {
            changed |= ApplyPacket(_data.AsSpan((int)(_nextPacket * PacketLength), PacketLength));
            _nextPacket++;
        }

        if (!changed)
            return _bitmap;

        for (var i = 0; i < _pixels.Length; i++)
        {
            var color = _palette[_pixels[i] & 0x0F];
            // Packs an opaque BGRA value: R 0x11, G 0x22, B 0x33 becomes 0xFF112233.
            _frame[i] = unchecked((int)0xFF000000) | (color.R << 16) | (color.G << 8) | color.B;
        }
        _bitmap.WritePixels(new Int32Rect(0, 0, ScreenWidth, ScreenHeight), _frame, ScreenWidth * 4, 0);
        return _bitmap;
    }

    private bool ApplyPacket(ReadOnlySpan<byte> packet)
    {
        // Only command 0x09 in the low six bits is handled; the instruction is in byte 1 and the
        // data in bytes 4 to 19.
        if ((packet[0] & 0x3F) != 0x09) return false;
        var data = packet[4..20];
        switch (packet[1] & 0x3F)
        {
            // A preset fills the whole screen, border included, only when the second data byte's
            // low nibble is zero; otherwise the packet falls to default and returns false.
            case 1 when (data[1] & 0x0F) == 0:
                Array.Fill(_pixels, (byte)(data[0] & 0x0F));
                return true;
            case 2:
                FillBorder((byte)(data[0] & 0x0F));
                return true;
            case 6:
                return DrawTile(data, false);
            case 38:
                return DrawTile(data, true);
            case 20:
                return Scroll(data, true);
            case 24:
                return Scroll(data, false);
            case 30:
                // Instruction 30 loads palette entries 0 to 7, and 31 loads entries 8 to 15.
                LoadPalette(data, 0);
                return true;
            case 31:
                LoadPalette(data, 8);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Tiles are 6 by 12 pixels on an 18-row, 50-column grid covering the whole screen; row 17,
    /// column 49 starts at (294, 204).
    /// </summary>
    private bool DrawTile(ReadOnlySpan<byte> data, bool xor)
    {
        var color0 = data[0] & 0x0F;
        var color1 = data[1] & 0x0F;
        var row = data[2] & 0x1F;
        var column = data[3] & 0x3F;
        if (row >= 18 || column >= 50) return false;
        var x = column * 6;
        var y = row * ContentY;
        for (var rowBits = 0; rowBits < 12; rowBits++)
        {
            var pattern = data[4 + rowBits] & 0x3F;
            for (var bit = 0; bit < 6; bit++)
            {
                // Bit 5 is the leftmost pixel; XOR mode combines the chosen colour with the
                // existing index.
                var on = (pattern & (1 << (5 - bit))) != 0;
                var index = (y + rowBits) * ScreenWidth + x + bit;
                var color = on ? color1 : color0;
                _pixels[index] = xor ? (byte)(_pixels[index] ^ color) : (byte)color;
            }
        }
        return true;
    }

    private void LoadPalette(ReadOnlySpan<byte> data, int firstColor)
    {
        for (var i = 0; i < 8; i++)
        {
            // Two 6-bit values form 12 bits, 4 per channel, scaled by 17: bytes 0x3C and 0x0F give
            // 0xF0F, which is R 255, G 0, B 255.
            var rgb = ((data[i * 2] & 0x3F) << 6) | (data[i * 2 + 1] & 0x3F);
            _palette[firstColor + i] = Color.FromRgb(
                (byte)(((rgb >> 8) & 0x0F) * 17),
                (byte)(((rgb >> 4) & 0x0F) * 17),
                (byte)((rgb & 0x0F) * 17));
        }
    }

    private void FillBorder(byte color)
    {
        for (var y = 0; y < ScreenHeight; y++)
        for (var x = 0; x < ScreenWidth; x++)
            if (x < ContentX || x >= ContentX + ContentWidth || y < ContentY || y >= ContentY + ContentHeight)
                _pixels[y * ScreenWidth + x] = color;
    }

    private bool Scroll(ReadOnlySpan<byte> data, bool fill)
    {
        var horizontalCommand = (data[1] & 0x30) >> 4;
        var verticalCommand = (data[2] & 0x30) >> 4;
        var horizontal = horizontalCommand == 1 ? 6 : horizontalCommand == 2 ? -6 : 0;
        var vertical = verticalCommand == 1 ? 12 : verticalCommand == 2 ? -12 : 0;
        if (horizontal == 0 && vertical == 0) return false;
        var fillColor = (byte)(data[0] & 0x0F);
        // A snapshot is needed because source and target overlap in the same array. Positive
        // offsets move content right or down by one tile. Vacated cells get the fill colour in
        // fill mode; in copy mode they take what scrolled off the other edge. The border is never
        // moved.
        var old = (byte[])_pixels.Clone();
        for (var y = 0; y < ContentHeight; y++)
        for (var x = 0; x < ContentWidth; x++)
        {
            var sourceX = fill ? x - horizontal : (x - horizontal + ContentWidth) % ContentWidth;
            var sourceY = fill ? y - vertical : (y - vertical + ContentHeight) % ContentHeight;
            var target = (ContentY + y) * ScreenWidth + ContentX + x;
            if (sourceX is >= 0 and < ContentWidth && sourceY is >= 0 and < ContentHeight)
                _pixels[target] = old[(ContentY + sourceY) * ScreenWidth + ContentX + sourceX];
            else if (fill)
                _pixels[target] = fillColor;
        }
        return true;
    }
}
