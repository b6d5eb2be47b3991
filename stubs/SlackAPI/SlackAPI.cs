// Stands in for SlackAPI (the Slack Web API client): chat.postMessage, chat.update, conversations.list
// and users.list over HTTP, against a Slack-Web-API-shaped endpoint (APIBaseLocation, by default Slack's).

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using SlackAPI.RpcMessages;

namespace SlackAPI
{
    public interface IBlock
    {
        string type { get; }
    }

    public class Text
    {
        public string type { get; set; }

        public string text { get; set; }
    }

    public class SectionBlock : IBlock
    {
        public string type => "section";

        public Text text { get; set; }

        public Text[] fields { get; set; }
    }

    public class Response
    {
        public bool ok { get; set; }

        public string error { get; set; }

        public void AssertOk()
        {
            if (!ok)
                throw new InvalidOperationException($"An error occurred: {error}");
        }
    }

    public class PostMessageResponse : Response
    {
        [JsonPropertyName("ts")]
        public string Ts { get; set; }

        public string channel { get; set; }
    }

    public class UpdateResponse : Response
    {
        [JsonPropertyName("ts")]
        public string Ts { get; set; }

        public string channel { get; set; }
    }

    public class Channel
    {
        public string id { get; set; }

        public string name { get; set; }

        public bool is_channel { get; set; }

        public bool is_group { get; set; }
    }

    public class User
    {
        public string id { get; set; }

        public string name { get; set; }
    }

    public class UserListResponse : Response
    {
        public User[] members { get; set; } = new User[0];
    }

    public class SlackTaskClient
    {
        private static readonly HttpClient Http = new HttpClient();

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        private readonly string _token;

        public SlackTaskClient(string token)
        {
            _token = token;
        }

        public string APIBaseLocation { get; set; } = "https://slack.com/api/";

        /// <summary>
        /// Only channel, text, bot name and blocks can be passed; the library's PostMessageAsync
        /// also takes further optional arguments, such as attachments and a thread timestamp, which
        /// this stub cannot send.
        /// </summary>
        public Task<PostMessageResponse> PostMessageAsync(string channelId, string text, string botName = null,
            IBlock[] blocks = null)
        {
            return PostAsync<PostMessageResponse>("chat.postMessage", new Dictionary<string, object>
            {
                ["channel"] = channelId,
                ["text"] = text,
                ["username"] = botName,
                ["blocks"] = blocks?.Cast<object>().ToArray()
            });
        }

        public Task<UpdateResponse> UpdateAsync(string ts, string channelId, string text, string botName = null,
            IBlock[] blocks = null)
        {
            return PostAsync<UpdateResponse>("chat.update", new Dictionary<string, object>
            {
                ["ts"] = ts,
                ["channel"] = channelId,
                ["text"] = text,
                ["username"] = botName,
                ["blocks"] = blocks?.Cast<object>().ToArray()
            });
        }

        public Task<ConversationsListResponse> GetConversationListAsync(bool ExcludeArchived = true, string types = null)
        {
            var query = "exclude_archived=" + (ExcludeArchived ? "true" : "false");
            if (!string.IsNullOrEmpty(types))
                query += "&types=" + Uri.EscapeDataString(types);
            return GetAsync<ConversationsListResponse>("conversations.list", query);
        }

        public Task<UserListResponse> GetUserListAsync()
        {
            return GetAsync<UserListResponse>("users.list", "");
        }

        private async Task<T> PostAsync<T>(string method, Dictionary<string, object> arguments)
        {
            var body = arguments.Where(pair => pair.Value != null).ToDictionary(pair => pair.Key, pair => pair.Value);
            using (var request = new HttpRequestMessage(HttpMethod.Post, MethodUri(method, "")))
            {
                request.Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json");
                return await SendAsync<T>(request).ConfigureAwait(false);
            }
        }

        private async Task<T> GetAsync<T>(string method, string query)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, MethodUri(method, query)))
            {
                return await SendAsync<T>(request).ConfigureAwait(false);
            }
        }

        private Uri MethodUri(string method, string query)
        {
            var baseLocation = APIBaseLocation.EndsWith("/") ? APIBaseLocation : APIBaseLocation + "/";
            return new Uri(baseLocation + method + (string.IsNullOrEmpty(query) ? "" : "?" + query));
        }

        private async Task<T> SendAsync<T>(HttpRequestMessage request)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            using (var response = await Http.SendAsync(request).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonSerializer.Deserialize<T>(json, JsonOptions);
            }
        }
    }
}

namespace SlackAPI.RpcMessages
{
    public class ConversationsListResponse : Response
    {
        public Channel[] channels { get; set; } = new Channel[0];
    }
}
