/*
 * Stores the wizard; the command reads the InterventionWizard property each time it runs, then
 * calls NextAction on that wizard.
 */
using Galroza.Services.ForceCell.Intervention;
using Prism.Commands;

namespace Galroza.Controls.HardwareStatus
{
    public partial class InterventionStatusViewModel
    {
        private void SetupInterventionWizard(IInterventionWizard wizard)
        {
            InterventionWizard = wizard;
            NextActionCommand = new DelegateCommand(() => InterventionWizard.NextAction());
        }
    }
}
