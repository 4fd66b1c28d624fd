/*
 * Reads a user parameter's name, short name, value labels, default row and display layout from a
 * DataTable. It writes them out as a header plus an optional table of fixed-width labels.
 * InitParameter must run first and throws PluginException when the type row, the name column or a
 * default row is missing. GenerateParameterMemoryStream then builds the header, and
 * GenerateParameterValueMemoryStream writes the label table and puts its offset into that header,
 * so the two must run in that order. CompareTo sorts by parameter id.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Text;

class UserParameter : IComparable<UserParameter>
{
    private enum Constants
    {
        ParameterMaxShortNameLen = 5,
        ParameterMaxNameLen = 8,
        ParameterMaxValueLabelLen = 8,
        UserParameterDescriptionStartWord = 0x7055
    }

    /// <summary>
    /// Written as the screenType byte; InitParameter chooses Grouped over Graphic, and Graphic over
    /// Text.
    /// </summary>
    private enum MfdScreenType
    {
        Text,
        Graphic,
        Grouped
    }

    private int parameterId;
    private string shortName;
    private string name;
    private int defaultSetting;
    private MfdScreenType mfdLayoutScreenType;
    private int mfdLayoutResourceId;
    private int mfdLayoutParameterGroupId;
    /// <summary>
    /// Stays true until some row has a non-empty label; while it is true no label table is built.
    /// </summary>
    private bool blankLabels;

    private List<string> values;
    private KeilMemoryStream parameterMemory;
    private KeilMemoryStream valueMemory;

    public bool BlankLabels
    {
        get { return blankLabels; }
        private set { blankLabels = value; }
    }

    public UserParameter()
    {
        defaultSetting = -1;
        BlankLabels = true;
        values = new List<string>();
    }

    public void InitParameter(int parameterId, DataTable parameterTable)
    {
        // 255 is the resource id and group id left in the header when the table gives none.
        mfdLayoutResourceId = 255;
        mfdLayoutParameterGroupId = 255;
        mfdLayoutScreenType = MfdScreenType.Text;

        DataRow[] rows = parameterTable.Select("type1 IS NOT NULL AND type1 <> ''");

        if (rows.Length > 0)
        {
            this.parameterId = parameterId;

            // name and shortName come from the first row with a non-empty type1; a missing name
            // column throws, while a missing shortName column leaves shortName null.
            if (parameterTable.Columns.Contains("name"))
            {
                name = rows[0]["name"].ToString();
            }
            else
            {
                throw new PluginException("User parameter missing name for parameterId " + this.parameterId);
            }

            if (parameterTable.Columns.Contains("shortName"))
            {
                if (rows[0]["shortName"].ToString().Length > 0)
                {
                    shortName = rows[0]["shortName"].ToString();
                }
                else
                {
                    shortName = "";
                }
            }

            // One entry is added per row, blank labels included, so a label's index matches its
            // row and the count equals the row count. Defaults are only looked for inside this
            // loop, so a table without a label column ends in the exception below.
            if (parameterTable.Columns.Contains("label"))
            {
                for (int i = 0; i < parameterTable.Rows.Count; i++)
                {
                    if (parameterTable.Rows[i]["label"].ToString().Length > 0)
                    {
                        values.Add(parameterTable.Rows[i]["label"].ToString());
                        BlankLabels = false;
                    }
                    else
                    {
                        values.Add("");
                    }

                    // A later default row replaces an earlier one, so the last marked row is the
                    // default.
                    if (parameterTable.Columns.Contains("default") && parameterTable.Rows[i]["default"].ToString().Length > 0)
                    {
                        defaultSetting = i;
                    }
                }
            }

            if (defaultSetting < 0)
            {
                throw new PluginException("No default setting specified for parameterId " + this.parameterId.ToString());
            }

            // mfdgroup is read only when an mfdgraphic column exists, and a group overrides a
            // graphic: mfdgraphic 12 with mfdgroup 3 gives Grouped with resource id 12 and group
            // id 3. int.Parse throws on a non-numeric cell.
            if (parameterTable.Columns.Contains("mfdgraphic"))
            {
                string val = rows[0]["mfdgraphic"].ToString();

                if (val.Length > 0)
                {
                    mfdLayoutResourceId = int.Parse(val);
                    mfdLayoutScreenType = MfdScreenType.Graphic;
                }

                if (parameterTable.Columns.Contains("mfdgroup"))
                {
                    string val2 = rows[0]["mfdgroup"].ToString();

                    if (val2.Length > 0)
                    {
                        mfdLayoutParameterGroupId = int.Parse(val2);
                        mfdLayoutScreenType = MfdScreenType.Grouped;
                    }
                }
            }
        }
        else
        {
            throw new PluginException("Missing parameter type definition row in csv file for parameterId " + parameterId);
        }

    }

    /// <summary>
    /// parameterMemory is null until GenerateParameterMemoryStream has run, so that call must come
    /// first.
    /// </summary>
    public KeilMemoryStream GetParameterMemoryStream()
    {
        parameterMemory.Seek(0, SeekOrigin.Begin);
        return parameterMemory;
    }

    /// <summary>
    /// Returns null when no label table has been built.
    /// </summary>
    public MemoryStream GetValueArrayMemoryStream()
    {
        valueMemory?.Seek(0, SeekOrigin.Begin);
        return valueMemory;
    }

    public KeilMemoryStream GenerateParameterMemoryStream()
    {
        parameterMemory = new KeilMemoryStream();
        InitUserParameterKeilFormat();

        parameterMemory.Write("startWord", (int)Constants.UserParameterDescriptionStartWord);
        parameterMemory.Write("parameterId", parameterId);
        parameterMemory.Write("name", name);
        parameterMemory.Write("shortName", shortName);
        parameterMemory.Write("defaultSetting", defaultSetting);
        // count is the number of rows, not the number of non-blank labels.
        parameterMemory.Write("count", values.Count);

        parameterMemory.Write("mfdLayout.screenType", (int)mfdLayoutScreenType);
        parameterMemory.Write("mfdLayout.resourceId", mfdLayoutResourceId);
        parameterMemory.Write("mfdLayout.parameterGroupId", mfdLayoutParameterGroupId);

        parameterMemory.Seek(0, SeekOrigin.Begin);
        return parameterMemory;
    }

    /// <summary>
    /// Needs GenerateParameterMemoryStream first, because it writes the label offset into that
    /// header. The offset is written even when all labels are blank; in that case no table is
    /// built, and the stream returned is one from an earlier call, or null.
    /// </summary>
    public MemoryStream GenerateParameterValueMemoryStream(int pluginDescriptionRelativeOffset)
    {
        if (!BlankLabels)
        {
            valueMemory = new KeilMemoryStream();

            // Each label takes exactly 8 bytes, so three labels make a 24-byte table.
            byte[] bytes = new byte[(int)Constants.ParameterMaxValueLabelLen];
            for (int i = 0; i < values.Count; i++)
            {
                ConvertStringToLabelByteArray(ref bytes, values[i]);
                valueMemory.Write(bytes, 0, (int)Constants.ParameterMaxValueLabelLen);
            }
        }

        parameterMemory.Write("pudrelLabelOffset", pluginDescriptionRelativeOffset);
        valueMemory?.Seek(0, SeekOrigin.Begin);
        return valueMemory;
    }

    /// <summary>
    /// Encodes as ASCII, which turns other characters into '?', then copies at most 8 bytes and
    /// fills the rest with zeros. An 8-character label has no zero terminator, and longer labels
    /// are cut. Every byte of the buffer is overwritten, so reusing it leaves nothing from the
    /// previous label.
    /// </summary>
    private void ConvertStringToLabelByteArray(ref byte[] bytes, string label)
    {
        ASCIIEncoding charEncoding = new System.Text.ASCIIEncoding();
        byte[] temp = charEncoding.GetBytes(label);

        for (int i = 0; i < (int)Constants.ParameterMaxValueLabelLen; i++)
        {
            if (i < temp.Length)
                bytes[i] = temp[i];
            else
                bytes[i] = 0;
        }
    }

    /// <summary>
    /// Sorts by parameterId, ascending.
    /// </summary>
    public int CompareTo(UserParameter parameterToCompare)
    {
        int returnVal;

        if (this.parameterId > parameterToCompare.parameterId)
            returnVal = 1;
        else if (this.parameterId < parameterToCompare.parameterId)
            returnVal = -1;
        else
            returnVal = 0;

        return returnVal;
    }

    /// <summary>
    /// name and shortName get 8 and 5 bytes; the field names match those that the Generate methods
    /// write.
    /// </summary>
    private void InitUserParameterKeilFormat()
    {
        parameterMemory.AddField("startWord", KeilType.SHORT);
        parameterMemory.AddField("parameterId", KeilType.BYTE);
        parameterMemory.AddField("name", KeilType.BYTE, (int)Constants.ParameterMaxNameLen);
        parameterMemory.AddField("shortName", KeilType.BYTE, (int)Constants.ParameterMaxShortNameLen);
        parameterMemory.AddField("defaultSetting", KeilType.SHORT);
        parameterMemory.AddField("count", KeilType.SHORT);
        parameterMemory.AddField("pudrelLabelOffset", KeilType.SHORT);

        parameterMemory.AddField("mfdLayout.screenType", KeilType.BYTE);
        parameterMemory.AddField("mfdLayout.resourceId", KeilType.BYTE);
        parameterMemory.AddField("mfdLayout.parameterGroupId", KeilType.BYTE);

        parameterMemory.PadEven();
    }
}
