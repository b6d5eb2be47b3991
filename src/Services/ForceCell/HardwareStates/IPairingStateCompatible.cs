/*
 * Members a pairing state needs from its owner: the current connector-source pair, the source
 * state and the hardware piece. It also offers a way to raise a user intervention with optional
 * extra buttons, and a call to connect to a given pair.
 */
using Galroza.Services.ForceCell.Exceptions;
using Galroza.Services.ForceCell.DataSource;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Galroza.Services.ForceCell.HardwareStates
{

	public interface IPairingStateCompatible
	{
		HardwareConnectorSourcePair ConnectorSourcePair { get; }

		DataSourceState SourceState { get; }
		
		HardwarePiece HardwarePiece { get; }
		
		Task NeedsUserIntervention(
			NeedsInterventionException needsInterventionException,
			ObservableCollection<ButtonDescription> additionalButtons = null);
		
		Task ConnectToDevice(HardwareConnectorSourcePair connectorSourcePair);
	}
}
