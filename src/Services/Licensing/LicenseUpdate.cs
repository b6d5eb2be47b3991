/*
 * Immutable record of one license check: its validity, the failure reason and a message, together
 * with the two enums that describe them.
 */
using Galroza.Util;

namespace Galroza.Services.Licensing
{
    public class LicenseUpdate
    {
        public LicenseUpdate(LicenseValidity validity, LicenseFailReason failureReason, string details)
        {
            Validity = validity;
            FailureReason = failureReason;
            Details = details;
        }

        public LicenseValidity Validity { get; }
        public LicenseFailReason FailureReason { get; }
        public string Details { get; }
    }

    /// <summary>
    /// NoFailure is reported both for a good license and for a download that was skipped.
    /// </summary>
    public enum LicenseFailReason
    {
        NoFailure,
        NotSetupForCloudYet,
        SystemClockIncorrect,
        ActivationFailed,
        OtherCryptoLicenseFail,
        InternetMayBeDown,
        UnableToParseLicenseFromServer,
        LicenseServerCloudDown,
        LicenseServerInvalidResponse,
        LicenseServerInvalidMachineCode,
        LicenseServerLeaseNotValid,
        LicenseServerCouldNotUpdateMachineCode,
        LicenseServerFailCouldNotParseReason,
        AppearsToBeNewInstallation,
        MachineNotRegistered,
        DatabaseError,
        AllOperatingMachinesRetired,
        ResponseContainsNoMachines

    }
    /// <summary>
    /// Invalid is the first member, so a default LicenseValidity is Invalid, the same as the
    /// fallback in LicenseStatus.
    /// </summary>
    public enum LicenseValidity
    {
        Invalid,
        Valid,
        GracePeriod
    }
}
