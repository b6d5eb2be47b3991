/*
 * Message body saying that a local user was matched to a cloud user, and when.
 */
using System;

namespace Galroza.Services.DataSync.Queue.MessageContents
{
    public class PastUserMatchedMessage : IMessageContents
    {
        public int LocalId { get; set; }
        public string UserId { get; set; }
        public DateTime MatchDate { get; set; }
    }
}
