/*
 * Declares a bordered force display whose inputs are all dependency properties: the force as a
 * double, raw and tared whole-number readings, a tare command with a ResetVisible flag, the
 * current exercise configuration and an AlwaysCorrect flag. No change callbacks are registered and
 * the code-behind holds no other logic, so the class only stores these values for its markup and
 * for bindings from the host. What taring does depends on the ICommand the host assigns.
 */
using Galroza.Data.Domain;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Galroza.Screens.ExerciseScreen.Controls
{
    /// <summary>
    /// Interaction logic for ForceReadout.xaml
    /// </summary>
    public partial class ForceReadout : Border
    {
        public ForceReadout()
        {
            InitializeComponent();
        }

        public double Force
        {
            get => (double)GetValue(ForceProperty);
            set => SetValue(ForceProperty, value);
        }

        public bool ResetVisible
        {
            get => (bool)GetValue(ResetVisibleProperty);
            set => SetValue(ResetVisibleProperty, value);
        }

        /// <summary>
        /// Defaults to null until the host assigns a command.
        /// </summary>
        public ICommand TareCommand
        {
            get => (ICommand)GetValue(TareCommandProperty);
            set => SetValue(TareCommandProperty, value);
        }

        public int RawForce
        {
            get => (int)GetValue(RawForceProperty);
            set => SetValue(RawForceProperty, value);
        }

        public int TaredForce
        {
            get => (int)GetValue(TaredForceProperty);
            set => SetValue(TaredForceProperty, value);
        }

        public ExerciseConfiguration ExerciseConfiguration
        {
            get => (ExerciseConfiguration)GetValue(ExerciseConfigurationProperty);
            set => SetValue(ExerciseConfigurationProperty, value);
        }

        public bool AlwaysCorrect
        {
            get => (bool)GetValue(AlwaysCorrectProperty);
            set => SetValue(AlwaysCorrectProperty, value);
        }


        /// <summary>
        /// The default is cast to double because a bare 0 would box an int, and registering an int
        /// default for a double property throws when the type initialises.
        /// </summary>
        public static readonly DependencyProperty ForceProperty =
            DependencyProperty.Register(
                nameof(Force),
                typeof(double),
                typeof(ForceReadout),
                new PropertyMetadata((double)0)
            );

        public static readonly DependencyProperty ResetVisibleProperty =
            DependencyProperty.Register(
                "ResetVisible",
                typeof(bool),
                typeof(ForceReadout),
                new PropertyMetadata(default(bool))
            );

        public static readonly DependencyProperty TareCommandProperty =
            DependencyProperty.Register(
                "TareCommand",
                typeof(ICommand),
                typeof(ForceReadout),
                new PropertyMetadata(default(ICommand))
            );

        /// <summary>
        /// RawForce and TaredForce are whole-number readings, unlike the double Force, and both
        /// default to 0.
        /// </summary>
        public static readonly DependencyProperty RawForceProperty =
            DependencyProperty.Register(
                "RawForce",
                typeof(int),
                typeof(ForceReadout),
                new PropertyMetadata(default(int))
                );

        public static readonly DependencyProperty TaredForceProperty =
            DependencyProperty.Register(
                "TaredForce",
                typeof(int),
                typeof(ForceReadout),
                new PropertyMetadata(default(int))
                );

        /// <summary>
        /// Defaults to null until a configuration is set or bound.
        /// </summary>
        public static readonly DependencyProperty ExerciseConfigurationProperty =
            DependencyProperty.Register(
                "ExerciseConfiguration",
                typeof(ExerciseConfiguration),
                typeof(ForceReadout),
                new PropertyMetadata(default(ExerciseConfiguration))
                );

        public static readonly DependencyProperty AlwaysCorrectProperty =
            DependencyProperty.Register(
                "AlwaysCorrect",
                typeof(bool),
                typeof(ForceReadout),
                new PropertyMetadata(default(bool))
                );
    }
}
