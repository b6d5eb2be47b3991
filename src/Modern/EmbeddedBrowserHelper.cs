using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Galroza.Modern
{
    /// <summary>
    ///     Handed to the embedded browser's pages as window.embeddedHelper: their text fields show the Windows touch
    ///     keyboard when they get the focus and hide it when they lose it.
    /// </summary>
    public class EmbeddedBrowserHelper
    {
        private const string TouchKeyboardWindowClass = "IPTip_Main_Window";
        private const int WmSysCommand = 0x0112;
        private const int ScClose = 0xF060;

        /// <summary>
        /// If TabTip.exe is absent at this path, ShowKeyboard does nothing.
        /// </summary>
        private static readonly string TouchKeyboardPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "microsoft shared", "ink", "TabTip.exe");

        public void ShowKeyboard()
        {
            if (File.Exists(TouchKeyboardPath))
            {
                // Starts a new TabTip process on every call.
                Process.Start(new ProcessStartInfo(TouchKeyboardPath) { UseShellExecute = true });
            }
        }

        public void HideKeyboard()
        {
            // A null window name matches the keyboard window whatever its title.
            var keyboardWindow = FindWindow(TouchKeyboardWindowClass, null);
            if (keyboardWindow != IntPtr.Zero)
            {
                // PostMessage does not wait, so the keyboard may still be open when this returns;
                // the result is ignored.
                PostMessage(keyboardWindow, WmSysCommand, (IntPtr)ScClose, IntPtr.Zero);
            }
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    }
}
