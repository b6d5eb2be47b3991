/*
 * Makes sure the machine has message-queue credentials, and registers it with the cloud when they
 * are missing. EnsureMachineIsRegistered reuses the config saved in the config directory when it
 * has an access key, a secret key and a queue URL and the options hold a machine GUID. Otherwise
 * it sends a GET registration request built from the options and the software version, retrying
 * every five minutes until a success status arrives. The response supplies the machine GUID, which
 * is written into the shared options, and the queue credentials, which are saved for later loads.
 * The registration base URL is read once from a credentials JSON file and then cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Galroza.Config;
using Galroza.Services.DataSync.Queue;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galroza.Services.DataSync
{
	public class MachineRegistrationService
	{
		private readonly MachineOptions _options;
		private readonly Version _softwareVersion;
		private readonly string _credentialsDirectory;
		private readonly string _configDirectory;
		/// <summary>
		/// Base URL read from the credentials file; it stays null until the first ReadUriStart
		/// call.
		/// </summary>
		private string _cloudUrl;

		public MachineRegistrationService(
			MachineOptions options,
			Version softwareVersion,
			string credentialsDirectory,
			string configDirectory)
		{
			_options = options;
			_softwareVersion = softwareVersion;
			_credentialsDirectory = credentialsDirectory;
			_configDirectory = configDirectory;
		}

		public async Task<MessageQueueConfig> EnsureMachineIsRegistered()
		{
			return IsMachineRegistered()
				? MessageQueueIO.Load(_configDirectory)
				: await RegisterMachine();
		}

		public bool IsMachineRegistered()
		{
			var existingConfig = MessageQueueIO.Load(_configDirectory);
			var existingConfigIsRealConfig = !string.IsNullOrEmpty(existingConfig?.AccessKey) &&
			                                 !string.IsNullOrEmpty(existingConfig.SecretKey) &&
			                                 !string.IsNullOrEmpty(existingConfig.QueueUrl);
			// Both the saved credentials and a machine GUID are needed, so a complete saved config
			// with an empty GUID in the options still forces a new registration.
			return existingConfigIsRealConfig && !string.IsNullOrEmpty(_options.MachineGuid);
		}

		private async Task<MessageQueueConfig> RegisterMachine()
		{
			var payload = await DoRegistrationRequest();
			var content = JObject.Parse(await payload.Content.ReadAsStringAsync());
			// The GUID is set on the shared options object, which IsMachineRegistered checks on
			// later calls.
			_options.MachineGuid = content["uuid"].ToString();
			var config = new MessageQueueConfig
			{
				AccessKey = content["aws_access_key_id"].ToString(),
				QueueUrl = content["queue_url"].ToString(),
				SecretKey = content["aws_secret_access_key"].ToString()
			};
			// Saving lets the next IsMachineRegistered call find the credentials instead of
			// registering again.
			MessageQueueIO.Save(_configDirectory, config);
			return config;
		}

		private async Task<HttpResponseMessage> DoRegistrationRequest()
		{
			// Loops until a success status comes back. A failed status or any thrown exception
			// waits five minutes and then tries again, so the returned task does not complete
			// while requests keep failing.
			while (true)
			{
				try
				{
					var client = new HttpClient();
					var payload = new Dictionary<string, string>
					{
						{"machineType", _options.MachineType.ToString()},
						{"softwareVersion", _softwareVersion.ToString()},
						{"updateChannel", _options.UpdateChannel}
					};
					var uri = BuildRegisterUri(payload);
					var request = new HttpRequestMessage(HttpMethod.Get, uri);
					request.Headers.Add("Accept", "application/json");

					var response = await client.SendAsync(request);
					if (response.IsSuccessStatusCode) return response;
					await Task.Delay(TimeSpan.FromMinutes(5));
				}
				catch (Exception)
				{
					await Task.Delay(TimeSpan.FromMinutes(5));
				}
			}
		}

		private Uri BuildRegisterUri(Dictionary<string, string> payload)
		{
			// The base URL is joined to the path by plain concatenation, so it must end with a
			// slash for the path to become a child segment.
			var builder = new UriBuilder(ReadUriStart() + "machine/register");

			var query = System.Web.HttpUtility.ParseQueryString(string.Empty);
			foreach (var pair in payload)
			{
				// The collection from ParseQueryString URL-encodes keys and values when ToString
				// builds the query string.
				query[pair.Key] = pair.Value;
			}
			builder.Query = query.ToString();

			return builder.Uri;
		}

		private string ReadUriStart()
		{
			if (_cloudUrl == null)
			{
				using (var jsonReader = new JsonTextReader(
					new StreamReader(Path.Combine(_credentialsDirectory, "arxcredentials.json"))))
				{
					var galrozaCredsFull = JObject.Load(jsonReader);
					// The auth_uri inside the installed section of the credentials JSON is used as
					// the base URL.
					_cloudUrl = galrozaCredsFull["installed"]["auth_uri"].ToString();
				}
			}
			return _cloudUrl;
		}
	}
}
