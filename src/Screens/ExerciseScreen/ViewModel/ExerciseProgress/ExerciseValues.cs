/*
 * Holds the current and previous values of a set for binding: time, intensity, max, output, and
 * concentric and eccentric max. For each, it derives a foreground brush that switches to the
 * better brush when the current value beats the previous one. Every setter goes through Prism's
 * SetProperty, whose callback runs only when the value actually changes, and raises the brush that
 * depends on it. Changing either foreground brush raises all six derived brushes, since each
 * returns one of the two.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Galroza.Model.Wpf;
using Prism.Mvvm;

namespace Galroza.Screens.ExerciseScreen.ViewModel.ExerciseProgress
{
    public class ExerciseValues : BindableBase
    {
        private Brush _normalForegroundBrush = GalrozaColors.ExerciseNormalBrush;
        private Brush _betterForegroundBrush = GalrozaColors.ExerciseFinishedBrush;
        private string _displayedSpeed;
        private double _concentricMax;
        private double _previousConcentricMax;
        private double _eccentricMax;
        private double _previousEccentricMax;
        /// <summary>
        /// No brush here reads this field, and its setter raises only its own change.
        /// </summary>
        private Brush _betterBackgroundBrush;

        private double _previousOutput;
        private TimeSpan _previousTime;
        private double _intensity;
        private double _max;
        private double _output;
        private TimeSpan _elapsedTime;
        private double _previousIntensity;
        private double _previousMax;
        private bool _compareOutput;
        private bool _compareTime;

        public TimeSpan ElapsedTime
        {
            get => _elapsedTime;
            // Time is compared in reverse: a shorter ElapsedTime counts as better, as TimeBrush
            // shows.
            set => SetProperty(ref _elapsedTime, value, () => RaisePropertyChanged(nameof(TimeBrush)));
        }

        public double Intensity
        {
            get => _intensity;
            set => SetProperty(ref _intensity, value, () => RaisePropertyChanged(nameof(IntensityBrush)));
        }

        public double Max
        {
            get => _max;
            set => SetProperty(ref _max, value, () => RaisePropertyChanged(nameof(MaxBrush)));
        }

        public double Output
        {
            get => _output;
            set => SetProperty(ref _output, value, () => RaisePropertyChanged(nameof(OutputBrush)));
        }

        public double PreviousMax
        {
            get => _previousMax;
            set => SetProperty(ref _previousMax, value, () => RaisePropertyChanged(nameof(MaxBrush)));
        }

        public double PreviousIntensity
        {
            get => _previousIntensity;
            set => SetProperty(ref _previousIntensity, value, () => RaisePropertyChanged(nameof(IntensityBrush)));
        }

        public double PreviousOutput
        {
            get => _previousOutput;
            set => SetProperty(ref _previousOutput, value, () => RaisePropertyChanged(nameof(OutputBrush)));
        }

        public TimeSpan PreviousTime
        {
            get => _previousTime;
            set => SetProperty(ref _previousTime, value, () => RaisePropertyChanged(nameof(TimeBrush)));
        }

        /// <summary>
        /// Only output and time have a compare switch; the max and intensity brushes compare
        /// without one.
        /// </summary>
        public bool CompareOutput
        {
            get => _compareOutput;
            set => SetProperty(ref _compareOutput, value, () => RaisePropertyChanged(nameof(OutputBrush)));
        }

        /// <summary>
        /// The comparison is strictly greater and needs a positive previous value. Output 510 after
        /// 500 turns better, 500 after 500 stays normal, and any output after a previous 0 stays
        /// normal.
        /// </summary>
        public Brush OutputBrush =>
            CompareOutput && Output > PreviousOutput && PreviousOutput > 0 ? BetterForegroundBrush : NormalForegroundBrush;

        public bool CompareTime
        {
            get => _compareTime;
            set => SetProperty(ref _compareTime, value, () => RaisePropertyChanged(nameof(TimeBrush)));
        }

        public string DisplayedSpeed
        {
            get => _displayedSpeed;
            // No brush depends on the speed text, so no extra notification is raised.
            set => SetProperty(ref _displayedSpeed, value);
        }

        public double ConcentricMax
        {
            get => _concentricMax;
            set => SetProperty(ref _concentricMax, value, () => RaisePropertyChanged(nameof(ConcentricMaxBrush)));
        }

        public double PreviousConcentricMax
        {
            get => _previousConcentricMax;
            set => SetProperty(ref _previousConcentricMax, value, () => RaisePropertyChanged(nameof(ConcentricMaxBrush)));
        }

        public double EccentricMax
        {
            get => _eccentricMax;
            set => SetProperty(ref _eccentricMax, value, () => RaisePropertyChanged(nameof(EccentricMaxBrush)));
        }

        public double PreviousEccentricMax
        {
            get => _previousEccentricMax;
            set => SetProperty(ref _previousEccentricMax, value, () => RaisePropertyChanged(nameof(EccentricMaxBrush)));
        }

        /// <summary>
        /// Shorter is better: 40 s against a previous 45 s turns better. With no previous time (0
        /// ticks), any elapsed time above zero counts as better. Both cases need CompareTime to be
        /// true.
        /// </summary>
        public Brush TimeBrush =>
            CompareTime && (ElapsedTime < PreviousTime || (PreviousTime.Ticks == 0 && ElapsedTime.Ticks > 0))
                ? BetterForegroundBrush
                : NormalForegroundBrush;


        public Brush MaxBrush => ComparativeBrush(Max, PreviousMax, BetterForegroundBrush, NormalForegroundBrush);

        public Brush IntensityBrush => ComparativeBrush(Intensity, PreviousIntensity, BetterForegroundBrush, NormalForegroundBrush);

        public Brush ConcentricMaxBrush => ComparativeBrush(ConcentricMax, PreviousConcentricMax, BetterForegroundBrush, NormalForegroundBrush);

        public Brush EccentricMaxBrush => ComparativeBrush(EccentricMax, PreviousEccentricMax, BetterForegroundBrush, NormalForegroundBrush);

        /// <summary>
        /// Unlike OutputBrush, ties count as better and no compare switch is needed, but both
        /// values must be above zero. So 120 vs 120 is better, 120 vs 0 is normal, and 0 vs 0 is
        /// normal.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Brush ComparativeBrush(double currentValue, double previousValue, Brush betterBrush, Brush normalBrush)
        {
            if (currentValue >= previousValue && currentValue > 0 && previousValue > 0) return betterBrush;
            return normalBrush;
        }

        /// <summary>
        /// Every derived brush returns either this or BetterForegroundBrush, so a change here must
        /// raise all six.
        /// </summary>
        public Brush NormalForegroundBrush
        {
            get => _normalForegroundBrush;
            set => SetProperty(ref _normalForegroundBrush, value, () =>
                {
                    RaisePropertyChanged(nameof(TimeBrush));
                    RaisePropertyChanged(nameof(MaxBrush));
                    RaisePropertyChanged(nameof(IntensityBrush));
                    RaisePropertyChanged(nameof(OutputBrush));
                    RaisePropertyChanged(nameof(ConcentricMaxBrush));
                    RaisePropertyChanged(nameof(EccentricMaxBrush));
                }
            );
        }

        public Brush BetterForegroundBrush
        {
            get => _betterForegroundBrush;
            set => SetProperty(ref _betterForegroundBrush, value, () =>
            {
                RaisePropertyChanged(nameof(TimeBrush));
                RaisePropertyChanged(nameof(MaxBrush));
                RaisePropertyChanged(nameof(IntensityBrush));
                RaisePropertyChanged(nameof(OutputBrush));
                RaisePropertyChanged(nameof(ConcentricMaxBrush));
                RaisePropertyChanged(nameof(EccentricMaxBrush));
            });
        }

        public Brush BetterBackgroundBrush
        {
            get => _betterBackgroundBrush;
            // The empty callback means only BetterBackgroundBrush itself is raised.
            set => SetProperty(ref _betterBackgroundBrush, value, () => { });
        }
    }
}
