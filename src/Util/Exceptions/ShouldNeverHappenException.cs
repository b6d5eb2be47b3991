using System;

namespace Galroza.Util.Exceptions
{
    /// <summary>
    ///     Thrown where the code has reached a state that its logic rules out.
    /// </summary>
    public class ShouldNeverHappenException : Exception
    {
        /// <summary>
        /// The default message is for callers with nothing more specific to say.
        /// </summary>
        public ShouldNeverHappenException() : base("This should never happen.")
        {
        }

        public ShouldNeverHappenException(string message) : base(message)
        {
        }

        /// <summary>
        /// The cause is kept as InnerException, so NiceLog prints it below this one.
        /// </summary>
        public ShouldNeverHappenException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
