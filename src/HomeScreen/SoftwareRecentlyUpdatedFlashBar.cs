/*
 * Shows a one-time notice when the entry assembly's version is higher than the version recorded in
 * IReleaseNotesStatus. It records the new version so the notice appears once per upgrade. The
 * button publishes ShowReleaseNotes, and Close hides the bar for this instance only.
 */
using System;
using System.Reflection;
using System.Windows.Input;
using System.Windows.Media;
using Galroza.Config;
using Galroza.Events;
using Galroza.Model.Wpf;
using Galroza.ViewModels;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Galroza.Services.FilePaths;
namespace Galroza.HomeScreen;

public class SoftwareRecentlyUpdatedFlashBar : BindableBase, IFlashBarViewModel
{
    private bool _visible;
    public string StatusText { get; } = "The software was recently updated";
    public string ButtonText { get; } = "See Release Notes";
    public bool ButtonVisible { get; } = true;
    public SoftwareRecentlyUpdatedFlashBar(IReleaseNotesStatus releaseNotesStatus, IEventAggregator eventAggregator)
    {
        CommandToRun = new DelegateCommand(() => eventAggregator.GetEvent<ShowReleaseNotes>().Publish());
        var currentVersion = Assembly.GetEntryAssembly()?.GetName().Version;
        bool shouldShowReleaseNotes;
        // With no recorded version, as on a first run, nothing is shown and the current version
        // (possibly null) is stored as the baseline.
        if (currentVersion == null || releaseNotesStatus.LastReleaseNotesShown == null)
        {
            shouldShowReleaseNotes = false;
            releaseNotesStatus.LastReleaseNotesShown = currentVersion;
        }
        else
        {
            // For example, recorded 3.2 and running 3.3 shows the bar and stores 3.3; the next
            // start compares equal and stays hidden.
            shouldShowReleaseNotes = releaseNotesStatus.LastReleaseNotesShown < currentVersion;
            if (shouldShowReleaseNotes)
            {
                Visible = true;
                releaseNotesStatus.LastReleaseNotesShown = currentVersion;
            }
        }

        CloseCommand = new DelegateCommand(() => Visible = false);
    }

    public bool Visible
    {
        get => _visible;
        private set => SetProperty(ref _visible, value);
    }

    public Brush Background { get; } = GalrozaColors.GalrozaGray;

    public Brush Foreground { get; } = GalrozaColors.GalrozaWhite;

    public bool CloseVisible { get; } = true;

    public ICommand CommandToRun { get; }
    public ICommand CloseCommand { get; }
}
