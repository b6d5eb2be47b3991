/*
 * Returns the Data Sync credentials. It reads the cached JSON file if there is one, and otherwise
 * runs the downloader, which also writes that file for the next call.
 */
using Galroza.Services.FilePaths;
using Newtonsoft.Json;
using System.IO;
using System.Threading.Tasks;

namespace Galroza.Services.DataSync.Setup
{
    public class DataSyncCredentialsLoader
    {
        private readonly DataSyncCredentialsDownloader _downloader;

        public DataSyncCredentialsLoader(DataSyncCredentialsDownloader downloader)
        {
            _downloader = downloader;
        }

        public async Task<CloudConfig> LoadCredentials()
        {
            string filePath = Path.Combine(Paths.WritablePath, "datasyncoauth.json");
            if (!File.Exists(filePath))
            {
                await _downloader.DownloadAndStoreCredentials();
                // DownloadAndStoreCredentials returns only after it succeeds, so Credentials has
                // been set by the time it is read here.
                return _downloader.Credentials;
            }
            return JsonConvert.DeserializeObject<CloudConfig>(File.ReadAllText(filePath));
        }
    }
}
