/*
 * Describes a read-only user parameter: value labels and display layout read from a DataTable,
 * written out as a header and an optional table of 8-byte ASCII labels. Unlike UserParameter it
 * needs no name or default row, and InitParameter sets its type to INDEX.
 * GenerateParameterMemoryStream must run before GenerateParameterValueMemoryStream, which writes
 * the label offset into the header, or 0 when every label is blank. CompareTo sorts by parameter
 * id.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Text;

class UserReadParameter : IComparable<UserReadParameter>
{
    enum Constants
    {
        UserReadParameterStartWord = 0x7255,
        ParameterMaxValueLabelLen = 8
    }

    enum MfdScreenType
    {
        Text,
        Graphic,
        Grouped
    }

    enum ParameterType
    {
        INDEX,
        RAW24
    }

    private int parameterId;
    private MfdScreenType mfdLayoutScreenType;
    private int mfdLayoutResourceId;
    private int mfdLayoutParameterGroupId;
    private ParameterType parameterType;

    private List<string> values;
    private KeilMemoryStream parameterMemory;
    private KeilMemoryStream valueMemory;

    /// <summary>
    /// Stays true until some row has a non-empty label; only then are the label table and its
    /// offset produced.
    /// </summary>
    public bool BlankLabels;

    public UserReadParameter()
    {
        values = new List<string>();
        BlankLabels = true;
    }

    public void InitParameter(int parameterId, DataTable parameterTable)
    {
        // 255 stays in the header as resource id and group id when the table gives none.
        mfdLayoutResourceId = 255;
        mfdLayoutParameterGroupId = 255;
        mfdLayoutScreenType = MfdScreenType.Text;
        parameterType = ParameterType.INDEX;

        DataRow[] rows = parameterTable.Select("type1 IS NOT NULL AND type1 <> ''");

        if (rows.Length > 0)
        {
            this.parameterId = parameterId;

            // One entry per row, blank or not, so label indexes match rows; without a label column
            // the count is 0.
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
                }
            }

            // A non-empty mfdgroup overrides mfdgraphic and is read only when the mfdgraphic
            // column exists; int.Parse throws on a non-numeric cell.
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
    /// parameterMemory stays null until GenerateParameterMemoryStream runs.
    /// </summary>
    public KeilMemoryStream GetParameterMemoryStream()
    {
        parameterMemory.Seek(0, SeekOrigin.Begin);
        return parameterMemory;
    }

    public MemoryStream GetValueArrayMemoryStream()
    {
        valueMemory?.Seek(0, SeekOrigin.Begin);
        return valueMemory;
    }

    public KeilMemoryStream GenerateParameterMemoryStream()
    {
        parameterMemory = new KeilMemoryStream();
        InitUserParameterKeilFormat();

        parameterMemory.Write("startWord", (int)Constants.UserReadParameterStartWord);
        parameterMemory.Write("parameterId", parameterId);
        parameterMemory.Write("type", (int)parameterType);
        
        parameterMemory.Write("mfdLayout.screenType", (int)mfdLayoutScreenType);
        parameterMemory.Write("mfdLayout.resourceId", mfdLayoutResourceId);
        parameterMemory.Write("mfdLayout.parameterGroupId", mfdLayoutParameterGroupId);
        parameterMemory.Write("count", values.Count);

        parameterMemory.Seek(0, SeekOrigin.Begin);
        return parameterMemory;
    }

    /// <summary>
    /// With blank labels the offset is written as 0 and no table is built, so the return is null
    /// unless an earlier call built one.
    /// </summary>
    public KeilMemoryStream GenerateParameterValueMemoryStream(int pluginDescriptionRelativeOffset)
    {
        if (!BlankLabels)
        {
            valueMemory = new KeilMemoryStream();

            byte[] bytes = new byte[(int)Constants.ParameterMaxValueLabelLen];
            for (int i = 0; i < values.Count; i++)
            {
                ConvertStringToLabelByteArray(ref bytes, values[i]);
                valueMemory.Write(bytes, 0, (int)Constants.ParameterMaxValueLabelLen);
            }

            parameterMemory.Write("pudrelLabelOffset", pluginDescriptionRelativeOffset);
        }
        else
        {
            parameterMemory.Write("pudrelLabelOffset", 0);
        }

        valueMemory?.Seek(0, SeekOrigin.Begin);
        return valueMemory;
    }

    /// <summary>
    /// ASCII encoding turns other characters into '?'; the label is cut or zero-padded to exactly 8
    /// bytes, with no terminator for an 8-character label.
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

    public int CompareTo(UserReadParameter parameterToCompare)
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
    /// The Generate methods write to these field names; unlike UserParameter, count and the label
    /// offset come after the layout bytes.
    /// </summary>
    private void InitUserParameterKeilFormat()
    {
        parameterMemory.AddField("startWord", KeilType.SHORT);
        parameterMemory.AddField("parameterId", KeilType.BYTE);
        parameterMemory.AddField("type", KeilType.BYTE);

        parameterMemory.AddField("mfdLayout.screenType", KeilType.BYTE);
        parameterMemory.AddField("mfdLayout.resourceId", KeilType.BYTE);
        parameterMemory.AddField("mfdLayout.parameterGroupId", KeilType.BYTE);
        parameterMemory.AddField("count", KeilType.SHORT);
        parameterMemory.AddField("pudrelLabelOffset", KeilType.SHORT);

        parameterMemory.PadEven();
    }
}
