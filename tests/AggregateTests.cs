using System;
using System.Data.SqlTypes;
using System.IO;
using Microsoft.SqlServer.Server;
using Xunit;

// Each aggregate runs as SQL Server runs it: two partials, the second serialized where the
// aggregate serializes itself, merged into the first, then terminated.
public class AggregateTests
{
    [Fact]
    public void BitwiseANDOfValues()
    {
        BitwiseAND first = new BitwiseAND(), second = new BitwiseAND();
        first.Init();
        first.Accumulate(5);
        first.Accumulate(7);
        second.Init();
        second.Accumulate(13);
        first.Merge(second);
        Assert.Equal(5L, first.Terminate().Value);
    }

    [Fact]
    public void BitwiseOROfValues()
    {
        BitwiseOR first = new BitwiseOR(), second = new BitwiseOR();
        first.Init();
        first.Accumulate(1);
        first.Accumulate(2);
        second.Init();
        second.Accumulate(4);
        first.Merge(second);
        Assert.Equal(7L, first.Terminate().Value);
    }

    [Fact]
    public void EffectiveDurationCountsOverlapsOnce()
    {
        EffectiveDuration first = new EffectiveDuration(), second = new EffectiveDuration();
        first.Init();
        first.Accumulate(At(10, 0), At(11, 0));
        first.Accumulate(At(13, 0), At(13, 30));
        second.Init();
        second.Accumulate(At(10, 30), At(12, 0));
        first.Merge(Pass(second));
        Assert.Equal(9000, first.Terminate().Value);
    }

    [Fact]
    public void SetBitMaskSetsBitsAndTrims()
    {
        sec_setBitMask first = new sec_setBitMask(), second = new sec_setBitMask();
        first.Init();
        first.Accumulate(1);
        first.Accumulate(0);
        second.Init();
        second.Accumulate(9);
        first.Merge(Pass(second));
        Assert.Equal(new byte[] { 2, 2 }, first.Terminate().Value);
    }

    [Fact]
    public void BitwiseORStringOfStrings()
    {
        BitwiseORString first = new BitwiseORString(), second = new BitwiseORString();
        first.Init();
        first.Accumulate("0101");
        second.Init();
        second.Accumulate("0011");
        first.Merge(Pass(second));
        Assert.Equal("0111" + new string('0', 508), first.Terminate());
    }

    private static SqlDateTime At(int hour, int minute)
    {
        return new SqlDateTime(new DateTime(2026, 1, 1, hour, minute, 0));
    }

    private static T Pass<T>(T partial) where T : IBinarySerialize, new()
    {
        MemoryStream stream = new MemoryStream();
        partial.Write(new BinaryWriter(stream));
        stream.Position = 0;
        T copy = new T();
        copy.Read(new BinaryReader(stream));
        return copy;
    }
}
