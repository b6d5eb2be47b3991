/*
 * Tracks the version whose release notes were last shown, and raises PropertyChanged whenever it
 * is assigned.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Galroza.Config
{
    public interface IReleaseNotesStatus : INotifyPropertyChanged
    {
        Version LastReleaseNotesShown { get; set; }
    }

    public class ReleaseNotesStatus : IReleaseNotesStatus
    {
        private Version _lastReleaseNotesShown;
        public Version LastReleaseNotesShown
        {
            get => _lastReleaseNotesShown;
            set
            {
                // The event fires on every assignment, even when the version is unchanged.
                _lastReleaseNotesShown = value;
                // Passing the name explicitly overrides the CallerMemberName default.
                NotifyPropertyChanged("LastReleaseNotesShown");
            }
        }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
