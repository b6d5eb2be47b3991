/*
 * Names the top-level status categories and provides shared instances for the real-time queue and
 * the startup sync. Equality and hashing use the name only, so a new key with the same name equals
 * the shared one.
 */
using System;
using Galroza.Services.OperationsNotification.Interfaces;
using Newtonsoft.Json;

namespace Galroza.Services.DataSync.Status
{
	public class TopLevelCategoryKey : ICategoryKey, IEquatable<TopLevelCategoryKey>
	{
		public static readonly TopLevelCategoryKey Queue = new TopLevelCategoryKey("Real-Time Notifications");
		public static readonly TopLevelCategoryKey Startup = new TopLevelCategoryKey("Startup Sync");

		public TopLevelCategoryKey(string name)
		{
			Name = name;
			// For example, "Startup Sync" becomes startup-sync; only spaces are replaced.
			PersistenceId = name.Replace(' ', '-').ToLowerInvariant();
		}

		public string Name { get; }

		[JsonIgnore]
		public string PersistenceId { get; }

		public bool Equals(TopLevelCategoryKey other)
		{
			if (other == null) return false;
			if (ReferenceEquals(this, other)) return true;
			return Name == other.Name;
		}

		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != GetType()) return false;
			return Equals((TopLevelCategoryKey) obj);
		}

		public override int GetHashCode()
		{
			return Name.GetHashCode();
		}
	}
}
