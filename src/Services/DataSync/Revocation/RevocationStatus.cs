/*
 * Outcomes of revoking a user's data, from full deletion to which step failed.
 */
namespace Galroza.Services.DataSync.Revocation
{
	public enum RevocationStatus
	{
		FullyDeleted,
		SoftDeleted,
		SetsSyncPassFailed,
		RangesSyncPassFailed,
		FullDeletionFailed
	}
}
