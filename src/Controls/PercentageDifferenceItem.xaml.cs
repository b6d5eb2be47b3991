/*
 * Border that shows the percentage change from PreviousValue to CurrentValue. A change to either
 * value triggers one shared callback, which first recomputes Difference and then formats
 * DifferenceLabel from it, so the label follows the latest pair. Setting Difference directly does
 * not refresh the label. The colour and style flags are only stored in this class.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Galroza.Controls
{
    /// <summary>
    /// Interaction logic for PercentageDifferenceItem.xaml
    /// </summary>
    public partial class PercentageDifferenceItem : Border
    {
        public static readonly DependencyProperty InvertedColorsProperty = DependencyProperty.Register("InvertedColors", typeof(bool), typeof(PercentageDifferenceItem), new PropertyMetadata(false));
        public bool InvertedColors
        {
            get { return (bool)GetValue(InvertedColorsProperty); }
            set { SetValue(InvertedColorsProperty, value); }
        }

        public static readonly DependencyProperty CurrentValueProperty = DependencyProperty.Register("CurrentValue", typeof(double), typeof(PercentageDifferenceItem), new PropertyMetadata(0.0, UpdateDifferenceLabel));
        public static readonly DependencyProperty PreviousValueProperty = DependencyProperty.Register("PreviousValue", typeof(double), typeof(PercentageDifferenceItem), new PropertyMetadata(0.0, UpdateDifferenceLabel));

        /// <summary>
        /// Order matters here: the label is built from Difference, so Difference must be updated
        /// first.
        /// </summary>
        private static void UpdateDifferenceLabel(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var pdi = (PercentageDifferenceItem)d;
            pdi.UpdateDifference();
            pdi.UpdateDifferenceLabel();
        }
        public static readonly DependencyProperty TextBlockStyleProperty = DependencyProperty.Register("TextBlockStyle", typeof(Style), typeof(PercentageDifferenceItem), new PropertyMetadata(null));

        public static readonly DependencyProperty DifferenceProperty = DependencyProperty.Register("Difference", typeof(double), typeof(PercentageDifferenceItem), new PropertyMetadata(0.0));
        public static readonly DependencyProperty DifferenceLabelProperty = DependencyProperty.Register("DifferenceLabel", typeof(string), typeof(PercentageDifferenceItem), new PropertyMetadata(null));
        public static readonly DependencyProperty NeutralColorsProperty = DependencyProperty.Register("NeutralColors", typeof(bool), typeof(PercentageDifferenceItem), new PropertyMetadata(false));

        public double CurrentValue
        {
            get { return (double)GetValue(CurrentValueProperty); }
            set { SetValue(CurrentValueProperty, value); }
        }

        public double PreviousValue
        {
            get { return (double)GetValue(PreviousValueProperty); }
            set { SetValue(PreviousValueProperty, value); }
        }

        public Style TextBlockStyle
        {
            get { return (Style)GetValue(TextBlockStyleProperty); }
            set { SetValue(TextBlockStyleProperty, value); }
        }

        public double Difference
        {
            get { return (double)GetValue(DifferenceProperty); }
            set { SetValue(DifferenceProperty, value); }
        }

        public string DifferenceLabel
        {
            get { return (string)GetValue(DifferenceLabelProperty); }
            set { SetValue(DifferenceLabelProperty, value); }
        }

        public bool NeutralColors
        {
            get { return (bool)GetValue(NeutralColorsProperty); }
            set { SetValue(NeutralColorsProperty, value); }
        }

        public PercentageDifferenceItem()
        {
            InitializeComponent();
        }

        private void UpdateDifference()
        {
            double difference = 0.0;
            // Yields 0 when the two values are within 0.0001 of each other or PreviousValue is
            // zero, so there is no division by zero. Example: previous 80 and current 100 give (20
            // / 80) * 100 = 25.
            if (Math.Abs(CurrentValue - PreviousValue) > 0.0001 && PreviousValue != 0.0)
            {
                difference = ((CurrentValue - PreviousValue) / PreviousValue) * 100.0;
            }
            Difference = difference;
        }

        private void UpdateDifferenceLabel()
        {
            // A difference under 0.0001 percent, including the zero cases above, reads "Same".
            // Example: previous 1,000,000,000 and current 1,000,000,000.5 give 0.00000005 percent,
            // so the label is "Same".
            if (Math.Abs(Difference) < 0.0001)
            {
                DifferenceLabel = "Same";
                return;
            }

            // The sign is added by hand around the one-decimal absolute value, formatted in the
            // current culture. Example: 25 gives "+25.0%" and -12.34 gives "-12.3%". A value of
            // 0.03 passes the check above yet prints "+0.0%".
            string stringValue = Math.Abs(Difference).ToString("F1");
            DifferenceLabel = Difference >= 0.0 ? $"+{stringValue}%" : $"-{stringValue}%";

        }
    }
}
