/*
 * Reads and writes a binary plugin bundle made of a header, a code section of 3-byte words, a DSP
 * table with its plugin data, a user table with its plugin data, and optional MFD table entries
 * followed by bitmaps. LoadXmlFile builds the bundle from an XML description and a code file, and
 * WriteBinaryFile lays those parts out in that order. LoadBinaryFile reads a written bundle back.
 * headerMemory, codeMemory, plugins and mfdGraphics are shared across these calls. WriteBinaryFile
 * uses the codeMemory and mfdGraphics that LoadXmlFile sets up, and InitKeilFormat rebuilds the
 * header layout before each read or write.
 */
using System;
using System.Xml.Linq;
using System.IO;
using System.Linq;

using System.Collections.Generic;

/// <summary>
/// Field kinds for the header layout. The header uses only BYTE and SHORT, which are read back into
/// byte and UInt16 values.
/// </summary>
public enum KeilType { BYTE=0, SHORT, LONG };

/// <summary>
/// Header fields are accessed by name, so the field order in InitKeilFormat is the on-disk header
/// layout.
/// </summary>
public class PluginBundle
{
    /// <summary>
    /// Word indices into the code section, which GetWordFromCodeBinary turns into byte offsets at 3
    /// bytes per word. For example, GlobalXYLink = 60 is read from bytes 180 to 182.
    /// </summary>
    public enum DspCodeHeader
    {
        HeaderVersion = 0,  // 1 Word
        MemUsageVersion = 1,            // 1 Word
        CodeId = 2,         // 1 Word
        CategoryId = 3,     // 1 Word
        VersionMajor = 4,   // 1 Word
        VersionMinor = 5,   // 1 Word
        VersionPatch = 6,   // 1 Word
        // free                 7-14    // 8 Words (space)
        MaximumLoopCount = 15,   // 1 Word

        // free = 16 // one word

		WorkloadBaseCycleCount = 17,  // 1 Word
		WorkloadLoopScaleValue = 18, // 1 Word
		// free                 = 19-22 // 4
		XMemLengthBase = 23,          // 1 Word
		XMemLengthLoopMultiplier = 24,// 1 Word
		XMemLengthShiftRight = 25,    // 1 Word
		XMemModuloSizeBase = 26,      // 1 Word
		XMemModuloSizeLoopMultiplier = 27,  // 1 Word
		XMemModuloSizeShiftRight = 28,      // 1 Word
		XMemModuloOffsetBase = 29,          // 1 Word
		XMemModuloOffsetLoopMultiplier = 30,// 1 Word
		XMemModuloOffsetShiftRight = 31,    // 1 Word
		YMemLengthBase = 32,          // 1 Word
		YMemLengthLoopMultiplier = 33,// 1 Word
		YMemLengthShiftRight = 34,    // 1 Word
		YMemModuloSizeBase = 35,      // 1 Word
		YMemModuloSizeLoopMultiplier = 36,  // 1 Word
		YMemModuloSizeShiftRight = 37,      // 1 Word
		YMemModuloOffsetBase = 38,          // 1 Word
		YMemModuloOffsetLoopMultiplier = 39,// 1 Word
		YMemModuloOffsetShiftRight = 40,    // 1 Word
		XYLink = 41,                  // 1 Word
		GlobalXMemLengthBase = 42,          // 1 Word
		GlobalXMemLengthLoopMultiplier = 43,// 1 Word
		GlobalXMemLengthShiftRight = 44,    // 1 Word
		GlobalXMemModuloSizeBase = 45,      // 1 Word
		GlobalXMemModuloSizeLoopMultiplier = 46,  // 1 Word
		GlobalXMemModuloSizeShiftRight = 47,      // 1 Word
		GlobalXMemModuloOffsetBase = 48,          // 1 Word
		GlobalXMemModuloOffsetLoopMultiplier = 49,// 1 Word
		GlobalXMemModuloOffsetShiftRight = 50,    // 1 Word
		GlobalYMemLengthBase = 51,          // 1 Word
		GlobalYMemLengthLoopMultiplier = 52,// 1 Word
		GlobalYMemLengthShiftRight = 53,    // 1 Word
		GlobalYMemModuloSizeBase = 54,      // 1 Word
		GlobalYMemModuloSizeLoopMultiplier = 55,  // 1 Word
		GlobalYMemModuloSizeShiftRight = 56,      // 1 Word
		GlobalYMemModuloOffsetBase = 57,          // 1 Word
		GlobalYMemModuloOffsetLoopMultiplier = 58,// 1 Word
		GlobalYMemModuloOffsetShiftRight = 59,    // 1 Word
		GlobalXYLink = 60,                        // 1 Word
    }


