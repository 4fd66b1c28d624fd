using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

/// <summary>Capabilities of a plugin.</summary>
class PluginCapabilities
{
    /// <summary>Defines Stereo Mode constants.</summary>
    public enum StereoMode
    {
        /// <summary>
        /// Values match ChannelModeMono, ChannelModeMonoMulti and ChannelModeStereo in
        /// PluginDescription.Constants (1, 2 and 3).
        /// </summary>
        MONO_ONLY = 1,
        DUAL_MONO_CAPABLE = 2,
        STEREO_ONLY = 3,
    }

    private int allocationAlgorithmId;
    private StereoMode stereoMode;
}

/// <summary>Describes a plugin.</summary>
public class PluginDescription
{
    /// <summary>
    /// The two start words mark the beginning of each descriptor image. The bundle constructor
    /// checks them when it reads the images back.
    /// </summary>
    private enum Constants
    {
        PluginMaxNameLen = 8,
        PluginMaxLongNameLen = 40,
        PluginUserDescriptionStartWord = 0x6455,
        PluginDspDescriptionStartWord = 0x6450,

        /// <summary>
        /// These values go into the one-byte channelMode field of the user image. 0, the
        /// constructor default, means no mode was given.
        /// </summary>
        ChannelModeMono = 1,
        ChannelModeMonoMulti = 2,
        ChannelModeStereo = 3,
    };

    private int hiddenParameterIndex;

    private List<PluginRouting> inputRouting;

    private List<PluginRouting> outputRouting;

    private PluginCapabilities capabilities;

    private List<DspParameter> dspParameters;
    private List<UserParameter> userParameters;

    public KeilMemoryStream userPluginMemory;

    public KeilMemoryStream dspPluginMemory;

    private List<DspParameter> dspReadParameters;
    private List<UserReadParameter> userReadParameters;
    public int PluginId { get; private set; }

    public int PluginVersion { get; private set; }

    public int CodeId { get; private set; }

    public int LoopsPerTask { get; private set; }

    public int ChannelMode { get; private set; }

    public string Name { get; private set; }

    public string LongName { get; private set; }

    /// <summary>Constructor.</summary>
    public PluginDescription()
    {
        capabilities = new PluginCapabilities();
        dspParameters = new List<DspParameter>();
        userParameters = new List<UserParameter>();
        dspReadParameters = new List<DspParameter>();
        userReadParameters = new List<UserReadParameter>();
        inputRouting = new List<PluginRouting>();
        outputRouting = new List<PluginRouting>();
        // Placeholder only. The XML constructor replaces it through FindMaximumParameterId before
        // any hidden id is handed out.
        hiddenParameterIndex = 1000;
        LoopsPerTask = 1;
        ChannelMode = 0;

        // Each image starts as a header-only stream. The Generate methods append behind it, so
        // they expect to find the header and nothing else.
        InitDspPluginKeilFormat();
        InitUserPluginKeilFormat();
    }

    /// <summary>Initialize the dsp plugin MemoryStream and Read add fields with
    ///  Keil compatible byte representation.</summary>
    private void InitDspPluginKeilFormat()
    {
        // Field order is the byte layout of the DSP header. The pddrel fields hold offsets counted
        // from the start of this image, and the header length is the first such offset. Adding or
        // resizing a field therefore moves all data behind it.
        dspPluginMemory = new KeilMemoryStream();
        dspPluginMemory.AddField("pluginStartWord", KeilType.SHORT);
        dspPluginMemory.AddField("pluginId", KeilType.SHORT);
        dspPluginMemory.AddField("pluginVersion", KeilType.SHORT);
        dspPluginMemory.AddField("codeId", KeilType.SHORT);
        dspPluginMemory.AddField("loopsPerTask", KeilType.SHORT);
        dspPluginMemory.AddField("pddrelRoutingStartIn", KeilType.SHORT);
        dspPluginMemory.AddField("routingCountIn", KeilType.SHORT);
        dspPluginMemory.AddField("pddrelRoutingStartOut", KeilType.SHORT);
        dspPluginMemory.AddField("routingCountOut", KeilType.SHORT);
        dspPluginMemory.AddField("pddrelParameterStart", KeilType.SHORT);
        dspPluginMemory.AddField("parameterCount", KeilType.SHORT);
        dspPluginMemory.AddField("pddrelReadParameterStart", KeilType.SHORT);
        dspPluginMemory.AddField("readParameterCount", KeilType.SHORT);
    }

