/*
 * Starts the app only if no other instance holds the named mutex, then runs the Prism
 * bootstrapper; otherwise it shuts down. The static constructor forces
 * SystemParameters.MenuDropAlignment to false by writing its private backing field, and does so
 * again whenever system parameters change.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Galroza.Prism;
using Galroza.Services;

namespace Galroza
{
	public partial class App
	{
		private static readonly FieldInfo MenuDropAlignmentField;
		public static readonly ExceptionHandlerService ExceptionService = new ExceptionHandlerService(null);

		private void Application_Startup(object sender, StartupEventArgs e)
		{
			Trace.TraceInformation($"Loaded GALROZA Software Version: {Assembly.GetExecutingAssembly().GetName().Version}");

			// If an instance of the application is already running then exit this one
			SingleInstanceMutex = new Mutex(true, "GalrozaSingleInstanceMutex", out var fNew);
			// fNew is false when the named mutex already existed, meaning another process created
			// it first.
			if (!fNew)
			{
				Shutdown();
				// Returning keeps the bootstrapper from running in the duplicate instance.
				return;
			}

			new Bootstrapper().Run();
		}

		static App()
		{
			MenuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);
			EnsureStandardPopupAlignment();
			// Windows settings changes can reset the alignment, so it is enforced again on each
			// change.
			SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;
		}

		private static void SystemParameters_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			EnsureStandardPopupAlignment();
		}

		private static void EnsureStandardPopupAlignment()
		{
			if (SystemParameters.MenuDropAlignment)
			{
				MenuDropAlignmentField?.SetValue(null, false);
			}
		}

		internal void ReleaseMutex()
		{
			// Mutex.ReleaseMutex throws if the calling thread doesn't own the mutex.
			SingleInstanceMutex?.ReleaseMutex();
		}

		private Mutex SingleInstanceMutex { get; set; }
	}
}
