/*
 * Queue payload naming a user whose cloud sets changed, and when that change happened.
 */
using System;
using Galroza.Services.DataSync.Queue.MessageContents;

namespace Galroza.Services.DataSync.ExerciseSets.Notification
{
    public class SetsUpdatedForUserMessage : IMessageContents
    {
        public string UserId { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
