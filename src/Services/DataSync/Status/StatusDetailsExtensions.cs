/*
 * Maps a status message type to an icon state. Processing and running show connecting, failed
 * shows error, complete shows working as expected, and any other type shows unknown.
 */
using Galroza.Infrastructure;
using Galroza.Services.OperationsNotification.Interfaces;

namespace Galroza.Services.DataSync.Status
{
	public static class StatusDetailsExtensions
	{
		public static IconStatus IconStatus(this IStatusDetails details)
		{
			switch (details.MessageType)
			{
				case MessageType.Processing:
					return Infrastructure.IconStatus.Connecting;
				case MessageType.Running:
					return Infrastructure.IconStatus.Connecting;
				case MessageType.Failed:
					return Infrastructure.IconStatus.Error;
				case MessageType.Complete:
					return Infrastructure.IconStatus.WorkingAsExpected;
				default:
					return Infrastructure.IconStatus.Unknown;
			}
		}
	}
}