    /// <summary>Initialize the user plugin MemoryStream and Read add fields with Keil
    /// compatible byte representation.</summary>
    private void InitUserPluginKeilFormat()
    {
        userPluginMemory = new KeilMemoryStream();
        userPluginMemory.AddField("startWord", KeilType.SHORT);
        userPluginMemory.AddField("pluginId", KeilType.SHORT);
        userPluginMemory.AddField("pluginVersion", KeilType.SHORT);
        // Name and longName are fixed-size byte fields of 8 and 40. The XML constructor rejects
        // longer text rather than truncating it.
        userPluginMemory.AddField("name", KeilType.BYTE, 
                                  (int)Constants.PluginMaxNameLen);
        userPluginMemory.AddField("longName", KeilType.BYTE, 
                                  (int)Constants.PluginMaxLongNameLen);
        userPluginMemory.AddField("channelMode", KeilType.BYTE);
        userPluginMemory.AddField("parameterCount", KeilType.SHORT);
        userPluginMemory.AddField("pudrelParameterStart", KeilType.SHORT);
        userPluginMemory.AddField("readParameterCount", KeilType.SHORT);
        userPluginMemory.AddField("pudrelReadParameterStart", KeilType.SHORT);
    }

    /// <summary>Constructor.</summary>
    ///
    /// <remarks>This version of the constructor expects a reader stream, pointing to the
    ///  beginning of the bundle file, that will be positioned at the location
    ///  of the dsp plugin entry an user plugin entry inside the plugin index
    ///  table.</remarks>
    public PluginDescription(FileStream reader, int codeId, int dspTableOffset, 
                             int dspDescriptionTableRelativeOffset, 
                             int userTableOffset, 
                             int userDescriptionTableRelativeOffset) : this()
    {
        byte[] data;

        CodeId = codeId;

        try
        {
            // A relative offset of 0 cannot point at a descriptor, so it is treated as an empty
            // table entry for either image.
            if(dspDescriptionTableRelativeOffset == 0 || 
               userDescriptionTableRelativeOffset == 0)
            {
                throw new PluginException("Bad plugin table entry in bundle.");
            }

            // Only the fixed header is read. Routing and parameter data behind it are not loaded.
            data = new byte[(int)dspPluginMemory.Length];

            // read in dsp plugin
            reader.Seek(dspTableOffset + dspDescriptionTableRelativeOffset, 
                        SeekOrigin.Begin);
            ByteArray.ReadFromStream(reader, data);
            // The raw bytes are loaded into the header stream so the named fields can be decoded
            // from them.
            dspPluginMemory.Write(data, 0, (int)dspPluginMemory.Length);
            ushort wordField;
            dspPluginMemory.Read("pluginStartWord", out wordField);
            if(wordField != (int)Constants.PluginDspDescriptionStartWord)
            {
                throw new PluginException(string.Format("Invalid dsp plugin description, invalid start word {0}.", wordField));
            }

            // PluginId and LoopsPerTask come from the DSP image; version, channel mode and names
            // come from the user image.
            dspPluginMemory.Read("pluginId", out wordField);
            PluginId = wordField;
            dspPluginMemory.Read("loopsPerTask", out wordField);
            LoopsPerTask = wordField;

            // read in user plugin
            data = new byte[(int)userPluginMemory.Length];

            reader.Seek(userTableOffset + userDescriptionTableRelativeOffset, 
                        SeekOrigin.Begin);
            ByteArray.ReadFromStream(reader, data);
            userPluginMemory.Write(data, 0, (int)userPluginMemory.Length);
            userPluginMemory.Read("startWord", out wordField);
            if(wordField != (int)Constants.PluginUserDescriptionStartWord)
            {
                throw new PluginException(string.Format("Invalid user plugin description, invalid start word {0}.", wordField));
            }
            userPluginMemory.Read("pluginVersion", out wordField);
            PluginVersion = wordField;
            byte byteField;
            userPluginMemory.Read("channelMode", out byteField);
            ChannelMode = byteField;
            string stringField;
            userPluginMemory.Read("name", out stringField);
            Name = stringField;
            userPluginMemory.Read("longName", out stringField);
            LongName = stringField;
        }
        catch(IOException e)
        {
            // Only I/O errors are wrapped. A PluginException from the checks above passes through
            // unchanged.
            throw new PluginException("Bundle file read error: " + e.Message);
        }
        finally
        {
            // Runs on success and on failure, dropping the loaded header bytes so both images are
            // back to empty headers. The values read survive only in the properties.
            InitDspPluginKeilFormat();
            InitUserPluginKeilFormat();
        }
    }

