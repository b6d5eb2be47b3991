using System;

namespace Galroza.Data
{
    [Flags]
    public enum TransactionFlags
    {
        Locked  = 0b001,
        Retry   = 0b010
    }
}
