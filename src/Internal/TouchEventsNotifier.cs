/*
 * Monitors touch-screen health for operations logging. A single notifier, created by
 * StartListening, hooks the window's preview touch events. Touch-down starts a three-second timer,
 * movement restarts it, and touch-up stops it and logs success. If the timer fires first, a
 * timeout failure is logged under the same category key.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Galroza.Services.OperationsNotification.Interfaces;

namespace Galroza.Internal;

/// <summary>
/// Every instance has the same constant Name and PersistenceId, so all instances compare equal and
/// hash alike, which makes them one logging category.
/// </summary>
public class TouchEventsCategoryKey : ICategoryKey, IEquatable<TouchEventsCategoryKey>
{
    public bool Equals(TouchEventsCategoryKey other)
    {
        if (other == null) return false;
        if (ReferenceEquals(this, other)) return true;
        return Name == other.Name && PersistenceId == other.PersistenceId;
    }

    public override bool Equals(object obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != GetType()) return false;
        return Equals((TouchEventsCategoryKey)obj);
    }

    public override int GetHashCode()
    {
        // Multiply-by-397 XOR combine; unchecked lets the multiplication wrap instead of throwing
        // on overflow in a checked build.
        unchecked { return ((Name?.GetHashCode() ?? 0) * 397) ^ (PersistenceId?.GetHashCode() ?? 0); }
    }

    public string Name { get; } = "touch-events";

    public string PersistenceId { get; } = "touch-events";
}

public class TouchEventsNotifier
{
    private const string ComponentName = "touch-screen";
    private readonly DispatcherTimer _timer;
    private readonly Stopwatch _stopwatch;
    private readonly TouchEventsCategoryKey _key = new TouchEventsCategoryKey();
    private static TouchEventsNotifier _instance;
    public static void StartListening(Window w)
    {
        // Enforces a single instance: a second call throws rather than subscribing to window
        // events again.
        if (_instance != null)
        {
            throw new InvalidOperationException("Cannot call TouchEventsNotifier.StartListening() twice.");
        }
        _instance = new TouchEventsNotifier(w);
    }

    private TouchEventsNotifier(Window windowToListenTo)
    {
        OpsLogging.RegisterComponent(ComponentName);
        var dispatcher = windowToListenTo.Dispatcher ?? throw new InvalidOperationException("Window passed in does not have a dispatcher.  How is this even possible?!");
        _timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher)
        {
            Interval = TimeSpan.FromSeconds(3.0)
        };
        _timer.Tick += TouchTookTooLong;
        _stopwatch = new Stopwatch();
        // Preview events tunnel down from the window, so touches are seen before child controls
        // can mark them handled.
        windowToListenTo.PreviewTouchDown += PreviewTouchDown;
        windowToListenTo.PreviewTouchMove += PreviewTouchMove;
        windowToListenTo.PreviewTouchUp += PreviewTouchUp;
    }

    private void PreviewTouchMove(object sender, TouchEventArgs e)
    {
        // Stop then Start restarts the interval, so only three seconds with no movement and no
        // lift counts as too long.
        _timer.Stop();
        _timer.Start();
    }

    private void TouchTookTooLong(object sender, EventArgs e)
    {
        // The timer is not stopped here, so it keeps logging a failure every three seconds until a
        // touch-up stops it.
        OpsLogging.LogStatus(
            ComponentName,
            _key,
            StatusDetails.Failed(new TimeoutException("A TouchUp event was not seen within 3 seconds of a TouchDown event.")));
    }

    private void PreviewTouchUp(object sender, TouchEventArgs e)
    {
        SuccessfulTouch();
    }

    private void SuccessfulTouch()
    {
        _timer.Stop();
        _stopwatch.Stop();
        OpsLogging.LogStatus(
            ComponentName,
            _key,
            StatusDetails.Successful("Touch Screen Accepting and Handling Touches"));
    }

    private void PreviewTouchDown(object sender, TouchEventArgs e)
    {
        _timer.Start();
        _stopwatch.Restart();
    }
}
