/*
 * Observable status of a hardware connection that also reports exceptions: main and sub text, a
 * ConnectivityStatus, the buttons to show, and ApplyState to act on it.
 */
using Galroza.Util.NotifyException;
using Galroza.Services.ForceCell.Logging;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Galroza.Services.ForceCell.HardwareStates
{
	public interface IHardwareStatus : INotifyPropertyChanged, IExceptionHappened
	{
		string MainStatus { get; }

		string SubStatus { get; }

		Task ApplyState();

		ConnectivityStatus Status { get; }

		ObservableCollection<ButtonDescription> Buttons { get; }
	}
}
