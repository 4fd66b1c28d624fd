/*
 * Checks PluginBundle from both sides: loading the XML sources, the byte layout of the written
 * bundle, reading it back with LoadBinaryFile, and the PluginException messages for bad sources.
 * It also checks CsvParser. The layout test walks the file through offsets stored in it, so its
 * numbers depend on the header words and CSV constants in BundleSource.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ParadiseEffect;
using Xunit;

public class BundleTests
{
    static int Short(byte[] file, int at)
    {
        // Reads an unsigned 16-bit value in host byte order, which these offsets take to be
        // little-endian.
        return BitConverter.ToUInt16(file, at);
    }

    [Fact]
    public void LoadXmlFileReadsTheCodeHeaderAndPlugins()
    {
        var bundle = new PluginBundle();

        // HeaderWords(7, 1, 2, 3) gives code id 7 and version 1.2.3; tasksByLooping comes from the
        // XML.
        Assert.True(bundle.LoadXmlFile(BundleSource.Write(BundleSource.NewFolder(), BundleSource.HeaderWords(7, 1, 2, 3), new[] { 10, 11 })));

        Assert.Equal(7, bundle.CodeId);
        Assert.Equal(new[] { 1, 2, 3 }, bundle.CodeVersion);
        Assert.Equal(8, bundle.MaximumLoopCount);
        Assert.True(bundle.TasksByLooping);
        Assert.Equal(2, bundle.PluginCount());
    }

    [Fact]
    public void WriteBinaryFileLaysOutRoutingParametersAndLabels()
    {
        string folder = BundleSource.NewFolder();
        BundleSource.Build(folder, "b", BundleSource.HeaderWords(7, 1, 2, 3), 10);
        byte[] file = File.ReadAllBytes(Path.Combine(folder, "b.bin"));

        Assert.Equal(0x6E42, Short(file, 0));
        Assert.Equal(28, Short(file, 6));       // code follows the 28-byte header
        // 64 words at three bytes each give 192.
        Assert.Equal(64 * 3, Short(file, 8));   // both _DATA sections

        // The header holds table offsets at 14 and 12, and the first entry of each table is an
        // offset relative to that table, giving the plugin's block. Offsets read inside a block
        // are relative to the block's start.
        int dspTable = Short(file, 14);
        int dsp = dspTable + Short(file, dspTable);
        Assert.Equal(0x6450, Short(file, dsp));
        Assert.Equal(26, Short(file, dsp + 10));    // input routes follow the header
        Assert.Equal(2, Short(file, dsp + 12));
        Assert.Equal(1, Short(file, dsp + 16));
        Assert.Equal(new byte[] { 1, 2, 1, 3 }, file.Skip(dsp + 26).Take(4));    // in, left sorts before right: XMEM, YMEM
        Assert.Equal(4, Short(file, dsp + 20));     // level, delay and its two hidden parameters
        // Parameter records are 16 bytes, so 3 * 16 skips level, delay and the first hidden
        // parameter.
        int hidden2 = dsp + Short(file, dsp + 18) + 3 * 16;
        Assert.Equal(3, file[hidden2 + 3]);         // the second hidden parameter takes YMEM and 0x21 from its own type row
        Assert.Equal(0x21, Short(file, hidden2 + 12));
        Assert.Equal(1, Short(file, dsp + 24));

        int userTable = Short(file, 12);
        int user = userTable + Short(file, userTable);
        Assert.Equal(0x6455, Short(file, user));
        Assert.Equal(1, Short(file, user + 56));    // only level has labels
        int parameter = user + Short(file, user + 58);
        Assert.Equal(0x7055, Short(file, parameter));
        Assert.Equal("Level", Encoding.ASCII.GetString(file, parameter + 3, 5));
        int labels = user + Short(file, parameter + 20);
        // Labels sit in fixed 8-byte fields padded with NUL bytes, three of them for 24 bytes.
        Assert.Equal("Off\0\0\0\0\0Half\0\0\0\0Full\0\0\0\0", Encoding.ASCII.GetString(file, labels, 24));
    }

    [Fact]
    public void LoadBinaryFileReadsThePluginsBack()
    {
        string folder = BundleSource.NewFolder();
        BundleSource.Build(folder, "b", BundleSource.HeaderWords(7, 1, 2, 3), 10, 11);

        var bundle = new PluginBundle();
        Assert.True(bundle.LoadBinaryFile(Path.Combine(folder, "b.bin")));

        Assert.Equal(7, bundle.CodeId);
        Assert.Equal(new[] { 1, 2, 3 }, bundle.CodeVersion);
        Assert.Equal(100, bundle.WorkloadBase);
        Assert.Equal(new[] { 10, 11 }, bundle.plugins.Keys.OrderBy(k => k));
        PluginDescription plugin = bundle.plugins[10];
        Assert.Equal("Plug10", plugin.Name);
        Assert.Equal("Plugin number 10", plugin.LongName);
        Assert.Equal(3, plugin.PluginVersion);
        Assert.Equal(2, plugin.LoopsPerTask);
        // Plugin 10 is Stereo and plugin 11 monoMulti in BundleSource.
        Assert.Equal(3, plugin.ChannelMode);
        Assert.Equal(2, bundle.plugins[11].ChannelMode);
    }

    [Fact]
    public void LoadBinaryFileRejectsNewerFormats()
    {
        string folder = BundleSource.NewFolder();
        BundleSource.Build(folder, "b", BundleSource.HeaderWords(7, 1, 2, 3), 10);
        string path = Path.Combine(folder, "b.bin");
        byte[] file = File.ReadAllBytes(path);
        // Raising the byte at offset 2 makes the file claim a newer format than the loader
        // accepts.
        file[2] = 1;
        File.WriteAllBytes(path, file);

        Assert.Contains("newer", Assert.Throws<PluginException>(() => new PluginBundle().LoadBinaryFile(path)).Message);
    }

    [Fact]
    public void ParametersWithAGraphicAndNoLabelsAreWritten()
    {
        string folder = BundleSource.NewFolder();
        string xml = BundleSource.Write(folder, BundleSource.HeaderWords(7, 1, 2, 3), new[] { 10 });
        // Level keeps a default but has no labels and names graphic 2; the test passes if the
        // written file loads again.
        File.WriteAllText(Path.Combine(folder, "level.csv"), "type1,offset1,loopMultiplier1,val1,default,label,name,shortName,mfdgraphic\nXMEM,1,0,0,x,,Level,Lvl,2\n");
        File.WriteAllText(Path.Combine(folder, "meter.csv"), "type1,offset1,loopMultiplier1,val1,default,label,mfdgraphic\nYMEM,1,0,0,,,2\n");
        var bundle = new PluginBundle();
        bundle.LoadXmlFile(xml);

        bundle.WriteBinaryFile(Path.Combine(folder, "b.bin"));

        Assert.True(new PluginBundle().LoadBinaryFile(Path.Combine(folder, "b.bin")));
    }

    [Fact]
    public void BadDescriptionsThrowPluginException()
    {
        string folder = BundleSource.NewFolder();
        string xml = BundleSource.Write(folder, BundleSource.HeaderWords(7, 1, 2, 3), new[] { 10 });

        File.WriteAllText(Path.Combine(folder, "routing.csv"), BundleSource.RoutingCsv.Replace("YMEM,0x05", "ZMEM,0x05"));
        Assert.Contains("'ZMEM'", Assert.Throws<PluginException>(() => new PluginBundle().LoadXmlFile(xml)).Message);
        // The rewrite restores 0x05 and breaks the other memory column of the same row, so a bad
        // type is found in either column.
        File.WriteAllText(Path.Combine(folder, "routing.csv"), BundleSource.RoutingCsv.Replace("XMEM,0x04", "ZMEM,0x04"));
        Assert.Contains("'ZMEM'", Assert.Throws<PluginException>(() => new PluginBundle().LoadXmlFile(xml)).Message);

        // The routing file stays broken from here on, and the name check below also keeps
        // level.csv broken. These asserts therefore also pin the order of checks: names first,
        // then parameter files, then routing.
        File.WriteAllText(Path.Combine(folder, "level.csv"), BundleSource.LevelCsv.Replace(",x,", ",,"));
        Assert.Contains("No default setting", Assert.Throws<PluginException>(() => new PluginBundle().LoadXmlFile(xml)).Message);

        // Plugin_10 has 9 characters.
        File.WriteAllText(xml, File.ReadAllText(xml).Replace("Plug10", "Plugin_10"));
        Assert.Contains("longer than 8", Assert.Throws<PluginException>(() => new PluginBundle().LoadXmlFile(xml)).Message);
    }

    [Fact]
    public void CsvParserSplitsRowsAndKeepsFields()
    {
        // The blank line is skipped, ' 1 ' keeps its spaces, and the row '4' fills only column a.
        using (var reader = new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes("a,b,c\n 1 ,2,3\n\n4\n"))))
        {
            var table = CsvParser.Parse(reader, true);

            Assert.Equal(new[] { "a", "b", "c" }, table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal(" 1 ", table.Rows[0]["a"]);
            Assert.Equal("4", table.Rows[1]["a"]);
            // The missing cell reads as empty text.
            Assert.Equal("", table.Rows[1]["c"].ToString());
            Assert.Single(table.Select("c IS NOT NULL AND c <> ''"));
        }
    }
}
