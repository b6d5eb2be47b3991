/*
 * Says a license must be replaced when it is missing, its status is not Valid, or it expires in
 * under three days.
 */
using System;
using LogicNP.CryptoLicensing;
using CryptoLicenseStatus = LogicNP.CryptoLicensing.LicenseStatus;

namespace Galroza.Services.Licensing
{
    internal static class LicenseLogic
    {
        internal static bool NeedsUpdatedLicense(CryptoLicense license)
        {
            if (license == null) return true;
            // Example: a Valid license that expires in two days gives true; one that expires in
            // four days gives false.
            return license.Status != CryptoLicenseStatus.Valid ||
                   license.DateExpires - DateTime.Now < TimeSpan.FromDays(3);
        }
    }
}
