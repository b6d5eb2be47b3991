/*
 * Identifies a sync status entry by direction, item type and user cloud ID, with a machine-wide ID
 * used when no user is given. Name and PersistenceId are computed once in the constructors and
 * skipped in JSON, so a deserialized key rebuilds them through the JSON constructor. Equality and
 * hashing compare the cloud ID without regard to case, so keys that match also hash alike.
 */
using System;
using Galroza.Data.Domain;
using Galroza.Services.OperationsNotification.Interfaces;
using Newtonsoft.Json;

namespace Galroza.Services.DataSync.Status
{
	public class SyncCategoryKey : ICategoryKey, IEquatable<SyncCategoryKey>
	{
		private const string MachineWideIdentifier = "MachineWide";

		public SyncDirection Direction { get; }
		public SyncItemType ItemType { get; }
		public string UserCloudId { get; }

		public string UsersName { get; private set; }

		public SyncCategoryKey(SyncDirection direction, SyncItemType itemType, User user)
		{
			Direction = direction;
			ItemType = itemType;
			UserCloudId = user.CloudId;
			// Keeps only the initials: "Ann" and "Lee" give "A L". A null name adds nothing to its
			// part. UsersName is set only here and must come before BuildName, which reads it.
			UsersName = $"{user.FirstName?.Substring(0, Math.Min(1, user.FirstName.Length))} {user.LastName?.Substring(0, Math.Min(1, user.LastName.Length))}";
			Name = BuildName();
			PersistenceId = BuildPersistenceId();
		}

		private string BuildName()
		{
			// For example, Upload with SoftwareVersion and no user gives "Uploading Software
			// Version for the machine".
			return $"{Direction}ing {ItemType.Name()} for {UsersName ?? (UserCloudId == MachineWideIdentifier ? "the machine" : "a user")}";
		}

		[JsonConstructor]
		public SyncCategoryKey(SyncDirection direction, SyncItemType itemType, string userCloudId = MachineWideIdentifier)
		{
			Direction = direction;
			ItemType = itemType;
			UserCloudId = userCloudId;
			Name = BuildName();
			PersistenceId = BuildPersistenceId();
		}

		private string BuildPersistenceId()
		{
			return $"sync-{Direction}-{ItemType}-{UserCloudId}";
		}

		public bool Equals(SyncCategoryKey other)
		{
			if (other == null) return false;
			if (ReferenceEquals(this, other)) return true;
			return Direction == other.Direction && ItemType == other.ItemType &&
			       string.Equals(UserCloudId, other.UserCloudId, StringComparison.InvariantCultureIgnoreCase);
		}

		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (ReferenceEquals(this, obj)) return true;
			return obj.GetType() == GetType() && Equals((SyncCategoryKey) obj);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				var hashCode = (int) Direction;
				hashCode = (hashCode * 397) ^ (int) ItemType;
				hashCode = (hashCode * 397) ^ (UserCloudId != null
					? StringComparer.InvariantCultureIgnoreCase.GetHashCode(UserCloudId)
					: 0);
				return hashCode;
			}
		}

		[JsonIgnore]
		public string Name { get; }

		[JsonIgnore]
		public string PersistenceId { get; }
	}
}
