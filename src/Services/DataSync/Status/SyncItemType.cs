/*
 * The kinds of data that a sync action can concern.
 */
namespace Galroza.Services.DataSync.Status
{
	public enum SyncItemType
	{
		Sets,
		RangesOfMotion,
		ProfileData,
		AllUserData,
		PastUserData,
		SoftwareVersion,
		EstopEvent
	}
}