    /// <summary>
    /// LoadBinaryFile rejects a file whose first SHORT is not StartWord, or whose format version is
    /// greater than FormatVersion.
    /// </summary>
    private enum HeaderConstants
    {
        // Version of this interface definition.
        // Must be incremented whenever the header is changed.
        StartWord  =         0x6E42,
        FormatVersion = 0
    }

    /// <summary>
    /// Keyed by plugin id. The XML loader takes the id from the pluginId attribute, and the binary
    /// loader takes it from PluginDescription.PluginId. A duplicate id makes Dictionary.Add throw.
    /// </summary>
    public Dictionary<int, PluginDescription> plugins;
    public List<MfdGraphic> mfdGraphics;
    private string codeFileName;
    /// <summary>
    /// Recreated by InitKeilFormat, so any header values written earlier are dropped on each read
    /// or write.
    /// </summary>
    private KeilMemoryStream headerMemory;
    /// <summary>
    /// Holds the code as 3-byte words. It is filled by ReadCode or LoadBinaryFile and copied
    /// unchanged into the file by WriteBinaryFile.
    /// </summary>
    private MemoryStream codeMemory;

    // predefined plugin settings from code file
    public bool TasksByLooping { get; private set; }
    public int CodeId { get; private set; }
    /// <summary>
    /// Three entries, indexed 0 to 2 and filled from the VersionMajor, VersionMinor and
    /// VersionPatch words.
    /// </summary>
    public int[] CodeVersion { get; private set; }
    public int CategoryId { get; private set; }
    public int MaximumLoopCount { get; private set; }

    public int WorkloadBase { get; private set; }
    public int WorkloadLoopScale { get; private set; }

    public string BinaryFileName { get; private set; }

    /// <summary>
    /// Initialize PluginBundle.
    /// </summary>
    public PluginBundle()
    {
        // mfdGraphics is not created here and stays null until LoadXmlFile assigns it.
        plugins = new Dictionary<int, PluginDescription>();
        this.CodeVersion = new int[3];
        // Sets up the header layout so headerMemory is never null before the first load or write.
        InitKeilFormat();
    }

