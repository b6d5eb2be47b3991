/*
 * Holds one calibration step's text and icon state, and raises property-change notifications so
 * bound views update; the two boolean views are worked out from the icon.
 */
using System.ComponentModel;

namespace Galroza.Screens.ExerciseScreen.Calibration
{
    public class CalibrationStep : INotifyPropertyChanged
    {
        private string _text;
        public string Text
        {
            get => _text;
            set
            {
                _text = value;
                NotifyPropertyChanged(nameof(Text));
            }
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private IconType _iconType;
        public IconType IconType
        {
            get => _iconType;
            // Changing the icon also announces OnThisStep and ThisStepDone, because both are
            // computed from it and have no setters that could raise their own notifications; every
            // notification fires even when the value is unchanged.
            set
            {
                _iconType = value;
                NotifyPropertyChanged(nameof(IconType));
                NotifyPropertyChanged(nameof(OnThisStep));
                NotifyPropertyChanged(nameof(ThisStepDone));
            }
        }

        /// <summary>
        /// Both flags are false for any icon other than Next or Done.
        /// </summary>
        public bool OnThisStep => IconType == IconType.Next;
        public bool ThisStepDone => IconType == IconType.Done;

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