    /// <summary>Constructor.</summary>
    ///
    /// <remarks>This version of the constructor expects an XML description of the
    ///  plugin.</remarks>
    ///  
    /// <param name='plugin'>A reference to the plugin XML description.</param>
    /// <param name='codeId'>The code id value of the code module if plugin belongs to
    ///  it, or 0xFFFF if plugin belong to the "common" common plugins group.</param>
	public PluginDescription(XElement plugin, int codeId) : this()
	{
        // 0xFFFF means the plugin belongs to the common group rather than to a code module.
        CodeId = codeId;

        // pluginId is the only mandatory attribute. Without it nothing else is parsed.
        if(plugin.Attribute("pluginId") != null)
        {
            XElement el;
            try
            {
                PluginId = int.Parse(plugin.Attribute("pluginId").Value);

                el = plugin.Elements("pluginVersion").FirstOrDefault();
                if(el != null)
                    PluginVersion = int.Parse(el.Value);

                el = plugin.Elements("name").FirstOrDefault();
                if(el != null)
                {
                    Name = el.Value;

                    // The limit is inclusive: an 8-character name passes and 9 characters throw.
                    // The PluginException thrown here is caught below and rewrapped with the
                    // generic XML-field prefix.
                    if(Name.Length > (int)Constants.PluginMaxNameLen)
                    {
                        throw new PluginException(string.Format("'name' field of PluginId {0} longer than {1} characters, would be truncated: '{2}'", PluginId, (int)Constants.PluginMaxNameLen, Name)); 
                    }
                }
                else
                {
                    throw new PluginException(string.Format("'name' field missing for PluginId {0}", PluginId)); 
                }

                el = plugin.Elements("longName").FirstOrDefault();
                if(el != null)
                {
                    LongName = el.Value;

                    if(LongName.Length >
                       (int)Constants.PluginMaxLongNameLen)
                    {
                        throw new PluginException(string.Format("'longName' field of PluginId {0} longer than {1} characters, would be truncated: '{2}'", PluginId, (int)Constants.PluginMaxLongNameLen, LongName)); 
                    }
                }

                // Absent elements keep the defaults: PluginVersion 0, LoopsPerTask 1, ChannelMode
                // 0 and LongName null.
                el = plugin.Elements("loopsPerTask").FirstOrDefault();
                if(el != null)
                    LoopsPerTask = int.Parse(el.Value);

                el = plugin.Elements("channelMode").FirstOrDefault();
                if(el != null)
                {
                    string channelMode = el.Value;

                    // The match is case-insensitive, so "Mono" and "mono" both map to
                    // ChannelModeMono.
                    switch(channelMode.ToUpper())
                    {
                        case "MONO":
                            ChannelMode = (int)Constants.ChannelModeMono;
                            break;
                        
                        case "STEREO":
                            ChannelMode = (int)Constants.ChannelModeStereo;
                            break;

                        case "MONOMULTI":
                            ChannelMode = (int)Constants.ChannelModeMonoMulti;
                            break;

                        default:
                        {
                            throw new PluginException(string.Format("Unknown channelMode {0}.", channelMode));
                        }
                    }
                }
            }
            catch(Exception e)
            {
                throw new PluginException("Invalid plugin description field in XML. " + e.Message);
            }

            // The parameter Id's are defined in the XML. However some parameter
            // don't have an associated a label and therefor must not be shown in the user
            // interface. The index of these hidden parameter won't appear in
            // the XML and needs to be tracked by the PluginDescription class
            // Find maximum id number and start with a number above
            // that as start for hidden parameter indexes.
            FindMaximumParameterId(plugin);

            // This must follow FindMaximumParameterId, since parameters without an id take
            // hiddenParameterIndex in document order. Example: ids 3 and 7 plus one param without
            // an id give that param id 8. A parameters element is required here and in
            // FindMaximumParameterId.
            foreach(XElement p in plugin.Element("parameters").
                                     Elements("param"))
            {
                if(p.Attribute("file") == null)
                {
                    throw new PluginException("Missing parameter 'file' attribute for pluginId " + PluginId + " in XML file.");
                }
                string fileName = p.Attribute("file").Value;

                int parameterId;
                if(p.Attribute("id") == null)
                {
                    parameterId = hiddenParameterIndex++;
                }
                else
                {
                    parameterId = int.Parse(p.Attribute("id").Value);
                }

                ProcessParametersFile(fileName, parameterId);
            }

            // process readParameters
            el = plugin.Elements("readParameters").FirstOrDefault();
            if(el != null)
            {
                foreach(XElement p in plugin.Element("readParameters").
                                         Elements("param"))
                {
                    if(p.Attribute("file") == null)
                    {
                        throw new PluginException("Missing readParameter 'file' attribute for pluginId " + PluginId + " in XML file.");
                    }
                    string fileName = p.Attribute("file").Value;

                    // Read parameters always need an id attribute. There is no hidden-index
                    // fallback as there is for normal parameters.
                    int parameterId = int.Parse(p.Attribute("id").Value);

                    ProcessReadParametersFile(fileName, parameterId);
                }
            }

            // process routing
            el = plugin.Elements("routing").FirstOrDefault();
            if(el != null)
            {
                if(el.Attribute("file") == null)
                {
                    throw new PluginException("Missing routing 'file' attribute for pluginId " + PluginId + " in XML file.");
                }
                string fileName = el.Attribute("file").Value;

                // Any error from the routing file, including a PluginException, is rewrapped with
                // the file name.
                try
                {
                    ProcessRoutingFile(fileName);
                }
                catch(Exception e)
                {
                    throw new PluginException("Error in routing file '" + 
                                              fileName + "': " + e.Message);
                }
            }
        }
        else
        {
            throw new PluginException("Missing pluginId in XML file");
        }
	}

