/*
 * Exposes the current local time as a bindable property that refreshes every half second. A
 * DispatcherTimer started in the constructor sets Now on each tick, and every set raises
 * PropertyChanged.
 */
namespace Galroza.Screens.MainShell
{
    using System;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Windows.Threading;

    public class NotifyingDateTime : INotifyPropertyChanged
    {
        private DateTime _now;

        public event PropertyChangedEventHandler PropertyChanged;

        public NotifyingDateTime()
        {
            _now = DateTime.Now;
            var timer = new DispatcherTimer{Interval = TimeSpan.FromMilliseconds(500)};
            timer.Tick += ((s, e) => Now = DateTime.Now);
            timer.Start();
        }

        public DateTime Now
        {
            get => _now;
            private set
            {
                _now = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Now)));
            }
        }
    }
}
