/*
 * Checks for and downloads installer builds from a plain HTTP folder. GetVersion reads
 * "<name>_version.txt". Download fetches "<name>_setup_<version>.exe" and its ".digest" file,
 * which holds "length|sha256", then checks the saved file against both. HTTP errors and timeouts
 * are retried through the injected IRetryPolicy, which each public method resets, so the two calls
 * share its state. Download progress flows into DownloadPercentage, and every step is logged
 * through AutomaticUpdateEventSource.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Threading;
using System.ComponentModel;
using System.Windows;
using Galroza.Updater.Extensions;
using Galroza.Updater.RetryPolicy;

namespace Galroza.Updater
{
    public class RemoteUpdateClient : IUpdateClient, INotifyPropertyChanged
    {
        /// <summary>
        /// A single shared (false, empty) result for any download that did not finish.
        /// </summary>
        private static readonly Tuple<bool, string> UnfinishedTuple = Tuple.Create(false, string.Empty);
        public RemoteUpdateClient(HttpClient httpClient, 
                                string updateUrl, 
                                string installerName,
                                string rootDownloadDirectory,
                                IRetryPolicy retryPolicy)
        {
            _httpClient = httpClient;
            _updateUrl = updateUrl;
            _installerName = installerName;
            _rootDownloadDirectory = rootDownloadDirectory;
            _retryPolicy = retryPolicy;
        }

        public async Task<Version> GetVersion(CancellationToken token)
        {
            AutomaticUpdateEventSource.Log.GetVersionStarting(_installerName);
            // The attempt count restarts for every version check.
            _retryPolicy.Reset();
            while (true)
            {
                try
                {
                    // This check sits inside the loop, so cancellation is noticed again after each
                    // retry wait.
                    if (token.IsCancellationRequested)
                    {
                        AutomaticUpdateEventSource.Log.GetVersionFailed(_installerName, DownloadFailReason.Cancelled);
                        return new Version(0, 0, 0, 0);
                    }
                    // For example, updateUrl ".../builds" and installer name "App" give
                    // ".../builds/App_version.txt". The request itself carries no token.
                    var remoteVersion = await _httpClient.GetStringAsync(_updateUrl + "/" + _installerName + "_version.txt");
                    if (System.Version.TryParse(remoteVersion, out var remoteVersionNumber))
                    {
                        AutomaticUpdateEventSource.Log.GetVersionSucceeded(_installerName, remoteVersionNumber);
                        return remoteVersionNumber;
                    }

                    // A body that does not parse as a version is not retried.
                    AutomaticUpdateEventSource.Log.GetVersionFailed(_installerName, DownloadFailReason.VersionParseFailed);
                    return new Version(0, 0, 0, 0);
                }
                catch (HttpRequestException httpException)
                {
                    // The token is checked first, so a cancellation shows up as Cancelled rather
                    // than as an HTTP problem.
                    if (token.IsCancellationRequested)
                    {
                        AutomaticUpdateEventSource.Log.GetVersionFailed(_installerName, DownloadFailReason.Cancelled);
                        return new Version(0, 0, 0, 0);
                    }
                    if (_retryPolicy.ShouldRetry())
                    {
                        await _retryPolicy.WaitForNextTry();
                        continue;
                    }

                    AutomaticUpdateEventSource.Log.GetVersionFailed(_installerName, DownloadFailReason.HttpProblem, httpException.Message);
                    return new Version(0, 0, 0, 0);
                }
                catch (TaskCanceledException taskCanceledException)
                {
                    // The token is not passed to the request, so with it uncancelled this
                    // exception most likely comes from the HttpClient timeout and is retried like
                    // an HTTP error.
                    if (token.IsCancellationRequested)
                    {
                        AutomaticUpdateEventSource.Log.GetVersionFailed(_installerName, DownloadFailReason.Cancelled);
                        return new Version(0, 0, 0, 0);
                    }
                    if (_retryPolicy.ShouldRetry())
                    {
                        await _retryPolicy.WaitForNextTry();
                        continue;
                    }
                    AutomaticUpdateEventSource.Log.GetVersionFailed(_installerName, DownloadFailReason.Cancelled, "After 5 attempts, an inner task kept getting cancelled: " + taskCanceledException.StackTrace);
                    return new Version(0, 0, 0, 0);
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public async Task<Tuple<bool, string>> Download(Version version, CancellationToken token)
        {
            var setupExeName = _installerName + "_setup_"+ version + ".exe";
            var urlToSetupExe = _updateUrl + "/" + setupExeName;
            var downloadDir = Path.Combine(_rootDownloadDirectory, "updates");
            var localSetupDownloadPath = Path.Combine(downloadDir, setupExeName);
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(downloadDir);
            _retryPolicy.Reset();
            while (true)
            {
                if (token.IsCancellationRequested)
                    return UnfinishedTuple;

                // The digest is fetched again on every pass, so a retry after a failed download
                // also re-reads the expected length and checksum.
                var details = await DownloadLengthAndChecksumDetails(version, urlToSetupExe);
                if (!details.Valid)
                {
                    if (_retryPolicy.ShouldRetry())
                    {
                        await _retryPolicy.WaitForNextTry();
                        continue;
                    }
                    return UnfinishedTuple;
                }
                
                // A failed digest and a failed download draw from the same retry budget.
                if (!await DownloadInstaller(version, localSetupDownloadPath, urlToSetupExe, details.Length, token))
                {
                    if (_retryPolicy.ShouldRetry())
                    {
                        await _retryPolicy.WaitForNextTry();
                        continue;
                    }
                    return UnfinishedTuple;
                }

                // The file is reopened for reading so hashing starts from byte 0. A failed check
                // returns false together with the path and is not retried.
                using (var fileStream = new FileStream(localSetupDownloadPath, FileMode.Open, FileAccess.Read))
                    return Tuple.Create(ValidateDownload(details, fileStream, version), localSetupDownloadPath);
            }
        }

        /// <summary>
        /// Downloads into a file at a fixed path, reusing what is already there. A file whose
        /// length equals the expected length is treated as complete without a request, and the
        /// checksum check decides later. A longer file is emptied first. Only HTTP and cancellation
        /// exceptions become false; IO errors propagate out of Download.
        /// </summary>
        private async Task<bool> DownloadInstaller(Version version, string localSetupDownloadPath, string urlToSetupExe, long downloadLength, CancellationToken token)
        {
            try
            {
                var progress = new Progress<double>();
                progress.ProgressChanged += (sender, d) =>
                {
                    // Convert.ToInt32 rounds half to even, so 48.5 gives 48 and 49.5 gives 50.
                    DownloadPercentage = Convert.ToInt32(d);
                };

                AutomaticUpdateEventSource.Log.DownloadStarting(_installerName, version);
                // OpenOrCreate keeps the bytes of an earlier attempt.
                using (var fileStream = new FileStream(localSetupDownloadPath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    if (fileStream.Length == downloadLength)
                        return true;
                    if (fileStream.Length > downloadLength)
                    {
                        AutomaticUpdateEventSource.Log.DownloadWipedFile(_installerName, version, fileStream.Length, downloadLength);
                        // For example, a 1200-byte file against a digest length of 1000 is cut to
                        // 0 bytes before downloading again.
                        fileStream.SetLength(0);
                    }
                    await _httpClient.DownloadFileAsync(urlToSetupExe, fileStream, progress, token, downloadLength);
                }
                return true;
            }
            catch (HttpRequestException httpException)
            {
                AutomaticUpdateEventSource.Log.DownloadFailed(_installerName, version, DownloadFailReason.HttpProblem, httpException.Message);
                return false;
            }
            catch (TaskCanceledException taskCanceledException)
            {
                AutomaticUpdateEventSource.Log.DownloadFailed(_installerName, version, DownloadFailReason.Cancelled, taskCanceledException.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Fetches "&lt;exe url&gt;.digest" and parses it. An HTTP error or timeout gives Invalid,
        /// and the raw text is logged when parsing fails.
        /// </summary>
        private async Task<LengthAndChecksumDetails> DownloadLengthAndChecksumDetails(Version version, string urlToSetupExe)
        {
            try
            {
                AutomaticUpdateEventSource.Log.GetChecksumStarting(_installerName, version);
                var lengthAndChecksumResponse =  await _httpClient.GetStringAsync(urlToSetupExe + ".digest");
                var details = ParseDigestResponse(lengthAndChecksumResponse);
                if (details.Valid) AutomaticUpdateEventSource.Log.GetChecksumSucceeded(_installerName, version, details);
                else AutomaticUpdateEventSource.Log.GetChecksumFailed(_installerName, version, DownloadFailReason.LengthAndChecksumParseFailed, "Downloaded '"+ lengthAndChecksumResponse + "'");
                return details;
            }
            catch (HttpRequestException httpException)
            {
                AutomaticUpdateEventSource.Log.GetChecksumFailed(_installerName, version, DownloadFailReason.HttpProblem, httpException.Message);
                return LengthAndChecksumDetails.Invalid;
            }
            catch (TaskCanceledException taskCanceledException)
            {
                AutomaticUpdateEventSource.Log.GetChecksumFailed(_installerName, version, DownloadFailReason.Cancelled, taskCanceledException.StackTrace);
                return LengthAndChecksumDetails.Invalid;
            }
        }

        /// <summary>
        /// Checks the length first, then the SHA-256 of the whole stream. The hash is formatted as
        /// lowercase hex without dashes, so the digest's checksum must match exactly. Trailing
        /// whitespace or uppercase letters in the digest therefore fail.
        /// </summary>
        public bool ValidateDownload(LengthAndChecksumDetails details, Stream fileStream , Version version)
        {
            if (fileStream.Length != details.Length)
            {
                AutomaticUpdateEventSource.Log.DownloadFailed(_installerName, version, 
                    DownloadFailReason.LengthAndChecksumVerificationFailed, 
                    $"Length check failed! Supposed to be: {details.Length}, was: {fileStream.Length}");
                return false;
            }
            var mySHA256 = SHA256.Create();
            // BitConverter gives "AB-0F-..." and this turns it into "ab0f...".
            var fileChecksum = BitConverter.ToString(mySHA256.ComputeHash(fileStream)).Replace("-", string.Empty).ToLowerInvariant();
            var validCheckSum = details.Checksum == fileChecksum;
            if (validCheckSum)
            {
                AutomaticUpdateEventSource.Log.DownloadSucceeded(_installerName, version);
            }
            else
            {
                AutomaticUpdateEventSource.Log.DownloadFailed(_installerName, version, 
                    DownloadFailReason.LengthAndChecksumVerificationFailed, 
                    $"Lengths match, but checksums don't! Supposed to be: {details.Checksum}, was: {fileChecksum}");
            }
            return validCheckSum;
        }

        public static LengthAndChecksumDetails ParseDigestResponse(string response)
        {
            // Splitting at most once keeps any later '|' in the checksum: "1048576|ab|cd" gives
            // length 1048576 and checksum "ab|cd". Text with no '|' or with a non-numeric length
            // gives Invalid.
            var responses = response.Split(new[] { '|' }, 2);
            if (responses.Length < 2 || !long.TryParse(responses[0], out var l))
                return LengthAndChecksumDetails.Invalid;
            
            return new LengthAndChecksumDetails(true, l, responses[1]);
        }
        /// <summary>
        /// Set from the progress callback during DownloadInstaller; each change raises
        /// PropertyChanged, which AutomaticUpdateService relays.
        /// </summary>
        public int DownloadPercentage
        {
            get => _downloadPercentage;
            private set
            {
                _downloadPercentage = value;
                NotifyPropertyChanged(nameof(DownloadPercentage));
            }
        }
        
        private readonly HttpClient _httpClient;
        private readonly string _updateUrl;
        private readonly string _installerName;
        private readonly string _rootDownloadDirectory;
        private readonly IRetryPolicy _retryPolicy;
        private int _downloadPercentage;

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
