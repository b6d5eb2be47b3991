/*
 * Observable step-by-step guide for the user: an editable title and instruction list, plus a next
 * action with its visibility and caption.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Galroza.Services.ForceCell.Intervention
{
	public interface IInterventionWizard : INotifyPropertyChanged
	{
		ObservableCollection<string> InstructionSteps { get; set; }

		string Title { get; set; }

		void NextAction();

		bool NextActionVisible { get; }

		string NextActionTitle { get; }
	}
}
