// Stands in for LogicNP CryptoLicensing (licence-code validation). No validation key exists for this
// stand-in, so no licence code ever verifies: every code reports a failed status.

using System;
using System.Security.Cryptography;
using System.Text;

namespace LogicNP.CryptoLicensing
{
    [Flags]
    public enum LicenseStatus
    {
        Valid = 0,
        InvalidSignature = 1,
        Activation = 2,
        SystemClockChanged = 4,
        SystemClockPossiblyChanged = 8
    }

    public class CryptoLicense
    {
        public CryptoLicense(string licenseCode, string validationKey)
        {
            LicenseCode = licenseCode;
        }

        public string LicenseCode { get; }

        public string LicenseServiceURL { get; set; }

        // A code counts only once its signature verifies against the validation key; none does here.
        public LicenseStatus Status => LicenseStatus.InvalidSignature;

        public DateTime DateExpires => DateTime.MinValue;

        public string GetLocalMachineCodeAsString()
        {
            var identity = string.Join("|", Environment.MachineName, Environment.ProcessorCount,
                Environment.OSVersion.Platform, Environment.Is64BitOperatingSystem);
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(identity));
                return Convert.ToBase64String(hash, 0, 16);
            }
        }
    }
}
