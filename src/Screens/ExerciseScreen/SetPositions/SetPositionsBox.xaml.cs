/*
 * Code-behind that mirrors SetPositionBox but expects a SetPositionsViewModel as its data context.
 * It passes visibility changes on to that view model, disposes it on unload and exposes a bindable
 * MetronomeViewModel.
 */
using System.Windows;
using Galroza.Screens.ExerciseScreen.ViewModel.Metronome;

namespace Galroza.Screens.ExerciseScreen.SetPositions
{
    // ReSharper disable once RedundantExtendsListEntry
    public partial class SetPositionsBox
    {
        public static readonly DependencyProperty MetronomeViewModelProperty =
            DependencyProperty.Register("MetronomeViewModel", typeof(MetronomeViewModel), typeof(SetPositionsBox),
                new PropertyMetadata(null));

        private SetPositionsViewModel _viewModel;

        public SetPositionsBox()
        {
            InitializeComponent();

            // Unloaded disposes whichever view model is current at that moment. The
            // null-conditional calls make events that fire before any data context is set do
            // nothing.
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
            _viewModel = (SetPositionsViewModel) e.NewValue;
        }
    }
}