    /// <summary>
    /// Loads settings from a plugin XML file.
    /// Loads all plugin-, and the mfd grahics specification.
    /// </summary>
    /// <param name="filename">XML filename</param>
    /// <returns>'true' on success; otherwise 'false'.</returns>
    public bool LoadXmlFile(string filename)
    {
        // Failures are reported by exceptions, so any call that returns gives true.
        bool result = false;
        XDocument xdoc = new XDocument();
        try
        {
            // DTDs are ignored and no external resolver is used, so the XML cannot pull in outside
            // entities.
            System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings();
            settings.DtdProcessing = System.Xml.DtdProcessing.Ignore;
            settings.XmlResolver = null;
            using (System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(filename, settings))
            {
                xdoc = XDocument.Load(xmlReader);
            }
            // if relative path is given within XML, set path to XML file as working directory
            string xmlDir = Path.GetDirectoryName(filename);
            // Directory.SetCurrentDirectory changes the directory for the whole process, not only
            // for this loader. A bare file name yields an empty directory, which leaves the
            // current directory as it is.
            if (xmlDir.Length > 0)
                Directory.SetCurrentDirectory(xmlDir);
        }
        catch (System.Xml.XmlException e)
        {
            // Only XmlException is wrapped. A missing file or another I/O error passes through as
            // its own exception type.
            throw new PluginException("XML file format: " + e.Message);
        }


        if (xdoc.Element("pluginBundle") == null)
        {
            throw new PluginException("Missing 'pluginBundle' section in XML file.");
        }

        if (xdoc.Element("pluginBundle").Element("code") == null)
        {
            throw new PluginException("Missing 'code' section in XML file.");
        }

        XElement code = xdoc.Element("pluginBundle").Element("code");

        if (code.Attribute("file") == null)
        {
            throw new PluginException("Missing 'file' attribute of 'code' section in XML file.");
        }
        else if (code.Element("tasksByLooping") == null)
        {
            throw new PluginException("Missing 'tasksByLooping' element in 'code' section in XML file");
        }
        else
        {
            codeFileName = code.Attribute("file").Value;
        }

        // Any nonzero integer means true. Text that is not an integer makes int.Parse throw
        // FormatException.
        TasksByLooping = int.Parse(code.Element("tasksByLooping").Value) != 0;

        // load plugin section
        if (xdoc.Element("pluginBundle").Element("plugins") == null)
        {
            throw new PluginException("Missing 'plugins' section in XML file.");
        }
        // The code file name is resolved against the current directory set above, and the code
        // must load before the plugins because each PluginDescription receives CodeId.
        if (!File.Exists(codeFileName))
            throw new PluginException("Can't find code file '" + codeFileName + "'.");

        // load code
        ReadCode();

        // load plugins
        plugins = new Dictionary<int, PluginDescription>();
        // Replaces any plugins loaded earlier, so plugins from a previous load are not merged in.
        foreach (XElement pluginXML in xdoc.Element("pluginBundle").Element("plugins").Elements("plugin"))
        {
            // A missing pluginId attribute makes Attribute return null, and .Value then throws.
            int pluginId = int.Parse(pluginXML.Attribute("pluginId").Value);
            PluginDescription p = new PluginDescription(pluginXML, CodeId);
            plugins.Add(pluginId, p);
        }
        result = true;

        // load graphics
        mfdGraphics = new List<MfdGraphic>();
        // The mfdGraphics section is optional. Without it the list stays empty, and
        // WriteBinaryFile writes no MFD data and a zero table offset.
        if (xdoc.Element("pluginBundle").Element("mfdGraphics") != null)
        {
            foreach (XElement graphicXML in xdoc.Element("pluginBundle").Element("mfdGraphics").Elements("graphic"))
            {
                MfdGraphic mfdGraphic = new MfdGraphic(graphicXML);
                mfdGraphics.Add(mfdGraphic);
            }
        }


        return result;
    }

