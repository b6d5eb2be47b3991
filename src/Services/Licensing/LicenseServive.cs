/*
 * Checks the stored license code, downloads a replacement when it is missing, invalid or near
 * expiry, and publishes the result to the shared LicenseStatus. ValidateLicense builds a
 * CryptoLicense from the stored code, swaps in any downloaded code, and reports an invalid license
 * through OnException. It ends by calling UpdateStatus, also after a caught exception.
 * GenerateLicenseUpdate turns the license status and the download outcome into a validity, a
 * reason and a message.
 */
using System;
using System.Threading.Tasks;
using Galroza.Config;
using Galroza.Util.NotifyException;
using LogicNP.CryptoLicensing;
using CryptoLicenseStatus = LogicNP.CryptoLicensing.LicenseStatus;

namespace Galroza.Services.Licensing
{
    public class LicenseService : IExceptionHappened
    {
        private readonly ILicenseCodeStatus _licenseCodeStatus;
        private readonly MachineOptions _options;
        private readonly LicenseStatus _licenseStatus;

        internal const string ValidationKey = "VALIDATION_KEY_PLACEHOLDER";
        public string LicenseServerUrl { get; set; } = "https://licensing.vendor.example";
    

        public LicenseService(ILicenseCodeStatus codeStatus, MachineOptions options, LicenseStatus licenseStatus)
        {
            _licenseCodeStatus = codeStatus;
            _options = options;
            _licenseStatus = licenseStatus;
        }

        public event EventHandler<NotifyExceptionEventArgs> OnException;
        public async Task ValidateLicense()
        {
            

            // Built before the try, so the catch can still read its status; an exception from this
            // constructor reaches the caller.
            var license = new CryptoLicense(_licenseCodeStatus.LicenseCode, ValidationKey)
            { LicenseServiceURL = "https://licensing.vendor.example/Service.asmx" };

            try
            {

                var needsNewLicense = LicenseLogic.NeedsUpdatedLicense(license);
                var licenseDownloadResponse = await DownloadLicenseIfNeeded(needsNewLicense, license.GetLocalMachineCodeAsString());
                if (licenseDownloadResponse.Worked)
                {
                    // The downloaded code is written to _licenseCodeStatus first, and the license
                    // is rebuilt from it so the checks below run on the new code.
                    _licenseCodeStatus.LicenseCode = licenseDownloadResponse.LicenseCode;
                    license = new CryptoLicense(_licenseCodeStatus.LicenseCode, ValidationKey) { LicenseServiceURL = "https://licensing.vendor.example/Service.asmx" };
                }

                var licenseCodeFromLastSave = _licenseCodeStatus.LicenseCode;
                
                if (license.Status == CryptoLicenseStatus.Valid)
                {
                    if (license.LicenseCode != licenseCodeFromLastSave)
                    {
                        //never save the new license until its been validated.
                        _licenseCodeStatus.LicenseCode = license.LicenseCode;
                        
                    }
                
                }
                else
                {
                    // The status is a flags value, so it is logged both by name and as an integer,
                    // in case a combination has no single name.
                    OnException?.Invoke(this, new NotifyExceptionEventArgs("License is not valid", new Exception($"Status is: {license.Status.ToString()}.  In integer: {(int) license.Status}")));
                }

                _licenseStatus.UpdateStatus(GenerateLicenseUpdate(license, licenseDownloadResponse));

            }
            catch (Exception ex)
            {
                OnException?.Invoke(this, new NotifyExceptionEventArgs("License check failed", ex));
                // Listeners still get an update after any exception, with OtherCryptoLicenseFail
                // as the reason.
                _licenseStatus.UpdateStatus(GenerateLicenseUpdate(license, new LicenseDownloadResponse(false, LicenseFailReason.OtherCryptoLicenseFail, null)));
               
            }
        }

        private static LicenseUpdate GenerateLicenseUpdate(CryptoLicense license, LicenseDownloadResponse response)
        {
            // A Valid status more than three days from expiry gives Valid, a Valid status closer
            // to expiry gives GracePeriod, and any other status gives Invalid.
            var validity = license.Status == CryptoLicenseStatus.Valid ?
                LicenseLogic.NeedsUpdatedLicense(license) ?
                    LicenseValidity.GracePeriod :
                    LicenseValidity.Valid :
                LicenseValidity.Invalid;

            if (validity == LicenseValidity.Valid)
            {
                return new LicenseUpdate(validity, LicenseFailReason.NoFailure, "License is good");
            }

            // A failed download, such as a GracePeriod license whose renewal failed, is reported
            // with the download's own reason before the license flags are checked.
            if (!response.Worked)
            {//more than likely we couldn't get the license for some reason.  reason is in response.
                return new LicenseUpdate(validity, response.FailureReason, "Failed to update license.");
            }

            // This point is reached only after a download worked but the license is still not
            // fully Valid; clock flags are checked before activation.
            if (license.Status.HasFlag(CryptoLicenseStatus.SystemClockChanged) || license.Status.HasFlag(CryptoLicenseStatus.SystemClockPossiblyChanged))
            {
                return new LicenseUpdate(validity, LicenseFailReason.SystemClockIncorrect, $"Invalid System Clock.");
            }
            else if (license.Status.HasFlag(CryptoLicenseStatus.Activation))
            {
                return new LicenseUpdate(validity, LicenseFailReason.ActivationFailed, $"License Activation Failed");
            }

            return new LicenseUpdate(validity, LicenseFailReason.OtherCryptoLicenseFail, $"License Failed because: {license.Status}");

        }

        private Task<LicenseDownloadResponse> DownloadLicenseIfNeeded(bool needsUpdate, string machineCode)
        {
            // A skipped download returns Worked false with NoFailure rather than null, so callers
            // can read Worked without a null check.
            return !needsUpdate
                ? Task.FromResult(new LicenseDownloadResponse(false, LicenseFailReason.NoFailure, null))
                : LicenseDownloader.DownloadNewLicenseCode(machineCode, _options, LicenseServerUrl);
        }
    }
}
