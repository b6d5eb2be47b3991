/*
 * What an unpair state needs from its owner: the current connector-source pair and its state, the
 * hardware piece, and a logger. It also provides closing the read sources and raising a user
 * intervention with optional extra buttons.
 */
using System.Threading.Tasks;
using Galroza.Services.ForceCell.Exceptions;
using Galroza.Services.ForceCell.Logging;
using Galroza.Services.ForceCell.DataSource;
using System.Collections.ObjectModel;

namespace Galroza.Services.ForceCell.HardwareStates
{
    public interface IUnpairStateCompatible
    {
        HardwareConnectorSourcePair ConnectorSourcePair { get; }

        DataSourceState SourceState { get; }
        
        HardwarePiece HardwarePiece { get; }

        void CloseReadSources();
        
        HardwareLogger OpsLogger { get; }

		Task NeedsUserIntervention(
			NeedsInterventionException needsInterventionException,
			ObservableCollection<ButtonDescription> additionalButtons = null);
	}
}
