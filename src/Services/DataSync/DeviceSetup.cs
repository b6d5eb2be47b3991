/*
 * Holds whether a sync's condition held and whether the sync then worked.
 */
namespace Galroza.Services.DataSync
{
	public struct ConditionalSyncResult
	{
		public bool ConditionMet { get; set; }
		public bool SyncWorked { get; set; }
	}
}
