using System;
using System.Data;
using System.IO;

/// <summary>Reads comma separated tables.</summary>
public static class CsvParser
{
    /// <summary>
    /// Parses the whole reader into a table of string columns named by the first line. Each later
    /// line that isn't blank is a row; fields are split at commas and kept as they are, and a line
    /// with fewer fields leaves its last cells empty.
    /// </summary>
    public static DataTable Parse(StreamReader reader, bool hasHeader)
    {
        DataTable table = new DataTable();
        string line = reader.ReadLine();

        if (line != null)
        {
            foreach (string columnName in line.Split(','))
            {
                table.Columns.Add(columnName, typeof(string));
            }
        }

        while ((line = reader.ReadLine()) != null)
        {
            if (line.Trim().Length > 0)
            {
                table.Rows.Add(line.Split(','));
            }
        }

        return table;
    }
}
