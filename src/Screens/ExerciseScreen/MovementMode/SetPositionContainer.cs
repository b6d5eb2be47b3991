/*
 * Swaps a set-position editor in as content whenever ViewModel changes. A SetPositionsViewModel
 * gets a SetPositionsBox, and a SetStaticPositionViewModel gets a SetPositionBox. Either box has
 * its MetronomeViewModel bound back to this control's property. Before each swap, and when the
 * control unloads, the DataContext of the current content is disposed if it implements
 * IDisposable.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Galroza.Screens.ExerciseScreen.SetPositions;
using Galroza.Screens.ExerciseScreen.ViewModel.Metronome;
using Galroza.Util.Wpf.Extensions;

namespace Galroza.Screens.ExerciseScreen.MovementMode
{
    public partial class SetPositionContainer : UserControl
    {
        /// <summary>
        /// Typed as object so that either kind of view model can be set, and the callback rebuilds
        /// the content on every change.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(object), typeof(SetPositionContainer), new PropertyMetadata(default, (o, args) => ((SetPositionContainer)o).OnViewModelChanged(args.NewValue)));
        
        public static readonly DependencyProperty MetronomeViewModelProperty = DependencyProperty.Register("MetronomeViewModel", typeof(MetronomeViewModel), typeof(SetPositionContainer), new PropertyMetadata(default(MetronomeViewModel)));
        
        public SetPositionContainer()
        {
            InitializeComponent();

            Unloaded += (sender, args) => DisposeContentViewModel();
        }
        
        public MetronomeViewModel MetronomeViewModel
        {
            get => (MetronomeViewModel) GetValue(MetronomeViewModelProperty);
            set => SetValue(MetronomeViewModelProperty, value);
        }

        private void OnViewModelChanged(object viewModel)
        {
            var setPositionsViewModel = viewModel as SetPositionsViewModel;
            // This runs before the type checks, so the old box's view model is disposed even when
            // the new value matches neither type, and in that case Content is not replaced.
            DisposeContentViewModel();

            if (setPositionsViewModel != null)
            {
                var box = new SetPositionsBox {DataContext = setPositionsViewModel};
                // Setting Source to this keeps the box's MetronomeViewModel following the
                // container's value, including later changes to that property.
                box.ApplyBindings(new Dictionary<string, BindingBase>
                {
                    {"MetronomeViewModel", new Binding {Source = this, Path = new PropertyPath(nameof(MetronomeViewModel))}}
                });
                Content = box;
                
                return;
            }

            if (viewModel is SetStaticPositionViewModel staticViewModel)
            {
                var staticBox = new SetPositionBox {DataContext = staticViewModel};
                staticBox.ApplyBindings(new Dictionary<string, BindingBase>
                {
                    {"MetronomeViewModel", new Binding {Source = this, Path = new PropertyPath(nameof(MetronomeViewModel))}}
                });
                Content = staticBox;
            }
        }

        private void DisposeContentViewModel()
        {
            (((Content as FrameworkElement)?.DataContext) as IDisposable)?.Dispose();
        }
        
        public object ViewModel
        {
            get => GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
    }
}
