/*
 * A templated control that shows a formatted main value with a label and works out a percentage
 * change against a previous value. The static constructor points the default style key at this
 * type, so its look comes from the style keyed by ExerciseDetailGauge in the theme resources.
 * Changes to MainPropertyValue, PreviousPropertyValue or ShowDifferences each call
 * UpdateDifference, which writes the result into the Difference property for the template to bind
 * to. The other properties only store values and take no part in that calculation.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Galroza.Screens.ExerciseScreen.Controls
{
    public class ExerciseDetailGauge : Control
    {
        public static readonly DependencyProperty FormattedMainPropertyProperty =
            DependencyProperty.Register("FormattedMainProperty", typeof(string), typeof(ExerciseDetailGauge), new PropertyMetadata(null));

        /// <summary>
        /// Typed as object so callers can bind any value, but UpdateDifference only computes a
        /// difference when this and PreviousPropertyValue both hold boxed doubles; an int or
        /// decimal gives a null Difference.
        /// </summary>
        public static readonly DependencyProperty MainPropertyValueProperty =
            DependencyProperty.Register("MainPropertyValue", typeof(object), typeof(ExerciseDetailGauge), new PropertyMetadata(null, (o, args) =>
            {
                ((ExerciseDetailGauge) o).UpdateDifference();
            }));

        public static readonly DependencyProperty PreviousPropertyValueProperty =
            DependencyProperty.Register("PreviousPropertyValue", typeof(object), typeof(ExerciseDetailGauge), new PropertyMetadata(null, (o, args) =>
            {
                ((ExerciseDetailGauge)o).UpdateDifference();
            }));

        public static readonly DependencyProperty DifferencesVisibleProperty =
            DependencyProperty.Register("DifferencesVisible", typeof(bool), typeof(ExerciseDetailGauge), new PropertyMetadata(false));

        /// <summary>
        /// False by default, so Difference stays null until a binding enables it.
        /// </summary>
        public static readonly DependencyProperty ShowDifferencesProperty =
            DependencyProperty.Register("ShowDifferences", typeof (bool), typeof (ExerciseDetailGauge), new PropertyMetadata(false, (o, args) =>
            {
                ((ExerciseDetailGauge)o).UpdateDifference();
            }));

        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof (string), typeof (ExerciseDetailGauge), new PropertyMetadata(null));

        public static readonly DependencyProperty InvertedColorsProperty =
            DependencyProperty.Register("InvertedColors", typeof (bool), typeof (ExerciseDetailGauge), new PropertyMetadata(false));

        public static readonly DependencyProperty DisplayBrushProperty =
            DependencyProperty.Register("DisplayBrush", typeof (Brush), typeof (ExerciseDetailGauge), new PropertyMetadata(null));

        /// <summary>
        /// Output of UpdateDifference, nullable so the template can tell no comparison apart from a
        /// zero change.
        /// </summary>
        public static readonly DependencyProperty DifferenceProperty =
            DependencyProperty.Register("Difference", typeof (double?), typeof (ExerciseDetailGauge), new PropertyMetadata(null));

        public static readonly DependencyProperty PermanentlyWinnableProperty =
            DependencyProperty.Register("PermanentlyWinnable", typeof (bool), typeof (ExerciseDetailGauge), new PropertyMetadata(false));

        /// <summary>
        /// Without this override the control would fall back to the Control base style and have no
        /// template.
        /// </summary>
        static ExerciseDetailGauge()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ExerciseDetailGauge), new FrameworkPropertyMetadata(typeof(ExerciseDetailGauge)));
        }

        public string FormattedMainProperty
        {
            get => (string)this.GetValue(FormattedMainPropertyProperty);
            set => this.SetValue(FormattedMainPropertyProperty, value);
        }

        public object MainPropertyValue
        {
            get { return this.GetValue(MainPropertyValueProperty); }
            set { this.SetValue(MainPropertyValueProperty, value); }
        }

        public object PreviousPropertyValue
        {
            get { return this.GetValue(PreviousPropertyValueProperty); }
            set { this.SetValue(PreviousPropertyValueProperty, value); }
        }

        public bool DifferencesVisible
        {
            get { return (bool)GetValue(DifferencesVisibleProperty); }
            set { SetValue(DifferencesVisibleProperty, value); }
        }

        public bool ShowDifferences
        {
            get { return (bool) GetValue(ShowDifferencesProperty); }
            set { SetValue(ShowDifferencesProperty, value); }
        }

        public string Label
        {
            get { return (string) this.GetValue(LabelProperty); }
            set { this.SetValue(LabelProperty, value); }
        }

        public bool InvertedColors
        {
            get { return (bool) this.GetValue(InvertedColorsProperty); }
            set { this.SetValue(InvertedColorsProperty, value); }
        }

        public Brush DisplayBrush
        {
            get { return (Brush) this.GetValue(DisplayBrushProperty); }
            set { this.SetValue(DisplayBrushProperty, value); }
        }

        public double? Difference
        {
            get
            {
                return (double?)GetValue(DifferenceProperty);
            }
            set
            {
                SetValue(DifferenceProperty, value);
            }
        }

        public bool PermanentlyWinnable
        {
            get
            {
                return (bool)GetValue(PermanentlyWinnableProperty);
            }
            set
            {
                SetValue(PermanentlyWinnableProperty, value);
            }
        }

        /// <summary>
        /// Recomputes Difference as a percentage of the previous value; callers bind to it rather
        /// than set it.
        /// </summary>
        private void UpdateDifference()
        {
            if (ShowDifferences)
            {
                if (MainPropertyValue is double x && PreviousPropertyValue is double y)
                {
                    double diff = 0.0;
                    // A current value at zero with a positive previous value is reported as a full
                    // 100 percent drop, so x = 0 and y = 40 gives -100.
                    if (Math.Abs(x) < .0001 && y > 0)
                    {
                        diff = -100.0;
                    }
                    else if (Math.Abs(x - y) > .0001)
                    {
                        // A previous value at zero would divide by zero, so any change from zero
                        // is reported as +100. Otherwise, for example, x = 110 and y = 100 gives
                        // (10 / 100) * 100 = 10.
                        diff = Math.Abs(y) < .0001 ? 100.0 : ((x - y) / y) * 100;
                    }

                    Difference = diff;
                }
                else
                {
                    // Either value missing or not a double clears the difference instead of
                    // leaving a stale one.
                    Difference = null;
                }
            }
            else
            {
                Difference = null;
            }
        }


    }
}
