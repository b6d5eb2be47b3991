/*
 * Deserializes a credentials JSON stream that has an installed or a web section and exposes
 * whichever one is present, preferring installed. If neither section is set, reading Config
 * throws.
 */
using System;
using System.IO;
using Google.Apis.Json;
using Newtonsoft.Json;

namespace Galroza.Services.DataSync.Setup
{
	public class GalrozaCloudConfig
	{
		[JsonProperty("installed")]
		public CloudConfig Installed;
		[JsonProperty("web")]
		public CloudConfig Web;
		
		public CloudConfig Config
		{
			get
			{
				if (Installed == null && Web == null)
				{
					throw new InvalidOperationException(
						"At least one client secrets (Installed or Web) should be set");
				}
				return Installed ?? Web;
			}
		}
		
		public static GalrozaCloudConfig Load(Stream stream) => NewtonsoftJsonSerializer.Instance.Deserialize<GalrozaCloudConfig>(stream);
	}
}
