// Stands in for the web servers Galroza talks to and that can't be had here: the GALROZA cloud (REST API, OAuth,
// sign-up pages, machine registration), the machine's SQS queue, the licence server, the update host and the
// Slack Web API.  One HttpListener on 127.0.0.1; all state is held in memory.

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace Galroza.StandInServer
{
    public sealed class StandInServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<(string Method, Regex Path, Func<Request, Task<Response>> Handler)> _routes =
            new List<(string, Regex, Func<Request, Task<Response>>)>();

        private StandInServer(int port, string updatesDirectory)
        {
            BaseUrl = $"http://127.0.0.1:{port}/";
            Queues = new SqsQueues(BaseUrl);
            Cloud = new Cloud(BaseUrl, Queues);
            Licensing = new LicenseServer(Cloud);
            Updates = new UpdateHost(updatesDirectory);
            Slack = new SlackWorkspace();

            Cloud.AddRoutes(this);
            Licensing.AddRoutes(this);
            Updates.AddRoutes(this);
            Slack.AddRoutes(this);

            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(ListenLoop);
        }

        public string BaseUrl { get; }
        public Cloud Cloud { get; }
        public SqsQueues Queues { get; }
        public LicenseServer Licensing { get; }
        public UpdateHost Updates { get; }
        public SlackWorkspace Slack { get; }

        public string LicenseServerUrl => BaseUrl + "license";
        public string UpdatesUrl => BaseUrl + "updates";
        public string SlackApiUrl => BaseUrl + "slack/api/";

        public static StandInServer Start(string updatesDirectory = null, int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            return new StandInServer(port, updatesDirectory ?? Path.Combine(Path.GetTempPath(), "galroza-updates"));
        }

        internal void Route(string method, string pathPattern, Func<Request, Task<Response>> handler)
        {
            _routes.Add((method, new Regex("^" + pathPattern + "$"), handler));
        }

        internal void Route(string method, string pathPattern, Func<Request, Response> handler)
        {
            Route(method, pathPattern, request => Task.FromResult(handler(request)));
        }

        private async Task ListenLoop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                _ = Task.Run(() => Handle(context));
            }
        }

        private async Task Handle(HttpListenerContext context)
        {
            Response response;
            try
            {
                var request = await Request.From(context.Request);
                response = await Dispatch(request);
            }
            catch (Exception e)
            {
                response = Response.Json(500, "{\"error\":{\"code\":500,\"message\":" + Response.Quote(e.Message) + "}}");
            }

            try
            {
                context.Response.StatusCode = response.Status;
                foreach (var header in response.Headers)
                {
                    context.Response.AddHeader(header.Key, header.Value);
                }

                if (response.ContentType != null)
                {
                    context.Response.ContentType = response.ContentType;
                }

                context.Response.ContentLength64 = response.Body.Length;
                if (context.Request.HttpMethod != "HEAD")
                {
                    await context.Response.OutputStream.WriteAsync(response.Body, 0, response.Body.Length);
                }

                context.Response.Close();
            }
            catch (Exception)
            {
                context.Response.Abort();
            }
        }

        private Task<Response> Dispatch(Request request)
        {
            if (request.Headers["X-Amz-Target"] != null)
            {
                return Queues.Handle(request);
            }

            foreach (var (method, path, handler) in _routes)
            {
                var match = path.Match(request.Path);
                if (match.Success && (method == request.Method || (method == "GET" && request.Method == "HEAD")))
                {
                    request.PathMatch = match;
                    return handler(request);
                }
            }

            return Task.FromResult(Response.Json(404, "{\"error\":{\"code\":404,\"message\":\"Not found\"}}"));
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    public class Request
    {
        public string Method { get; private set; }
        public string Path { get; private set; }
        public NameValueCollection Query { get; private set; }
        public NameValueCollection Headers { get; private set; }
        public string Body { get; private set; }
        public Match PathMatch { get; internal set; }

        public string this[string pathGroup] => PathMatch.Groups[pathGroup].Value;

        internal static async Task<Request> From(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
            {
                return new Request
                {
                    Method = request.HttpMethod,
                    Path = Uri.UnescapeDataString(request.Url.AbsolutePath),
                    Query = HttpUtility.ParseQueryString(request.Url.Query),
                    Headers = request.Headers,
                    Body = await reader.ReadToEndAsync()
                };
            }
        }

        public NameValueCollection Form() => HttpUtility.ParseQueryString(Body);

        public string BearerToken()
        {
            var authorization = Headers["Authorization"];
            return authorization != null && authorization.StartsWith("Bearer ") ? authorization.Substring(7).Trim() : null;
        }
    }

    public class Response
    {
        public int Status { get; set; } = 200;
        public string ContentType { get; set; }
        public byte[] Body { get; set; } = new byte[0];
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        public static Response Json(int status, string json) =>
            new Response { Status = status, ContentType = "application/json", Body = Encoding.UTF8.GetBytes(json) };

        public static Response Json(string json) => Json(200, json);

        public static Response Text(int status, string text) =>
            new Response { Status = status, ContentType = "text/plain", Body = Encoding.UTF8.GetBytes(text) };

        public static Response Redirect(string location)
        {
            var response = new Response { Status = 302 };
            response.Headers["Location"] = location;
            return response;
        }

        public static string Quote(string text) => System.Text.Json.JsonSerializer.Serialize(text);
    }
}
