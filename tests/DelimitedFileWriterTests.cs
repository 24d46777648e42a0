using System;
using System.Data;
using System.IO;
using Xunit;

public class DelimitedFileWriterTests
{
    [Theory]
    [InlineData(",", false, "id,name\n1,\n2,\"a,b\"\n3,\"say \"\"hi\"\"\"\n")]
    [InlineData("\t", false, "id\tname\n1\t\n2\ta,b\n3\t\"say \"\"hi\"\"\"\n")]
    [InlineData("\t", true, "\"id\"\t\"name\"\n\"1\"\t\"\"\n\"2\"\t\"a,b\"\n\"3\"\t\"say \"\"hi\"\"\"\n")]
    public void WritesHeadersAndRows(string delimiter, bool quoteAll, string expected)
    {
        DataTable table = new DataTable();
        table.Columns.Add("id", typeof(int));
        table.Columns.Add("name", typeof(string));
        table.Rows.Add(1, DBNull.Value);
        table.Rows.Add(2, "a,b");
        table.Rows.Add(3, "say \"hi\"");

        StringWriter writer = new StringWriter();
        writer.NewLine = "\n";
        using (DataTableReader reader = table.CreateDataReader())
        {
            DelimitedFileWriter.WriteHeadersToStream(writer, reader, delimiter, quoteAll);
            while (reader.Read())
            {
                DelimitedFileWriter.WriteRowToStream(writer, reader, delimiter, quoteAll);
            }
        }
        Assert.Equal(expected, writer.ToString());
    }
}
