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
					return Infrastructure.IconStatus.Active;
				case MessageType.Running:
					return Infrastructure.IconStatus.Active;
				case MessageType.Failed:
					return Infrastructure.IconStatus.Error;
				case MessageType.Complete:
					return Infrastructure.IconStatus.OK;
				default:
					return Infrastructure.IconStatus.Unknown;
			}
		}
	}
}
