/*
 * Exception type that carries only a caller-supplied message and no other data.
 */
using System;

namespace Galroza.Services.ForceCell.Exceptions
{
    public class InUseByOtherHardwarePieceException : Exception
    {
        public InUseByOtherHardwarePieceException(string message) : base(message)
        {
        }
    }
}
