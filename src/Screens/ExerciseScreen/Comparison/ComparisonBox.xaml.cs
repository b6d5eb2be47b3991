/*
 * Hosts the comparison control and its view-model, which shows the current movement mode, protocol
 * line, rep scheme name and a comparison set, and turns a yes/no choice into one callback. The
 * owner passes a decision action to the constructor; YesCommand invokes it with true and NoCommand
 * with false, so the caller decides what each answer means. Every display property has a private
 * setter that is only used in the constructor, and each setter raises a change notification
 * through the base class.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Galroza.Data.Domain;
using Galroza.Util;
using Prism.Commands;

namespace Galroza.Screens.ExerciseScreen.Comparison
{
    /// <summary>
    /// Interaction logic for ComparisonBox.xaml
    /// </summary>
    public partial class ComparisonBox : UserControl
    {
        public ComparisonBox()
        {
            InitializeComponent();
        }
    }

    public class ComparisonBoxViewModel : BindableBase
    {
        /// <summary>
        /// Typed as object, so any movement-mode view-model can be passed in.
        /// </summary>
        private object _currentMovementModeViewModel;
        private IProtocolLine _currentProtocol;
        private ExerciseSet _comparisonSet;
        private string _currentRepSchemeName;

        public ComparisonBoxViewModel(object currentMovementModeViewModel, IProtocolLine currentProtocol, string currentRepSchemeName,
            ExerciseSet comparisonSet, Action<bool> decisionAction)
        {
            CurrentMovementModeViewModel = currentMovementModeViewModel;
            CurrentProtocol = currentProtocol;
            CurrentRepSchemeName = currentRepSchemeName;
            ComparisonSet = comparisonSet;
            DecisionAction = decisionAction;
            // The lambdas read DecisionAction when a command runs; as the property is get-only,
            // that is always the action passed here.
            YesCommand = new DelegateCommand(() => { DecisionAction.Invoke(true); });
            NoCommand = new DelegateCommand(() => { DecisionAction.Invoke(false); });
        }

        public DelegateCommand NoCommand { get; }

        public DelegateCommand YesCommand { get; }

        public object CurrentMovementModeViewModel
        {
            get => _currentMovementModeViewModel;
            private set
            {
                _currentMovementModeViewModel = value;
                NotifyPropertyChanged();
            }
        }

        public IProtocolLine CurrentProtocol
        {
            get => _currentProtocol;
            private set
            {
                _currentProtocol = value;
                NotifyPropertyChanged();
            }
        }

        public ExerciseSet ComparisonSet
        {
            get => _comparisonSet;
            private set
            {
                _comparisonSet = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Private and get-only, so only the two commands can call it.
        /// </summary>
        private Action<bool> DecisionAction { get; }

        public string CurrentRepSchemeName
        {
            get => _currentRepSchemeName;
            private set
            {
                _currentRepSchemeName = value;
                NotifyPropertyChanged();
            }
        }
    }
}
