/*
 * Identifies status entries for processing one notification message type, optionally for one user.
 * The display name and persistence ID are built in the constructor and left out of JSON. Equality
 * and hashing use only the message type and user ID, so two keys built from the same pair match.
 */
using System;
using Galroza.Services.OperationsNotification.Interfaces;
using Newtonsoft.Json;

namespace Galroza.Services.DataSync.Status
{
	public class MessageProcessingCategoryKey : IEquatable<MessageProcessingCategoryKey>,
		ICategoryKey
	{
		public string MessageType { get; }

		public string UserId { get; }

		[JsonIgnore]
		public string Name { get; }

		[JsonIgnore]
		public string PersistenceId { get; }

		public MessageProcessingCategoryKey(string messageType, string userId)
		{
			MessageType = messageType;
			UserId = userId;
			Name = $"Processing a {messageType} notification";
			// For example, type "x" with user "u1" gives message-x-u1, and a null user gives
			// message-x.
			PersistenceId = userId != null
				? $"message-{messageType}-{userId}"
				: $"message-{messageType}";
		}

		public bool Equals(MessageProcessingCategoryKey other)
		{
			if (other == null) return false;
			if (ReferenceEquals(this, other)) return true;
			return MessageType == other.MessageType && UserId == other.UserId;
		}

		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != GetType()) return false;
			return Equals((MessageProcessingCategoryKey) obj);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				return (MessageType.GetHashCode() * 397) ^ (UserId != null ? UserId.GetHashCode() : 0);
			}
		}
	}
}
