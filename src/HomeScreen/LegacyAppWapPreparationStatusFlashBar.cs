/*
 * Builds a status message for non-UWP installs about the Windows version and the post-exit update
 * tool, and shows the bar whenever that message is non-empty. The constructor captures the OS
 * version once and checks the tool's file version. If the tool is missing or too old, it polls
 * every five minutes, so the message can change to a restart prompt once a newer tool is on disk.
 */
using System;
using System.IO;
using System.Windows.Input;
using System.Windows.Threading;
using Galroza.ViewModels;
using Prism.Commands;
using Prism.Mvvm;
using Galroza.Model.Wpf;
using Galroza.Services.FilePaths;
using Brush = System.Windows.Media.Brush;
namespace Galroza.HomeScreen;

public class LegacyAppWapPreparationStatusFlashBar : BindableBase, IFlashBarViewModel
{
    public string ButtonText { get; } = string.Empty;

    public ICommand CommandToRun { get; } = new DelegateCommand(() => { });

    public ICommand CloseCommand { get; } = new DelegateCommand(() => { });

    public Brush Background { get; } = GalrozaColors.GalrozaLightYellow;

    public Brush Foreground { get; } = GalrozaColors.GalrozaBlack;

    public LegacyAppWapPreparationStatusFlashBar()
    {
        if (Capabilities.IsUwp)
        {
            // On UWP nothing is computed, so StatusText stays empty and the bar stays hidden.
            return;
        }

        HasWindows10 = System.Environment.OSVersion.Version.Major >= 10;
        HasLatestWindows = System.Environment.OSVersion.Version >= RequiredMinimumWindowsVersion;
        UpdatePostExitVersionStatus();
        StatusText = BuildStatusText();

        if (!HasLatestPostExitTool)
        {
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(5)
            };
            timer.Tick += TimerOnTick;
            timer.Start();
        }
    }

    public bool ButtonVisible { get; }

    public bool CloseVisible { get; }

    public bool Visible => !string.IsNullOrEmpty(StatusText);

    private string _statusText = string.Empty;
    public string StatusText
    {
        get => _statusText;
        // Visible is derived from StatusText, so its change notification is raised alongside.
        private set => SetProperty(ref _statusText, value, () => RaisePropertyChanged(nameof(Visible)));
    }

    internal bool ShouldShowMigrationOnly => !Capabilities.IsUwp && HasLatestWindows && HasLatestPostExitTool;

    private void UpdatePostExitVersionStatus()
    {
        Version FileVersion(string fileName) => new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(fileName).FileVersion);

        var postExitPath = Path.Combine(Environment.CurrentDirectory, "UpdateTool", "Galroza.PostExitTool.exe");
        HasLatestPostExitTool = File.Exists(postExitPath) && FileVersion(postExitPath) >= RequiredMinimumPostExitVersion;
    }

    private void TimerOnTick(object sender, EventArgs eventArgs)
    {
        UpdatePostExitVersionStatus();
        StatusText = BuildStatusText();
    }

    private string BuildStatusText()
    {
        // Up-to-date Windows with an old tool gives an empty string, which hides the bar until a
        // timer tick finds the newer tool.
        if (HasLatestWindows)
        {
            if (!HasLatestPostExitTool)
            {
                return "";
            }

            return "Restart your software to update to our latest version";
        }

        // A major version below 10 gets the first warning. Windows 10 older than build 17134 (for
        // example 10.0.16299) gets the second.
        if (!HasWindows10)
        {
            return $"Future versions of the GALROZA software will require Windows 10.  Please contact helpdesk@fitness-vendor.example";
        }
        return $"Future versions of the GALROZA software will require newer versions of Windows 10.  Please contact helpdesk@fitness-vendor.example.";
    }

    private bool HasLatestWindows { get; }
    private bool HasLatestPostExitTool { get; set; }

    private bool HasWindows10 { get; }

    private static Version RequiredMinimumWindowsVersion { get; } = new Version(10, 0, 17134);
    private static Version RequiredMinimumPostExitVersion { get; } = new Version(2, 1);
}