    /// <summary>Find out the maximum Id of a parameter.</summary>
    /// 
    /// <remarks>The parameter Id's are defined in the XML. However some parameter
    /// don't have an associated a label and therefor must not be shown in the user
    /// interface. The index of these hidden parameter won't appear in
    /// the XML and needs to be tracked by the PluginDescription class.
    /// This function calculates the maximum id number of the currently 
    /// defined parameters and start with a number above that as start for 
    /// hidden parameter indexes.</remarks>
    ///
    /// <param name='plugin'>A reference to the plugin XML description.</param>
    private void FindMaximumParameterId(XElement plugin)
    {
        // Starting at -1 makes the first hidden index 0 when no parameter has an id. Only param
        // elements under parameters are considered.
        int initialParamId = -1;
        foreach(XElement p in plugin.Element("parameters").
                              Elements("param"))
        {
            if(p.Attribute("id") != null)
            {
                int id = int.Parse(p.Attribute("id").Value);
                if(id > initialParamId)
                    initialParamId = id;
            }
        }
        hiddenParameterIndex = initialParamId + 1;
    }

    /// <summary>Generate the Dsp Plugin MemoryStream.</summary>
    /// 
    /// <remarks>The Dsp Plugin consists of a struct that points to two additional 
    /// structs with Routing data, two structs with Parameters and two arrays 
    /// with parameter values.</remarks>
    public void GenerateDspPluginMemoryStream()
    {
        // Named writes fill header fields, and the data sections below are appended at the stream
        // end. The resulting layout is: header, input routes, output routes, parameter structs,
        // parameter value arrays, read parameter structs, read parameter value arrays.
        dspPluginMemory.Write("pluginStartWord", (int)Constants.PluginDspDescriptionStartWord);
        dspPluginMemory.Write("pluginId", PluginId);
        dspPluginMemory.Write("pluginVersion", PluginVersion);
        dspPluginMemory.Write("codeId", CodeId);
        dspPluginMemory.Write("loopsPerTask", LoopsPerTask);

        // pddrelRoutingStart points to beginning of in-channel routing data
        // offset is begin of routing data
        int offset = (int)dspPluginMemory.Length;
        // The header length is the first relative offset, so input routing starts right after the
        // header.
        dspPluginMemory.Write("pddrelRoutingStartIn", offset);
        dspPluginMemory.Write("routingCountIn", inputRouting.Count);

        // Named header writes move the position, so seek to the end before appending; the same
        // applies to the later seeks.
        dspPluginMemory.Seek(0, SeekOrigin.End);

        // Sorting before writing fixes the order in the image. Each block is located by its start
        // offset together with its count field.
        inputRouting.Sort();

        foreach(PluginRouting pr in inputRouting)
        {
            KeilMemoryStream routeKeilStream = pr.GetKeilMemory();
            // offset is advanced past each route so it ends at the first output route. Example: a
            // 26-byte header and two input routes of 6 bytes each give pddrelRoutingStartOut 38.
            offset += (int)routeKeilStream.Length;
            routeKeilStream.WriteTo(dspPluginMemory);
        }

        // pddrelRoutingStart points to beginning of out-channel routing data
        // offset is end of in-channel routing data and the begin of the out-channel data
        dspPluginMemory.Write("pddrelRoutingStartOut", offset);
        dspPluginMemory.Write("routingCountOut", outputRouting.Count);

        dspPluginMemory.Seek(0, SeekOrigin.End);

        outputRouting.Sort();

        foreach(PluginRouting pr in outputRouting)
        {
            KeilMemoryStream routeKeilStream = pr.GetKeilMemory();
            offset += (int)routeKeilStream.Length;
            routeKeilStream.WriteTo(dspPluginMemory);
        }

        // pddrelParameterStart points to beginning of parameter data
        // offset is end of in-channel and out-channel routing data and the 
        // begin of the parameter definitions
        dspPluginMemory.Write("pddrelParameterStart", offset);
        dspPluginMemory.Write("parameterCount", dspParameters.Count);

        // Sort before the size passes, because the value-array offsets and the final write order
        // must match.
        dspParameters.Sort();

        // The first pass only sums struct sizes, so the value arrays start after the last
        // parameter struct instead of being interleaved with the structs.
        foreach(DspParameter p in dspParameters)
        {
            KeilMemoryStream paramKeilStream = p.GenerateParameterMemoryStream();
            offset += (int)paramKeilStream.Length;
        }

        // The second pass hands each parameter the absolute offset where its value array will
        // land. A null stream means no array and no space taken.
        foreach(DspParameter p in dspParameters)
        {
            KeilMemoryStream paramKeilStream = p.GenerateValueArrayMemoryStream(offset);
            if(paramKeilStream != null)
                offset += (int)paramKeilStream.Length;
        }

        // only if we have read parameters
        if(dspReadParameters.Count > 0)
        {
            // Read parameter structs start right after the last parameter value array.
            dspPluginMemory.Write("pddrelReadParameterStart", offset);
            dspPluginMemory.Write("readParameterCount", dspReadParameters.Count);

            dspReadParameters.Sort();

            foreach(DspParameter p in dspReadParameters)
            {
                KeilMemoryStream paramKeilStream = p.GenerateParameterMemoryStream();
                offset += (int)paramKeilStream.Length;
            }

            foreach(DspParameter p in dspReadParameters)
            {
                KeilMemoryStream paramKeilStream = p.GenerateValueArrayMemoryStream(offset);
                if(paramKeilStream != null)
                    offset += (int)paramKeilStream.Length;
            }
        }
        else
        {
            // Zero offset and zero count mark an absent read-parameter block.
            dspPluginMemory.Write("pddrelReadParameterStart", 0);
            dspPluginMemory.Write("readParameterCount", 0);
        }

        dspPluginMemory.Seek(0, SeekOrigin.End);

        // The Get calls return the streams built by the Generate calls above. The write order here
        // has to match the order in which the offsets were summed.
        foreach(DspParameter p in dspParameters)
        {
            KeilMemoryStream paramKeilStream = p.GetParameterMemoryStream();
            paramKeilStream.WriteTo(dspPluginMemory);
        }

        foreach(DspParameter p in dspParameters)
        {
            KeilMemoryStream paramKeilStream = p.GetValueArrayMemoryStream();
            if(paramKeilStream != null)
                paramKeilStream.WriteTo(dspPluginMemory);
        }

        foreach(DspParameter p in dspReadParameters)
        {
            KeilMemoryStream paramKeilStream = p.GetParameterMemoryStream();
            paramKeilStream.WriteTo(dspPluginMemory);
        }

        foreach(DspParameter p in dspReadParameters)
        {
            KeilMemoryStream paramKeilStream = p.GetValueArrayMemoryStream();
            if(paramKeilStream != null)
                paramKeilStream.WriteTo(dspPluginMemory);
        }
    }

