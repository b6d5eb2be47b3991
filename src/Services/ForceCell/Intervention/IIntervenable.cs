using Galroza.Services.ForceCell.HardwareStates;
using System.Collections.Generic;
using Galroza.Services.ForceCell.Exceptions;
using System.Threading.Tasks;
using System.Collections.ObjectModel;

namespace Galroza.Services.ForceCell.Intervention
{
	/// <summary>
	/// The owner that the intervention flow calls back into; its type parameter must identify its
	/// reader.
	/// </summary>
	public interface IIntervenable<TDeviceCommunication> where TDeviceCommunication : IReaderIdentifier
	{
		/// <summary>
		/// This is the function that will be invoked by the passed in IUserIntervention when someone must be told that Bluetooth is off,
		///  a device could not be found or anything like that.  It is likely to be called repeatedly
		/// </summary>
		/// <param name="nie"></param>
		/// <returns></returns>
		Task NeedsUserIntervention(NeedsInterventionException nie, ObservableCollection<ButtonDescription> replacementButtons = null);

		IEnumerable<HardwareFindResult<TDeviceCommunication>> ConnectionFailures { get; }

		string RememberedSource { get; }

		/// <summary>
		/// reconnect defaults to true, so callers that only want to clear the remembered source
		/// must pass false.
		/// </summary>
		Task ResetRememberedSource(bool reconnect = true);

		ConnectivityStatus Status { get; }
	}
}