    /// <summary>
    /// Loads PluginBundle from a binary bundle file.
    /// </summary>
    /// <param name="filename">the binary file to load</param>
    /// <returns>'true' on success; otherwise 'false'.</returns>
    public bool LoadBinaryFile(string filename)
    {
        // A fresh header gives known field positions and a known total length, which the buffer
        // below is sized to.
        InitKeilFormat();

        // Only the header-sized prefix of the file is copied into headerMemory. The other sections
        // are read later by seeking the file to offsets stored in the header.
        byte[] fileContent = new byte[headerMemory.Length];

        // save file name
        BinaryFileName = filename;

        // load binary file
        using(FileStream file = File.Open(filename, FileMode.Open, FileAccess.Read))
        {
            // The header is read from the start of the freshly opened file stream.
            ByteArray.ReadFromStream(file, fileContent);
            headerMemory.Seek(0, SeekOrigin.Begin);
            headerMemory.Write(fileContent, 0, (int)headerMemory.Length);

            UInt16 startWord, formatVersion;
            headerMemory.Read("bundleStartWord", out startWord);
            headerMemory.Read("bundleFormatVersion", out formatVersion);

            // The start word is checked before the version or any offset is trusted.
            if (startWord != (UInt16)HeaderConstants.StartWord) // 2 bytes, used for bundle file identification
                throw new PluginException(string.Format("Missing valid bundle header, incorrect start word: {0}.", startWord));

            // Older or equal format versions are accepted, and newer ones are refused.
            if (formatVersion > (UInt16)HeaderConstants.FormatVersion)
                throw new PluginException(string.Format("Bundle file version {0} newer than current version {1}.", formatVersion, (UInt16)HeaderConstants.FormatVersion));

            UInt16 codeId;
            UInt16 brelPluginUserTableOffset, brelPluginDspTableOffset, pluginTableCount;

            byte tasksByLooping;
            headerMemory.Read("tasksByLooping", out tasksByLooping);
            TasksByLooping = tasksByLooping != 0;

            headerMemory.Read("codeId", out codeId);
            CodeId = codeId;

            headerMemory.Read("brelPluginUserTableOffset", out brelPluginUserTableOffset);
            headerMemory.Read("brelPluginDspTableOffset", out brelPluginDspTableOffset);
            headerMemory.Read("pluginTableCount", out pluginTableCount);

            // get plugin table entries (DSP + User tables)
            ReadPluginTables(file, brelPluginDspTableOffset, brelPluginUserTableOffset, pluginTableCount);

            // get code memory
            UInt16 brelCodeOffset, codeLen;

            // These offsets and lengths are UInt16, so the code section must lie within the first
            // 65535 bytes and can be at most 65535 bytes long.
            headerMemory.Read("brelCodeOffset", out brelCodeOffset);
            headerMemory.Read("codeLen", out codeLen);

            byte[] codeMemoryBuffer = new byte[codeLen];

            // Absolute seek, because brelCodeOffset counts from the start of the bundle file.
            file.Seek(brelCodeOffset, System.IO.SeekOrigin.Begin);
            ByteArray.ReadFromStream(file, codeMemoryBuffer);

            codeMemory = new MemoryStream(codeMemoryBuffer);

            // Version words are stored as major, minor, patch, as ReadCode fills them.
            this.CodeVersion[0] = GetWordFromCodeBinary(DspCodeHeader.VersionMajor);
            this.CodeVersion[1] = GetWordFromCodeBinary(DspCodeHeader.VersionMinor);
            this.CodeVersion[2] = GetWordFromCodeBinary(DspCodeHeader.VersionPatch);
            this.CategoryId = GetWordFromCodeBinary(DspCodeHeader.CategoryId);
            this.MaximumLoopCount = GetWordFromCodeBinary(DspCodeHeader.MaximumLoopCount);

            this.WorkloadBase = GetWordFromCodeBinary(DspCodeHeader.WorkloadBaseCycleCount);
            this.WorkloadLoopScale = GetWordFromCodeBinary(DspCodeHeader.WorkloadLoopScaleValue);

            // Discards the values read from the header. The loaded data stays in the properties,
            // plugins and codeMemory.
            InitKeilFormat();
        }

        return true;
    }

    /// <summary>
    /// Reads the 3-byte word at index offset × 3 of codeMemory, decodes it with
    /// Motorola.FromMotorola24, and sign-extends bit 23, so results range from -8388608 to 8388607.
    /// </summary>
    public int GetWordFromCodeBinary(DspCodeHeader offset)
    {
        byte[] buffer = new byte[3];

        codeMemory.Seek((int)offset * 3, SeekOrigin.Begin);
        codeMemory.Read(buffer, 0, 3);

        int value = Motorola.FromMotorola24(buffer);
        // Worked values: 0xFFFFFF gives (0 × -1) - 1 = -1, and 0x800000 gives (0x7FFFFF × -1) - 1
        // = -8388608.
        if ((value & 0x800000) != 0) // if sign bit is set
        {
            value = ((~value & 0xFFFFFF) * (-1)) - 1; // convert to negative word value
        }

        return value;
    }

