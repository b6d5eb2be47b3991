// Stands in for the update host: serves the files of an update channel (version file, digest, installer,
// .appinstaller) from a folder, answering HEAD and byte-range requests.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;

namespace Galroza.StandInServer
{
    /// <summary>
    /// Serves files below Directory on /updates/ for GET and HEAD, records each request, and
    /// answers 404 when the file is missing or its full path does not begin with the folder's. A
    /// single Range gives 206 with the slice clamped to the file's end, or 416 when it starts past
    /// the end; other Range headers get the whole file.
    /// </summary>
    public class UpdateHost
    {
        public UpdateHost(string directory)
        {
            Directory = directory;
        }

        /// <summary>The folder whose files are served under /updates/.</summary>
        public string Directory { get; set; }

        /// <summary>Each request so far, as "METHOD file".</summary>
        public List<string> Requests { get; } = new List<string>();

        internal void AddRoutes(StandInServer server)
        {
            server.Route("GET", "/updates/(?<file>.+)", Serve);
        }

        private Response Serve(Request request)
        {
            var relative = request["file"];
            lock (Requests)
            {
                Requests.Add(request.Method + " " + relative);
            }

            var path = Path.GetFullPath(Path.Combine(Directory, relative));
            if (!path.StartsWith(Path.GetFullPath(Directory)) || !File.Exists(path))
            {
                return Response.Text(404, "Not found: " + relative);
            }

            var content = File.ReadAllBytes(path);
            var response = new Response { ContentType = ContentType(path), Body = content };
            response.Headers["Accept-Ranges"] = "bytes";

            var rangeHeader = request.Headers["Range"];
            if (rangeHeader != null && RangeHeaderValue.TryParse(rangeHeader, out var range) && range.Ranges.Count == 1)
            {
                var item = range.Ranges.First();
                var from = item.From ?? 0;
                var to = Math.Min(item.To ?? content.Length - 1, content.Length - 1);
                if (from >= content.Length)
                {
                    return new Response { Status = 416, Headers = { ["Content-Range"] = $"bytes */{content.Length}" } };
                }

                response.Status = 206;
                response.Body = content.Skip((int)from).Take((int)(to - from + 1)).ToArray();
                response.Headers["Content-Range"] = $"bytes {from}-{to}/{content.Length}";
            }

            return response;
        }

        private static string ContentType(string path)
        {
            switch (Path.GetExtension(path))
            {
                case ".txt":
                case ".digest":
                    return "text/plain";
                case ".appinstaller":
                    return "application/appinstaller";
                default:
                    return "application/octet-stream";
            }
        }
    }
}
