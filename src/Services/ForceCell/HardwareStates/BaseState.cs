/*
 * Base class for hardware connection states. A subclass supplies Status, sets MainStatus and
 * SubStatus through the protected setters, and fills Buttons. Each setter raises PropertyChanged
 * for bound views. NotifyExceptionConditionally passes errors to OnException through the
 * RaiseConditionally extension.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using Galroza.Util.Extensions;
using Galroza.Util.NotifyException;

namespace Galroza.Services.ForceCell.HardwareStates
{
    public abstract class BaseState : IHardwareStatus, INotifyPropertyChanged, IExceptionHappened
    {
        public abstract ConnectivityStatus Status { get; }

        private string _subStatus;

        private string _mainStatus;

        public virtual string SubStatus
        {
            get => _subStatus;
            // Raises PropertyChanged on every assignment, even when the new value equals the old
            // one.
            protected set
            {
                _subStatus = value;
                NotifyPropertyChanged(nameof(SubStatus));
            }
        }

        public virtual string MainStatus
        {
            get => _mainStatus;
            protected set
            {
                _mainStatus = value;
                NotifyPropertyChanged(nameof(MainStatus));
            }
        }

        /// <summary>
        /// By default it does nothing and returns a task that has already completed; subclasses may
        /// override it.
        /// </summary>
        public virtual Task ApplyState()
        {
            return Task.FromResult(true);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<NotifyExceptionEventArgs> OnException;

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void NotifyExceptionConditionally(Func<NotifyExceptionEventArgs> argsFunc, ConditionallyNotifyOptions notifyOptions)
        {
            OnException.RaiseConditionally(this, argsFunc, notifyOptions);
        }

        /// <summary>
        /// Created once per instance and never replaced, so a view bound to it sees every button a
        /// subclass adds.
        /// </summary>
        public ObservableCollection<ButtonDescription> Buttons { get; } = new ObservableCollection<ButtonDescription>();
    }
}
