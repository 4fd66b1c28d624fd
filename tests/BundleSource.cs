/*
 * Shared helpers that write a complete bundle source tree (a LOD code file, four CSV files and
 * bundle.xml) into a fresh temporary folder and build a .bin from it. Tests change single header
 * words or replace one source file to reach a case. Parallel test runs are turned off for the
 * whole assembly. LoadXmlFile changes the process working directory, as the example program notes,
 * so tests running together could resolve each other's relative paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Writes the sources of a bundle (code file, CSV files, XML) into a temporary folder, and builds
/// the bundle file from them through PluginBundle.
/// </summary>
static class BundleSource
{
    /// <summary>
    /// One level parameter with three settings. Later rows leave type, offset and loop multiplier
    /// empty, CsvParser skips the blank line, and the x in default marks Half as the default.
    /// </summary>
    public const string LevelCsv =
        "type1,offset1,loopMultiplier1,val1,default,label,name,shortName\n" +
        "XMEM,0x10,1,0x000000,,Off,Level,Lvl\n" +
        "\n" +
        ",,,0x400000,x,Half\n" +
        ",,,0x7FFFFF,,Full,,\n";

    /// <summary>
    /// Each row sets two values. The second row names its own type2 and offset2, which BundleTests
    /// reads back in the second hidden parameter.
    /// </summary>
    public const string DelayCsv =
        "type1,offset1,loopMultiplier1,val1,type2,offset2,loopMultiplier2,val2,default,label\n" +
        "XMEM,0x20,1,1,,,,2,x,\n" +
        ",,,3,YMEM,0x21,1,4,,\n";

    /// <summary>
    /// Used as a read parameter, with loop multiplier 0.
    /// </summary>
    public const string MeterCsv =
        "type1,offset1,loopMultiplier1,val1,default,label\n" +
        "YMEM,0x30,0,0,,Low\n" +
        ",,,1,,High\n";

    /// <summary>
    /// The routing rows are not in sorted order, and one type is padded with spaces that CsvParser
    /// keeps as they are.
    /// </summary>
    public const string RoutingCsv =
        "type,use,nodeTypeMemory,nodeTypeOffset,nodeTypeLoopMultiplier,nodeAddressMemory,nodeAddressOffset,nodeAddressLoopMultiplier\n" +
        "out,left,XMEM,0x02,2,YMEM,0x03,2\n" +
        " in ,right,XMEM,0x04,2,YMEM,0x05,2\n" +
        "in,left,XMEM,0x00,2,YMEM,0x01,2\n";

    public static string NewFolder()
    {
        // A new GUID per call gives each test its own folder; the folders are left in place
        // afterwards.
        string folder = Path.Combine(Path.GetTempPath(), "paradise-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Header words of a small bundle; callers change single words before writing.</summary>
    public static int[] HeaderWords(int codeId, int major, int minor, int patch)
    {
        // 64 words fill the two 32-word sections written by Write; words not set here stay 0.
        int[] words = new int[64];
        words[(int)PluginBundle.DspCodeHeader.CodeId] = codeId;
        words[(int)PluginBundle.DspCodeHeader.CategoryId] = 4;
        words[(int)PluginBundle.DspCodeHeader.VersionMajor] = major;
        words[(int)PluginBundle.DspCodeHeader.VersionMinor] = minor;
        words[(int)PluginBundle.DspCodeHeader.VersionPatch] = patch;
        words[(int)PluginBundle.DspCodeHeader.MaximumLoopCount] = 8;
        words[(int)PluginBundle.DspCodeHeader.WorkloadBaseCycleCount] = 100;
        words[(int)PluginBundle.DspCodeHeader.WorkloadLoopScaleValue] = 50;
        words[(int)PluginBundle.DspCodeHeader.XMemLengthBase] = 16;
        words[(int)PluginBundle.DspCodeHeader.XMemLengthLoopMultiplier] = 4;
        words[(int)PluginBundle.DspCodeHeader.XMemLengthShiftRight] = 1;
        words[(int)PluginBundle.DspCodeHeader.YMemLengthBase] = 8;
        words[(int)PluginBundle.DspCodeHeader.YMemLengthLoopMultiplier] = 6;
        words[(int)PluginBundle.DspCodeHeader.YMemLengthShiftRight] = 2;
        return words;
    }

    /// <summary>
    /// Writes the code file with its P memory in two _DATA sections of 32 words, as assemblers
    /// write it, then the CSV files and bundle.xml with one plugin per id. Returns the XML path.
    /// </summary>
    public static string Write(string folder, int[] words, int[] pluginIds, string extraXml = "")
    {
        var lod = new StringBuilder("_START EFFECT 0000 0000 0000 DSP56300 4.1.1\n");
        for (int section = 0; section < 2; section++)
        {
            // The section addresses are 0000 and 0020 in hex.
            lod.AppendFormat("\n_DATA P {0:X4}\n", section * 32);
            // Each word is masked to 24 bits and written as six hex digits, eight to a line, so -2
            // becomes FFFFFE.
            for (int i = section * 32; i < (section + 1) * 32; i++)
                lod.Append((words[i] & 0xFFFFFF).ToString("X6")).Append(i % 8 == 7 ? "\n" : " ");
        }
        lod.Append("\n_END 0000\n");
        File.WriteAllText(Path.Combine(folder, "effect.lod"), lod.ToString());
        File.WriteAllText(Path.Combine(folder, "level.csv"), LevelCsv);
        File.WriteAllText(Path.Combine(folder, "delay.csv"), DelayCsv);
        File.WriteAllText(Path.Combine(folder, "meter.csv"), MeterCsv);
        File.WriteAllText(Path.Combine(folder, "routing.csv"), RoutingCsv);

        // Even ids get Stereo and odd ids monoMulti, which read back as channel modes 3 and 2; the
        // delay parameter has no id.
        string plugins = string.Concat(pluginIds.Select(id =>
            "<plugin pluginId='" + id + "'><pluginVersion>3</pluginVersion><name>Plug" + id + "</name>" +
            "<longName>Plugin number " + id + "</longName><loopsPerTask>2</loopsPerTask>" +
            "<channelMode>" + (id % 2 == 0 ? "Stereo" : "monoMulti") + "</channelMode>" +
            "<parameters><param id='1' file='level.csv'/><param file='delay.csv'/></parameters>" +
            "<readParameters><param id='1' file='meter.csv'/></readParameters>" +
            "<routing file='routing.csv'/></plugin>"));
        string xmlPath = Path.Combine(folder, "bundle.xml");
        // extraXml lands after plugins inside pluginBundle, which is where MfdGraphicTests adds
        // its graphics.
        File.WriteAllText(xmlPath, "<pluginBundle><code file='effect.lod'><tasksByLooping>1</tasksByLooping></code>" +
                                   "<plugins>" + plugins + "</plugins>" + extraXml + "</pluginBundle>");
        return xmlPath;
    }

    /// <summary>Builds the bundle from its sources and writes it as NAME.bin into outFolder.</summary>
    public static PluginBundle Build(string outFolder, string name, int[] words, params int[] pluginIds)
    {
        var bundle = new PluginBundle();
        // The sources go to a separate new folder, so outFolder holds only built .bin files and
        // the collection tests see no stray files.
        bundle.LoadXmlFile(Write(NewFolder(), words, pluginIds));
        bundle.WriteBinaryFile(Path.Combine(outFolder, name + ".bin"));
        return bundle;
    }
}
