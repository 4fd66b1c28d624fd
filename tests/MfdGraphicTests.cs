/*
 * Checks that bitmaps named by an mfdGraphics entry are read from disk, cut to the requested rows
 * and stored in the bundle as one 32-bit word per pixel. Also checks that a missing bitmap
 * directory fails at load time.
 */
using System;
using System.IO;
using System.Linq;
using ParadiseEffect;
using Xunit;

public class MfdGraphicTests
{
    const string Graphic = "<mfdGraphics><graphic><resourceId>2</resourceId><filePrefix>knob</filePrefix>" +
                           "<startRow>1</startRow><rowCount>2</rowCount><directory>graphics</directory></graphic></mfdGraphics>";

    static int Pixel(int bitmap, int row, int x)
    {
        // Bitmap, row and column land in separate bytes, and the value stays below 2^24, so the
        // three bytes written to the file hold all of it.
        return (0x10 * bitmap + row) << 16 | x << 8 | 0x80;
    }

    /// <summary>An uncompressed 24-bit bitmap, rows stored bottom-up as in most BMP files.</summary>
    static void WriteBitmap(string path, int bitmap, int width, int height)
    {
        // Rows are padded to a multiple of 4 bytes: width 3 gives 9 bytes and a stride of 12.
        int stride = (width * 3 + 3) & ~3;
        using (var writer = new BinaryWriter(File.Create(path)))
        {
            writer.Write((byte)'B'); writer.Write((byte)'M');
            // 54 is the 14-byte file header plus the 40-byte info header, which is where the
            // pixels start.
            writer.Write(54 + stride * height); writer.Write(0); writer.Write(54);
            writer.Write(40); writer.Write(width); writer.Write(height);
            writer.Write((short)1); writer.Write((short)24);
            // Compression, image size, resolution and color fields, all left zero.
            writer.Write(new byte[24]);
            for (int row = height - 1; row >= 0; row--)
            {
                for (int x = 0; x < width; x++)
                    writer.Write(BitConverter.GetBytes(Pixel(bitmap, row, x)), 0, 3);
                writer.Write(new byte[stride - width * 3]);
            }
        }
    }

    [Fact]
    public void BundleHoldsTheConvertedRowsOfEachBitmap()
    {
        string folder = BundleSource.NewFolder();
        string xml = BundleSource.Write(folder, BundleSource.HeaderWords(7, 1, 2, 3), new[] { 10 }, Graphic);
        Directory.CreateDirectory(Path.Combine(folder, "graphics"));
        // Named knob00 and knob01 after the prefix knob.
        WriteBitmap(Path.Combine(folder, "graphics", "knob00.bmp"), 0, 3, 4);
        WriteBitmap(Path.Combine(folder, "graphics", "knob01.bmp"), 1, 3, 4);
        var bundle = new PluginBundle();
        bundle.LoadXmlFile(xml);

        bundle.WriteBinaryFile(Path.Combine(folder, "b.bin"));

        byte[] file = File.ReadAllBytes(Path.Combine(folder, "b.bin"));
        int mfd = BitConverter.ToUInt16(file, 22);
        Assert.Equal(1, BitConverter.ToUInt16(file, 24));
        // 8 header bytes plus 2 bitmaps × 2 rows × 3 pixels × 4 bytes = 56.
        Assert.Equal(8 + 2 * 2 * 3 * 4, BitConverter.ToUInt16(file, 26));
        Assert.Equal(new byte[] { 0x4D, 0x64, 2, 2, 1, 2, 8, 0 }, file.Skip(mfd).Take(8));
        // Rows 1 and 2 are counted from the top, even though the file stores them bottom-up.
        var expected = from bitmap in new[] { 0, 1 } from row in new[] { 1, 2 } from x in new[] { 0, 1, 2 } select Pixel(bitmap, row, x);
        var words = Enumerable.Range(0, 12).Select(i => BitConverter.ToInt32(file, mfd + 8 + 4 * i));
        Assert.Equal(expected, words);
    }

    [Fact]
    public void MissingBitmapDirectoryThrowsPluginException()
    {
        string folder = BundleSource.NewFolder();
        string xml = BundleSource.Write(folder, BundleSource.HeaderWords(7, 1, 2, 3), new[] { 10 }, Graphic);

        // No graphics folder exists here, so LoadXmlFile already fails.
        Assert.Contains("doesn't exist", Assert.Throws<PluginException>(() => new PluginBundle().LoadXmlFile(xml)).Message);
    }
}
