/*
 * Turns a controller's IsPluggedIn and IsNeeded flags into two user-facing status strings and
 * raises PropertyChanged for each one. The strings are recomputed on every PropertyChanged from
 * the controller and once in the constructor, so they are set before any binding reads them.
 * Status is fixed at Ok and Buttons starts empty.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using Galroza.Services.ForceCell.HardwareStates;
using Galroza.Util.NotifyException;

namespace Galroza.Services.GameController
{
    public class ControllerStatusState : IHardwareStatus, INotifyPropertyChanged, IExceptionHappened
    {
        private readonly IControllerWrapperEvents _controller;
        private string _mainStatus;
        private string _subStatus;

        public ControllerStatusState(IControllerWrapperEvents controller)
        {
            _controller = controller;
            // The handler ignores which property changed, so any controller change, including
            // NeedsComputerRestart, recomputes both strings.
            _controller.PropertyChanged += (sender, args) => ApplyState();
            Buttons = new ObservableCollection<ButtonDescription>();
            // The initial evaluation fills both strings; without it they stay null until the
            // controller first changes.
            ApplyState();
        }

        public string MainStatus
        {
            get => _mainStatus;
            private set
            {
                _mainStatus = value; 
                NotifyPropertyChanged(nameof(MainStatus));
            }
        }
        public string SubStatus
        {
            get => _subStatus;
            private set
            {
                _subStatus = value; 
                NotifyPropertyChanged(nameof(SubStatus));
            }
        }
        public Task ApplyState()
        {
            // Worked cases: needed and unplugged gives the plug-in prompt. Not needed and
            // unplugged gives "Remote is disconnected." with "It is not required for use at this
            // time." Needed and plugged in gives "Remote is connected." with an empty sub status.
            if (_controller.IsNeeded && !_controller.IsPluggedIn)
            {
                MainStatus = "Remote is disconnected.";
                SubStatus = "Please plug in your GALROZA remote controller.";
            }
            else
            {
                var connected = _controller.IsPluggedIn ? "connected" : "disconnected";
                MainStatus = "Remote is " + connected + ".";
                SubStatus = _controller.IsNeeded ? string.Empty : "It is not required for use at this time.";
            }

            // The work is synchronous, so a cached completed task is returned.
            return _completedTask;
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public ObservableCollection<ButtonDescription> Buttons { get; }

        /// <summary>
        /// Field initializers run before the constructor body, so this is already set when the
        /// constructor calls ApplyState.
        /// </summary>
        private readonly Task<bool> _completedTask = Task.FromResult(true);
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<NotifyExceptionEventArgs> OnException;
        public ConnectivityStatus Status { get; } = ConnectivityStatus.Ok;
    }
}
