/*
 * Looks up a channel's URL in updatechannels.json in the current working directory, rereading the
 * file on each call.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Galroza.Updater
{
	internal static class UpdateChannelReader
	{
		private static List<UpdateChannel> GetChannels(string filename)
		{
			var json = File.ReadAllText(filename);
			return JsonConvert.DeserializeObject<List<UpdateChannel>>(json);
		}

		internal static string GetChannelUrl(string channelName)
		{
			var channels = GetChannels(Path.Combine(System.Environment.CurrentDirectory, @"updatechannels.json"));
			var matchingRecord = channels.Where(c => c.Id == channelName);
			// Matches on Id, not Name. The first match wins, and no match throws.
			return matchingRecord.Select(c => c.Url).First();
		}
	}
}
