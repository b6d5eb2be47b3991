/*
 * Drives a home-screen flash bar that prompts the user to install a code-signing certificate. The
 * bar shows only when Capabilities.IsUwp is true and CodeSigningCheck reports the certificate as
 * missing. With admin rights, the button runs the installer tool and re-checks straight away.
 * Otherwise it opens the tool's URL in the system launcher and starts a one-minute timer that
 * re-checks until the certificate appears, then stops itself.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Galroza.Config;
using Galroza.Model.Wpf;
using Galroza.Services.FilePaths;
using Galroza.ViewModels;
using Prism.Commands;
using Prism.Mvvm;
using Windows.System;
using Galroza.Updater;
namespace Galroza.HomeScreen;

public class CodeSigningFlashBar : BindableBase, IFlashBarViewModel
{
    private bool _visible;
    private readonly DispatcherTimer _codeSigningCheckTimer;

    public string StatusText { get; } = "You need to install the latest GALROZA Certificate";

    public string ButtonText { get; } = "Install Certificate";

    public bool ButtonVisible { get; } = true;

    public ICommand CloseCommand { get; } = new DelegateCommand(() => { });

    public Brush Background { get; } = GalrozaColors.GalrozaYellow;

    public Brush Foreground { get; } = GalrozaColors.GalrozaBlack;

    public CodeSigningFlashBar(MachineOptions options)
    {
        Visible = Capabilities.IsUwp && CodeSigningCheck.CertificateIsAlreadyInstalled() == false;
        CommandToRun = new DelegateCommand(
            async () => await DoTheCodeSigningThing(options.UpdateChannel));
        // The timer is created stopped; only the non-admin branch of DoTheCodeSigningThing starts
        // it.
        _codeSigningCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _codeSigningCheckTimer.Tick += TimerTick;
    }

    private void TimerTick(object sender, EventArgs e)
    {
        Visible = Capabilities.IsUwp && CodeSigningCheck.CertificateIsAlreadyInstalled() == false;
        if (!Visible)
        {
            _codeSigningCheckTimer.Stop();
        }
    }

    private async Task DoTheCodeSigningThing(string updateChannel)
    {
        if (Capabilities.CanRunAppsAsAdmin)
        {
            await RunnableTools.CodeSigning();
            // Re-checks right after the tool returns, so the bar hides without waiting for a timer
            // tick.
            Visible = CodeSigningCheck.CertificateIsAlreadyInstalled() == false;
        }
        else
        {
            var url = new Uri(CodeSigningCheck.CodeSigningToolUrl(updateChannel));
            // The timer is started before the launch, so polling is already armed while the user
            // runs the external tool.
            _codeSigningCheckTimer.Start();
            await Launcher.LaunchUriAsync(url);
        }
    }

    public ICommand CommandToRun { get; }

    public bool CloseVisible { get; }

    public bool Visible
    {
        get => _visible;
        private set => SetProperty(ref _visible, value);
    }
}
