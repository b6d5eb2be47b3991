/*
 * Bit flags that combine with | to describe how a transaction runs. Each member uses its own
 * single bit, from 1 up to 512.
 */
using System;

namespace Galroza.Data
{
    [Flags]
    public enum TransactionFlags
    {
        Locked  = 0b001,
        Retry   = 0b010,
        RethrowExceptions = 0b100,
        AllowReadOnly = 0b1000,
        Read = 0b10000,
        Write = 0b100000,
        Start = 0b1000000,
        End = 0b10000000,
        LockTable = 0b100000000,
        UseTransactionCommitFlushPolicy = 0b1000000000
    }
}