    /// <summary>
    /// Write memory streams into a file
    /// </summary>
    /// <param name="filename">Name of output file (absolute or relative path).</param>
    public void WriteBinaryFile(string filename)
    {
        // re-initialize
        InitKeilFormat();

        // Header values are collected by name first and written out in one piece at the end.
        headerMemory.Write("bundleStartWord", (int)HeaderConstants.StartWord);
        headerMemory.Write("bundleFormatVersion", (int)HeaderConstants.FormatVersion);

        // The code offset equals the header length, so the code section starts right after the
        // header in the file written below.
        headerMemory.Write("brelCodeOffset", (int)headerMemory.Length);
        headerMemory.Write("tasksByLooping", TasksByLooping ? 1 : 0);
        headerMemory.Write("codeId", this.CodeId);
        headerMemory.Write("codeLen", (int)codeMemory.Length);

        // The tables are written with Count + 1 entries, but only Count is stored, and readers
        // stop at that count instead of at the zero terminator.
        headerMemory.Write("pluginTableCount", plugins.Count());

        int[] brelPluginDspTable, brelPluginUserTable;

        //both lists are of equal size
        int plugins_DspSectionOffset = (plugins.Count + 1) * 2;
        // Each table holds Count + 1 two-byte entries, so the first plugin's data starts right
        // after the table. For example, with two plugins whose DSP streams are 10 and 14 bytes,
        // the table takes 6 bytes, the entries are 6 and 16, and the final value is 30.
        int plugins_UserSectionOffset = (plugins.Count + 1) * 2;

        brelPluginDspTable = new int[plugins.Count + 1];
        brelPluginUserTable = new int[plugins.Count + 1];

        // After this loop both offsets hold their whole section length, table included, and later
        // header fields depend on that.
        int i = 0;
        foreach (PluginDescription p in plugins.Values)
        {
            p.GenerateDspPluginMemoryStream();
            p.GenerateUserPluginMemoryStream();

            brelPluginDspTable[i] = plugins_DspSectionOffset;
            brelPluginUserTable[i++] = plugins_UserSectionOffset;

            plugins_DspSectionOffset += (int)p.dspPluginMemory.Length;
            plugins_UserSectionOffset += (int)p.userPluginMemory.Length;
        }
        // Offsets are relative to each table start, so a real entry is never 0 and 0 can end the
        // list.
        brelPluginDspTable[i] = 0; // end of list
        brelPluginUserTable[i] = 0;

        // MFD section size
        int mfdContentSize = 0;

        // generate MFD table
        if (mfdGraphics.Count > 0)
            mfdGraphics.Sort();
        // File order follows list order, so the list is sorted before any offsets are computed.
        // The table entries must exist before their bitmap offsets can be patched below.
        foreach (MfdGraphic m in mfdGraphics)
        {
            m.GenerateTableEntryMemoryStream();
            mfdContentSize += (int)m.mfdTableEntry.Length;
        }

        // overwrite placeholders for bitmap data offsets
        foreach (MfdGraphic m in mfdGraphics)
        {
            // Bitmap offsets count from the MFD section start, past all table entries. For
            // example, two 8-byte entries with bitmaps of 100 and 50 bytes give offsets 16 and 116
            // and a section length of 166.
            m.SetBitmapMemoryOffset(mfdContentSize);
            mfdContentSize += (int)m.bitmapData.Length;
        }

        // The DSP table follows the header and code directly. This matches the write order below.
        headerMemory.Write("brelPluginDspTableOffset", (int)(headerMemory.Length + codeMemory.Length));
        // The user table follows the whole DSP section, which is its table plus all DSP plugin
        // data.
        headerMemory.Write("brelPluginUserTableOffset", (int)(headerMemory.Length + codeMemory.Length + plugins_DspSectionOffset));

        headerMemory.Write("dspSectionLength", plugins_DspSectionOffset);
        headerMemory.Write("userSectionLength", plugins_UserSectionOffset);

        // MFD count and size
        headerMemory.Write("mfdTableCount", mfdGraphics.Count());
        headerMemory.Write("mfdSectionLength", mfdContentSize);

        // A zero offset is stored when there are no graphics, since no MFD data is written.
        if (mfdGraphics.Count() == 0)
        {
            headerMemory.Write("brelMfdTableOffset", 0);
        }
        else
        {
            headerMemory.Write("brelMfdTableOffset", (int)(headerMemory.Length + codeMemory.Length + plugins_DspSectionOffset + plugins_UserSectionOffset));
        }

        // fill file with memory streams
        using (FileStream file = File.Open(filename, FileMode.Create, FileAccess.Write))
        {
            // The write order below must match the offsets stored in the header: header, code, DSP
            // table and data, user table and data, then MFD entries and bitmaps. Both plugin loops
            // enumerate the same unchanged dictionary, so they keep the order used to build the
            // tables.
            headerMemory.Seek(0, SeekOrigin.Begin);
            headerMemory.WriteTo(file);

            codeMemory.Seek(0, SeekOrigin.Begin);
            codeMemory.WriteTo(file);

            // Each table is written just before the plugin data it indexes.
            WriteTableToFile(file, brelPluginDspTable);

            foreach (PluginDescription p in plugins.Values)
            {
                p.dspPluginMemory.Seek(0, SeekOrigin.Begin);
                p.dspPluginMemory.WriteTo(file);
            }

            WriteTableToFile(file, brelPluginUserTable);

            foreach (PluginDescription p in plugins.Values)
            {
                p.userPluginMemory.Seek(0, SeekOrigin.Begin);
                p.userPluginMemory.WriteTo(file);
            }

            // The table entries are written ahead of all bitmaps, because the bitmap offsets
            // patched above assume that layout.
            if (mfdGraphics.Count() > 0)
            {
                // write MFD table entries
                foreach (MfdGraphic m in mfdGraphics)
                {
                    m.mfdTableEntry.Seek(0, SeekOrigin.Begin);
                    m.mfdTableEntry.WriteTo(file);
                }

                // write bitmap data
                foreach (MfdGraphic m in mfdGraphics)
                {
                    m.bitmapData.Seek(0, SeekOrigin.Begin);
                    m.bitmapData.WriteTo(file);
                }
            }
        }
    }

