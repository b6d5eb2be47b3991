/*
 * Immutable pair of a button caption and the asynchronous action stored as its ClickAction.
 */
using System;
using System.Threading.Tasks;

namespace Galroza.Services.ForceCell.HardwareStates
{
    public class ButtonDescription
    {
        public ButtonDescription(string label, Func<Task> clickAction)
        {
            Label = label;
            ClickAction = clickAction;
        }

        public Func<Task> ClickAction { get; }
        public string Label { get; }
    }
}
