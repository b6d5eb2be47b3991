/*
 * Fetches the Data Sync OAuth credentials from the cloud, writes them as JSON to
 * datasyncoauth.json under the writable path, and then exposes them through Credentials.
 */
using Galroza.Services.DataSync.Services.Credentials;
using Galroza.Services.FilePaths;
using Newtonsoft.Json;
using System.IO;
using System.Threading.Tasks;

namespace Galroza.Services.DataSync.Setup
{
    public class DataSyncCredentialsDownloader
    {
        private readonly CredentialsService _service;

        public DataSyncCredentialsDownloader(CredentialsService service)
        {
            _service = service;
        }

        public CloudConfig Credentials { get; private set; }

        public async Task DownloadAndStoreCredentials()
        {
            // The loop retries every 500 ms on any exception and ends only once both the fetch and
            // the file write have succeeded. Because of that, Credentials is set only after the
            // file exists.
            while (true) {
                try {
                    var datasyncCredentials = await _service.GetSyncOauthCredentials().ExecuteAsync();
                    File.WriteAllText(Path.Combine(Paths.WritablePath, "datasyncoauth.json"), JsonConvert.SerializeObject(datasyncCredentials));
                    Credentials = datasyncCredentials;
                    break;
                }catch{
                    await Task.Delay(500);
                }
            }
        }
    }
}
