/*
 * Tests how ControllerDetectionHandler reacts to detection events and to a controller being
 * plugged in or out. Detect raises the detector's ControllerDetected event by reading its backing
 * delegate through reflection. Polling swaps a fresh CancellationTokenSource into the handler's
 * private _cts field so a test can see whether the handler cancelled it. Each test builds its own
 * detector, TestController and handler.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Galroza.Services.ControllerDetection;
using Galroza.Tests.Hardware;
using Xunit;

namespace Galroza.Tests.Tools
{
    public class ControllerDetectionHandlerTests
    {
        // WMI exists only on Windows: the test raises the detector's event as a WMI poll would.
        private static void Detect(WmiPsMoveNavControllerDetector detector, bool pluggedIn, bool hasCorrectDriver)
        {
            // A field-like event keeps its subscribers in a private instance field of the same
            // name; invoking that delegate calls every handler attached to the detector.
            var handler = (System.EventHandler<ControllerDetectionEventArgs>)typeof(WmiPsMoveNavControllerDetector)
                .GetField(nameof(WmiPsMoveNavControllerDetector.ControllerDetected), BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(detector);
            // The field is null when nothing has subscribed, and then the call does nothing.
            handler?.Invoke(detector, new ControllerDetectionEventArgs(pluggedIn, hasCorrectDriver));
        }

        private static CancellationTokenSource Polling(ControllerDetectionHandler handler)
        {
            var polling = new CancellationTokenSource();
            // Replaces whatever source the handler held; the returned reference is the only way
            // the test can observe a cancellation.
            typeof(ControllerDetectionHandler).GetField("_cts", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(handler, polling);
            return polling;
        }

        // MainShell shows the driver overlay while this holds.
        private static bool ShowsDriverPrompt(ControllerDetectionHandler handler) => handler.NeedsPsMoveDriver && !handler.IsReady;

        [Fact]
        public void DetectionWithoutTheRightDriverRaisesTheDriverPromptAndStopsPolling()
        {
            var detector = new WmiPsMoveNavControllerDetector();
            var handler = new ControllerDetectionHandler(detector, new TestController());
            var polling = Polling(handler);
            var changed = new List<string>();
            // Records every property name in order, so the later equality check covers both how
            // many notifications were raised and which ones.
            handler.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            Detect(detector, pluggedIn: false, hasCorrectDriver: false);
            Assert.False(ShowsDriverPrompt(handler));
            Assert.False(polling.IsCancellationRequested);

            Detect(detector, pluggedIn: true, hasCorrectDriver: false);
            Assert.True(ShowsDriverPrompt(handler));
            // Exactly one notification arrived, so the earlier unplugged detection raised none.
            Assert.Equal(new[] { nameof(ControllerDetectionHandler.NeedsPsMoveDriver) }, changed);
            Assert.True(polling.IsCancellationRequested);
        }

        [Fact]
        public void APluggedInControllerClearsTheDriverPromptAndStopsPolling()
        {
            var detector = new WmiPsMoveNavControllerDetector();
            var controller = new TestController();
            var handler = new ControllerDetectionHandler(detector, controller);
            Detect(detector, pluggedIn: true, hasCorrectDriver: false);
            // Polling is installed after the detection, so any cancellation seen later comes from
            // Plug and not from that detection.
            var polling = Polling(handler);

            controller.Plug(true);

            Assert.False(handler.NeedsPsMoveDriver);
            Assert.True(handler.IsReady);
            Assert.False(ShowsDriverPrompt(handler));
            Assert.True(polling.IsCancellationRequested);

            // Unplugging clears IsReady, but NeedsPsMoveDriver stays false, so the prompt remains
            // hidden.
            controller.Plug(false);
            Assert.False(handler.IsReady);
            Assert.False(ShowsDriverPrompt(handler));
        }
    }
}
