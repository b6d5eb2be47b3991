/*
 * Lists the causes for which a download can be reported as failed.
 */
namespace Galroza.Updater
{
	public enum DownloadFailReason
	{
		Cancelled,
		VersionParseFailed,
		HttpProblem,
		LengthAndChecksumParseFailed,
		LengthAndChecksumVerificationFailed
	}
}
