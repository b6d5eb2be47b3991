/*
 * Exception whose InitializationErrorType records why a load-cell read attempt failed, such as no
 * data or out-of-range data.
 */
using System;

namespace Galroza.Services.ForceCell.LoadCell.Connecting
{
    public class InitializationException : Exception
    {
        internal InitializationErrorType Type { get; }

        internal InitializationException(InitializationErrorType type) : base(
            "An error occurred while initialing the load cell")
        {
            Type = type;
        }
    }
}
