/*
 * Combines the WMI detector and a controller wrapper into two bindable flags, IsReady and
 * NeedsPsMoveDriver. The constructor subscribes to both sources. Start runs one synchronous check
 * and then begins polling under its own cancellation source. A WMI result with the device present
 * sets NeedsPsMoveDriver from the driver flag and stops polling. A wrapper property change sets
 * IsReady from IsPluggedIn and stops polling once it is ready. Dispose only detaches the two
 * handlers.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Galroza.Services.GameController;

namespace Galroza.Services.ControllerDetection
{
    public class ControllerDetectionHandler : INotifyPropertyChanged, IDisposable
    {
        private readonly WmiPsMoveNavControllerDetector _detector;
        private readonly IControllerWrapperEvents _controller;
        public event PropertyChangedEventHandler PropertyChanged;

        private bool _needsPsMoveDriver;
        private bool _isReady;
        private CancellationTokenSource _cts;

        public ControllerDetectionHandler(WmiPsMoveNavControllerDetector detector,
            IControllerWrapperEvents controller)
        {
            _detector = detector;
            _controller = controller;

            _detector.ControllerDetected += HandleWmiControllerDetected;
            _controller.PropertyChanged += ControllerOnPropertyChanged;
        }

        /// <summary>
        /// Any wrapper property change re-reads IsPluggedIn, whichever property changed; a
        /// plugged-in wrapper also clears NeedsPsMoveDriver.
        /// </summary>
        private void ControllerOnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (_controller.IsPluggedIn)
            {
                NeedsPsMoveDriver = false;
            }

            IsReady = _controller.IsPluggedIn;
            if (IsReady)
            {
                // Before Start, _cts is null and StopPolling does nothing.
                StopPolling();
            }
        }

        public bool IsReady {
            get => _isReady;
            // PropertyChanged is raised only when the value actually changes, so repeated wrapper
            // notifications carrying the same state stay silent.
            private set
            {
                if (_isReady == value)
                {
                    return;
                }
                _isReady = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsReady)));
            }
        }

        public bool NeedsPsMoveDriver
        {
            get => _needsPsMoveDriver;
            private set
            {
                if (_needsPsMoveDriver == value)
                {
                    return;
                }
                _needsPsMoveDriver = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NeedsPsMoveDriver)));
            }
        }

        public void Start()
        {
            // This check runs before _cts exists, so a StopPolling triggered during it does
            // nothing. Whether polling then runs depends on BeginPolling's own early return when
            // device and driver were both found.
            _detector.CheckForController();
            _cts = new CancellationTokenSource();
            _detector.BeginPolling(_cts.Token);
        }

        private void HandleWmiControllerDetected(object sender, ControllerDetectionEventArgs e)
        {
            // Results with no device present are ignored, so NeedsPsMoveDriver keeps its last
            // value and polling continues.
            if (e.IsPluggedIn)
            {
                NeedsPsMoveDriver = !e.HasCorrectDriver;
                StopPolling();
            }
        }

        private void StopPolling()
        {
            // The IsCancellationRequested guard makes repeated stop calls harmless.
            if (_cts != null && !_cts.IsCancellationRequested)
            {
                _cts.Cancel();
            }
        }

        public void Dispose()
        {
            _detector.ControllerDetected -= HandleWmiControllerDetected;
            _controller.PropertyChanged -= ControllerOnPropertyChanged;
        }
    }
}
