/*
 * Exception for data download failures, passing the message and an optional inner exception to the
 * base class.
 */
using System;

namespace Galroza.Services.DataSync.Exceptions
{
    public class DataDownloadException : Exception
    {
        public DataDownloadException(string message, Exception innerException = null)
            : base(message, innerException)
        {

        }
    }
}
