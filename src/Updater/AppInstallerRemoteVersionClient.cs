/*
 * Reads the latest available version from an App Installer XML file and hands back that file's
 * address as the "download". GetVersion picks the channel URL through CodeSigningCheck, downloads
 * the XML, and reads the Name and Version attributes of the MainBundle element. It returns that
 * version only when the name matches the running package's own name. Any HTTP failure, parse error
 * or name mismatch gives 0.0.0.0. GetVersion stores the URL it used, and Download returns that
 * URL, so Download only carries an address once GetVersion has run.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Web.Http;
using System.Xml;

namespace Galroza.Updater
{
    public class AppInstallerRemoteVersionClient : IUpdateClient, INotifyPropertyChanged
    {
        public AppInstallerRemoteVersionClient(HttpClient httpClient, string updateChannel)
        {
            HttpClient = httpClient;
            UpdateChannel = updateChannel;
        }

        private HttpClient HttpClient { get; }
        private string UpdateChannel { get; } 
        private string _installerUri = string.Empty;
        private readonly Version _failedVersion = new Version(0,0,0,0);
        public async Task<Version> GetVersion(CancellationToken token)
        {
            // We do not know what the final executable is called, so we go with default AppInstaller which we know exists and has the package
            // information. Version of the AppInstaller and the final exe should be the same.
            try
            {
                _installerUri = CodeSigningCheck.InstallerUri(UpdateChannel);
                using (var response = await HttpClient.GetAsync(new Uri(_installerUri)))
                {
                    var xmlString = await response.Content.ReadAsStringAsync();
                    // The body is read before the status check, and a non-success status still
                    // gives the failure version.
                    if (!response.IsSuccessStatusCode)
                        return _failedVersion;

                    var doc = new XmlDocument();
                    doc.LoadXml(xmlString);
                    // A missing MainBundle element or Version attribute throws: a missing
                    // attribute reads as an empty string and Version rejects it. The catch below
                    // turns both into the failure version.
                    var element = doc.DocumentElement!["MainBundle"];
                    var name = element.GetAttribute("Name");
                    var versionNumber = element.GetAttribute("Version");
                    return name != Package.Current.Id.Name
                        ? _failedVersion
                        : new Version(versionNumber);
                }
            }
            catch (Exception)
            {
                return _failedVersion;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Task<Tuple<bool, string>> Download(Version version, CancellationToken token)
        {
            // The result is always marked successful, and its string is the App Installer URL
            // rather than a local file path; before any GetVersion call it is empty.
            return Task.FromResult(Tuple.Create(true, _installerUri));
        }

        public int DownloadPercentage { get; }
    }
}
