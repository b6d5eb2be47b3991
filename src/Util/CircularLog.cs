using Galroza.Services.OperationsNotification;

namespace Galroza.Util
{
    /// <summary>
    ///     The last <c>length</c> log lines, oldest first.
    /// </summary>
    public class CircularLog : CircularLog<string>
    {
        /// <summary>
        /// length is passed unchanged to the generic base.
        /// </summary>
        public CircularLog(int length) : base(length)
        {
        }
    }
}
