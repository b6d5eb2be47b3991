/*
 * Mirrors chosen properties of one INotifyPropertyChanged source as a single table row: a label, a
 * numeric main value, its formatted text, a previous value for comparison and a brush. Each path
 * is a plain property name. When its setter is assigned, the name is looked up by reflection on
 * the source's runtime type and wrapped in a FastGetter. The constructor subscribes to the
 * source's PropertyChanged, and the handler re-reads only the value whose path matches the raised
 * name. RefreshValues reads all of them at once, and Dispose removes the subscription.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows.Media;
using Galroza.Util;
using Prism.Mvvm;
using BindableBase = Prism.Mvvm.BindableBase;

namespace Galroza.Screens.ExerciseScreen.Protocol
{
	public class DisplayTableRow : BindableBase, IDisposable
	{
		private readonly INotifyPropertyChanged _listenTo;
		private readonly Brush _defaultForegroundBrush;
		private string _label;
		/// <summary>
		/// Null until MainPropertyPath is set; a null getter makes GetPropertyValue return 0 and
		/// FormattedValue return an empty string.
		/// </summary>
		private FastGetter _mainFastGetter;
		private string _mainPropertyPath;
		private string _previousPropertyPath;
		/// <summary>
		/// Stays null when PreviousPropertyPath is never assigned, so PreviousPropertyValue then
		/// reads as 0.
		/// </summary>
		private FastGetter _previousFastGetter;
		private double _mainPropertyValue;
		private double _previousPropertyValue;
		private string _formattedMainValue;
		private Brush _displayBrush;
		private string _displayBrushPath;
		/// <summary>
		/// Stays null without a DisplayBrushPath, in which case GetBrush falls back to the default
		/// foreground brush.
		/// </summary>
		private FastGetter _displayBrushFastGetter;
		private bool _invertedColors;

		public DisplayTableRow(INotifyPropertyChanged listenTo, string label, string mainPropertyPath, bool showDifferences, DisplayRowValueType valueType,
			Brush defaultForegroundBrush, bool permanentlyWinnable = false)
		{
			_listenTo = listenTo;
			_defaultForegroundBrush = defaultForegroundBrush;
			// No value is read here, so the row's values stay at their defaults until a matching
			// PropertyChanged arrives or RefreshValues is called.
			_listenTo.PropertyChanged += OnPropertyChanged;

			Label = label;
			// Prism's SetProperty runs SetUpMainFastProperty only when the value changes, which
			// happens here because the field starts null.
			MainPropertyPath = mainPropertyPath;
			ShowDifferences = showDifferences;
			ValueType = valueType;
			PermanentlyWinnable = permanentlyWinnable;
		}

		private DisplayRowValueType ValueType { get; }

		public bool PermanentlyWinnable { get; }

		/// <summary>
		/// Compares the raised name exactly against each path and updates only the first match. A
		/// path must therefore be a single property name on the source, not a dotted path.
		/// </summary>
		private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == MainPropertyPath)
			{
				MainPropertyValue = GetPropertyValue(_mainFastGetter);
				FormattedMainValue = FormattedValue(_mainFastGetter);
			}
			else if (e.PropertyName == PreviousPropertyPath)
			{
				PreviousPropertyValue = GetPropertyValue(_previousFastGetter);
			}
			else if (e.PropertyName == DisplayBrushPath)
			{
				DisplayBrush = GetBrush(_displayBrushFastGetter);
			}
		}

		/// <summary>
		/// Example: a double 123.6 with FormatString "F0" gives "124", and a TimeSpan of 75 seconds
		/// with "m\:ss" gives "1:15". Values that are not IFormattable, such as strings, or an
		/// empty FormatString fall back to ToString. Formatting uses the invariant culture, so
		/// separators do not follow the user's locale.
		/// </summary>
		private string FormattedValue(FastGetter fastGetter)
		{
			var value = fastGetter?.Get(_listenTo);
			if (value == null) return "";

			var formattable = value as IFormattable;
			return formattable != null && !string.IsNullOrEmpty(FormatString)
				? formattable.ToString(FormatString, CultureInfo.InvariantCulture)
				: value.ToString();
		}

		private double GetPropertyValue(FastGetter fastGetter)
		{
			if (fastGetter == null)
				return 0.0;

			var value = fastGetter.Get(_listenTo);
			return ValueType switch
			       {
				       DisplayRowValueType.Double => Convert.ToDouble(value),
				       DisplayRowValueType.Int => Convert.ToDouble(value),
				       DisplayRowValueType.String => 0.0,
				       DisplayRowValueType.TimeSpan => ((TimeSpan) value).TotalSeconds,
				       _ => 0d
			       };
		}

		/// <summary>
		/// The brush is read from the source property by cast; the default foreground brush is used
		/// only when no DisplayBrushPath was set.
		/// </summary>
		private Brush GetBrush(FastGetter fastGetter)
		{
			if (fastGetter == null)
				return _defaultForegroundBrush;

			return (Brush) fastGetter.Get(_listenTo);
		}

		public string Label
		{
			get => _label;
			private set => SetProperty(ref _label, value);
		}

		public string MainPropertyPath
		{
			get => _mainPropertyPath;
			private set => SetProperty(ref _mainPropertyPath, value, SetUpMainFastProperty);
		}

		private void SetUpMainFastProperty()
		{
			var propertyInfo = _listenTo.GetType().GetProperty(MainPropertyPath);
			_mainFastGetter = new FastGetter(propertyInfo);
		}

		public bool ShowDifferences { get; }

		public string PreviousPropertyPath
		{
			get => _previousPropertyPath;
			set => SetProperty(ref _previousPropertyPath, value, SetUpPreviousFastProperty);
		}
		private void SetUpPreviousFastProperty()
		{
			var propertyInfo = _listenTo.GetType().GetProperty(PreviousPropertyPath);
			_previousFastGetter = new FastGetter(propertyInfo);
		}

		public string FormatString { get; set; }

		public double MainPropertyValue
		{
			get => _mainPropertyValue;
			private set => SetProperty(ref _mainPropertyValue, value);
		}
		public string FormattedMainValue
		{
			get => _formattedMainValue;
			private set => SetProperty(ref _formattedMainValue, value);
		}
		public double PreviousPropertyValue
		{
			get => _previousPropertyValue;
			private set => SetProperty(ref _previousPropertyValue, value);
		}
		public Brush DisplayBrush
		{
			get => _displayBrush;
			private set => SetProperty(ref _displayBrush, value);
		}
		public string DisplayBrushPath
		{
			get => _displayBrushPath;
			set => SetProperty(ref _displayBrushPath, value, SetUpDisplayBrushFastProperty);
		}

		public bool InvertedColors
		{
			get => _invertedColors;
			internal set => SetProperty(ref _invertedColors, value);
		}

		private void SetUpDisplayBrushFastProperty()
		{
			var propertyInfo = _listenTo.GetType().GetProperty(DisplayBrushPath);
			_displayBrushFastGetter = new FastGetter(propertyInfo);
		}

		/// <summary>
		/// Removes the handler so the source no longer holds a reference to this row or drives its
		/// updates.
		/// </summary>
		public void Dispose()
		{
			_listenTo.PropertyChanged -= OnPropertyChanged;
		}

		/// <summary>
		/// Reads every value in one pass; the main getter feeds both MainPropertyValue and
		/// FormattedMainValue.
		/// </summary>
		public void RefreshValues()
		{
			MainPropertyValue = GetPropertyValue(_mainFastGetter);
			FormattedMainValue = FormattedValue(_mainFastGetter);
			PreviousPropertyValue = GetPropertyValue(_previousFastGetter);
			DisplayBrush = GetBrush(_displayBrushFastGetter);
		}
	}
}
