/*
 * View model for intervention details. Navigation passes an IInterventionWizard under the "wizard"
 * key. OnNavigatedTo hands that wizard to SetupInterventionWizard, and IsNavigationTarget decides
 * whether this instance is reused for a new request.
 */
using Galroza.Services.ForceCell.Intervention;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;

namespace Galroza.Controls.HardwareStatus
{
    public partial class InterventionStatusViewModel : BindableBase, INavigationAware
    {
        private IInterventionWizard _interventionWizard;

        public IInterventionWizard InterventionWizard
        {
            get => _interventionWizard;
            set => SetProperty(ref _interventionWizard, value);
        }

        private DelegateCommand _nextActionCommand;

        public DelegateCommand NextActionCommand
        {
            get => _nextActionCommand;
            private set => SetProperty(ref _nextActionCommand, value);
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // This is a direct cast, so a value under "wizard" that is not an IInterventionWizard
            // throws InvalidCastException.
            var wizard = (IInterventionWizard) navigationContext.Parameters["wizard"];
            SetupInterventionWizard(wizard);
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            var wizard = navigationContext.Parameters["wizard"];

            // An instance with no wizard yet accepts any request. Otherwise it is reused only when
            // the incoming wizard has the same runtime type. For example, two wizards of the same
            // class share this view, while a wizard of a different class does not reuse it.
            if (InterventionWizard == null)
                return true;

            return wizard != null && wizard.GetType() == InterventionWizard.GetType();
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
    }
}
