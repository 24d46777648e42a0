using System;
using System.Data;
using System.IO;

public class DelimitedFileWriter
{
    private static readonly char[] CharsToQuote = { '"', '\r', '\n' };

    public static void WriteHeadersToStream(TextWriter writer, IDataRecord reader, string delimiter, bool quoteAll)
    {
        for (int i = 0; i < reader.FieldCount; i++)
        {
            WriteField(writer, i, reader.GetName(i), delimiter, quoteAll);
        }
        writer.WriteLine();
    }

    public static void WriteRowToStream(TextWriter writer, IDataRecord reader, string delimiter, bool quoteAll)
    {
        for (int i = 0; i < reader.FieldCount; i++)
        {
            WriteField(writer, i, reader.IsDBNull(i) ? "" : reader.GetValue(i).ToString(), delimiter, quoteAll);
        }
        writer.WriteLine();
    }

    private static void WriteField(TextWriter writer, int index, string value, string delimiter, bool quoteAll)
    {
        if (index > 0)
        {
            writer.Write(delimiter);
        }
        if (quoteAll || value.Contains(delimiter) || value.IndexOfAny(CharsToQuote) >= 0)
        {
            value = "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        writer.Write(value);
    }
}
