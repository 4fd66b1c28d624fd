/*
 * Runs the whole tool chain from the command line. It loads the XML description into a
 * PluginBundle and writes NAME.bin into the output folder, then opens that folder as a
 * BundleCollection and prints, for each plugin, its description row, code version, attributes and
 * memory use at one loop. Last, it places PLUGINID:LOOPS requests into a KFX slot and prints the
 * slot's utilization and allocation ids. Exit code 2 means bad usage, 1 a PluginException outside
 * the per-request loop, and 0 success.
 */
using System;
using System.Data;
using System.IO;
using ParadiseEffect;

/// <summary>
/// Builds a bundle file from its XML description, collects the output folder and places the
/// requested plugins into a KFX slot, printing what each step reports.
/// </summary>
class Program
{
    /// <summary>
    /// Matches the signature of the four memory-usage queries of BundleCollection, so X, Y, global
    /// X and global Y memory can be read in one loop.
    /// </summary>
    delegate void MemoryUsage(int pluginId, int loopCount, out int length, out int modulo, out int offset, out bool xyLink);

    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: Example BUNDLE.xml OUTDIR [PLUGINID:LOOPS ...]");
            return 2;
        }

        // LoadXmlFile changes the working directory, so both paths are made full first.
        string xmlFile = Path.GetFullPath(args[0]);
        string outFolder = Path.GetFullPath(args[1]);

        try
        {
            PluginBundle bundle = new PluginBundle();
            bundle.LoadXmlFile(xmlFile);
            Directory.CreateDirectory(outFolder);
            // The bundle is named after the XML file, e.g. fx.xml gives OUTDIR/fx.bin; the
            // collection opened next reads the whole folder, so bundle files already in OUTDIR are
            // listed too.
            string binaryFile = Path.Combine(outFolder, Path.GetFileNameWithoutExtension(xmlFile) + ".bin");
            bundle.WriteBinaryFile(binaryFile);
            Console.WriteLine("Wrote {0}: codeId {1}, version {2}, {3} plugins, {4} MFD graphics",
                              binaryFile, bundle.CodeId, string.Join(".", bundle.CodeVersion), bundle.PluginCount(), bundle.mfdGraphics.Count);

            BundleCollection collection = new BundleCollection(outFolder);
            string errors;
            // Load errors are printed but don't stop the run.
            if (collection.GetLoadError(out errors))
                Console.Write(errors);

            foreach (DataRow row in collection.GetPluginDescriptions().Rows)
            {
                int pluginId = (int)row["pluginId"];
                Console.WriteLine("Plugin {0} {1} '{2}': category {3}, channel mode {4}", pluginId, row["name"], row["longName"], row["category"], row["channels"]);

                // GetCodeVersion takes a code id, not a plugin id, so the code id is fetched
                // first.
                int codeId = collection.GetCodeId(pluginId);
                int major, minor, patch;
                collection.GetCodeVersion(codeId, out major, out minor, out patch);
                Console.WriteLine("  file {0}, codeId {1}, version {2}.{3}.{4}", collection.GetFileName(pluginId), codeId, major, minor, patch);

                bool tasksByLooping;
                int loopsPerTask, workloadBase, workloadLoopScale;
                long maximumLoops;
                collection.GetPluginAttributes(pluginId, out tasksByLooping, out loopsPerTask, out workloadBase, out workloadLoopScale, out maximumLoops);
                Console.WriteLine("  tasksByLooping {0}, loopsPerTask {1}, workload {2} + {3} a loop, maximum loops {4}",
                                  tasksByLooping, loopsPerTask, workloadBase, workloadLoopScale, collection.GetPluginMaxLoopCount(pluginId));

                // The order here must match the names array below.
                MemoryUsage[] usages = { collection.GetPluginXMemoryUsage, collection.GetPluginYMemoryUsage, collection.GetPluginGlobalXMemoryUsage, collection.GetPluginGlobalYMemoryUsage };
                string[] names = { "X", "Y", "global X", "global Y" };
                for (int i = 0; i < usages.Length; i++)
                {
                    int length, modulo, offset;
                    bool xyLink;
                    usages[i](pluginId, 1, out length, out modulo, out offset, out xyLink);
                    Console.WriteLine("  {0} memory at 1 loop: length {1}, modulo {2}, offset {3}, xyLink {4}", names[i], length, modulo, offset, xyLink);
                }
            }

            SlotPluginAllocation slot = new SlotPluginAllocation(outFolder, SlotPluginAllocation.ResourceType.KFX);
            // Requests start at args[2]; allocation ids are i - 1, so the first request gets id 1.
            for (int i = 2; i < args.Length; i++)
            {
                // A request such as 10:2 asks for plugin 10 with 2 loops.
                string[] request = args[i].Split(':');
                // A rejected request is printed and the next one is tried; the slot keeps its
                // earlier allocations.
                try
                {
                    slot.Add(i - 1, int.Parse(request[0]), int.Parse(request[1]));
                    Console.WriteLine("Allocation {0}: plugin {1} with {2} loops added", i - 1, request[0], request[1]);
                }
                catch (PluginException e)
                {
                    Console.WriteLine("Allocation {0}: {1}", i - 1, e.Message);
                }
            }

            int percent;
            // The return value tells whether the allocations fit.
            bool fits = slot.GetUtilization(out percent);
            Console.Write("Slot utilization {0}% ({1}), allocations:", percent, fits ? "fits" : "over");
            // ResetGetNext starts the walk over allocation ids; HasNext and GetNext then step
            // through them.
            for (slot.ResetGetNext(); slot.HasNext(); )
                Console.Write(" {0}", slot.GetNext());
            Console.WriteLine();
        }
        catch (PluginException e)
        {
            // Errors from loading, writing or opening the folder end the run with code 1.
            Console.WriteLine(e.Message);
            return 1;
        }

        return 0;
    }
}
