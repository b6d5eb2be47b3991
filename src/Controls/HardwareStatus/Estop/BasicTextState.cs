/*
 * Provides a fixed, read-only hardware status that shows only two lines of text. It always reports
 * Available, exposes an empty button collection and does nothing when applied. Instances are built
 * only through Create because the constructor is private, and each keeps its text for its whole
 * lifetime.
 */
using Galroza.Services.ForceCell.HardwareStates;
using Galroza.Util.NotifyException;
using Prism.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Galroza.Controls.HardwareStatus.Estop
{
    internal class BasicTextState : IHardwareStatus
    {
        #region implicit properties

        public string MainStatus { get; }
        public string SubStatus { get; }
        public ObservableCollection<ButtonDescription> Buttons { get; } = new();
        public ConnectivityStatus Status { get; } = ConnectivityStatus.Available;

        #endregion implicit properties

        #region implicit methods

        /// <summary>
        /// Nothing to apply, so it returns an already-completed task that callers can await like
        /// any other state.
        /// </summary>
        public Task ApplyState() { return Task.CompletedTask; }

        internal static BasicTextState Create(string mainStatus, string subStatus)
        {
            return new BasicTextState(mainStatus, subStatus);
        }

        #endregion implicit methods



        #region explicit methods

        private BasicTextState(string mainStatus, string subStatus)
        {
            MainStatus = mainStatus;
            SubStatus = subStatus;
        }
        #endregion explicit methods

        #region pub/sub

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        public event EventHandler<NotifyExceptionEventArgs>? OnException;

        #endregion pub/sub
    }
}
