/*
 * Asks the license server for a fresh license code over HTTP and turns each outcome into a
 * LicenseDownloadResponse. A machine with no cloud identity is refused before any request is sent.
 * On a success status the body is read for a LicenseCode field. On a failure status, a JSON body's
 * code string is mapped to a LicenseFailReason, and any other body is marked as an invalid
 * response.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Galroza.Config;
using Newtonsoft.Json.Linq;

namespace Galroza.Services.Licensing
{
    public static class LicenseDownloader
    {
        public static async Task<LicenseDownloadResponse> DownloadNewLicenseCode(string machineCode, MachineOptions options, string serverUrl)
        {
            // An empty MachineGuid, or a LocationId of 0 or -1, means the machine has not been set
            // up, so no request is sent.
            if (string.IsNullOrEmpty(options.MachineGuid) || options.LocationId == -1 || options.LocationId == 0)
            {
                return new LicenseDownloadResponse(false, LicenseFailReason.NotSetupForCloudYet, null);
            }

            using (var licenseDownloader = new HttpClient())
            {
                try
                {

                    // Only the machine code is URL-escaped, so a code of "a b" is sent as "a%20b";
                    // the guid and location id go in as they are.
                    using (var response = await licenseDownloader.GetAsync(serverUrl +
                                                                           "/GenerateLicense.ashx?MachineGuid=" + options.MachineGuid + "&" +
                                                                           $"LocationId={options.LocationId}&" +
                                                                           "MachineCode=" + Uri.EscapeDataString(machineCode))

                        )
                    {
                        return response.IsSuccessStatusCode ?
                            await ParseLicenseFromResponse(response) :
                            await ParseFailureFromResponse(response);
                    }
                }
                catch (HttpRequestException)
                {
                    // Only HttpRequestException becomes InternetMayBeDown; other exceptions, such
                    // as a JSON parse error on the body, reach the caller.
                    return new LicenseDownloadResponse(false, LicenseFailReason.InternetMayBeDown, null);

                }
            }

        }


        private static async Task<LicenseDownloadResponse> ParseFailureFromResponse(HttpResponseMessage response)
        {
            // The != true test treats missing content, a missing content type and a non-JSON media
            // type the same way; "application/json" passes.
            if (response.Content?.Headers.ContentType?.MediaType?.Contains("json") != true)
            {
                return new LicenseDownloadResponse(false, LicenseFailReason.LicenseServerInvalidResponse, null);
            }
            else
            {
                //json failure, get the 'code'
                var json = JToken.Parse(await response.Content.ReadAsStringAsync());
                // A missing "code" property casts to null and falls through to the default reason.
                var reason = ReasonFromFailureCode((string)json["code"]);

                return new LicenseDownloadResponse(false, reason, null);
            }

        }

        private static LicenseFailReason ReasonFromFailureCode(string code)
        {
            // "cloud_down" and "invalid_cloud_response" both map to LicenseServerCloudDown; an
            // unknown code or null gives LicenseServerFailCouldNotParseReason.
            switch (code)
            {
                case "cloud_down":
                    return LicenseFailReason.LicenseServerCloudDown;
                case "invalid_cloud_response":
                    return LicenseFailReason.LicenseServerCloudDown;
                case "invalid_machine_code":
                    return LicenseFailReason.LicenseServerInvalidMachineCode;
                case "lease_not_valid":
                    return LicenseFailReason.LicenseServerLeaseNotValid;
                case "couldnt_update_machine_code":
                    return LicenseFailReason.LicenseServerCouldNotUpdateMachineCode;
                default:
                    return LicenseFailReason.LicenseServerFailCouldNotParseReason;
            }

        }

        private static async Task<LicenseDownloadResponse> ParseLicenseFromResponse(HttpResponseMessage response)
        {
            var json = JToken.Parse(await response.Content.ReadAsStringAsync());

            var licenseStr = (string)json["LicenseCode"];
            // A null or empty LicenseCode counts as a failed download, even when the HTTP status
            // was a success.
            if (!string.IsNullOrEmpty(licenseStr))
            {
                return new LicenseDownloadResponse(true, LicenseFailReason.NoFailure, licenseStr);
            }
            else
            {
                return new LicenseDownloadResponse(false, LicenseFailReason.UnableToParseLicenseFromServer, null);
            }
        }
    }

    /// <summary>
    /// Immutable result; LicenseCode is non-null only on the path where Worked is true.
    /// </summary>
    public class LicenseDownloadResponse
    {
        public LicenseDownloadResponse(bool worked, LicenseFailReason failureReason, string licenseCode)
        {
            this.Worked = worked;
            this.FailureReason = failureReason;
            this.LicenseCode = licenseCode;
        }

        public bool Worked { get; }
        public LicenseFailReason FailureReason { get; }
        public string LicenseCode { get; }
    }
}
