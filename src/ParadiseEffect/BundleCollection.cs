namespace ParadiseEffect
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Represents an aggregrate of several PluginBundles on disk.
    /// </summary>
    public class BundleCollection
    {
        // Note: <codeId, pluginBundle>
        private Dictionary<int, PluginBundle> bundles;
        // Note: <pluginId, pluginDescription>
        private Dictionary<int, PluginDescription> plugins;
        private List<string> loadErrors;

        /// <summary>
        /// Scans only the top level of folder for *.bin files. A file that throws PluginException
        /// is logged and skipped, but any other exception ends the constructor. Plugins are indexed
        /// only after every file is read, so only bundles that were kept contribute to the index. A
        /// pluginId that appears in two kept bundles makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public BundleCollection(String folder)
        {
            this.bundles = new Dictionary<int, PluginBundle>();
            this.plugins = new Dictionary<int, PluginDescription>();
            this.loadErrors = new List<string>();

            if (Directory.Exists(folder))
            {
                // GetFiles returns files in no guaranteed order. When two files carry the same
                // CodeId and version, which one is kept depends on that order.
                string[] filenames = Directory.GetFiles(folder, "*.bin");

                foreach (String filename in filenames)
                {
                    try
                    {
                        // Load the bundle from disk
                        PluginBundle bundleFromDisk = new PluginBundle();
                        bundleFromDisk.LoadBinaryFile(filename);
                        
                        // Avoid add a duplicate bundle, replace only with newer bundles
                        if (this.bundles.ContainsKey(bundleFromDisk.CodeId))
                        {
                            // An older file for a CodeId already held is dropped without a
                            // message. Only an equal version is reported below.
                            PluginBundle bundleInCollection = this.bundles[bundleFromDisk.CodeId];

                            // If the new bundle is greater than the version in the collection, replace it
                            if (BundleVersion.GreaterThan(
                                bundleFromDisk.CodeVersion, 
                                bundleInCollection.CodeVersion))
                            {
                                // This has the same effect as assigning through the indexer: the
                                // newer bundle takes over the CodeId slot.
                                this.bundles.Remove(bundleFromDisk.CodeId);
                                this.bundles.Add(bundleFromDisk.CodeId, bundleFromDisk);
                            }
                            else
                            {
                                // Else if the bundle versions are the same, check if the bundle files are identical. Two different .bin files
                                // that have the same version may indicate a problem in the bundle, or more likely a developer error.

                                // Existing bundle and input bundle have identical versions
                                if (BundleVersion.Equals(
                                    bundleFromDisk.CodeVersion,
                                    bundleInCollection.CodeVersion))
                                {
                                    // Report the error
                                    this.loadErrors.Add(string.Format("Warning - bundle '{0}' is a duplicate of '{1}', skipping '{0}'.",
                                        filename, bundleInCollection.BinaryFileName));
                                }
                            }
                        }
                        else
                        {
                            // Otherwise, add the bundle to the collection
                            this.bundles.Add(bundleFromDisk.CodeId, bundleFromDisk);
                        }
                    }
                    catch (PluginException e)
                    {
                        // Only this file is skipped; loading continues with the next one.
                        this.loadErrors.Add(string.Format("Error processing plugin file '{0}' - {1} Skipping file.", filename, e.Message));
                    }
                }

                // Index the plugin descriptions
                foreach (PluginBundle bundle in bundles.Values)
                    foreach (PluginDescription plugin in bundle.plugins.Values)
                        plugins.Add(plugin.PluginId, plugin);
            }
            else
            {
                throw new PluginException(String.Format("Invalid plugin directory '{0}', cannot access or directory does exist.", folder));
            }
        }

        /// <summary>
        /// Gets the string representation of the errors collected while
        /// the constructor was building the collection.
        /// </summary>
        /// <returns>True if there is a load error</returns>
        public bool GetLoadError(out string errorMessage)
        {
            bool foundError = false;
            StringBuilder errorBuilder = new StringBuilder("");

            // Returns false and an empty string when nothing was logged. Otherwise each message is
            // followed by Environment.NewLine, so two errors give two lines, each ending in a line
            // break.
            if (loadErrors.Count > 0)
            {
                foreach (string errorString in loadErrors)
                {
                    errorBuilder.AppendLine(errorString);
                }

                foundError = true;
            }

            errorMessage = errorBuilder.ToString();
            return foundError;
        }

        /// <summary>
        /// Gets the descriptions of all the available plugins, organized in a DataTable.
        /// </summary>
        /// <returns>The DataTable containing descriptions of avaialble plugins</returns>
        public System.Data.DataTable GetPluginDescriptions()
        {
            // Produces one row per indexed plugin, in dictionary enumeration order.
            System.Data.DataTable descriptions = new System.Data.DataTable();
            descriptions.Columns.Add("pluginId", System.Type.GetType("System.Int32"));
            descriptions.Columns.Add("category", System.Type.GetType("System.Int32"));
            descriptions.Columns.Add("channels", System.Type.GetType("System.Int32"));
            descriptions.Columns.Add("name", System.Type.GetType("System.String"));
            descriptions.Columns.Add("longName", System.Type.GetType("System.String"));

            foreach (PluginDescription plugin in plugins.Values)
            {
                System.Data.DataRow row = descriptions.NewRow();
                row["pluginId"] = plugin.PluginId;
                // CategoryId belongs to the bundle, not the plugin, so every plugin from one
                // bundle reports the same category.
                row["category"] = bundles[plugin.CodeId].CategoryId;
                row["channels"] = plugin.ChannelMode;
                row["name"] = plugin.Name;
                row["longName"] = plugin.LongName;
                descriptions.Rows.Add(row);
            }

            return descriptions;
        }

        /// <summary>
        /// Gets the filename for the specified plugin.
        /// </summary>
        /// <param name="pluginId">Id of the plugin.</param>
        /// <returns>string containing the filename</returns>
        public string GetFileName(int pluginId)
        {
            // An unknown id raises PluginException rather than KeyNotFoundException, as in every
            // lookup below.
            if (!plugins.ContainsKey(pluginId))
            {
                throw new PluginException(string.Format("Invalid pluginId {0}, plugin does not exist.", pluginId));
            }

            // This is the file of the bundle the constructor kept, which is the newest loaded
            // version for this CodeId.
            string fileName = bundles[plugins[pluginId].CodeId].BinaryFileName;

            return fileName;
        }

        /// <summary>
        /// Gets the codeId for a specified plugin.
        /// </summary>
        /// <param name="pluginId">pluginId to find the codeId for.</param>
        /// <returns>codeId of the pluginId.</returns>
        public int GetCodeId(int pluginId)
        {
            int result = -1;

            if (!plugins.ContainsKey(pluginId))
            {
                throw new PluginException(string.Format("Invalid pluginId {0}, plugin does not exist.", pluginId));
            }

            result = plugins[pluginId].CodeId;

            return result;
        }

        /// <summary>
        /// Gets the version numbers of the bundle with the specified codeId.
        /// </summary>
        /// <param name="codeId">codeId of the bundle to find the version for</param>
        /// <param name="major">The major version number</param>
        /// <param name="minor">The minor version number</param>
        /// <param name="patch">The patch version number</param>
        public void GetCodeVersion(int codeId, out int major, out int minor, out int patch)
        {
            // codeId is a bundle key, not a pluginId; GetCodeId maps one to the other.
            if (!this.bundles.ContainsKey(codeId))
            {
                throw new PluginException(string.Format("Invalid codeId {0}, bundle does not exist.", codeId));
            }

            // CodeVersion is read as major, minor, patch at indexes 0 to 2, so it must hold at
            // least three elements.
            major = this.bundles[codeId].CodeVersion[0];
            minor = this.bundles[codeId].CodeVersion[1];
            patch = this.bundles[codeId].CodeVersion[2];
        }

        /// <summary>
        /// Gets the workload attributes for a specified pluginId 
        /// </summary>
        /// <param name="pluginId">pluginId to get the attributes of</param>
        public void GetPluginAttributes(int pluginId, out Boolean tasksByLooping, out int loopsPerTask, out int workloadBase, out int workloadLoopScale, out long maximumLoops)
        {
            if (!plugins.ContainsKey(pluginId))
            {
                throw new PluginException(string.Format("Invalid pluginId {0}, plugin does not exist.", pluginId));
            }

            // Find the plugin and it's bundle
            PluginDescription plugin = plugins[pluginId];

            // Only loopsPerTask is per plugin. The other four values belong to the bundle and are
            // shared by all of its plugins.
            tasksByLooping = this.bundles[plugin.CodeId].TasksByLooping;
            maximumLoops = this.bundles[plugin.CodeId].MaximumLoopCount;
            loopsPerTask = plugin.LoopsPerTask;
            workloadBase = this.bundles[plugin.CodeId].WorkloadBase;
            workloadLoopScale = this.bundles[plugin.CodeId].WorkloadLoopScale;

        }

        /// <summary>
        /// Returns the x memory usage of a plugin.
        /// </summary>
        /// <param name="pluginId">The plugin to get the values for</param>
        /// <param name="loopCount">The loopCount to get the values for</param>
        /// <param name="length">The memory length</param>
        /// <param name="modulo">The memory modulo</param>
        /// <param name="offset">The memory offset</param>
        /// <param name="xyLink">Is x linked to y</param>
        public void GetPluginXMemoryUsage(
            int pluginId,
            int loopCount,
            out int length,
            out int modulo,
            out int offset,
            out bool xyLink)
        {
            if (!this.plugins.ContainsKey(pluginId))
            {
                throw new PluginException(string.Format("Invalid pluginId {0}, plugin does not exist.", pluginId));
            }

            // Relies on each indexed plugin's CodeId matching the key of a kept bundle; otherwise
            // the indexer throws KeyNotFoundException.
            PluginBundle bundle = this.bundles[this.plugins[pluginId].CodeId];

            int memBase = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.XMemLengthBase);
            int multiplier = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.XMemLengthLoopMultiplier);
            int shift = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.XMemLengthShiftRight);
            // Subtraction binds tighter than >>, so this is (multiplier * loopCount) >> (shift -
            // 1). Example: base 16, multiplier 3, loopCount 4 and shift 2 give 16 + (12 >> 1) =
            // 22. Every size below uses the same formula.
            length = memBase + ((multiplier * loopCount) >> shift - 1);

            memBase = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.XMemModuloSizeBase);
            multiplier = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.XMemModuloSizeLoopMultiplier);
            shift = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.XMemModuloSizeShiftRight);
            modulo = memBase + ((multiplier * loopCount) >> shift - 1);

            memBase = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.XMemModuloOffsetBase);
            multiplier = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.XMemModuloOffsetLoopMultiplier);
            shift = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.XMemModuloOffsetShiftRight);
            offset = memBase + ((multiplier * loopCount) >> shift - 1);

            // Any nonzero header word counts as linked. The Y query reads the same XYLink word, so
            // X and Y always report the same flag.
            xyLink = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.XYLink) != 0;
        }

        /// <summary>
        /// Returns the y memory usage of a plugin.
        /// </summary>
        /// <param name="pluginId">The plugin to get the values for</param>
        /// <param name="loopCount">The loopCount to get the values for</param>
        /// <param name="length">The memory length</param>
        /// <param name="modulo">The memory modulo</param>
        /// <param name="offset">The memory offset</param>
        /// <param name="xyLink">Is x linked to y</param>
        public void GetPluginYMemoryUsage(
            int pluginId,
            int loopCount,
            out int length,
            out int modulo,
            out int offset,
            out bool xyLink)
        {
            if (!this.plugins.ContainsKey(pluginId))
            {
                throw new PluginException(string.Format("Invalid pluginId {0}, plugin does not exist.", pluginId));
            }

            PluginBundle bundle = this.bundles[this.plugins[pluginId].CodeId];

            int memBase = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.YMemLengthBase);
            int multiplier = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.YMemLengthLoopMultiplier);
            int shift = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.YMemLengthShiftRight);
            // Uses the same formula as the X query, base + ((multiplier * loopCount) >> (shift -
            // 1)), but with the Y header words.
            length = memBase + ((multiplier * loopCount) >> shift - 1);

            memBase = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.YMemModuloSizeBase);
            multiplier = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.YMemModuloSizeLoopMultiplier);
            shift = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.YMemModuloSizeShiftRight);
            modulo = memBase + ((multiplier * loopCount) >> shift - 1);

            memBase = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.YMemModuloOffsetBase);
            multiplier = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.YMemModuloOffsetLoopMultiplier);
            shift = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.YMemModuloOffsetShiftRight);
            offset = memBase + ((multiplier * loopCount) >> shift - 1);

            // Shares the XYLink word with the X query.
            xyLink = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.XYLink) != 0;
        }

        /// <summary>
        /// Returns the global x memory usage of a plugin.
        /// </summary>
        /// <param name="pluginId">The plugin to get the values for</param>
        /// <param name="loopCount">The loopCount to get the values for</param>
        /// <param name="length">The memory length</param>
        /// <param name="modulo">The memory modulo</param>
        /// <param name="offset">The memory offset</param>
        /// <param name="xyLink">Is x linked to y</param>
        public void GetPluginGlobalXMemoryUsage(
            int pluginId,
            int loopCount,
            out int length,
            out int modulo,
            out int offset,
            out bool xyLink)
        {
            if (!this.plugins.ContainsKey(pluginId))
            {
                throw new PluginException(string.Format("Invalid pluginId {0}, plugin does not exist.", pluginId));
            }

            PluginBundle bundle = this.bundles[this.plugins[pluginId].CodeId];

            int memBase = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.GlobalXMemLengthBase);
            int multiplier = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.GlobalXMemLengthLoopMultiplier);
            int shift = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.GlobalXMemLengthShiftRight);
            // Global memory has its own header words but uses the same formula as local memory.
            length = memBase + ((multiplier * loopCount) >> shift - 1);

            memBase = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.GlobalXMemModuloSizeBase);
            multiplier = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.GlobalXMemModuloSizeLoopMultiplier);
            shift = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.GlobalXMemModuloSizeShiftRight);
            modulo = memBase + ((multiplier * loopCount) >> shift - 1);

            memBase = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.GlobalXMemModuloOffsetBase);
            multiplier = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.GlobalXMemModuloOffsetLoopMultiplier);
            shift = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.GlobalXMemModuloOffsetShiftRight);
            offset = memBase + ((multiplier * loopCount) >> shift - 1);

            // Global regions use GlobalXYLink, which is separate from the local XYLink word.
            xyLink = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.GlobalXYLink) != 0;
        }

        /// <summary>
        /// Returns the global y memory usage of a plugin.
        /// </summary>
        /// <param name="pluginId">The plugin to get the values for</param>
        /// <param name="loopCount">The loopCount to get the values for</param>
        /// <param name="length">The memory length</param>
        /// <param name="modulo">The memory modulo</param>
        /// <param name="offset">The memory offset</param>
        /// <param name="xyLink">Is x linked to y</param>
        public void GetPluginGlobalYMemoryUsage(
            int pluginId,
            int loopCount,
            out int length,
            out int modulo,
            out int offset,
            out bool xyLink)
        {
            if (!this.plugins.ContainsKey(pluginId))
            {
                throw new PluginException(string.Format("Invalid pluginId {0}, plugin does not exist.", pluginId));
            }

            PluginBundle bundle = this.bundles[this.plugins[pluginId].CodeId];

            int memBase = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.GlobalYMemLengthBase);
            int multiplier = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.GlobalYMemLengthLoopMultiplier);
            int shift = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.GlobalYMemLengthShiftRight);
            length = memBase + ((multiplier * loopCount) >> shift - 1);
            
            memBase = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.GlobalYMemModuloSizeBase);
            multiplier = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.GlobalYMemModuloSizeLoopMultiplier);
            shift = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.GlobalYMemModuloSizeShiftRight);
            modulo = memBase + ((multiplier * loopCount) >> shift - 1);

            memBase = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.GlobalYMemModuloOffsetBase);
            multiplier = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.GlobalYMemModuloOffsetLoopMultiplier);
            shift = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.GlobalYMemModuloOffsetShiftRight);
            offset = memBase + ((multiplier * loopCount) >> shift - 1);

            // Shares GlobalXYLink with the global X query.
            xyLink = bundle.GetWordFromCodeBinary(PluginBundle.DspCodeHeader.GlobalXYLink) != 0;
        }

        /// <summary>
        /// Gets the max loop count for a plugin.
        /// </summary>
        /// <param name="pluginId">The plginId to get the max loop count for</param>
        public int GetPluginMaxLoopCount(int pluginId)
        {
            if (!this.plugins.ContainsKey(pluginId))
            {
                throw new PluginException(string.Format("Invalid pluginId {0}, plugin does not exist.", pluginId));
            }

            int codeId = this.plugins[pluginId].CodeId;
            
            // The maximum loop count is a bundle property, shared by all plugins in that bundle.
            return this.bundles[codeId].MaximumLoopCount;
        }
    }
}
