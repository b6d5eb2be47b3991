/*
 * Exception that carries a ReadError code next to its message and an optional inner exception; its
 * constructor is internal.
 */
using System;
using Galroza.Services.ForceCell.LoadCell;

namespace Galroza.Services.ForceCell.Exceptions
{
    internal class HardwareReadingException : Exception
    {
        internal ReadError Error { get; }

        internal HardwareReadingException(ReadError error, string message, Exception nestedException = null) : base(message, nestedException)
        {
            Error = error;
        }
    }
}
