/*
 * Defines a docked table row whose whole state is held in WPF dependency properties: a label, a
 * preformatted main value, the raw main value and a previous value for comparison, two flags about
 * differences, an inverted-colours flag and a display brush. No change callbacks or coercion are
 * registered, so setting a property runs no code in this class. The values are only stored, for
 * the control's markup and for bindings from its host to read. Each CLR property is only a wrapper
 * over GetValue and SetValue. Bindings, styles and animations go past the wrapper, so adding logic
 * to a wrapper would not run for them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Galroza.Screens.ExerciseScreen.Controls
{
    /// <summary>
    /// Interaction logic for ExerciseDetailTableRow.xaml
    /// </summary>
    public partial class ExerciseDetailTableRow : DockPanel
    {
        public ExerciseDetailTableRow()
        {
            InitializeComponent();
        }

        public string FormattedMainProperty
        {
            get => (string)GetValue(FormattedMainPropertyProperty);
            set => SetValue(FormattedMainPropertyProperty, value);
        }

        /// <summary>
        /// Typed as object so values of any type can be passed; this property and
        /// PreviousPropertyValue both default to null.
        /// </summary>
        public object MainPropertyValue
        {
            get => GetValue(MainPropertyValueProperty);
            set => SetValue(MainPropertyValueProperty, value);
        }

        public object PreviousPropertyValue
        {
            get => GetValue(PreviousPropertyValueProperty);
            set => SetValue(PreviousPropertyValueProperty, value);
        }

        /// <summary>
        /// The bool getters cast straight from GetValue; the registered default of false means the
        /// cast never meets a null.
        /// </summary>
        public bool DifferencesVisible
        {
            get => (bool)GetValue(DifferencesVisibleProperty);
            set => SetValue(DifferencesVisibleProperty, value);
        }

        public bool ShowDifferences
        {
            get => (bool)GetValue(ShowDifferencesProperty);
            set => SetValue(ShowDifferencesProperty, value);
        }

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public bool InvertedColors
        {
            get => (bool)GetValue(InvertedColorsProperty);
            set => SetValue(InvertedColorsProperty, value);
        }

        public Brush DisplayBrush
        {
            get => (Brush)GetValue(DisplayBrushProperty);
            set => SetValue(DisplayBrushProperty, value);
        }

        /// <summary>
        /// FormattedMainProperty, Label, InvertedColors and DisplayBrush are registered with nameof
        /// and the others with string literals. Each literal must stay identical to its wrapper's
        /// name, because WPF finds the property by its registered name.
        /// </summary>
        public static readonly DependencyProperty FormattedMainPropertyProperty =
            DependencyProperty.Register(
                nameof(FormattedMainProperty),
                typeof(string),
                typeof(ExerciseDetailTableRow),
                new PropertyMetadata(default(string))
            );

        public static readonly DependencyProperty MainPropertyValueProperty =
            DependencyProperty.Register(
                "MainPropertyValue",
                typeof(object),
                typeof(ExerciseDetailTableRow),
                new PropertyMetadata(default(object))
            );

        public static readonly DependencyProperty PreviousPropertyValueProperty =
            DependencyProperty.Register(
                "PreviousPropertyValue",
                typeof(object),
                typeof(ExerciseDetailTableRow),
                new PropertyMetadata(default(object))
            );


        public static readonly DependencyProperty DifferencesVisibleProperty =
            DependencyProperty.Register(
                "DifferencesVisible",
                typeof(bool),
                typeof(ExerciseDetailTableRow),
                new PropertyMetadata(default(bool))
            );

        public static readonly DependencyProperty ShowDifferencesProperty =
            DependencyProperty.Register(
                "ShowDifferences",
                typeof(bool),
                typeof(ExerciseDetailTableRow),
                new PropertyMetadata(default(bool))
            );

        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register(
                nameof(Label),
                typeof(string),
                typeof(ExerciseDetailTableRow),
                new PropertyMetadata(default(string))
                );

        public static readonly DependencyProperty InvertedColorsProperty =
            DependencyProperty.Register(
                nameof(InvertedColors),
                typeof(bool),
                typeof(ExerciseDetailTableRow),
                new PropertyMetadata(default(bool))
            );

        /// <summary>
        /// Defaults to null until a brush is set or bound.
        /// </summary>
        public static readonly DependencyProperty DisplayBrushProperty =
            DependencyProperty.Register(
                nameof(DisplayBrush),
                typeof(Brush),
                typeof(ExerciseDetailTableRow),
                new PropertyMetadata(default(Brush))
            );
    }
}
