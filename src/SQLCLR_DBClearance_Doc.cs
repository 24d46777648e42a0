/*
 * Two SQL Server CLR aggregates fold rows into a set of flags. sec_setBitMask marks bit Value%8 of
 * byte Value/8 for each nonzero integer and returns the bytes with trailing zero bytes trimmed.
 * BitwiseORString ORs '1' positions of strings into a running string. Each keeps partial state
 * between calls through Write and Read, which must use the same layout.
 */
using System;
using System.IO;
using Microsoft.SqlServer.Server;
using System.Data.SqlTypes;



////*********** SQLCLR bitset aggregate  ************//

[Serializable]
[Microsoft.SqlServer.Server.SqlUserDefinedAggregate(Format.UserDefined, IsInvariantToNulls = true, IsInvariantToDuplicates = true, IsInvariantToOrder = false, MaxByteSize = -1)]
public class sec_setBitMask : IBinarySerialize
{
    /// <summary>
    /// Sized in Init; bit n of the set sits in byte n/8 at position n%8.
    /// </summary>
    private byte[] bitset;

    public void Init()
    {
        bitset = new byte[2000];
    }

    public void Accumulate(SqlInt32 Value)
    {

        // Zero is skipped, and a SQL NULL compare is not true, so NULL is skipped as well.
        if (Value != 0)
        {

            // Example: Value 10 gives byte 1 and mask 1<<2 = 4.
            int ByteToChange = (int)Value / 8;
            //// one is left shifted  ?? times to create a mask to be bitwise or'ed with 
            int BitsToFlip = 1 << ((int)Value % 8);

            bitset[(ByteToChange)] = (byte)(bitset[(ByteToChange)] | BitsToFlip);


        }



    }

    public void Merge(sec_setBitMask Group)
    {
        // ORs each byte of the other partial result into this one, so a bit set in either group
        // stays set.
        for (int j = 0; j < Group.bitset.Length; j++)
        {
            bitset[j] = (byte)(bitset[j] | Group.bitset[j]);
        }


    }


    public SqlBinary Terminate()
    {
        //// now that the set maybe much smaller trim it down
        int lastIndex = this.bitset.Length - 1; // get the last inidex of the array

        // Walks back past trailing zero bytes; when all bytes are zero, lastIndex ends at -1 and
        // an empty binary is returned.
        while (lastIndex >= 0 && this.bitset[(lastIndex)] == 0)
        {
            lastIndex = lastIndex - 1;
        }

        byte[] newArray = new byte[lastIndex + 1];

        Array.Copy(this.bitset, 0, newArray, 0, lastIndex + 1);


        return new SqlBinary(newArray);
    }

    public void Read(BinaryReader r)
    {
        // The length prefix written by Write tells how many bytes to read back.
        int n = r.ReadInt32();
        bitset = r.ReadBytes(n);

    }

    public void Write(BinaryWriter w)
    {
        w.Write(bitset.Length);
        w.Write(bitset);

    }
}


////*********** SQLCLR bitwise or for strings  ************//

[Serializable]
[Microsoft.SqlServer.Server.SqlUserDefinedAggregate(Format.UserDefined, IsInvariantToNulls = true, IsInvariantToDuplicates = true, IsInvariantToOrder = false, MaxByteSize = -1)]
public class BitwiseORString : IBinarySerialize
{
    private System.Text.StringBuilder partialStringBuilder;
    private string partialString
    {
        get
        {
            return partialStringBuilder.ToString();
        }
        set
        {
            partialStringBuilder = new System.Text.StringBuilder(value);
        }
    }


    public void Init()
    {
        // Starts as a run of '0' characters, one per position an input can mark.
        partialStringBuilder = new System.Text.StringBuilder("00000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000");
    }

    public void Accumulate(String inputStr)
    {
        if (!String.IsNullOrEmpty(inputStr))
        {
            for (int i = 0; i < inputStr.Length; i++)
            {
                // Only '1' changes state, so a position once '1' stays '1': "0101" then "1100"
                // leaves "1101".
                if (inputStr[i] == '1')
                {
                    partialStringBuilder[i] = '1';
                }

            }
        }
    }

    public void Merge(BitwiseORString group)
    {
        // Runs the other group's string through Accumulate, ORing its '1' positions into this one.
        this.Accumulate(group.Terminate());
    }

    public String Terminate()
    {


        return partialString;
    }

    public void Read(BinaryReader r)
    {
        // The length is discarded because ReadString reads the length prefix that
        // BinaryWriter.Write(string) wrote.
        r.ReadInt32();
        partialString = r.ReadString();

    }

    public void Write(BinaryWriter w)
    {

        w.Write(partialString.Length);
        w.Write(partialString);

    }
}
