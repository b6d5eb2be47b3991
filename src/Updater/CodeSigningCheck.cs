/*
 * Checks whether one specific root certificate is installed for the machine and builds download
 * URLs for an update channel. The channel name becomes the leading host label. The App Installer
 * file is served from a latestCert folder when the certificate is present, and from the root
 * otherwise.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Galroza.Updater
{
    public static class CodeSigningCheck
    {
        public static bool CertificateIsAlreadyInstalled()
        {
            using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);

                // The thumbprint comparison is exact and case-sensitive, and the issuer must also
                // contain the given text.
                return store.Certificates.Cast<X509Certificate2>().
                                        FirstOrDefault(cert => cert.Thumbprint == "3159F4E255DB3665350275BB817E2EA835AF0411" && cert.Issuer.Contains("GALROZA")) != null;
            }
        }

        internal static string InstallerUri(string updateChannel)
        {
            return CertificateIsAlreadyInstalled()
                ? $"http://{updateChannel}.dl.updates.example/latestCert/Galroza.Wap.appinstaller"
                : $"http://{updateChannel}.dl.updates.example/Galroza.Wap.appinstaller";
        }

        public static string CodeSigningToolUrl(string updateChannel)
        {
            return $"http://{updateChannel}.dl.updates.example/tools/Galroza.Tools.CodeSigning.exe";
        }
    }
}
