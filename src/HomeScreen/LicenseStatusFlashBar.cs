/*
 * Presents license problems from a shared LicenseStatus object as a flash bar. Every computed
 * property reads LicenseStatus live, and any PropertyChanged on it is re-raised for all of them so
 * the bindings refresh together. The button publishes UpdateLicense. Closing sets ClosedAlready on
 * the shared status, so the dismissal is visible to anything else reading that object, and the bar
 * stays hidden while the flag is set.
 */
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Media;
using Galroza.Events;
using Galroza.ViewModels;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Galroza.Services.Licensing;
using Galroza.Model.Wpf;

using Brush = System.Windows.Media.Brush;
namespace Galroza.HomeScreen;

public class LicenseStatusFlashBar : BindableBase, IFlashBarViewModel
{
    public LicenseStatus LicenseStatus { get; }
    public string ButtonText { get; } = "Update License";
    public bool ButtonVisible { get; } = true;
    public LicenseStatusFlashBar(
        LicenseStatus licenseStatus,
        IEventAggregator eventAggregator)
    {
        LicenseStatus = licenseStatus;
        LicenseStatus.PropertyChanged += LicenseStatusOnPropertyChanged;
        CommandToRun = new DelegateCommand(() => eventAggregator.GetEvent<UpdateLicense>().Publish());
        CloseCommand = new DelegateCommand(() =>
        {
            // Visible is raised here explicitly rather than relying on LicenseStatus to announce
            // the change to the flag.
            LicenseStatus.ClosedAlready = true;
            RaisePropertyChanged(nameof(Visible));
        });
    }

    private void LicenseStatusOnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        RaisePropertyChanged(nameof(Visible));
        RaisePropertyChanged(nameof(StatusText));
        RaisePropertyChanged(nameof(Background));
        RaisePropertyChanged(nameof(Foreground));
        RaisePropertyChanged(nameof(CloseVisible));
    }

    /// <summary>
    /// Hidden when the license is Valid or the bar has been closed; any other validity shows it.
    /// </summary>
    public bool Visible => LicenseStatus.Validity != LicenseValidity.Valid && !LicenseStatus.ClosedAlready;

    public string StatusText => BuildLicenseWarningText();

    private string BuildLicenseWarningText()
    {
        var firstSentence = LicenseStatus.Validity == LicenseValidity.Invalid
            ? "Your software license check failed."
            : "Your software license needs to update soon.";
        // When the flag is false, the second sentence replaces the whole text. For example,
        // SystemClockIncorrect shows only the clock instruction. MachineNotRegistered with an
        // Invalid license shows 'Your software license check failed.' followed by the
        // connect-and-press instruction.
        var (includeSecondSentence, secondSentence) = BuildSecondSentence();
        if (!includeSecondSentence)
        {
            return secondSentence;
        }
        return $"{firstSentence} {secondSentence}";
    }

    /// <summary>
    /// Returns whether to prefix the validity sentence, together with the reason-specific sentence.
    /// Reasons not listed fall through to the default contact sentence.
    /// </summary>
    private (bool, string) BuildSecondSentence()
    {
        switch (LicenseStatus.FailureReason)
        {
            case LicenseFailReason.NotSetupForCloudYet:
                return (true, "Please connect to the internet and press 'Update License'.");
            case LicenseFailReason.AppearsToBeNewInstallation:
                return (false, "Your software is not set up for the GALROZA cloud yet.  Please e-mail helpdesk@fitness-vendor.example to guide you through this.");
            case LicenseFailReason.MachineNotRegistered:
                return (true, "Please connect to the internet and press 'Update License'.");
            case LicenseFailReason.LicenseServerCouldNotUpdateMachineCode:
                return (true, "Please contact helpdesk@fitness-vendor.example to help set up this computer.");
            case LicenseFailReason.SystemClockIncorrect:
                return (false, "Please set the windows clock to automatically update or contact helpdesk@fitness-vendor.example for help resolving this.");
            case LicenseFailReason.LicenseServerCloudDown:
            case LicenseFailReason.LicenseServerLeaseNotValid:
            case LicenseFailReason.InternetMayBeDown:
            case LicenseFailReason.DatabaseError:
            case LicenseFailReason.LicenseServerInvalidResponse:
            case LicenseFailReason.AllOperatingMachinesRetired:
            case LicenseFailReason.ResponseContainsNoMachines:
                return (true, "Please contact helpdesk@fitness-vendor.example to help resolve this.");
            case LicenseFailReason.LicenseServerFailCouldNotParseReason:
                return (true, "Please contact helpdesk@fitness-vendor.example");
            default:
                return (true, $"Please contact helpdesk@fitness-vendor.example.");
        }
    }

    public ICommand CommandToRun { get; }

    public ICommand CloseCommand { get; }

    /// <summary>
    /// Red with white text only for Invalid; every other validity uses light yellow with black
    /// text.
    /// </summary>
    public Brush Background => LicenseStatus.Validity != LicenseValidity.Invalid ? GalrozaColors.GalrozaLightYellow : GalrozaColors.GalrozaRed;

    public Brush Foreground => LicenseStatus.Validity != LicenseValidity.Invalid ? GalrozaColors.GalrozaBlack : GalrozaColors.GalrozaWhite;

    /// <summary>
    /// Closing is offered only for Valid and GracePeriod. Since Valid already hides the bar, in
    /// practice only a GracePeriod warning can be closed.
    /// </summary>
    public bool CloseVisible => LicenseStatus.Validity == LicenseValidity.Valid || LicenseStatus.Validity == LicenseValidity.GracePeriod;
}
