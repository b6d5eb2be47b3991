// Stands in for Amazon SQS, as far as the machine's queue is used: the JSON protocol's ReceiveMessage (long poll),
// DeleteMessage, ChangeMessageVisibility and SendMessage, one queue per registered machine, each with its own keys.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Galroza.StandInServer
{
    public class SqsQueues
    {
        private readonly string _baseUrl;
        private readonly Dictionary<string, Queue> _queues = new Dictionary<string, Queue>();

        public SqsQueues(string baseUrl)
        {
            _baseUrl = baseUrl;
        }

        public TimeSpan VisibilityTimeout { get; set; } = TimeSpan.FromSeconds(30);
        public TimeSpan ReceiveWaitTime { get; set; } = TimeSpan.FromSeconds(20);

        public class QueueMessage
        {
            public string MessageId { get; set; }
            public string Body { get; set; }
            public string ReceiptHandle { get; set; }
            public DateTime InvisibleUntil { get; set; }
            public int ReceiveCount { get; set; }
        }

        private class Queue
        {
            public string AccessKey;
            public readonly List<QueueMessage> Messages = new List<QueueMessage>();
            public SemaphoreSlim Arrived = new SemaphoreSlim(0);
        }

        /// <returns>The new queue's URL.</returns>
        public string CreateQueue(string name, string accessKey)
        {
            lock (_queues)
            {
                _queues[name] = new Queue { AccessKey = accessKey };
            }

            return _baseUrl + "queue/" + name;
        }

        public void Send(string queueName, string type, string value)
        {
            var body = new JsonObject { ["Type"] = type, ["Value"] = value }.ToJsonString();
            Enqueue(Find(queueName), body);
        }

        /// <summary>The messages still in a queue (neither deleted nor expired), oldest first.</summary>
        public IReadOnlyList<QueueMessage> Pending(string queueName)
        {
            var queue = Find(queueName);
            lock (queue.Messages)
            {
                return queue.Messages.ToList();
            }
        }

        private Queue Find(string queueName)
        {
            lock (_queues)
            {
                return queueName != null && _queues.TryGetValue(queueName, out var queue) ? queue : null;
            }
        }

        private static void Enqueue(Queue queue, string body)
        {
            lock (queue.Messages)
            {
                queue.Messages.Add(new QueueMessage { MessageId = Guid.NewGuid().ToString(), Body = body });
            }

            queue.Arrived.Release();
        }

        internal async Task<Response> Handle(Request request)
        {
            var action = request.Headers["X-Amz-Target"].Replace("AmazonSQS.", "");
            var body = JsonNode.Parse(string.IsNullOrEmpty(request.Body) ? "{}" : request.Body).AsObject();
            var queueUrl = (string)body["QueueUrl"] ?? request.Path;
            var queue = Find(queueUrl.TrimEnd('/').Split('/').Last());
            if (queue == null)
            {
                return Error("AWS.SimpleQueueService.NonExistentQueue", "The specified queue does not exist.");
            }

            if (!SignedWith(request, queue.AccessKey))
            {
                return Error("InvalidClientTokenId", "The security token included in the request is invalid.");
            }

            switch (action)
            {
                case "ReceiveMessage":
                    // SQS rejects MaxNumberOfMessages outside 1 to 10 and WaitTimeSeconds outside
                    // 0 to 20; this stub takes any value, and when WaitTimeSeconds is absent it
                    // waits ReceiveWaitTime rather than the queue's configured wait, which SQS
                    // uses.
                    return await Receive(queue, (int?)body["MaxNumberOfMessages"] ?? 1,
                        body["WaitTimeSeconds"] != null ? TimeSpan.FromSeconds((int)body["WaitTimeSeconds"]) : ReceiveWaitTime);
                case "DeleteMessage":
                    return Update(queue, (string)body["ReceiptHandle"], message =>
                    {
                        queue.Messages.Remove(message);
                    });
                case "ChangeMessageVisibility":
                    return Update(queue, (string)body["ReceiptHandle"], message =>
                    {
                        message.InvisibleUntil = DateTime.UtcNow.AddSeconds((int)body["VisibilityTimeout"]);
                        queue.Arrived.Release();
                    });
                case "SendMessage":
                    Enqueue(queue, (string)body["MessageBody"]);
                    // The reply holds only a freshly made MessageId, not the id stored with the
                    // message, and no MD5OfMessageBody, though SQS returns both for the sent
                    // message.
                    return AmzJson(new JsonObject { ["MessageId"] = Guid.NewGuid().ToString() });
                default:
                    return Error("InvalidAction", $"The action {action} is not valid for this endpoint.");
            }
        }

        /// <summary>
        /// Only checks that the header names the queue's access key as its Credential; SQS also
        /// verifies the Signature Version 4 signature and rejects a mismatch.
        /// </summary>
        private static bool SignedWith(Request request, string accessKey)
        {
            var authorization = request.Headers["Authorization"] ?? "";
            return authorization.Contains("Credential=" + accessKey + "/");
        }

        private async Task<Response> Receive(Queue queue, int maxMessages, TimeSpan wait)
        {
            var deadline = DateTime.UtcNow + wait;
            while (true)
            {
                var received = new JsonArray();
                lock (queue.Messages)
                {
                    foreach (var message in queue.Messages.Where(m => m.InvisibleUntil <= DateTime.UtcNow).Take(maxMessages))
                    {
                        message.InvisibleUntil = DateTime.UtcNow + VisibilityTimeout;
                        message.ReceiptHandle = Guid.NewGuid().ToString("N");
                        message.ReceiveCount++;
                        received.Add(new JsonObject
                        {
                            ["MessageId"] = message.MessageId,
                            ["ReceiptHandle"] = message.ReceiptHandle,
                            ["MD5OfBody"] = Md5(message.Body),
                            ["Body"] = message.Body
                        });
                    }
                }

                var remaining = deadline - DateTime.UtcNow;
                if (received.Count > 0 || remaining <= TimeSpan.Zero)
                {
                    return AmzJson(received.Count > 0 ? new JsonObject { ["Messages"] = received } : new JsonObject());
                }

                await queue.Arrived.WaitAsync(remaining < TimeSpan.FromSeconds(1) ? remaining : TimeSpan.FromSeconds(1));
            }
        }

        private static Response Update(Queue queue, string receiptHandle, Action<QueueMessage> change)
        {
            lock (queue.Messages)
            {
                // Only the handle from the latest receive matches here, so an older handle gives
                // ReceiptHandleIsInvalid, whereas SQS accepts an earlier handle of the message
                // without error.
                var message = queue.Messages.FirstOrDefault(m => m.ReceiptHandle != null && m.ReceiptHandle == receiptHandle);
                if (message == null)
                {
                    return Error("ReceiptHandleIsInvalid", "The input receipt handle is invalid.");
                }

                change(message);
            }

            return AmzJson(new JsonObject());
        }

        private static string Md5(string text)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }

        private static Response AmzJson(JsonObject json)
        {
            var response = Response.Json(json.ToJsonString());
            response.ContentType = "application/x-amz-json-1.0";
            return response;
        }

        private static Response Error(string type, string message)
        {
            var response = Response.Json(400, new JsonObject { ["__type"] = "com.amazonaws.sqs#" + type, ["message"] = message }.ToJsonString());
            response.ContentType = "application/x-amz-json-1.0";
            return response;
        }
    }
}
