/*
 * Gives each sync item type a readable label for status names. A value with no case, such as an
 * undefined number cast to the enum, throws ArgumentOutOfRangeException.
 */
using System;

namespace Galroza.Services.DataSync.Status
{
	public static class SyncItemTypeExtensions
	{
		public static string Name(this SyncItemType type)
		{
			switch (type)
			{
				case SyncItemType.Sets: return "Exercise Sets";
				case SyncItemType.RangesOfMotion: return "Ranges of Motion";
				case SyncItemType.ProfileData: return "Profile Data";
				case SyncItemType.AllUserData: return "All User Data";
				case SyncItemType.PastUserData: return "Past User Data";
				case SyncItemType.SoftwareVersion: return "Software Version";
				case SyncItemType.EstopEvent: return "Estop Status Event";
				default: throw new ArgumentOutOfRangeException(nameof(type), type, $"Invalid {nameof(SyncItemType)}: {type}");
			}
		}
	}
}
