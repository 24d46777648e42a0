/*
 * Sums, in whole seconds, the time covered by a set of start/end intervals, counting overlapping
 * stretches once. Accumulate and Merge keep the slots as a list of intervals that don't overlap
 * one another, fusing each incoming interval with every stored one it overlaps. Terminate adds up
 * their lengths, and Write and Read carry the list between the server's serialization steps as a
 * count followed by tick pairs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.SqlServer.Server;
using System.Data.SqlTypes;

[Serializable]
[SqlUserDefinedAggregate(Format.UserDefined, IsInvariantToNulls = false, IsInvariantToDuplicates = true, IsInvariantToOrder = true,
MaxByteSize = -1)]
public class EffectiveDuration : IBinarySerialize
{
    /// <summary>
    /// No two stored intervals overlap, which lets Terminate sum lengths without counting any time
    /// twice.
    /// </summary>
    private List<Slot> slots;

    public EffectiveDuration()
    {
        slots = new List<Slot>();
    }

    public void Init()
    {
        if (slots == null)
        {
            slots = new List<Slot>();
        }
        slots.Clear();
    }

    /// <summary>
    /// A null start or end makes .Value throw. Example: stored [10:00,10:30] and new [10:20,11:00]
    /// overlap, so the new slot widens to [10:00,11:00], the stored one is removed, and the widened
    /// one is added.
    /// </summary>
    public void Accumulate(SqlDateTime startTime, SqlDateTime endTime)
    {
        Slot s = new Slot(startTime.Value, endTime.Value);
        // Index advances only when nothing was removed, since RemoveAt shifts the next slot into
        // the current position.
        for (int Index = 0; Index < slots.Count;)
        {
            if (s.Merge(slots[Index]))
            {
                slots.RemoveAt(Index);
            }
            else
            {
                Index++;
            }
        }
        slots.Add(s);
    }

    /// <summary>
    /// Folds in each of the other group's slots the same way Accumulate folds in a new interval.
    /// </summary>
    public void Merge(EffectiveDuration other)
    {
        foreach (Slot ds in other.slots)
        {
            for (int index = 0; index < slots.Count;)
            {
                if (ds.Merge(slots[index]))
                {
                    slots.RemoveAt(index);
                }
                else
                {
                    index++;
                }
            }
            slots.Add(ds);
        }
    }

    public SqlInt32 Terminate()
    {
        double duration = 0;
        foreach (Slot s in slots)
        {
            duration += s.Duration;
        }
        // The cast drops fractions of a second, so 90.7 seconds gives 90.
        return new SqlInt32((int)duration);
    }

    /// <summary>
    /// Appends to the list the constructor created. The layout must match Write: an Int32 count,
    /// then the start and end ticks of each slot.
    /// </summary>
    public void Read(BinaryReader r)
    {
        int Size = r.ReadInt32();
        for (int i = 0; i < Size; i++)
        {
            Slot s = new Slot();
            s.Read(r);
            slots.Add(s);
        }
    }

    public void Write(BinaryWriter w)
    {
        w.Write(slots.Count);
        foreach (Slot s in slots)
        {
            s.Write(w);
        }
    }

    private class Slot : IBinarySerialize, IComparable
    {
        private DateTime StartTime;
        private DateTime EndTime;

        public Slot(DateTime stTime, DateTime endTime)
        {
            StartTime = stTime;
            EndTime = endTime;
        }

        public Slot()
        {
            StartTime = DateTime.MinValue;
            EndTime = DateTime.MinValue;
        }

        /// <summary>
        /// The comparisons are strict, so intervals that only touch, such as [1,2] and [2,3], stay
        /// separate; the summed duration is the same either way.
        /// </summary>
        public bool IsOverlapped(Slot s)
        {
            return ((StartTime.Ticks < s.EndTime.Ticks) && (EndTime.Ticks > s.StartTime.Ticks));
        }

        public double Duration
        {
            get
            {
                return EndTime.Subtract(StartTime).TotalSeconds;
            }
        }

        /// <summary>
        /// On overlap, widens this slot to span both and returns true so the caller can drop the
        /// other slot.
        /// </summary>
        public bool Merge(Slot s)
        {
            if (IsOverlapped(s))
            {
                StartTime = (StartTime < s.StartTime) ? StartTime : s.StartTime;
                EndTime = (EndTime > s.EndTime) ? EndTime : s.EndTime;
                return true;
            }
            return false;
        }

        public void Read(BinaryReader r)
        {
            StartTime = new DateTime(r.ReadInt64());
            EndTime = new DateTime(r.ReadInt64());
        }

        public void Write(BinaryWriter w)
        {
            w.Write(StartTime.Ticks);
            w.Write(EndTime.Ticks);
        }

        public int CompareTo(object obj)
        {
            Slot temp = (Slot)obj;
            return StartTime.CompareTo(temp.StartTime);
        }
    }
}