    /// <summary>Generate the user plugin MemoryStream.</summary>
    /// 
    /// <remarks>The User Plugin consists of a struct that points to two additional 
    /// structs with Parameters and two arrays with parameter values.</remarks> 
    public void GenerateUserPluginMemoryStream()
    {
        try
        {
            userPluginMemory.Write("startWord", (int)Constants.PluginUserDescriptionStartWord);
            userPluginMemory.Write("pluginId", PluginId);
            userPluginMemory.Write("pluginVersion", PluginVersion);
            userPluginMemory.Write("name", Name);
            userPluginMemory.Write("longName", LongName);
            userPluginMemory.Write("channelMode", ChannelMode);
        }
        catch(Exception e)
        {
            // Failures writing the header fields above are reported as a plugin description error.
            throw new PluginException("Plugin xml description error: " + 
                                      e.Message);
        }

        // As in the DSP image, the header length is the first relative offset. User parameter
        // structs follow the header directly, with no routing block.
        int offset = (int)userPluginMemory.Length;
        userPluginMemory.Write("pudrelParameterStart", offset);
        userPluginMemory.Write("parameterCount", userParameters.Count);

        // Same two-pass scheme as the DSP image: all structs first, then value arrays at the
        // offsets computed here.
        userParameters.Sort();

        foreach(UserParameter p in userParameters)
        {
            KeilMemoryStream paramKeilStream = p.GenerateParameterMemoryStream();
            offset += (int)paramKeilStream.Length;
        }

        foreach(UserParameter p in userParameters)
        {
            System.IO.MemoryStream paramKeilStream = p.GenerateParameterValueMemoryStream(offset);
            if(paramKeilStream != null)
                offset += (int)paramKeilStream.Length;
        }

        // only if we have read parameters
        if(userReadParameters.Count > 0)
        {
            userPluginMemory.Write("pudrelReadParameterStart", offset);
            userPluginMemory.Write("readParameterCount", userReadParameters.Count);

            userReadParameters.Sort();

            foreach(UserReadParameter p in userReadParameters)
            {
                KeilMemoryStream paramKeilStream = p.GenerateParameterMemoryStream();
                offset += (int)paramKeilStream.Length;
            }

            foreach(UserReadParameter p in userReadParameters)
            {
                KeilMemoryStream paramKeilStream = p.GenerateParameterValueMemoryStream(offset);
                if(paramKeilStream != null)
                    offset += (int)paramKeilStream.Length;
            }
        }
        else
        {
            userPluginMemory.Write("pudrelReadParameterStart", 0);
            userPluginMemory.Write("readParameterCount", 0);
        }

        // Writing must follow the same sorted order and grouping that was used to sum the offsets
        // above.
        userPluginMemory.Seek(0, SeekOrigin.End);

        foreach(UserParameter p in userParameters)
        {
            KeilMemoryStream paramKeilStream = p.GetParameterMemoryStream();
            paramKeilStream.WriteTo(userPluginMemory);
        }

        foreach(UserParameter p in userParameters)
        {
            System.IO.MemoryStream paramKeilStream = p.GetValueArrayMemoryStream();
            if(paramKeilStream != null)
                paramKeilStream.WriteTo(userPluginMemory);
        }

        foreach(UserReadParameter p in userReadParameters)
        {
            KeilMemoryStream paramKeilStream = p.GetParameterMemoryStream();
            paramKeilStream.WriteTo(userPluginMemory);
        }

        foreach(UserReadParameter p in userReadParameters)
        {
            System.IO.MemoryStream paramKeilStream = p.GetValueArrayMemoryStream();
            if(paramKeilStream != null)
                paramKeilStream.WriteTo(userPluginMemory);
        }
    }

