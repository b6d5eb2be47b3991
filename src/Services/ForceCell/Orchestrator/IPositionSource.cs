/*
 * Exposes a position as a double, with property change notification.
 */
using System.ComponentModel;

namespace Galroza.Services.ForceCell.Orchestrator
{
	public interface IPositionSource : INotifyPropertyChanged
	{
		double Position { get; }
	}
}
