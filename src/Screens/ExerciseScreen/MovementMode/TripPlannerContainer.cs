/*
 * Chooses and builds the editor shown for a movement-mode setup from two inputs, ViewModel and
 * ComparisonViewModel, and a change to either one reruns the same selection with the other's
 * current value. A LoopingRepSequenceSetupViewModel yields a LoopingRepSequenceSetupTable, and a
 * StaticSetupViewModel yields a StaticTripPlanner, each wired to the container through bindings. A
 * MarkerManualModeViewModel switches to ManualTemplate instead, and any other value empties the
 * control. ConvertedComparisonViewModel holds the comparison only when it has the same type as the
 * main view model, and the content's DataContext is disposed before every rebuild and on unload.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Galroza.Screens.ExerciseScreen.MovementMode.Automatic;
using Galroza.Screens.ExerciseScreen.MovementMode.Manual;
using Galroza.Screens.ExerciseScreen.MovementMode.Static;
using Galroza.Screens.ExerciseScreen.SetPositions;
using Galroza.Util.Wpf.Extensions;

namespace Galroza.Screens.ExerciseScreen.MovementMode
{
    public class TripPlannerContainer : ContentControl
    {
        /// <summary>
        /// Optional style for the looping-sequence table, and when it is null the table keeps its
        /// own style.
        /// </summary>
        public static readonly DependencyProperty AutoStyleProperty = DependencyProperty.Register("AutoStyle", typeof(Style), typeof(TripPlannerContainer), new PropertyMetadata(null));

        public static readonly DependencyProperty StaticStyleProperty = DependencyProperty.Register("StaticStyle", typeof(Style), typeof(TripPlannerContainer), new PropertyMetadata(null));
        
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(object), typeof(TripPlannerContainer), new PropertyMetadata(default, (o, args) =>
        {
            var container = (TripPlannerContainer) o;
            container.OnViewModelChanged(args.NewValue, container.ComparisonViewModel);
        }));
        
        /// <summary>
        /// Both callbacks go to OnViewModelChanged with the other property's current value. Setting
        /// ViewModel and then ComparisonViewModel therefore builds the content twice, and only the
        /// second build sees both values.
        /// </summary>
        public static readonly DependencyProperty ComparisonViewModelProperty = DependencyProperty.Register("ComparisonViewModel", typeof(object), typeof(TripPlannerContainer), new PropertyMetadata(default, (o, args) =>
        {
            var container = (TripPlannerContainer) o;
            container.OnViewModelChanged(container.ViewModel, args.NewValue);
        }));
        
        /// <summary>
        /// This is an output rather than an input: OnViewModelChanged writes it, holding the
        /// comparison cast to the main view model's type, or null when the types differ, and the
        /// table binds its ComparisonViewModel to it.
        /// </summary>
        public static readonly DependencyProperty ConvertedComparisonViewModelProperty = DependencyProperty.Register("ConvertedComparisonViewModel", typeof(object), typeof(TripPlannerContainer), new PropertyMetadata(null));

        public static readonly DependencyProperty EditableProperty = DependencyProperty.Register("Editable", typeof(bool), typeof(TripPlannerContainer), new PropertyMetadata(false));
        
        public static readonly DependencyProperty PositiveIsConcentricProperty = DependencyProperty.Register("PositiveIsConcentric", typeof(bool), typeof(TripPlannerContainer), new PropertyMetadata(false));
        
        /// <summary>
        /// Template shown in place of a built control when the view model is a
        /// MarkerManualModeViewModel.
        /// </summary>
        public static readonly DependencyProperty ManualTemplateProperty = DependencyProperty.Register("ManualTemplate", typeof(DataTemplate), typeof(TripPlannerContainer), new PropertyMetadata(default(DataTemplate)));

        public TripPlannerContainer()
        {
            Unloaded += (sender, args) => DisposeContentViewModel();
        }
        
        public Style AutoStyle
        {
            get => (Style) GetValue(AutoStyleProperty);
            set => SetValue(AutoStyleProperty, value);
        }
        
        public Style StaticStyle
        {
            get => (Style) GetValue(StaticStyleProperty);
            set => SetValue(StaticStyleProperty, value);
        }

        public object ComparisonViewModel
        {
            get => GetValue(ComparisonViewModelProperty);
            set => SetValue(ComparisonViewModelProperty, value);
        }
        
        public object ConvertedComparisonViewModel
        {
            get => GetValue(ConvertedComparisonViewModelProperty);
            set => SetValue(ConvertedComparisonViewModelProperty, value);
        }

        private void OnViewModelChanged(object viewModel, object comparisonViewModel)
        {
            // This runs first whichever property changed, so the IDisposable DataContext of the
            // current content is disposed even when only the comparison changed.
            DisposeContentViewModel();
            
            if (viewModel is LoopingRepSequenceSetupViewModel)
            {
                // For example, a StaticSetupViewModel passed as the comparison gives null here,
                // because the as cast keeps only a value of the same type.
                ConvertedComparisonViewModel = comparisonViewModel as LoopingRepSequenceSetupViewModel;
                var table = new LoopingRepSequenceSetupTable();

                if (AutoStyle != null)
                {
                    table.Style = AutoStyle;
                }
                
                // DataContext is bound to ViewModel, so the bindings below that set only a Path
                // resolve against the view model. The bindings with Source = this read container
                // properties such as Editable and ConvertedComparisonViewModel.
                table.ApplyBindings(new Dictionary<string, BindingBase>
                {
                    {"DataContext", new Binding {Source = this, Path = new PropertyPath(nameof(ViewModel))}},
                    { "Editable", new Binding {Source = this, Path = new PropertyPath(nameof(Editable))}},
                    {"Values", new Binding {Path = new PropertyPath(nameof(LoopingRepSequenceSetupViewModel.Values))}},
                    {"AdjustStartPauseCommand", new Binding{Path = new PropertyPath(nameof(LoopingRepSequenceSetupViewModel.AdjustStartPauseCommand))}},
                    {"AdjustEndPauseCommand", new Binding{Path = new PropertyPath(nameof(LoopingRepSequenceSetupViewModel.AdjustEndPauseCommand))}},
                    {"AdjustStartSpeedCommand", new Binding{Path = new PropertyPath(nameof(LoopingRepSequenceSetupViewModel.AdjustStartSpeedCommand))}},
                    {"AdjustEndSpeedCommand", new Binding{Path = new PropertyPath(nameof(LoopingRepSequenceSetupViewModel.AdjustEndSpeedCommand))}},
                    {"AdjustPreExerciseTimerCommand", new Binding {Path=new PropertyPath(nameof(LoopingRepSequenceSetupViewModel.AdjustPreExerciseTimerCommand))}},
                    {"SetupPositionsCommand", new Binding {Path = new PropertyPath(nameof(LoopingRepSequenceSetupViewModel.SetupPositionsCommand))}},
                    {"StartToEndTime", new Binding{Path = new PropertyPath(nameof(LoopingRepSequenceSetupViewModel.StartToEndTime))}},
                    {"EndToStartTime", new Binding{Path = new PropertyPath(nameof(LoopingRepSequenceSetupViewModel.EndToStartTime))}},
                    {"SwapCommand", new Binding{Path = new PropertyPath(nameof(LoopingRepSequenceSetupViewModel.SwapCommand))}},
                    {"ComparisonViewModel", new Binding {Source = this, Path = new PropertyPath(nameof(ConvertedComparisonViewModel))}},
                    {"StartIsConcentric", new Binding {Path = new PropertyPath(nameof(LoopingRepSequenceSetupViewModel.StartIsConcentric))}},
                    {"EndIsConcentric", new Binding {Path = new PropertyPath(nameof(LoopingRepSequenceSetupViewModel.EndIsConcentric))}}
                });
                Content = table;
                
                // Clears any ManualTemplate left from an earlier manual view model before the
                // table is shown.
                ContentTemplate = null;
                
                return;
            }

            if (viewModel is StaticSetupViewModel)
            {
                ConvertedComparisonViewModel = comparisonViewModel as StaticSetupViewModel;
                var planner = new StaticTripPlanner();

                if (StaticStyle != null)
                {
                    planner.Style = StaticStyle;
                }
                
                // This follows the table's pattern, with path-only bindings resolving through the
                // DataContext bound to ViewModel. ComparisonValues instead uses as its Source the
                // ComparisonViewModel value present at this call, not a binding to the property. A
                // later change to ComparisonViewModel reruns this method and builds a fresh
                // planner.
                planner.ApplyBindings(new Dictionary<string, BindingBase>
                {
                    {"Editable", new Binding{Source = this, Path = new PropertyPath(nameof(Editable))}},
                    {"DataContext", new Binding{Source = this, Path = new PropertyPath(nameof(ViewModel))}},
                    {"Values", new Binding {Path = new PropertyPath(nameof(StaticSetupViewModel.Values))}},
                    {"SetupPositionsCommand", new Binding {Path = new PropertyPath(nameof(StaticSetupViewModel.SetupPositionsCommand))}},
                    {"AdjustPreExerciseTimerCommand", new Binding {Path=new PropertyPath(nameof(StaticSetupViewModel.AdjustPreExerciseTimerCommand))}},
                    {"ComparisonValues", new Binding{Source = ComparisonViewModel, Path = new PropertyPath(nameof(StaticSetupViewModel.Values))}}

                });
                Content = planner;
                ContentTemplate = null;
                return;
            }

            if (viewModel is MarkerManualModeViewModel)
            {
                // No control is built for manual mode, so Content is cleared and the control's
                // look comes from ManualTemplate.
                Content = null;
                
                ContentTemplate = ManualTemplate;
                return;
            }

            // Any other value, including null, leaves the control empty with no template.
            Content = null;
            ContentTemplate = null;
        }
        
        /// <summary>
        /// Only content whose DataContext implements IDisposable is disposed, so an empty Content
        /// or the template-only manual view does nothing here.
        /// </summary>
        private void DisposeContentViewModel()
        {
            (((Content as FrameworkElement)?.DataContext) as IDisposable)?.Dispose();
        }
        
        public object ViewModel
        {
            get => GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        public bool Editable
        {
            get => (bool) GetValue(EditableProperty);
            set => SetValue(EditableProperty, value);
        }

        public bool PositiveIsConcentric
        {
            get => (bool) GetValue(PositiveIsConcentricProperty);
            set => SetValue(PositiveIsConcentricProperty, value);
        }

        public DataTemplate ManualTemplate
        {
            get => (DataTemplate) GetValue(ManualTemplateProperty);
            set => SetValue(ManualTemplateProperty, value);
        }
    }
}
