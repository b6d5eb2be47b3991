/*
 * Builds a Panel style sized to a 1920 by 1080 design and, when the primary screen differs, adds a
 * uniform scale transform so that size fits the screen. The style is stored in application
 * resources under a key, so Application.Current must exist first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Galroza.StartupServices
{
	public static class ScalingInitializationService
	{
		public static void InitializeScaling()
		{
			Style panelStyle = CreateScaledPanelStyle(1920, 1080, 0);
			Application.Current.Resources["GalrozaStackPanel"] = panelStyle;
		}
		#region Private Methods 

		private static double DetermineScalingFactor(double originalWidth, double originalHeight)
		{
			double scaleX = SystemParameters.PrimaryScreenWidth / originalWidth;
			double scaleY = SystemParameters.PrimaryScreenHeight / originalHeight;
			// For a 1280 by 1024 screen, scaleX is about 0.667 and scaleY about 0.948, so 0.667 is
			// returned.
			return Math.Min(scaleX, scaleY); // Choose the smaller scale factor to fit the screen
		}

		private static Style CreateScaledPanelStyle(double width, double height, double marginThickness = 0)
		{
			var panelStyle = new Style(typeof(Panel));
			
			panelStyle.Setters.Add(new Setter(Panel.WidthProperty, width));
			panelStyle.Setters.Add(new Setter(Panel.HeightProperty, height));
			
			// A zero or negative thickness adds no Margin setter.
			if (marginThickness > 0)
			{
				panelStyle.Setters.Add(new Setter(Panel.MarginProperty, new Thickness(marginThickness)));
			}
			
			double scalingFactor = DetermineScalingFactor(width, height);
			if (Math.Abs(scalingFactor - 1) > 0.001) // Apply scale only if it's significantly different from 1
			{
				panelStyle.Setters.Add(new Setter(Panel.LayoutTransformProperty, new ScaleTransform(scalingFactor, scalingFactor)));
			}
			
			return panelStyle;
		}
		#endregion
	}
}
