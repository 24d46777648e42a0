using System;
using System.IO;
using Xunit;

public class FileTests
{
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    [Fact]
    public void WriteToFileWritesAppendsAndAddsNewLine()
    {
        string file = Path.Combine(dir, "a.txt");
        string error;
        StoredProcedures.WriteToFile(file, "one", out error, false, true);
        StoredProcedures.WriteToFile(file, "two", out error, true, false);
        Assert.Equal("one\r\ntwo", File.ReadAllText(file));
        StoredProcedures.WriteToFile(file, "three", out error, false, false);
        Assert.Equal("three", File.ReadAllText(file));
        StoredProcedures.WriteToFile(Path.Combine(dir, "missing", "b.txt"), "x", out error, false, false);
        Assert.NotEqual("", error);
    }

    [Fact]
    public void WriteBytesToFileAndFileExists()
    {
        string file = Path.Combine(dir, "b.bin");
        string error;
        Assert.False(StoredProcedures.FileExists(file));
        StoredProcedures.WriteBytesToFile(file, new byte[] { 1, 2, 3 }, out error);
        Assert.Equal("", error);
        Assert.True(StoredProcedures.FileExists(file));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file));
    }

    [Fact]
    public void CopyFileOverwritesOnlyWhenAsked()
    {
        string source = Path.Combine(dir, "s.txt"), target = Path.Combine(dir, "t.txt");
        File.WriteAllText(source, "new");
        File.WriteAllText(target, "old");
        string error;
        StoredProcedures.CopyFile(source, target, out error, false);
        Assert.NotEqual("", error);
        Assert.Equal("old", File.ReadAllText(target));
        StoredProcedures.CopyFile(source, target, out error, true);
        Assert.Equal("", error);
        Assert.Equal("new", File.ReadAllText(target));
    }
}