    /// <summary>Process a routing file.</summary>
    /// 
    /// <remarks>Checks if indicated routing file exists, parses it as CSV file 
    /// and extracts the information about the in- and out-channel routing.</remarks>
    ///
    /// <param name='fileName'>Name of the file (along with the path, if any) to process.
    /// </param>
    private void ProcessRoutingFile(string fileName)
    {
		// A relative path is resolved against the current working directory.
		if(!File.Exists(fileName))
		{
            throw new PluginException("Missing routing file '" + fileName + "'.");
		}
 
        using(var reader = new StreamReader(fileName))
        {
            var data = CsvParser.Parse(reader, true);
            foreach(System.Data.DataRow row in data.Rows)
            {
                var routing = new PluginRouting(row);
                // Every row must be an input or output route. Any other type aborts the whole
                // file.
                switch(routing.RouteType)
                {
                    case PluginRouting.RouteTypes.INPUT:
                        inputRouting.Add(routing);
                        break;

                    case PluginRouting.RouteTypes.OUTPUT:
                        outputRouting.Add(routing);
                        break;

                    default:
                        throw new PluginException("Unknown route type in routing file '" + fileName + "'.");
                }
            }
        }
    }

    /// <summary>Process a parameter file.</summary>
    /// 
    /// <remarks>Checks if indicated parameter file exists, parses it as CSV file and
    /// extracts the information about the parameter. If more than one mapping
    /// columns is defined it initializes one user parameter along with static
    /// hidden parameter for the mapping columns else it initializes only on
    /// dsp parameter.</remarks>
    ///
    /// <param name='fileName'>Name of the file (along with the path, if any) 
    /// to process.</param>
    /// <param name='parameterId'>Identifies the parameter.</param>
    private void ProcessParametersFile(string fileName, int parameterId)
    {
        DspParameter p;
        UserParameter up;

        if(!File.Exists(fileName))
        {
            throw new PluginException("Missing parameter file '" + fileName + 
                                      "'.");
        }
 
        System.Data.DataTable data;
        using(var reader = new StreamReader(fileName))
        {
            data = CsvParser.Parse(reader, true);
        }

        try
        {
            // Probe the columns offset1 to offset8 in order. The count stops at the first column
            // that is missing or empty in every row. Example: offset1 and offset2 filled with
            // offset3 blank gives paramCount 2.
            int mappingCount = 1;
            bool sourceFunctionDefine = false;
            int paramCount = 0;

            for(mappingCount = 1; mappingCount <= 8 && !sourceFunctionDefine; 
                mappingCount++)
            {
                var mapInfo = new System.Text.StringBuilder("offset");
                mapInfo.AppendFormat("{0}", mappingCount);
                if(data.Columns.Contains(mapInfo.ToString()))
                {
                    // DataTable filter expression. A column holding only nulls or empty strings
                    // counts as absent.
                    var offsetRows = data.Select(mapInfo + 
                                                 " IS NOT NULL AND " + 
                                                 mapInfo + " <> ''");
                    if(offsetRows.Length > 0)
                        paramCount++;
                    else
                        sourceFunctionDefine = true;
                }
                else
                    sourceFunctionDefine = true;
            }

            // paramCount 0, meaning no usable offset1, also goes to the multi branch, which then
            // adds no hidden parameters.
            if(paramCount == 1)
            {
                // Only one parameter mapping per row.
                p = new DspParameter();
                p.Init(parameterId, data);
                dspParameters.Add(p);
            }
            else
            {
                // More than one parameter mapping per row. Initialize 
                // extra hidden parameters.
                p = new DspParameter();
                // InitMulti gets the first hidden index before the loop below consumes it, and the
                // hidden ids are consecutive. Example: index 10 and paramCount 3 give hidden ids
                // 10, 11 and 12, leaving 13 for the next parameter.
                p.InitMulti(parameterId, data, hiddenParameterIndex, paramCount);
                dspParameters.Add(p);

                for(mappingCount = 1; mappingCount <= paramCount; 
                    mappingCount++)
                {
                    // Each additional parameter gets a hidden parameter
                    // in dsp - the actual parameter value data is shared.
                    p = new DspParameter();
                    p.InitHidden(data, hiddenParameterIndex++, mappingCount);
                    dspParameters.Add(p);
                }
            }

            // The label column must exist, since it is queried unconditionally. mfdgraphic is
            // checked for presence first.
            var rows = data.Select("label IS NOT NULL AND label <> ''");
            bool hasInterface = false;
            if(rows.Length > 0)
                hasInterface = true;

            if(data.Columns.Contains("mfdgraphic"))
            {
                rows = data.Select("mfdgraphic IS NOT NULL AND mfdgraphic <> ''");
                if(rows.Length > 0)
                    hasInterface = true;
            }

            // A user parameter is created only when some row has a label or a graphic. Otherwise
            // the parameter exists for the DSP only.
            if(hasInterface)
            {
                up = new UserParameter();
                userParameters.Add(up);
                up.InitParameter(parameterId, data);
            }
        }
        catch(Exception e)
        {
            throw new PluginException("Error processing parameter file '" + 
                                      fileName + "': " + e.Message);
        }
    }