    public int PluginCount()
    {
        return plugins.Count;
    }

    /// <summary>
    /// Reads plugin code file. Updates CodeId and CodeVersion.
    /// </summary>
    private void ReadCode()
    {
        // Only the P-memory stream of the code file is used. An empty result counts as an invalid
        // file.
        LodFile codeFile = new LodFile(codeFileName);
        
        int codeStart, codeLength;
        codeMemory = codeFile.GetPMemoryStream(out codeStart, out codeLength, true);

        if (codeMemory.Length == 0)
        {
            throw new PluginException("Format of plugin code file '" + codeFileName + " is invalid.");
        }

        // Word 2 of the code, bytes 6 to 8, gives the id that identifies the code and is passed to
        // every PluginDescription.
        this.CodeId = GetWordFromCodeBinary(PluginBundle.DspCodeHeader.CodeId);

        // Index 0 receives the major word and index 2 the patch word, as in LoadBinaryFile.
        this.CodeVersion[0] = GetWordFromCodeBinary(PluginBundle.DspCodeHeader.VersionMajor);
        this.CodeVersion[1] = GetWordFromCodeBinary(PluginBundle.DspCodeHeader.VersionMinor);
        this.CodeVersion[2] = GetWordFromCodeBinary(PluginBundle.DspCodeHeader.VersionPatch);

        // CategoryId, WorkloadBase and WorkloadLoopScale are not read here. They are set only by
        // LoadBinaryFile.
        this.MaximumLoopCount = GetWordFromCodeBinary(PluginBundle.DspCodeHeader.MaximumLoopCount);
    }

