/*
 * Which way a sync action moves data, or whether it unsyncs or deletes.
 */
namespace Galroza.Services.DataSync.Status
{
	public enum SyncDirection
	{
		Upload,
		Download,
		DeSync,
		Delete
	}
}