    /// <summary>Process a Read parameter file.</summary>
    /// 
    /// <remarks>Checks if indicated parameter file exists and parses it as CSV file.
    /// Every read parameter type has no DSP mapping, read parameters are always
    /// of the source property type, UnitMapIndex does not exist.</remarks>
    ///
    /// <param name='fileName'>Name of the file (along with the path, if any) 
    /// to process.</param>
    /// <param name='parameterId'>Identifies the parameter.</param>
    private void ProcessReadParametersFile(string fileName, int parameterId)
    {
        DspParameter p;
        UserReadParameter up;

        if(!File.Exists(fileName))
        {
            throw new PluginException("Missing parameter file '" + fileName + 
                                      "'.");
        }

        System.Data.DataTable readParameterData;
        using(var reader = new StreamReader(fileName))
        {
            readParameterData = CsvParser.Parse(reader, true);
        }

        // Every read parameter gets a DSP entry; the user entry depends on a label or graphic, as
        // for normal parameters. Unlike ProcessParametersFile, errors here are not wrapped with
        // the file name.
        p = new DspParameter();
        p.InitReadParameter(parameterId, readParameterData);
        dspReadParameters.Add(p);

        var rows = readParameterData.Select("label IS NOT NULL AND label <> ''");
        bool hasInterface = false;
        if(rows.Length > 0)
            hasInterface = true;

        if(readParameterData.Columns.Contains("mfdgraphic"))
        {
            rows = readParameterData.Select("mfdgraphic IS NOT NULL AND mfdgraphic <> ''");
            if(rows.Length > 0)
                hasInterface = true;
        }

        if(hasInterface)
        {
            up = new UserReadParameter();
            up.InitParameter(parameterId, readParameterData);
            userReadParameters.Add(up);
        }
    }
}
