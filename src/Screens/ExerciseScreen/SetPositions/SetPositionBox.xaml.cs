/*
 * Code-behind for a set-position control whose data context is treated as a
 * SetStaticPositionViewModel. It passes visibility changes on to that view model, disposes it when
 * the control unloads, and exposes a bindable MetronomeViewModel dependency property.
 */
using System.Windows;
using Galroza.Screens.ExerciseScreen.ViewModel.Metronome;

namespace Galroza.Screens.ExerciseScreen.SetPositions
{
    // ReSharper disable once RedundantExtendsListEntry
    public partial class SetPositionBox
    {
        public static readonly DependencyProperty MetronomeViewModelProperty =
            DependencyProperty.Register("MetronomeViewModel", typeof(MetronomeViewModel),
                typeof(SetPositionBox), new PropertyMetadata(null));

        private SetStaticPositionViewModel _viewModel;

        public SetPositionBox()
        {
            InitializeComponent();

            Unloaded += (s, e) => _viewModel?.Dispose();
            IsVisibleChanged += (s, e) => _viewModel?.VisibilityChanged((bool) e.NewValue);
            DataContextChanged += OnDataContextChanged;
        }

        public MetronomeViewModel MetronomeViewModel
        {
            get => (MetronomeViewModel) GetValue(MetronomeViewModelProperty);
            set => SetValue(MetronomeViewModelProperty, value);
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The cast throws if the new data context is of any other type. A null context clears
            // the field, so later visibility and unload events do nothing.
            _viewModel = (SetStaticPositionViewModel) e.NewValue;
        }
    }
}
