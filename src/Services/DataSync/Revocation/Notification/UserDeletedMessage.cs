/*
 * Queue message payload for a user deletion, carrying the user's id and a timestamp.
 */
using System;
using Galroza.Services.DataSync.Queue.MessageContents;

namespace Galroza.Services.DataSync.Revocation.Notification
{
    public class UserDeletedMessage : IMessageContents
    {
        public string UserId { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
