using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Galroza.Util
{
    public static class NetConnectionUtils
    {
        /// <summary>
        /// One shared client for every check. Its 30-second timeout surfaces as
        /// TaskCanceledException, which counts as unreachable.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        ///     True when the server at <paramref name="url" /> answers at all (any HTTP status); false when it can't be reached.
        /// </summary>
        public static async Task<bool> CheckConnection(string url)
        {
            try
            {
                // Only the headers are read. Any status, even 404 or 500, counts as reachable.
                using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is UriFormatException || ex is InvalidOperationException || ex is ArgumentException)
            {
                return false;
            }
        }
    }
}
