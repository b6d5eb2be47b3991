/*
 * Exception type that carries only a caller-supplied message and no other data.
 */
using System;

namespace Galroza.Services.ForceCell.Exceptions
{
    public class DataSourceDoesNotExistException : Exception
    {
        public DataSourceDoesNotExistException(string message) : base(message)
        {
        }
    }
}
