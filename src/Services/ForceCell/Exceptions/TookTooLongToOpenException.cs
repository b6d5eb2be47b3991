/*
 * Returned, not thrown, by TryOpeningPort when an Open call exceeds 15 seconds.
 */
using System;

namespace Galroza.Services.ForceCell.Exceptions
{
    public class TookTooLongToOpenException : Exception
    {
        public TookTooLongToOpenException()
        {
        }
    }
}
