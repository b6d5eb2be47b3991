using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Media;

namespace Galroza.ViewModels
{
    /// <summary>
    ///     A message bar on the home screen, with an optional action button and close button.
    /// </summary>
    public interface IFlashBarViewModel : INotifyPropertyChanged
    {
        string StatusText { get; }

        string ButtonText { get; }

        bool ButtonVisible { get; }

        bool CloseVisible { get; }

        bool Visible { get; }

        Brush Background { get; }

        Brush Foreground { get; }

        /// <summary>
        /// Run by the action button, while CloseCommand is run by the close button.
        /// </summary>
        ICommand CommandToRun { get; }

        ICommand CloseCommand { get; }
    }
}
