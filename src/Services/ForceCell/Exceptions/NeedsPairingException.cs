/*
 * Exception with no message or data; only its type distinguishes it.
 */
using System;

namespace Galroza.Services.ForceCell.Exceptions
{
    public class NeedsPairingException : Exception
    {
        public NeedsPairingException()
        {
        }
    }
}
