/*
 * Checks BundleCollection over folders of built bundles: which version wins when several files
 * carry the same code id, how bad files are reported, and what the plugin queries return for the
 * header words and XML set by BundleSource. It also checks that unknown ids throw.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using ParadiseEffect;
using Xunit;
using Header = PluginBundle.DspCodeHeader;

public class CollectionTests
{
    [Fact]
    public void CollectionKeepsTheNewestVersionAndReportsBadFiles()
    {
        string folder = BundleSource.NewFolder();
        // All three files carry code id 7 and plugin 10, at versions 1.0.9, 1.1.0 and 1.1.0.
        BundleSource.Build(folder, "old", BundleSource.HeaderWords(7, 1, 0, 9), 10);
        BundleSource.Build(folder, "new", BundleSource.HeaderWords(7, 1, 1, 0), 10);
        BundleSource.Build(folder, "same", BundleSource.HeaderWords(7, 1, 1, 0), 10);
        File.WriteAllText(Path.Combine(folder, "junk.bin"), "This file holds text and no bundle header.");

        var collection = new BundleCollection(folder);

        collection.GetCodeVersion(7, out int major, out int minor, out int patch);
        Assert.Equal((1, 1, 0), (major, minor, patch));
        // Two error lines are expected, one for the second 1.1.0 file and one for junk.bin;
        // neither stops the load.
        Assert.True(collection.GetLoadError(out string errors));
        string[] lines = errors.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, lines.Length);
        Assert.Contains(lines, line => line.Contains("duplicate"));
        Assert.Contains(lines, line => line.Contains("junk.bin"));
        // A missing folder throws instead of being listed as an error.
        Assert.Throws<PluginException>(() => new BundleCollection(Path.Combine(folder, "missing")));
    }

    [Fact]
    public void QueriesAnswerForKnownPluginsAndThrowForUnknownOnes()
    {
        string folder = BundleSource.NewFolder();
        BundleSource.Build(folder, "fx", BundleSource.HeaderWords(7, 1, 2, 3), 10, 11);
        BundleSource.Build(folder, "other", BundleSource.HeaderWords(9, 2, 0, 0), 20);

        var collection = new BundleCollection(folder);

        Assert.False(collection.GetLoadError(out string errors));
        DataRow row = collection.GetPluginDescriptions().Select("pluginId = 10").Single();
        // The columns in order are plugin id, category 4 from HeaderWords, channel mode 3 for
        // Stereo, name and long name.
        Assert.Equal(new object[] { 10, 4, 3, "Plug10", "Plugin number 10" }, row.ItemArray);
        // GetFileName gives the full path of the bundle that holds the plugin.
        Assert.Equal(Path.Combine(folder, "fx.bin"), collection.GetFileName(11));
        Assert.Equal(9, collection.GetCodeId(20));
        collection.GetCodeVersion(7, out int major, out int minor, out int patch);
        Assert.Equal((1, 2, 3), (major, minor, patch));
        collection.GetPluginAttributes(11, out bool looping, out int loopsPerTask, out int workloadBase, out int loopScale, out long maximumLoops);
        // Looping and loops per task come from the XML; the workload numbers and the maximum of 8
        // come from header words.
        Assert.Equal((true, 2, 100, 50, 8L), (looping, loopsPerTask, workloadBase, loopScale, maximumLoops));
        Assert.Equal(8, collection.GetPluginMaxLoopCount(20));
        Assert.Throws<PluginException>(() => collection.GetFileName(12));
        // GetCodeVersion takes a code id, and 10 is only a plugin id.
        Assert.Throws<PluginException>(() => collection.GetCodeVersion(10, out major, out minor, out patch));
    }

    [Fact]
    public void MemoryUsageFollowsTheHeaderWordsForALoopCount()
    {
        // Words left at 0 give 0 results, as for Y modulo. The expected values at 3 loops agree
        // with base plus multiplier times 3, shifted right by one less than the shift word: 16 +
        // 12 = 28, 32 + (6 >> 1) = 35, 8 + (18 >> 1) = 17 and 100 + (30 >> 2) = 107.
        int[] words = BundleSource.HeaderWords(7, 1, 2, 3);
        words[(int)Header.XMemModuloSizeBase] = 32;
        words[(int)Header.XMemModuloSizeLoopMultiplier] = 2;
        words[(int)Header.XMemModuloSizeShiftRight] = 2;
        words[(int)Header.XYLink] = 1;
        words[(int)Header.GlobalXMemLengthBase] = 100;
        words[(int)Header.GlobalXMemLengthLoopMultiplier] = 10;
        words[(int)Header.GlobalXMemLengthShiftRight] = 3;
        words[(int)Header.GlobalYMemModuloOffsetBase] = -2;
        string folder = BundleSource.NewFolder();
        BundleSource.Build(folder, "fx", words, 10);
        var collection = new BundleCollection(folder);

        // XYLink is set, so X and Y report linked; GlobalXYLink is unset, so global X and Y don't.
        collection.GetPluginXMemoryUsage(10, 3, out int length, out int modulo, out int offset, out bool linked);
        Assert.Equal((28, 35, 0, true), (length, modulo, offset, linked));
        collection.GetPluginYMemoryUsage(10, 3, out length, out modulo, out offset, out linked);
        Assert.Equal((17, 0, 0, true), (length, modulo, offset, linked));
        collection.GetPluginGlobalXMemoryUsage(10, 3, out length, out modulo, out offset, out linked);
        Assert.Equal((107, 0, 0, false), (length, modulo, offset, linked));
        collection.GetPluginGlobalYMemoryUsage(10, 3, out length, out modulo, out offset, out linked);
        Assert.Equal((0, 0, -2, false), (length, modulo, offset, linked));
        // Plugin 11 wasn't built into this folder.
        Assert.Throws<PluginException>(() => collection.GetPluginXMemoryUsage(11, 3, out length, out modulo, out offset, out linked));
    }
}
