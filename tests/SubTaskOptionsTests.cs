using System.Reflection;
using System.Xml;
using Xunit;

public class SubTaskOptionsTests
{
    // GenerateSubTaskOptions needs SQL Server's context connection, so its walk of the options XML is called directly.
    [Fact]
    public void ReadNodeChildsSkipsTextCommentsAndNoRow()
    {
        MethodInfo readNodeChilds = typeof(StoredProcedures).GetMethod("readNodeChilds", BindingFlags.NonPublic | BindingFlags.Static);
        XmlDocument document = new XmlDocument();
        document.LoadXml("<options><!-- note --><name>text</name></options>");

        readNodeChilds.Invoke(null, new object[] { document.DocumentElement, "", 1, 2, null });
        readNodeChilds.Invoke(null, new object[] { null, "", 1, 2, null });
    }
}
