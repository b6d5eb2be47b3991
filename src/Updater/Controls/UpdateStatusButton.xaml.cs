/*
 * Shows or hides an update indicator from the state of an AutomaticUpdateService assigned to
 * UpdateService. Assigning the service, or loading the control, subscribes to its PropertyChanged
 * event and recomputes visibility. Each later notification recomputes visibility on the UI thread,
 * and unloading detaches the handler.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Galroza.Updater.Controls
{
	public partial class UpdateStatusButton
	{
		public static readonly DependencyProperty TextStyleProperty = DependencyProperty.Register("TextStyle", typeof(Style), typeof(UpdateStatusButton), new PropertyMetadata(null));

		public Style TextStyle
		{
			get { return (Style)GetValue(TextStyleProperty); }
			set { SetValue(TextStyleProperty, value); }
		}

		public static readonly DependencyProperty UpdateServiceProperty = DependencyProperty.Register("UpdateService", typeof(AutomaticUpdateService), typeof(UpdateStatusButton), new PropertyMetadata(null, AutomaticUpdateServiceChanged));

		/// <summary>
		/// Moves the handler from the old service to the new one so only the current service drives
		/// the button; setting null just detaches.
		/// </summary>
		private static void AutomaticUpdateServiceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var button = (UpdateStatusButton)d;

			if (e.OldValue != null)
			{
				((AutomaticUpdateService)e.OldValue).PropertyChanged -= button.UpdateServiceOnPropertyChanged;
			}
			
			if (e.NewValue != null)
			{
				button.UpdateService.PropertyChanged += button.UpdateServiceOnPropertyChanged;
				button.UpdateVisibilites();
			}
		}

		private void UpdateServiceOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
		{
			// Notifications may arrive off the UI thread, so the visibility update runs
			// synchronously through the control's dispatcher.
			Dispatcher?.Invoke(UpdateVisibilites);
		}

		/// <summary>
		/// Example: DownloadPercentage 40 and not complete shows the button and the download panel.
		/// Once complete, the panel collapses and the ready text shows. At 0 and not complete, the
		/// whole button collapses.
		/// </summary>
		private void UpdateVisibilites()
		{
			Visibility = UpdateService.DownloadPercentage > 0 || UpdateService.UpdateComplete
				             ? Visibility.Visible
				             : Visibility.Collapsed;
			UpdateDownloadStatusPanel.Visibility = UpdateService.DownloadPercentage > 0 && !UpdateService.UpdateComplete
				                                       ? Visibility.Visible
				                                       : Visibility.Collapsed;
			UpdateReadyText.Visibility = UpdateService.UpdateComplete ? Visibility.Visible : Visibility.Collapsed;
		}

		public AutomaticUpdateService UpdateService
		{
			get { return (AutomaticUpdateService)GetValue(UpdateServiceProperty); }
			set { SetValue(UpdateServiceProperty, value); }
		}

		public UpdateStatusButton()
		{
			InitializeComponent();
			Visibility = Visibility.Collapsed;

			Loaded += (sender, args) =>
			            {
				            if (UpdateService != null)
				            {
					            // Removing first keeps the handler attached only once when the
					            // changed callback has already subscribed.
					            UpdateService.PropertyChanged -= UpdateServiceOnPropertyChanged;
					            UpdateService.PropertyChanged += UpdateServiceOnPropertyChanged;
					            UpdateVisibilites();
				            }
			            };

			Unloaded += (sender, args) =>
			            {
				            if (UpdateService != null)
				            {
					            UpdateService.PropertyChanged -= UpdateServiceOnPropertyChanged;
				            }
			            };
		}
	}
}
