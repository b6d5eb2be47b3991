/*
 * Minimal parent contract for protocol setup: set the protocol by type, and read the current
 * movement mode and protocol.
 */
using System.ComponentModel;
using Galroza.Data.Domain;
using Galroza.Screens.ExerciseScreen.MovementMode;
using Galroza.Screens.ExerciseScreen.Protocol;
using Galroza.Screens.ExerciseScreen.SetPositions;

namespace Galroza.Screens.ExerciseScreen.ViewModel {
    public interface IProtocolSetupCompatible : INotifyPropertyChanged {
        void SetProtocol(ProtocolType type);
        IMovementMode MovementMode { get; }
        IProtocol Protocol { get; }
    }
}
