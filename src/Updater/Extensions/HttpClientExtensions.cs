/*
 * Downloads a URL into a stream, appending after whatever the stream already holds, and reports
 * percentage progress when the total length is known.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Galroza.Updater.Extensions
{
	public static class HttpClientExtensions
	{
		public static async Task DownloadFileAsync(this HttpClient client, string url, Stream writeStream, IProgress<double> progress, CancellationToken token, long? length)
		{
			// Without a given length, a HEAD request supplies Content-Length; if the server omits
			// it, total stays -1 and no progress is reported.
			if (!length.HasValue)
			{
				using (var response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, url), token))
				{
					length = response.Content.Headers.ContentLength;
				}
			}

			var total = length ?? -1;

			// Seeking to the end makes the range request start after the bytes already written, so
			// a partial file resumes.
			var startPosition = writeStream.Seek(0, SeekOrigin.End);

			var request = new HttpRequestMessage(HttpMethod.Get, url);
			request.Headers.Range = new RangeHeaderValue(startPosition, length);

			var response1 = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
			response1.EnsureSuccessStatusCode();

			var canReportProgress = total != -1 && progress != null;

			using (var readStream = await response1.Content.ReadAsStreamAsync())
			{
				long totalRead = 0;
				var buffer = new byte[4096];
				var isMoreToRead = true;

				do
				{
					// Cancellation is checked before each 4096-byte read, and the token is also
					// passed to the read and the write.
					token.ThrowIfCancellationRequested();

					var read = await readStream.ReadAsync(buffer, 0, buffer.Length, token);

					if (read == 0)
					{
						isMoreToRead = false;
					}
					else
					{
						var data = new byte[read];
						buffer.ToList().CopyTo(0, data, 0, read);

						await writeStream.WriteAsync(data, 0, data.Length, token);

						totalRead += read;

						if (canReportProgress)
						{
							// Example: 2048 of 8192 bytes read reports 25.
							progress.Report((totalRead * 1d) / (total * 1d) * 100);
						}
					}
				} while (isMoreToRead);
			}
		}
	}
}
