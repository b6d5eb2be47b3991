namespace Galroza.Screens.ExerciseScreen.SetPositions
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
        
    /// <summary>
    /// Displays a box with text for machine setup instruction steps for set position sensors.
    /// </summary>
    public partial class MachineSetupBox
    {
        /// <summary>
        /// Defaults to null, so the box shows no steps until a binding supplies a list. Adding to
        /// the same list in place raises no property change.
        /// </summary>
        public static readonly DependencyProperty MachineSetupProperty =
            DependencyProperty.Register("MachineSetup", typeof(List<Tuple<string, string>>), typeof(MachineSetupBox),
                new PropertyMetadata(null));

        /// <summary>
        ///     The description of how the chair/machine must be set up prior to
        ///     setting positions.
        /// </summary>
        public List<Tuple<string, string>> MachineSetup
        {
            get => (List<Tuple<string, string>>) GetValue(MachineSetupProperty);
            set => SetValue(MachineSetupProperty, value);
        }

        /// <summary>
        ///     Constructor
        /// </summary>
        public MachineSetupBox()
        {
            InitializeComponent();
        }
    }
}
