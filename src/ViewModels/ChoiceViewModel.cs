/*
 * Presents a two-option question. The view binds the title, question and labels, and
 * MakeDecisionCommand runs one of the two callbacks supplied at construction.
 */
using System;
using Galroza.ViewModels;
using Prism.Commands;

namespace Galroza.ViewModels
{
    public class ChoiceViewModel : Util.BindableBase
    {
        public ChoiceViewModel(String title, String question, string firstLabel, Action firstAction,
            string secondLabel, Action secondAction)
        {
            Title = title;
            Question = question;
            FirstLabel = firstLabel;
            FirstAction = firstAction;
            SecondLabel = secondLabel;
            SecondAction = secondAction;

            MakeDecisionCommand = new DelegateCommand<bool?>(HandleSelectionMade);
        }

        /// <summary>
        /// A null parameter does nothing; true runs FirstAction and false runs SecondAction.
        /// Neither action is null-checked, so whichever branch runs needs a non-null action.
        /// </summary>
        private void HandleSelectionMade(bool? useFirst)
        {
            if (useFirst == null) return;

            if (useFirst.Value)
            {
                FirstAction.Invoke();
            }
            else
            {
                SecondAction.Invoke();
            }
        }

        public String Question { get; }

        public String FirstLabel { get; }

        public String SecondLabel { get; }

        public Action FirstAction { get; }

        public Action SecondAction { get; }

        public DelegateCommand<bool?> MakeDecisionCommand { get; set; }
        public String Title { get; }
    }
}
