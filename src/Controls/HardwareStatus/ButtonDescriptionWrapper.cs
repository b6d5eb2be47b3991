/*
 * Adapts a ButtonDescription for binding: it exposes the description's label and wraps its
 * ClickAction in a command that a WPF button can bind to.
 */
using Galroza.Services.ForceCell.HardwareStates;
using Prism.Commands;

namespace Galroza.Controls.HardwareStatus
{
    public class ButtonDescriptionWrapper
    {
        public ButtonDescription Button { get; }

        public ButtonDescriptionWrapper(ButtonDescription button)
        {
            Button = button;
            ClickCommand = new DelegateCommand(() => { button.ClickAction(); });
        }

        public string Label => Button.Label;

        public DelegateCommand ClickCommand { get; }
    }
}
