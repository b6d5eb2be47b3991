/*
 * Holds the SQS queue URL and access keys, and saves or loads them as JSON in a queue.json file
 * inside the given directory.
 */
using System.IO;
using Newtonsoft.Json;

namespace Galroza.Services.DataSync.Queue
{
    public class MessageQueueConfig
    {
        public string QueueUrl { get; set; }

        public string AccessKey { get; set; }
        
        public string SecretKey { get; set; }
    }

    public static class MessageQueueIO
    {
        public static MessageQueueConfig Load(string configDirectory)
        {
            var configFilePath = Path.Combine(configDirectory, "queue.json");

            // A missing file returns null rather than throwing, so callers must check for null.
            if (File.Exists(configFilePath))
            {
                var text = File.ReadAllText(configFilePath);

                return JsonConvert.DeserializeObject<MessageQueueConfig>(text);
            }

            return null;
        }

        public static void Save(string configDirectory, MessageQueueConfig config)
        {
            var text = JsonConvert.SerializeObject(config);

            // Overwrites any existing queue.json in that directory.
            File.WriteAllText(Path.Combine(configDirectory, "queue.json"), text);
        }
    }
}
