// Stands in for CefSharp and CefSharp.Wpf (the embedded Chromium browser). No browser engine is
// hosted: the control keeps its address and back history, loads no frames and runs no script.

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CefSharp.Wpf;

namespace CefSharp
{
    public static class Cef
    {
        private static readonly CookieManager GlobalCookieManager = new CookieManager();

        private static CefSettings _settings;

        /// <summary>
        /// In this stub Initialize only stores the settings, creates the cache folder and returns
        /// true; CefSharp's Initialize starts the Chromium engine and its helper processes.
        /// </summary>
        public static bool Initialize(CefSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            if (!string.IsNullOrEmpty(settings.CachePath))
                System.IO.Directory.CreateDirectory(settings.CachePath);
            return true;
        }

        public static void Shutdown()
        {
            _settings = null;
        }

        public static ICookieManager GetGlobalCookieManager()
        {
            return GlobalCookieManager;
        }
    }

    public static class CefSharpSettings
    {
        public static bool LegacyJavascriptBindingEnabled { get; set; }

        public static bool ShutdownOnExit { get; set; }
    }

    public interface ICookieManager
    {
        Task<int> DeleteCookiesAsync(string url = null, string name = null);
    }

    internal sealed class CookieManager : ICookieManager
    {
        // No page is ever loaded, so no cookie is ever stored.
        public Task<int> DeleteCookiesAsync(string url = null, string name = null)
        {
            return Task.FromResult(0);
        }
    }

    public interface IFrame
    {
        bool IsMain { get; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(IFrame frame, string url)
        {
            Frame = frame;
            Url = url;
        }

        public IFrame Frame { get; }

        public string Url { get; }
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public object Result { get; set; }
    }

    public interface IBrowser
    {
        void GoBack();
    }

    public static class WebBrowserExtensions
    {
        /// <summary>
        /// The script is never run and every call gives a failed response; CefSharp runs the script
        /// in the page's main frame and returns its result.
        /// </summary>
        public static Task<JavascriptResponse> EvaluateScriptAsync(this ChromiumWebBrowser browser, string script)
        {
            return Task.FromResult(new JavascriptResponse
            {
                Success = false,
                Message = "No JavaScript engine is available to evaluate the script."
            });
        }
    }
}

namespace CefSharp.Wpf
{
    public class CefSettings
    {
        public string UserAgent { get; set; }

        public string CachePath { get; set; }

        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public class ChromiumWebBrowser : ContentControl, IDisposable
    {
        public static readonly DependencyProperty AddressProperty = DependencyProperty.Register(
            nameof(Address), typeof(string), typeof(ChromiumWebBrowser),
            new PropertyMetadata(null, OnAddressChanged));

        private readonly Stack<string> _backHistory = new Stack<string>();
        private readonly Dictionary<string, object> _boundObjects = new Dictionary<string, object>();
        private readonly History _browser;
        private bool _goingBack;

        public ChromiumWebBrowser()
        {
            _browser = new History(this);
        }

        /// <summary>
        /// FrameLoadEnd is never raised in this stub, unlike CefSharp, which raises it as each
        /// frame of a page finishes loading.
        /// </summary>
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public string Address
        {
            get => (string) GetValue(AddressProperty);
            set => SetValue(AddressProperty, value);
        }

        public bool CanGoBack => _backHistory.Count > 0;

        public IBrowser GetBrowser()
        {
            return _browser;
        }

        public void RegisterJsObject(string name, object objectToBind)
        {
            if (_boundObjects.ContainsKey(name))
                throw new ArgumentException($"An object is already bound under the name '{name}'.", nameof(name));
            _boundObjects[name] = objectToBind;
        }

        public void Dispose()
        {
            _boundObjects.Clear();
            _backHistory.Clear();
        }

        private static void OnAddressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var browser = (ChromiumWebBrowser) d;
            if (!browser._goingBack && e.OldValue is string previous && !string.IsNullOrEmpty(previous))
                browser._backHistory.Push(previous);
            // The control shows the address text itself as its content; CefSharp loads and renders
            // the page at that address.
            browser.Content = e.NewValue;
        }

        private sealed class History : IBrowser
        {
            private readonly ChromiumWebBrowser _owner;

            public History(ChromiumWebBrowser owner)
            {
                _owner = owner;
            }

            public void GoBack()
            {
                if (!_owner.CanGoBack)
                    return;

                _owner._goingBack = true;
                try
                {
                    _owner.Address = _owner._backHistory.Pop();
                }
                finally
                {
                    _owner._goingBack = false;
                }
            }
        }
    }
}

namespace CefSharp.Wpf.Experimental
{
    public class ChromiumWebBrowserWithTouchSupport : ChromiumWebBrowser
    {
    }
}
