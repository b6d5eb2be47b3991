using System.ComponentModel;
using System.Windows;

namespace Galroza.Services
{
    /// <summary>
    ///     Owns the program's main window: closing the registered window exits the program through the
    ///     <see cref="ExitWrapper" />. Deregister it before an exit that closes the window itself.
    /// </summary>
    public class WindowOrchestrationService
    {
        private readonly ExitWrapper _exitWrapper;
        private Window _registeredWindow;

        public WindowOrchestrationService(ExitWrapper exitWrapper)
        {
            _exitWrapper = exitWrapper;
        }

        public void RegisterWindow(Window window)
        {
            // Only one window is watched at a time; the old one is unhooked, so closing it no
            // longer exits.
            DeregisterRegisteredWindow();
            _registeredWindow = window;
            _registeredWindow.Closing += RegisteredWindowClosing;
        }

        public void DeregisterRegisteredWindow()
        {
            if (_registeredWindow == null)
            {
                return;
            }

            _registeredWindow.Closing -= RegisteredWindowClosing;
            _registeredWindow = null;
        }

        private void RegisteredWindowClosing(object sender, CancelEventArgs e)
        {
            // Unhooked before exiting, so a second Closing of this window can't call Exit again.
            DeregisterRegisteredWindow();
            _exitWrapper.Exit();
        }
    }
}
