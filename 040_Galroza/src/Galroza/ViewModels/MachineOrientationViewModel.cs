using System.Collections.Generic;
using Galroza.Config;
using Galroza.Events;
using Galroza.Model;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;

namespace Galroza.ViewModels
{
    /// <summary>
    ///     Asks which machine this is: the motor-driven machines whose ranges of motion the program knows,
    ///     or the machine orientations that have preset routines.
    /// </summary>
    public class MachineOrientationViewModel : BindableBase
    {
        public MachineOrientationViewModel(IEventAggregator eventAggregator, MachineOptions options)
        {
            MachineTypes = options.MotionControllerEnabled
                ? new[] { MachineType.Omni, MachineType.AirLegs, MachineType.Trunk, MachineType.ArmPull, MachineType.ArmPush }
                : new[] { MachineType.DualInroadLowerStart, MachineType.DualInroadUpperStart, MachineType.DualTowerUpperStart, MachineType.Inroad3 };

            ChooseCommand = new DelegateCommand<MachineType?>(
                machineType => eventAggregator.GetEvent<MachineTypeChosen>().Publish(machineType.Value),
                machineType => machineType.HasValue);
        }

        public IReadOnlyList<MachineType> MachineTypes { get; }

        public DelegateCommand<MachineType?> ChooseCommand { get; }
    }
}
