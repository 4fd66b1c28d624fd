/*
 * Describes one DSP parameter read from a DataTable and writes it out as two KeilMemoryStreams: a
 * fixed header and a table of 24-bit values. One of Init, InitReadParameter, InitHidden or
 * InitMulti fills the fields, and a column suffix chooses which set of columns is read.
 * GenerateParameterMemoryStream then builds the header. GenerateValueArrayMemoryStream packs the
 * values and writes the value table's offset back into that header, so it must be called second.
 * The Get methods return the last generated streams rewound, and CompareTo orders parameters by
 * id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

class DspParameter : IComparable<DspParameter>
{
    /// <summary>
    /// Callers choose only WRITE or READ; InitParameter turns READ into READ_AND_SET when the table
    /// marks a default row, and the header flags it with 0x10.
    /// </summary>
    public enum AccessType
    {
        WRITE,
        READ,
        READ_AND_SET
    }

    /// <summary>
    /// The numeric value of each member is written into the header's parameterType byte, so
    /// reordering the members changes the output; for example YMEM is 3.
    /// </summary>
    public enum ParameterType
    {
        NONE,
        XMEM,
        XMEM_RATE_DEPENDENT,
        YMEM,
        YMEM_RATE_DEPENDENT,
        MULTI
    }
    
    /// <summary>
    /// One entry of the value table: a single LONG field for a fixed value, or two fields, val441
    /// and val48, for a rate-dependent table.
    /// </summary>
    private class DspParameterValue
    {
        public KeilMemoryStream valueMemory;
        public bool Signed;

        public DspParameterValue(long val441, long val48)
        {
            valueMemory = new KeilMemoryStream();
            valueMemory.AddField("val441", KeilType.LONG);
            valueMemory.AddField("val48", KeilType.LONG);
            // Only the low 24 bits are stored; for example -1 is stored as 0xffffff and 0x1234567
            // as 0x234567.
            valueMemory.Write("val441", (int)(val441 & 0xffffff));
            valueMemory.Write("val48", (int)(val48 & 0xffffff));

            // Signed is set when either value is negative or has bit 23 set, so 0x800000 marks the
            // entry signed even though it is positive.
            if (!(val441 >= 0 && ((val441 & 0x800000) == 0) &&
                val48 >= 0 && ((val48 & 0x800000) == 0)))
            {
                Signed = true;
            }
            else
            {
                Signed = false;
            }
        }

        public DspParameterValue(long val)
        {
            valueMemory = new KeilMemoryStream();
            valueMemory.AddField("val", KeilType.LONG);
            valueMemory.Write("val", (int)(val & 0xffffff));

            // When this test fails, Signed keeps the default false.
            if (!(val >= 0 && ((val & 0x800000) == 0)))
                Signed = true;
        }
        
        public KeilMemoryStream GetMemoryStream()
        {
            // The same stream instance is returned on each call, rewound first.
            valueMemory.Seek(0, SeekOrigin.Begin);
            return valueMemory;
        }
    }

    private int parameterId;
    private ParameterType parameterType;
    private AccessType accessType;
    private int defaultSetting;
    private int offset;
    private int loopMultiplier;
    /// <summary>
    /// These three describe a MULTI parameter only and are written in place of offset,
    /// loopMultiplier and the value count.
    /// </summary>
    private int multiParameterCount;
    private int multiValueCount;
    private int multiHiddenParameterIdStart;

    /// <summary>
    /// Become bits 0 and 1 of the header's readValueType byte; InitParameter sets them from the
    /// values it reads.
    /// </summary>
    private bool readValueSigned;
    private bool readValueDecreasing;

    private List<DspParameterValue> values;
    private KeilMemoryStream parameterMemory;
    private KeilMemoryStream valueMemory;

    public DspParameter()
    {
        parameterId = 0;
        offset = 0;
        loopMultiplier = 0;
        multiParameterCount = 0;
        multiValueCount = 0;
        readValueSigned = false;
        readValueDecreasing = false;
        multiHiddenParameterIdStart = 0xff;
        values = new List<DspParameterValue>();
        parameterMemory = new KeilMemoryStream();
        valueMemory = new KeilMemoryStream();

        parameterType = ParameterType.NONE;
        accessType = AccessType.WRITE;
    }

    public int CompareTo(DspParameter parameterToCompare)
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

    public ParameterType GetParameterType()
    {
        return parameterType;
    }

    public void Init(int parameterId, DataTable parameterTable)
    {
        InitParameter(parameterTable, parameterId, 1);
    }

    public void InitReadParameter(int parameterId, DataTable parameterTable)
    {
        accessType = AccessType.READ;
        InitParameter(parameterTable, parameterId, 1);
    }

    /// <summary>
    /// Any string containing a lowercase "0x" goes to Hex.HexToIntel; an empty string gives 0, and
    /// anything else goes to int.Parse, which throws FormatException on text that is not a decimal
    /// integer.
    /// </summary>
    public static int ConvertStringToInt(string stringVal)
    {
        if (stringVal.Contains("0x"))
        {
            return Hex.HexToIntel(stringVal);
        }
        else
        {
            if (stringVal.Equals("")) return 0;
            return int.Parse(stringVal);
        }
    }
    
    /// <summary>
    /// parameterSet is the column suffix, so set 1 reads type1, offset1, loopMultiplier1, val1 and
    /// so on. Only the first row with a non-empty type gives the type, offset and loop multiplier,
    /// but values and the default are read from every row of the table.
    /// </summary>
    private void InitParameter(DataTable parameterTable, int parameterId, int parameterSet)
    {
        DataRow[] rows;
        DataRow[] secondCal;

        bool dualCalTable = false;

        string secondTable;
        int val441;
        int val48;
        int val;
        int lastDifference = 0;
        int previousValue = 0;

        rows = parameterTable.Select("type" + parameterSet + " IS NOT NULL AND type" + parameterSet + " <> ''");

        if (rows.Length > 0)
        {
            this.parameterId = parameterId;

            //check if second set of values are there
            secondTable = "s441val" + parameterSet;
            // The table counts as rate dependent only when the s441val column exists and at least
            // one of its cells is non-empty; each row is then read from s441val and s48val instead
            // of val.
            if (parameterTable.Columns.Contains(secondTable))
            {
                secondCal = parameterTable.Select(secondTable + " IS NOT NULL AND " + secondTable + " <> ''");
                if (secondCal.Length > 0)
                    dualCalTable = true;
            }

            // A type other than XMEM or YMEM leaves parameterType as it was, which is NONE on a
            // new object.
            switch (rows[0]["type" + parameterSet].ToString().ToUpper())
            {
                case "XMEM":
                    if (dualCalTable)
                        parameterType = ParameterType.XMEM_RATE_DEPENDENT;
                    else
                        parameterType = ParameterType.XMEM;
                    break;
                case "YMEM":
                    if (dualCalTable)
                        parameterType = ParameterType.YMEM_RATE_DEPENDENT;
                    else
                        parameterType = ParameterType.YMEM;
                    break;
                default:
                    break;
            }

            offset = ConvertStringToInt(rows[0]["offset" + parameterSet].ToString());
            loopMultiplier = ConvertStringToInt(rows[0]["loopMultiplier" + parameterSet].ToString());

            // -1 means no default has been found; the loop keeps the last row with a non-empty
            // default cell, so defaults in rows 1 and 4 give 4.
            defaultSetting = -1;

            for (int i = 0; i < parameterTable.Rows.Count; i++)
            {
                if (dualCalTable)
                {
                    val441 = ConvertStringToInt(parameterTable.Rows[i]["s441val" + parameterSet].ToString());
                    val48 = ConvertStringToInt(parameterTable.Rows[i]["s48val" + parameterSet].ToString());
                    DspParameterValue p = new DspParameterValue(val441, val48);
                    values.Add(p);
                    if (p.Signed) readValueSigned = true;
                    // lastDifference ends up holding only the difference between the last two
                    // rows, which is what sets readValueDecreasing below. For example, rows 5, 9, 7
                    // give -2.
                    lastDifference = val441 - previousValue;
                    previousValue = val441;
                }
                else
                {
                    val = ConvertStringToInt(parameterTable.Rows[i]["val" + parameterSet].ToString());
                    DspParameterValue p = new DspParameterValue(val);
                    values.Add(p);

                    if (p.Signed) readValueSigned = true;
                    lastDifference = val - previousValue;
                    previousValue = val;
                }

                if (parameterTable.Columns.Contains("default") && parameterTable.Rows[i]["default"].ToString().Length > 0)
                {
                    defaultSetting = i;
                }
            }

            // Only the sign of lastDifference counts; with a single row it is measured against 0,
            // so a lone value of -3 marks the values decreasing.
            if (!(lastDifference >= 0)) readValueDecreasing = true;

            // A writable parameter must have a default; a READ parameter without one stays READ,
            // and with one it becomes READ_AND_SET.
            if (defaultSetting < 0 && accessType == AccessType.WRITE)
            {
                throw new PluginException("No default setting specified for parameterId " + this.parameterId);
            }

            if (defaultSetting >= 0 && accessType == AccessType.READ)
            {
                accessType = AccessType.READ_AND_SET;
            }

        }
        else
        {
            throw new PluginException("Missing parameter type definition row in csv file for parameterId " + parameterId);
        }
    }

    public void InitHidden(DataTable parameterTable, int parameterId, int index)
    {
        InitParameter(parameterTable, parameterId, index);
    }

    /// <summary>
    /// A MULTI parameter has no values of its own: count is the number of table rows, and the
    /// hidden parameter start and parameter count go into the header. The type column is not
    /// checked, and unlike InitParameter the first row with a default wins.
    /// </summary>
    public void InitMulti(int parameterId, DataTable parameterTable, int hiddenParameterStart, int parameterCount)
    {
        this.parameterId = parameterId;
        parameterType = ParameterType.MULTI;
        multiParameterCount = parameterCount;
        multiValueCount = parameterTable.Rows.Count;
        multiHiddenParameterIdStart = hiddenParameterStart;

        defaultSetting = -1;
        for (int i = 0; i < parameterTable.Rows.Count && defaultSetting < 0; i++)
        {
            if (parameterTable.Columns.Contains("default") && parameterTable.Rows[i]["default"].ToString().Length > 0)
            {
                defaultSetting = i;
            }
        }

        if (defaultSetting < 0)
        {
            throw new PluginException("No default setting specified for parameterId " + this.parameterId);
        }
    }

    /// <summary>
    /// A fresh header stream is built on each call, so an offset written by an earlier
    /// GenerateValueArrayMemoryStream is lost until that method runs again.
    /// </summary>
    public KeilMemoryStream GenerateParameterMemoryStream()
    {
        int readValueStore = 0;
        parameterMemory = new KeilMemoryStream();
        InitDspParameterKeilFormat();

        parameterMemory.Write("parameterStartWord", 0x7050);
        parameterMemory.Write("parameterId", parameterId);
        // The type number takes the low bits and 0x10 marks READ_AND_SET; for example a
        // READ_AND_SET YMEM parameter is written as 3 | 0x10 = 0x13.
        int flags = (int) parameterType;
        if (accessType == AccessType.READ_AND_SET) flags |= 0x10;
        parameterMemory.Write("parameterType", flags);

        // Bit 0 marks decreasing values and bit 1 marks signed values, so when both hold the byte
        // is 3.
        if (readValueDecreasing) readValueStore |= 0x01;
        if (readValueSigned) readValueStore |= 0x02;
        
        parameterMemory.Write("readValueType", readValueStore);
        parameterMemory.Write("defaultSetting", defaultSetting);

        // For NONE the switch writes nothing to count or to the two union shorts.
        switch (parameterType)
        {
            case ParameterType.XMEM:
            case ParameterType.XMEM_RATE_DEPENDENT:
            case ParameterType.YMEM:
            case ParameterType.YMEM_RATE_DEPENDENT:
                parameterMemory.Write("unionShort1", offset);
                parameterMemory.Write("unionShort2", loopMultiplier);
                parameterMemory.Write("count", values.Count);
                break;
            case ParameterType.MULTI:
                parameterMemory.Write("unionShort1", multiHiddenParameterIdStart);
                parameterMemory.Write("unionShort2", multiParameterCount);
                parameterMemory.Write("count", multiValueCount);
                break;
        }

        parameterMemory.Seek(0, SeekOrigin.Begin);
        return parameterMemory;
    }

    /// <summary>
    /// Appends each value's stream in table row order, then writes the given offset into the header
    /// built by GenerateParameterMemoryStream; the caller decides where the value table sits
    /// relative to the plugin description.
    /// </summary>
    public KeilMemoryStream GenerateValueArrayMemoryStream(int pluginDescriptionRelativeOffset)
    {
        valueMemory = new KeilMemoryStream();

        foreach (DspParameterValue v in values)
        {
            KeilMemoryStream valueMemoryTemp = v.GetMemoryStream();
            valueMemoryTemp.WriteTo(valueMemory);
        }
        
        parameterMemory.Write("pddrelValueTableOffset", pluginDescriptionRelativeOffset);
        valueMemory.Seek(0, SeekOrigin.Begin);
        return valueMemory;
    }

    /// <summary>
    /// Returns the stream from the last Generate call, rewound; nothing is rebuilt here.
    /// </summary>
    public KeilMemoryStream GetParameterMemoryStream()
    {
        parameterMemory.Seek(0, SeekOrigin.Begin);
        return parameterMemory;
    }

    public KeilMemoryStream GetValueArrayMemoryStream()
    {
        valueMemory.Seek(0, SeekOrigin.Begin);
        return valueMemory;
    }

    /// <summary>
    /// Declares the header fields by name; GenerateParameterMemoryStream and
    /// GenerateValueArrayMemoryStream write to these names, so renaming a field needs the same
    /// change there.
    /// </summary>
    private void InitDspParameterKeilFormat()
    {
        parameterMemory.AddField("parameterStartWord", KeilType.SHORT);
        parameterMemory.AddField("parameterId", KeilType.BYTE);
        parameterMemory.AddField("parameterType", KeilType.BYTE);
        parameterMemory.AddField("readValueType", KeilType.BYTE);
        parameterMemory.AddField("defaultSetting", KeilType.SHORT);
        parameterMemory.AddField("count", KeilType.SHORT);
        parameterMemory.AddField("pddrelValueTableOffset", KeilType.SHORT);
        parameterMemory.AddField("unionShort1", KeilType.SHORT);
        parameterMemory.AddField("unionShort2", KeilType.SHORT);
    }

}
