/*
 * What a starting state needs from its owner: the remembered source string, and the function
 * mapping a string to a piece and format. It also covers logging, clearing failures, device
 * discovery and connecting to a pair.
 */
using Galroza.Services.ForceCell.Logging;
using System;
using System.Threading.Tasks;

namespace Galroza.Services.ForceCell.HardwareStates
{
	public interface IStartingStateCompatible
	{
		string RememberedSource { get; }

		Task ConnectToDevice(HardwareConnectorSourcePair pair);

		Task DiscoverDevices();

		void ClearFailures();

		HardwareLogger OpsLogger { get; }

		Func<string, (HardwarePiece, HardwareFormat)> ConnectorBuilderFunc { get; }

		DataSource.DataSourceState SourceState { get; }
	}
}
