/*
 * Hosts a CefSharp browser for a BrowserViewModel and, after each main-frame load, injects a
 * script that ties text inputs to an on-screen keyboard and pads the page bottom. The constructor
 * wires the load handler and the embeddedHelper script object; Unloaded unwires the handler and
 * disposes the browser. Cookies are deleted at construction and again at unload.
 */
namespace Galroza.Modern {
	using System;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Controls;

	using CefSharp;

	using ViewModels;

	/// <summary>
	/// Interaction logic for EmbeddedBrowserScreen.xaml
	/// </summary>
	public partial class EmbeddedBrowserScreen {
	
		private readonly BrowserViewModel _viewModel;

		public EmbeddedBrowserScreen( BrowserViewModel viewModel ) {
			InitializeComponent();

			DataContext = viewModel;
			_viewModel = viewModel;

			// The deletion task is not awaited, so construction carries on before it completes.
			Cef.GetGlobalCookieManager().DeleteCookiesAsync( "", "" );

			Browser.FrameLoadEnd += BrowserOnFrameLoadEnd;

			// Page scripts reach this object as window.embeddedHelper; the injected script calls
			// its showKeyboard and hideKeyboard.
			Browser.RegisterJsObject( "embeddedHelper", new EmbeddedBrowserHelper());

			Unloaded += ( s, e ) => {
				Browser.FrameLoadEnd -= BrowserOnFrameLoadEnd;

				Cef.GetGlobalCookieManager()?.DeleteCookiesAsync( "", "" );

				Browser.Dispose();
			};
		}

		/// <summary>
		/// Failures are wrapped with the page URL and passed to the view model's ExceptionHappened
		/// rather than thrown, so the async void load handler does not throw.
		/// </summary>
		private async Task RunJavaScript( string script, string url ) {
			try {
				await Browser.EvaluateScriptAsync( script );
			} catch ( Exception e ) {
				_viewModel.ExceptionHappened( new Exception( $"Embedded Browser could not execute script on URL: {url}", e ) );
			}
		}

		private async void BrowserOnFrameLoadEnd( object sender, FrameLoadEndEventArgs args ) {
			// Child frames are skipped, so a page with iframes gets the script once.
			if ( args.Frame.IsMain ) {
				await RunJavaScript( @"

                (function() {

                    var inputs = document.querySelectorAll('input[type=""text""], input[type=""password""], input[type=""email""], input[type=""date""], input[type=""number""]');

                    for (var i = 0; i < inputs.length; i += 1) {
                        var element = inputs[i];
                        element.onblur = function () {
                            window.embeddedHelper.hideKeyboard();
                        };

                        element.onfocus = function () {
                            window.embeddedHelper.showKeyboard();
                        }
                    }
                })();

                (function() {
                    var endingDiv = document.createElement('div');
                    var divInnerHtml = '';

                    for (var i = 0; i < 15; i += 1) {
                        divInnerHtml += '<p>&nbsp;</p>';
                    }

                    endingDiv.innerHTML = divInnerHtml;

                    document.body.appendChild(endingDiv);
                }());

                ", args.Url );
			}
		}

		private void Browser_Back( object sender, RoutedEventArgs e ) {
			if ( Browser.CanGoBack ) {
				Browser
					.GetBrowser()
					.GoBack();
			}
		}
	}
}
