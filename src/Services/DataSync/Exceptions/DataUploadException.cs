/*
 * Exception for data upload failures, passing the message and optional inner exception to the
 * base.
 */
using System;

namespace Galroza.Services.DataSync.Exceptions
{
    public class DataUploadException : Exception
    {
        public DataUploadException(string message, Exception innerException = null)
            : base(message, innerException)
        {

        }
    }
}
