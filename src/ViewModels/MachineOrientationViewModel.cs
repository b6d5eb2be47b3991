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
    ///     Asks which machine this is, among those the exercise selection knows: the motor-driven one, or the
    ///     orientations of the load-cell machine.
    /// </summary>
    public class MachineOrientationViewModel : BindableBase
    {
        public MachineOrientationViewModel(IEventAggregator eventAggregator, MachineOptions options)
        {
            // With a motion controller only Omni is offered; otherwise the three load-cell
            // orientations, never Omni.
            MachineTypes = options.MotionControllerEnabled
                ? new[] { MachineType.Omni }
                : new[] { MachineType.Horizontal, MachineType.Vertical, MachineType.Core };

            // CanExecute is false for null, so a bound control stays disabled until a machine type
            // is given.
            ChooseCommand = new DelegateCommand<MachineType?>(
                machineType => eventAggregator.GetEvent<MachineTypeChosen>().Publish(machineType.Value),
                machineType => machineType.HasValue);
        }

        public IReadOnlyList<MachineType> MachineTypes { get; }

        public DelegateCommand<MachineType?> ChooseCommand { get; }
    }
}
