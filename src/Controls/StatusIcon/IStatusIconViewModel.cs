/*
 * Contract for a status icon's view model: a label and IconStatus to show, a navigation target
 * with its parameters, and a click command plus event.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using Galroza.Infrastructure;
using Prism.Regions;

namespace Galroza.Controls.StatusIcon
{
    public interface IStatusIconViewModel : INotifyPropertyChanged
    {
        String Label { get; }
        IconStatus Status { get; }
        (String, NavigationParameters) WhereToNavigateTo { get; }
        ICommand ClickCommand { get; }
        event EventHandler Clicked;
    }
}
