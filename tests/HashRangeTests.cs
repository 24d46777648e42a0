using System;
using System.Collections.Generic;
using DM2WebLib;
using Xunit;

public class HashRangeTests
{
    [Fact]
    public void MurmurHashOfKnownKey()
    {
        Assert.Equal(613153351, DM2IndexHashRange.MurmurHash3_x86_32("hello", 0));
    }

    [Fact]
    public void PartitionsCoverTheRangeInOrder()
    {
        foreach (int count in new[] { 1, 3, 4, 7, 100 })
        {
            AssertCovers(DM2IndexHashRange.PartitionRange(count), count, int.MinValue, int.MaxValue);
        }
        AssertCovers(DM2IndexHashRange.PartitionRange(3, new DM2IndexHashRange.Range(-10, 20)), 3, -10, 20);

        List<string> partitions = DM2IndexHashRange.GetPartitions(4);
        Assert.Equal(new[] { "80000000-bfffffff", "c0000000-ffffffff", "0-3fffffff", "40000000-7fffffff" }, partitions);
        Assert.Null(DM2IndexHashRange.GetPartitions(0));
    }

    [Fact]
    public void RangeTextAndIncludes()
    {
        DM2IndexHashRange.Range range = DM2IndexHashRange.Range.fromString("c0000000-ffffffff");
        Assert.Equal(int.MinValue / 2, range.min);
        Assert.Equal(-1, range.max);
        Assert.Equal("c0000000-ffffffff", range.ToString());
        Assert.True(range.includes(-1));
        Assert.True(range.includes(int.MinValue / 2));
        Assert.False(range.includes(0));
        Assert.False(range.includes(int.MinValue / 2 - 1));
    }

    private static void AssertCovers(List<DM2IndexHashRange.Range> ranges, int count, int min, int max)
    {
        Assert.Equal(count, ranges.Count);
        Assert.Equal(min, ranges[0].min);
        Assert.Equal(max, ranges[count - 1].max);
        for (int i = 0; i < count; i++)
        {
            Assert.True(ranges[i].min <= ranges[i].max);
            if (i > 0)
            {
                Assert.Equal((long)ranges[i - 1].max + 1, ranges[i].min);
            }
        }
    }
}
