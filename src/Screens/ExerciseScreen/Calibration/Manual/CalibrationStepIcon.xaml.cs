/*
 * Step icon control that turns an IconType into two bindable flags: ArrowVisible for Next or None,
 * and CheckVisible for Done. Setting IconType runs UpdateIcons through the dependency property's
 * change callback, which keeps both flags in step with it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Galroza.Screens.ExerciseScreen.Calibration.Manual
{
    public partial class CalibrationStepIcon : Grid
    {
        public static readonly DependencyProperty ArrowVisibleProperty =
            DependencyProperty.Register("ArrowVisible", typeof(bool), typeof(CalibrationStepIcon),
                new PropertyMetadata(false));

        public static readonly DependencyProperty CheckVisibleProperty =
            DependencyProperty.Register("CheckVisible", typeof(bool), typeof(CalibrationStepIcon),
                new PropertyMetadata(false));

        /// <summary>
        /// WPF calls this callback only when the value changes. An icon that keeps the default None
        /// therefore never runs UpdateIcons and leaves both flags at their false defaults.
        /// </summary>
        public static readonly DependencyProperty IconTypeProperty =
            DependencyProperty.Register("IconType", typeof(Galroza.Screens.ExerciseScreen.Calibration.IconType), typeof(CalibrationStepIcon),
                new PropertyMetadata(Galroza.Screens.ExerciseScreen.Calibration.IconType.None, (o,
                    args) =>
                {
                    ((CalibrationStepIcon)o).UpdateIcons((Galroza.Screens.ExerciseScreen.Calibration.IconType)args.NewValue);
                }));

        public CalibrationStepIcon()
        {
            InitializeComponent();
        }

        public bool ArrowVisible
        {
            get => (bool)GetValue(ArrowVisibleProperty);
            set => SetValue(ArrowVisibleProperty, value);
        }

        public bool CheckVisible
        {
            get => (bool)GetValue(CheckVisibleProperty);
            set => SetValue(CheckVisibleProperty, value);
        }

        private void UpdateIcons(Galroza.Screens.ExerciseScreen.Calibration.IconType newValue)
        {
            // None and Next both show the arrow, Done shows only the check, and any other value
            // hides both.
            ArrowVisible = newValue == Galroza.Screens.ExerciseScreen.Calibration.IconType.Next || newValue == Galroza.Screens.ExerciseScreen.Calibration.IconType.None;
            CheckVisible = newValue == Galroza.Screens.ExerciseScreen.Calibration.IconType.Done;
        }

        public Galroza.Screens.ExerciseScreen.Calibration.IconType IconType
        {
            get => (Galroza.Screens.ExerciseScreen.Calibration.IconType)GetValue(IconTypeProperty);
            set => SetValue(IconTypeProperty, value);
        }
    }
}
