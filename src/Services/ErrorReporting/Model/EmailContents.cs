namespace Galroza.Services.ErrorReporting.Model
{
    /// <summary>A spooled e-mail to the developers, as the mailer reads it from message_*.json.</summary>
    public class EmailContents
    {
        /// <summary>
        /// Public setters let both properties be filled when the spooled JSON is read.
        /// </summary>
        public string SubjectLine { get; set; }

        public string Body { get; set; }
    }
}
