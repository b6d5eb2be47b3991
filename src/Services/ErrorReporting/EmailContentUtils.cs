/*
 * Appends a diagnostics block to an error email body. The block holds OS bitness, the OS caption
 * read from WMI, the machine settings from the options object, the software version and a build
 * date derived from that version. The OS lookup returns a readable message instead of throwing
 * when WMI gives nothing or fails.
 */
using System;
using System.Linq;
using System.Management;
using Galroza.Config;
using Galroza.Util.Extensions;

namespace Galroza.Services.ErrorReporting
{
    internal static class EmailContentUtils
    {
        public static string BuildBodyContent(string bodyContent, MachineOptions options, Version version)
        {
            return bodyContent +
                   "\n\nHere's some more information that might be helpful:\n\n" +
                   $"64 Bit OS? {Environment.Is64BitOperatingSystem}\n" +
                   $"OS: {GetOsName()}\n" +
                   $"Machine Type: {options.MachineType}\n" +
                   $"Machine Units: {options.MachineUnit}\n" +
                   $"Machine GUID: {options.MachineGuid}\n" +
                   $"Location ID: {options.LocationId}\n" +
                   $"Update Channel: {options.UpdateChannel}\n" +
                   $"GALROZA Software Version: {version}\n" +
                   $"Software Build Date: {version.AutoVersionToDate():MM/dd/yyyy hh:mm:ss tt}";
        }

        private static string GetOsName()
        {
            try
            {
                var searcher = new ManagementObjectSearcher(@"SELECT Caption FROM Win32_OperatingSystem");
                // Only the first row's caption is used. If the query returns no rows, the loop
                // ends and the fallback message below is returned.
                foreach (var o in searcher.Get().Cast<ManagementObject>()) return o["Caption"].ToString();
                return "Could not get OS name: No data returned from WMI";
            }
            catch (Exception e)
            {
                // Turning the exception into text keeps a failed WMI lookup from stopping the body
                // being built.
                return $"Could not get OS name: exception occurred while reading OS name from WMI: {e.Message}";
            }
        }

    }
}
