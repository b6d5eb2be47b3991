/*
 * Translates operating-system power mode changes into two events: GoingToSleep on suspend and
 * RecentlyWoke on resume. Listening starts only when ListenForPowerChanges is called and ends on
 * Dispose. Because SystemEvents is static, the subscription keeps this instance reachable until it
 * is removed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;

namespace Galroza.Services.ForceCell
{
    public class PowerManagementHandler : IDisposable, IPowerManagementHandler
    {
        public void ListenForPowerChanges()
        {
            // Each call adds another subscription, so calling this twice raises every event twice,
            // and a single Dispose removes only one of them.
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
        }

        private void StopListening()
        {
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        }

        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    RecentlyWoke?.Invoke(this, new EventArgs());
                    break;
                case PowerModes.StatusChange:
                    // Battery and AC status changes are ignored.
                    break;
                case PowerModes.Suspend:
                    GoingToSleep?.Invoke(this, new EventArgs());
                    break;
                default:
                    // Any mode outside the three known values throws from inside the system event
                    // callback.
                    throw new ArgumentOutOfRangeException("e.Mode");
            }
        }

        public void Dispose()
        {
            StopListening();
        }

        public event EventHandler GoingToSleep;

        public event EventHandler RecentlyWoke;
    }
}
