// Stands in for the Slack Web API of one workspace: conversations.list, users.list, chat.postMessage and
// chat.update, authorised by the workspace's bot token.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Galroza.StandInServer
{
    public class SlackWorkspace
    {
        private readonly object _lock = new object();
        private long _lastTimestamp = 1700000000000000;

        public string Token { get; } = "xoxb-" + Guid.NewGuid().ToString("N");

        public List<Channel> Channels { get; } = new List<Channel>();
        public List<Member> Members { get; } = new List<Member>();
        public List<Message> Messages { get; } = new List<Message>();

        public class Channel
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public bool IsPrivate { get; set; }
        }

        public class Member
        {
            public string Id { get; set; }
            public string Name { get; set; }
        }

        public class Message
        {
            public string Channel { get; set; }
            public string Ts { get; set; }
            public string Username { get; set; }
            public string Text { get; set; }
            public JsonArray Blocks { get; set; }
            public int Updates { get; set; }
        }

        public Channel AddChannel(string name, bool isPrivate)
        {
            lock (_lock)
            {
                var channel = new Channel { Id = (isPrivate ? "G" : "C") + (Channels.Count + 1).ToString("D8"), Name = name, IsPrivate = isPrivate };
                Channels.Add(channel);
                return channel;
            }
        }

        public Member AddMember(string name)
        {
            lock (_lock)
            {
                var member = new Member { Id = "U" + (Members.Count + 1).ToString("D8"), Name = name };
                Members.Add(member);
                return member;
            }
        }

        public List<Message> MessagesSoFar()
        {
            lock (_lock)
            {
                return Messages.ToList();
            }
        }

        internal void AddRoutes(StandInServer server)
        {
            server.Route("GET", "/slack/api/conversations.list", r => Authorised(r, ConversationsList));
            server.Route("GET", "/slack/api/users.list", r => Authorised(r, UsersList));
            server.Route("POST", "/slack/api/chat.postMessage", r => Authorised(r, PostMessage));
            server.Route("POST", "/slack/api/chat.update", r => Authorised(r, Update));
        }

        /// <summary>
        /// The token is read only from the Authorization header, and a missing one gives
        /// invalid_auth, whereas Slack also takes a token argument and answers a missing token with
        /// not_authed.
        /// </summary>
        private Response Authorised(Request request, Func<Request, JsonObject> method)
        {
            lock (_lock)
            {
                var result = request.BearerToken() == Token ? method(request) : Failed("invalid_auth");
                return Response.Json(result.ToJsonString());
            }
        }

        /// <summary>
        /// Slack pages this list by cursor and limit and honours exclude_archived; this stub
        /// ignores those arguments and returns every matching channel in one reply, with no
        /// response_metadata.
        /// </summary>
        private JsonObject ConversationsList(Request request)
        {
            var types = (request.Query["types"] ?? "public_channel").Split(',');
            var channels = Channels
                .Where(c => types.Contains(c.IsPrivate ? "private_channel" : "public_channel"))
                .Select(c => (JsonNode)new JsonObject { ["id"] = c.Id, ["name"] = c.Name, ["is_channel"] = !c.IsPrivate, ["is_group"] = c.IsPrivate });
            return new JsonObject { ["ok"] = true, ["channels"] = new JsonArray(channels.ToArray()) };
        }

        private JsonObject UsersList(Request request)
        {
            var members = Members.Select(m => (JsonNode)new JsonObject { ["id"] = m.Id, ["name"] = m.Name });
            return new JsonObject { ["ok"] = true, ["members"] = new JsonArray(members.ToArray()) };
        }

        private JsonObject PostMessage(Request request)
        {
            // Only a JSON body is parsed, so a form-encoded post, which Slack accepts, throws here
            // instead of being answered; the reply also lacks the message object that Slack
            // returns.
            var body = JsonNode.Parse(request.Body).AsObject();
            var channel = (string)body["channel"];
            if (Channels.All(c => c.Id != channel) && Members.All(m => m.Id != channel))
            {
                return Failed("channel_not_found");
            }

            if (string.IsNullOrEmpty((string)body["text"]) && body["blocks"] == null)
            {
                return Failed("no_text");
            }

            var message = new Message
            {
                Channel = channel,
                Ts = NextTimestamp(),
                Username = (string)body["username"],
                Text = (string)body["text"],
                Blocks = body["blocks"]?.DeepClone().AsArray()
            };
            Messages.Add(message);
            return new JsonObject { ["ok"] = true, ["channel"] = channel, ["ts"] = message.Ts };
        }

        private JsonObject Update(Request request)
        {
            var body = JsonNode.Parse(request.Body).AsObject();
            var message = Messages.FirstOrDefault(m => m.Channel == (string)body["channel"] && m.Ts == (string)body["ts"]);
            if (message == null)
            {
                return Failed("message_not_found");
            }

            message.Text = (string)body["text"] ?? message.Text;
            message.Blocks = body["blocks"]?.DeepClone().AsArray() ?? message.Blocks;
            message.Updates++;
            return new JsonObject { ["ok"] = true, ["channel"] = message.Channel, ["ts"] = message.Ts };
        }

        private string NextTimestamp()
        {
            _lastTimestamp = Math.Max(_lastTimestamp + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000);
            return (_lastTimestamp / 1000000).ToString(CultureInfo.InvariantCulture) + "." +
                   (_lastTimestamp % 1000000).ToString("D6", CultureInfo.InvariantCulture);
        }

        private static JsonObject Failed(string error) => new JsonObject { ["ok"] = false, ["error"] = error };
    }
}
