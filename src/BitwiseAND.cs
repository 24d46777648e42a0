/*
 * Aggregates SQL bigint values by bitwise AND: Init starts from -1, which has all bits set, each
 * Accumulate ANDs in one value, and Merge ANDs in another group's partial result.
 */
using Microsoft.SqlServer.Server;
using System;
using System.Data.SqlTypes;

[Serializable]
[Microsoft.SqlServer.Server.SqlUserDefinedAggregate(Format.Native)]
public struct BitwiseAND
{
    SqlInt64 partialResult;
    public void Init()
    {
        this.partialResult = -1;
    }

    public void Accumulate(SqlInt64 Value)
    {
        this.partialResult &= Value;
    }

    public void Merge(BitwiseAND Group)
    {
        this.Accumulate(Group.Terminate());
    }

    public SqlInt64 Terminate()
    {
        return this.partialResult;
    }
}