    /// <summary>
    /// Reads plugin description tables.
    /// </summary>
    /// <param name="reader">
    /// The bundle file.
    /// </param>
    /// <param name="dspTableOffset">
    /// The offset of the DSP table in the bundle file.
    /// </param>
    /// <param name="userTableOffset">
    /// The offset of the C166 table in the bundle file.
    /// </param>
    /// <param name="count">
    /// Number of entries in the plugin description tables.
    /// </param>
    private void ReadPluginTables(FileStream reader, int dspTableOffset, int userTableOffset, int count)
    {
        // Entries are 2 bytes and decoded with BitConverter, the same byte order WriteTableToFile
        // uses, so a bundle reads back on a machine with the same endianness.
        byte[] buffer = new byte[2];
        plugins = new Dictionary<int, PluginDescription>();
        for (int i=0; i<count; ++i)
        {
            // Reads exactly count entries from each table, so the zero terminator is never read.
            reader.Seek(dspTableOffset + i * 2, SeekOrigin.Begin);
            ByteArray.ReadFromStream(reader, buffer);
            int pluginDspOffset = BitConverter.ToUInt16(buffer, 0);

            reader.Seek(userTableOffset + i * 2, SeekOrigin.Begin);
            ByteArray.ReadFromStream(reader, buffer);
            int userOffset = BitConverter.ToUInt16(buffer, 0);

            // Entry values are relative to their table, so each table's absolute offset is passed
            // along for PluginDescription to resolve them.
            PluginDescription p = new PluginDescription(reader, this.CodeId, dspTableOffset, pluginDspOffset, userTableOffset, userOffset);
            plugins.Add(p.PluginId, p);
        }
    }

    private void WriteTableToFile(FileStream file, int[] table)
    {
        byte[] buffer;
        foreach (int t in table)
        {
            // Values are cast to UInt16, so an offset above 65535 keeps only its low 16 bits.
            buffer = BitConverter.GetBytes((UInt16)t);
            file.Write(buffer, 0, 2);
        }
    }

    /// <summary>
    /// Field order is the binary header layout. Adding, removing or reordering fields changes every
    /// offset and breaks existing bundle files.
    /// </summary>
    private void InitKeilFormat()
    {
        headerMemory = new KeilMemoryStream();

        headerMemory.AddField("bundleStartWord", KeilType.SHORT);
        headerMemory.AddField("bundleFormatVersion", KeilType.SHORT);
        headerMemory.AddField("codeId", KeilType.SHORT);
        
        headerMemory.AddField("brelCodeOffset", KeilType.SHORT);
        headerMemory.AddField("codeLen", KeilType.SHORT);

        // The SHORT after this one-byte field starts at the next even offset, so the header is 28
        // bytes long.
        headerMemory.AddField("tasksByLooping", KeilType.BYTE);

        // This user table offset field is declared before the DSP one, although the DSP table
        // comes first in the file.
        headerMemory.AddField("brelPluginUserTableOffset", KeilType.SHORT);
        headerMemory.AddField("brelPluginDspTableOffset", KeilType.SHORT);

        headerMemory.AddField("pluginTableCount", KeilType.SHORT);

        headerMemory.AddField("dspSectionLength", KeilType.SHORT);
        headerMemory.AddField("userSectionLength", KeilType.SHORT);

        headerMemory.AddField("brelMfdTableOffset", KeilType.SHORT);
        headerMemory.AddField("mfdTableCount", KeilType.SHORT);
        headerMemory.AddField("mfdSectionLength", KeilType.SHORT);
    }
}
