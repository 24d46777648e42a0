/*
 * Computes 32-bit MurmurHash3 values of strings and splits the signed 32-bit hash space into
 * contiguous, inclusive ranges so keys can be partitioned by hash. Range holds a min and max pair
 * and converts to and from a hexadecimal 'min-max' string. PartitionRange steps through the space
 * in equal nominal sizes and, when steps are large, snaps each boundary to a 65536-aligned block.
 * GetPartitions applies this to the whole int range and returns the text forms.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
namespace DM2WebLib
{
    using uint32_t = System.UInt32;
    using uint64_t = System.UInt64;
    using int8_t = System.SByte;
    public class DM2IndexHashRange
    {
        private static uint32_t rotl32(uint32_t x, int8_t r)
        {
            return (x << r) | (x >> (32 - r));
        }

        //-----------------------------------------------------------------------------
        // Finalization mix - force all bits of a hash block to avalanche

        private static uint32_t fmix32(uint32_t h)
        {
            h ^= h >> 16;
            h *= 0x85ebca6b;
            h ^= h >> 13;
            h *= 0xc2b2ae35;
            h ^= h >> 16;

            return h;
        }
        /// <summary>
        /// Each full 4-byte block is read with BitConverter in the machine's byte order, mixed and
        /// folded into h1. The last one to three bytes are combined through the fall-through
        /// switch. Finally the length is folded in and fmix32 spreads the bits. The unsigned result
        /// is cast to int, so hashes can be negative and match the signed ranges below.
        /// </summary>
        private static int MurmurHash3_x86_32(byte[] data, int len, uint32_t seed)
        {
            int nblocks = len / 4;
            uint32_t h1 = seed;
            uint32_t c1 = 0xcc9e2d51;
            uint32_t c2 = 0x1b873593;

            for (int i = 0; i < nblocks; i++)
            {
                uint32_t k1 = BitConverter.ToUInt32(data, i * 4);

                k1 *= c1;
                k1 = rotl32(k1, 15);
                k1 *= c2;

                h1 ^= k1;
                h1 = rotl32(h1, 13);
                h1 = h1 * 5 + 0xe6546b64;
            }

            int tail = nblocks * 4;
            uint32_t k2 = 0;

            switch (len & 3)
            {
                case 3: k2 ^= (uint32_t)data[tail + 2] << 16; goto case 2;
                case 2: k2 ^= (uint32_t)data[tail + 1] << 8; goto case 1;
                case 1:
                    k2 ^= (uint32_t)data[tail + 0];
                    k2 *= c1;
                    k2 = rotl32(k2, 15);
                    k2 *= c2;

                    h1 ^= k2;
                    break;
            }

            //finalization
            h1 ^= (uint32_t)len;
            h1 = fmix32(h1);
            return (int)h1;
        }
        public static int MurmurHash3_x86_32(string key, uint32_t seed)
        {
            // Encoding.ASCII gives one byte per character and replaces characters outside ASCII
            // with '?', so key.Length equals the byte count.
            var bytes = Encoding.ASCII.GetBytes(key);
            return MurmurHash3_x86_32(bytes, key.Length, seed);
        }

        public class Range
        {
            public Range(int min, int max)
            {
                this.min = min;
                this.max = max;
            }

            /// <summary>
            /// Splits at the first '-' and reads both sides as hexadecimal, the form ToString
            /// writes. Values are parsed as Int64 and cast to int, so 80000000 becomes
            /// Int32.MinValue and round-trips with ToString. Text with no '-' makes Substring throw
            /// ArgumentOutOfRangeException.
            /// </summary>
            public static Range fromString(string range)
            {
                var i = range.IndexOf('-');
                String minStr = range.Substring(0, i);
                String maxStr = range.Substring(i + 1);
                Int64 minL = Convert.ToInt64(minStr, 16);
                Int64 maxL = Convert.ToInt64(maxStr, 16);
                return new Range((int)minL, (int)maxL);
            }
            public bool includes(int hash)
            {
                // Both ends are inclusive.
                return (hash >= this.min && hash <= this.max);
            }
            public override string ToString()
            {
                return this.min.ToString("x") + "-" + this.max.ToString("x");
            }

            public int min;
            public int max;
        };
        /**
        * This method divides the specified hash range of linearly into a number of
        * partitions. If a range is not specified, then the whole range of 32-bit signed
        * integers is used.
        */
        public static List<Range> PartitionRange(int partitions, Range range = null)
        {
            // Alignment applies only when the step clamp is at least (1 << 16) * 16 = 1048576. In
            // that case a boundary whose low 16 bits are not all ones moves to the nearer of the
            // two values 65536 below or above it with those bits set. The lower one is taken only
            // if it stays above currentMin.
            const int span0 = 16;
            const int stride = 65536;
            if (range == null)
                range = new Range(Int32.MinValue, Int32.MaxValue);

            int min = range.min;
            int max = range.max;
            if (max < min)
            {
                return null;
            }

            if (partitions == 0)
            {
                return null;
            }

            // Arithmetic is done in long so that prevMin + clamp cannot overflow near
            // Int32.MaxValue, and clamp keeps every step at least 1.
            long avgSize = ((long)max - min) / partitions;
            long clamp = Math.Max(1, avgSize);
            List<Range> result = new List<Range>(partitions);

            long currentMin = min;
            long extendedMax = currentMin;
            long prevMin = min;

            long curMax = prevMin;
            uint stride_mask = stride - 1;
            int span = span0;
            bool clampCheck = clamp >= (1 << span) * span;
            // curMax and prevMin follow the unadjusted boundaries, so an alignment shift in one
            // partition does not push the later ones. Example with two partitions over the full
            // range: clamp is 2147483647 and the first boundary is -1, whose low bits are already
            // 0xFFFF, giving Int32.MinValue to -1. The second partition starts at 0 and is set to
            // max.
            while (curMax < max)
            {
                curMax = prevMin + clamp;
                extendedMax = curMax;

                if (clampCheck && ((extendedMax & stride_mask) != stride_mask))
                {
                    long bias, lowerAdj, upperAdj;
                    bias = 1 << span;
                    lowerAdj = (extendedMax | stride_mask) - bias;
                    upperAdj = (extendedMax | stride_mask) + bias;

                    if (
                         (extendedMax - lowerAdj) < (upperAdj - extendedMax)
                         && lowerAdj > currentMin // Don't decrease the max hash
                       )
                    {
                        extendedMax = lowerAdj;
                    }
                    else
                    {
                        extendedMax = upperAdj;
                    }
                }

                // Last partition should use the user-specified range
                if (result.Count == partitions - 1)
                    extendedMax = max;

                result.Add(new Range((int)currentMin, (int)extendedMax));

                // The next partition starts right after the adjusted end, so the ranges leave no
                // gaps and do not overlap.
                currentMin = extendedMax + 1;
                prevMin = curMax + 1;
            }

            return result;
        }

        /* returns partition ranges in string format*/
        public static List<string> GetPartitions(int nPartitions)
        {
            // For two partitions this returns 80000000-ffffffff and 0-7fffffff, which
            // Range.fromString reads back.
            if (nPartitions == 0) return null;

            var partitions = PartitionRange(nPartitions);

            var rangeStrings = new List<string>(nPartitions);
            foreach (var range in partitions)
            {
                rangeStrings.Add(range.ToString());
            }

            return rangeStrings;
        }
    }
}
