// Stands in for the GALROZA cloud: machine registration, the OAuth server (authorization page, token endpoint with
// the authorization_code, galroza_code and refresh_token grants), the sign-up and past-data hookup pages, and the
// data sync REST API (credentials, machine version, locations, users, exercise sets, ranges of motion, e-stop
// events, past data).  It keeps its data in memory and tells each machine about changes through its queue.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Web;

namespace Galroza.StandInServer
{
    public class Cloud
    {
        private const int SetsPerPage = 25;
        private readonly object _lock = new object();
        private readonly string _baseUrl;
        private readonly SqsQueues _queues;
        private readonly Dictionary<string, (string Subject, DateTime Expires)> _accessTokens = new Dictionary<string, (string, DateTime)>();
        private readonly Dictionary<string, string> _refreshTokens = new Dictionary<string, string>();
        private readonly Dictionary<string, (string MachineGuid, string RedirectUri)> _authorizationCodes = new Dictionary<string, (string, string)>();
        private int _nextLocationId = 1;

        public Cloud(string baseUrl, SqsQueues queues)
        {
            _baseUrl = baseUrl;
            _queues = queues;
        }

        public string MachineClientId { get; } = "machine-client";
        public string MachineClientSecret { get; } = Secret();
        public string SyncClientId { get; } = "sync-client";
        public string SyncClientSecret { get; private set; } = Secret();
        public string AuthUri => _baseUrl;
        public string TokenUri => _baseUrl + "oauth/v2/token";
        public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(1);

        /// <summary>The location the administrator signed in to the location setup page picks for a machine.</summary>
        public int AdminLocationId { get; set; }

        public List<Location> Locations { get; } = new List<Location>();
        public List<Machine> Machines { get; } = new List<Machine>();
        public List<CloudUser> Users { get; } = new List<CloudUser>();
        public List<JsonObject> PastDataUploads { get; } = new List<JsonObject>();
        public List<JsonObject> EstopEvents { get; } = new List<JsonObject>();

        /// <summary>How many sets each upload request carried, in order.</summary>
        public List<int> SetUploads { get; } = new List<int>();

        public class Location
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string City { get; set; }
            public string State { get; set; }
            public string Phone { get; set; }
        }

        public class Machine
        {
            public string Uuid { get; set; }
            public string MachineType { get; set; }
            public string SoftwareVersion { get; set; }
            public string UpdateChannel { get; set; }
            public string ComputerName { get; set; }
            public int LocationId { get; set; }
            public string GalrozaCode { get; set; }
            public string AccessKey { get; set; }
            public string SecretKey { get; set; }
            public string QueueUrl { get; set; }
            public bool NotifyOps { get; set; }
        }

        public class CloudUser
        {
            public string Uuid { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public DateTime BirthDate { get; set; }
            public string Gender { get; set; }
            public int Height { get; set; }
            public string ClientId { get; set; }
            public bool Waiver { get; set; }
            public string GalrozaCode { get; set; }
            public DateTime CreateDate { get; set; }
            public HashSet<int> Locations { get; } = new HashSet<int>();
            public Dictionary<int, string> Desynced { get; } = new Dictionary<int, string>();
            public string MatchedMachineGuid { get; set; }
            public int MatchedLocalId { get; set; }
            public DateTime MatchDate { get; set; }
            public List<JsonObject> Sets { get; } = new List<JsonObject>();
            public List<JsonObject> Ranges { get; } = new List<JsonObject>();
        }

        public Location AddLocation(string name, string city, string state, string phone)
        {
            lock (_lock)
            {
                var location = new Location { Id = _nextLocationId++, Name = name, City = city, State = state, Phone = phone };
                Locations.Add(location);
                return location;
            }
        }

        public CloudUser AddUser(string firstName, string lastName, DateTime birthDate, int locationId)
        {
            lock (_lock)
            {
                return AddUserUnlocked(firstName, lastName, birthDate, locationId);
            }
        }

        public Machine FindMachine(string uuid)
        {
            lock (_lock)
            {
                return Machines.FirstOrDefault(m => m.Uuid == uuid);
            }
        }

        /// <summary>Stores a set as if another machine had uploaded it, and tells the location's machines.</summary>
        public JsonObject AddSet(string userUuid, JsonObject set)
        {
            lock (_lock)
            {
                var user = FindUser(userUuid);
                var stored = StoreSet(user, set);
                NotifyMachinesOfUser(user, null, "SetsUpdatedForUser", new JsonObject { ["UserId"] = user.Uuid, ["Timestamp"] = Stamp(Now()) });
                return stored;
            }
        }

        public void RevokeConsent(string userUuid, int locationId)
        {
            lock (_lock)
            {
                var user = FindUser(userUuid);
                user.Desynced[locationId] = "revoked";
                user.Locations.Remove(locationId);
                NotifyLocation(locationId, null, "UserRevokedConsent", new JsonObject { ["UserId"] = user.Uuid, ["Timestamp"] = Stamp(Now()) });
            }
        }

        public void DeleteUser(string userUuid)
        {
            lock (_lock)
            {
                var user = FindUser(userUuid);
                foreach (var locationId in user.Locations.ToList())
                {
                    user.Desynced[locationId] = "deleted";
                    NotifyLocation(locationId, null, "UserDeleted", new JsonObject { ["UserId"] = user.Uuid, ["Timestamp"] = Stamp(Now()) });
                }

                user.Locations.Clear();
            }
        }

        internal void AddRoutes(StandInServer server)
        {
            server.Route("GET", "/machine/register", Locked(Register));
            server.Route("GET", "/oauth/v2/auth", Locked(AuthorizationPage));
            server.Route("POST", "/oauth/v2/token", Locked(Token));
            server.Route("GET", "/users/new", Locked(SignUpPage));
            server.Route("GET", "/users/hookup", Locked(HookupPage));

            server.Route("GET", "/api/credentials/(?<machine>[^/]+)/galrozaCode", Locked(r => AsMachine(r, m => Response.Json(Response.Quote(m.GalrozaCode)))));
            server.Route("GET", "/api/credentials/(?<machine>[^/]+)/syncOauth", Locked(r => AsMachine(r, m => Response.Json(new JsonObject
            {
                ["client_id"] = SyncClientId,
                ["client_secret"] = SyncClientSecret,
                ["auth_uri"] = AuthUri,
                ["token_uri"] = TokenUri
            }.ToJsonString()))));
            server.Route("POST", "/api/machine/v2.1/(?<machine>[^/]+)/updateVersion", Locked(r => AsMachine(r, m => UpdateVersion(r, m))));
            server.Route("POST", "/api/locations/(?<location>\\d+)/matchedPastDataUsers/(?<machine>[^/]+)/find", Locked(r => AsMachine(r, m => FindMatchedPastDataUsers(r, m))));
            server.Route("POST", "/api/locations/(?<location>\\d+)/users/find", Locked(r => AtLocation(r, m => FindAllowedUsers(r))));
            server.Route("GET", "/api/locations/(?<location>\\d+)/desynced", Locked(r => AtLocation(r, m => Desynced(r))));
            server.Route("GET", "/api/locations/(?<location>\\d+)", Locked(LocationData));
            server.Route("GET", "/api/users/(?<user>[^/]+)/credentials/(?<location>\\d+)", Locked(r => AtLocation(r, m => UserCredentials(r))));
            server.Route("GET", "/api/users/(?<user>[^/]+)/exercise_sets/stats", Locked(r => AsUser(r, Stats)));
            server.Route("GET", "/api/users/(?<user>[^/]+)/sets/(?<machine>[^/]+)/v2.3/download", Locked(r => AsUser(r, u => DownloadSets(r, u))));
            server.Route("POST", "/api/users/(?<user>[^/]+)/sets/(?<machine>[^/]+)/v2.3/upload", Locked(r => AsUser(r, u => UploadSets(r, u))));
            server.Route("GET", "/api/users/v2.2/(?<user>[^/]+)/rom2", Locked(r => AsUser(r, u => GetRanges(r, u))));
            server.Route("PUT", "/api/users/v2.2/(?<user>[^/]+)/rom2/(?<range>[^/]+)", Locked(r => AsUser(r, u => PutRange(r, u))));
            server.Route("GET", "/api/users/(?<user>[^/]+)", Locked(r => AsUser(r, Profile)));
            server.Route("PUT", "/api/estop/v1.0/(?<machine>[^/]+)/(?<event>[^/]+)", Locked(r => AsMachine(r, m => PutEstopEvent(r, m))));
            server.Route("POST", "/api/pastdatasync/v1.1/(?<machine>[^/]+)/sync", Locked(r => AsMachine(r, m => SyncPastData(r, m))));
        }

        private Func<Request, Response> Locked(Func<Request, Response> handler)
        {
            return request =>
            {
                lock (_lock)
                {
                    return handler(request);
                }
            };
        }

        private Response Register(Request request)
        {
            var machine = new Machine
            {
                Uuid = Guid.NewGuid().ToString(),
                MachineType = request.Query["machineType"],
                SoftwareVersion = request.Query["softwareVersion"],
                UpdateChannel = request.Query["updateChannel"],
                GalrozaCode = Secret(),
                AccessKey = "AKID" + Secret().Substring(0, 16).ToUpperInvariant(),
                SecretKey = Secret()
            };
            machine.QueueUrl = _queues.CreateQueue(machine.Uuid, machine.AccessKey);
            Machines.Add(machine);
            return Response.Json(new JsonObject
            {
                ["uuid"] = machine.Uuid,
                ["aws_access_key_id"] = machine.AccessKey,
                ["aws_secret_access_key"] = machine.SecretKey,
                ["queue_url"] = machine.QueueUrl
            }.ToJsonString());
        }

        private Response AuthorizationPage(Request request)
        {
            var machine = Machines.FirstOrDefault(m => m.Uuid == request.Query["machineGuid"]);
            var redirectUri = request.Query["redirect_uri"];
            if (request.Query["client_id"] != MachineClientId || redirectUri == null)
            {
                return Response.Text(400, "Unknown client or missing redirect_uri");
            }

            if (machine == null || Locations.All(l => l.Id != AdminLocationId))
            {
                return Response.Redirect(WithQuery(redirectUri, ("error", "access_denied"), ("state", request.Query["state"])));
            }

            machine.LocationId = AdminLocationId;
            _queues.Send(machine.Uuid, "LocationSet", AdminLocationId.ToString(CultureInfo.InvariantCulture));
            var code = Secret();
            _authorizationCodes[code] = (machine.Uuid, redirectUri);
            return Response.Redirect(WithQuery(redirectUri, ("code", code), ("state", request.Query["state"])));
        }

        private Response Token(Request request)
        {
            var form = request.Form();
            var clientId = form["client_id"];
            var clientSecret = form["client_secret"];
            var isMachineClient = clientId == MachineClientId && clientSecret == MachineClientSecret;
            var isSyncClient = clientId == SyncClientId && clientSecret == SyncClientSecret;
            if (!isMachineClient && !isSyncClient)
            {
                return TokenError("invalid_client");
            }

            string subject = null;
            switch (form["grant_type"])
            {
                case "authorization_code":
                    if (isMachineClient && _authorizationCodes.TryGetValue(form["code"] ?? "", out var granted)
                        && granted.RedirectUri == form["redirect_uri"])
                    {
                        _authorizationCodes.Remove(form["code"]);
                        subject = "machine:" + granted.MachineGuid;
                    }

                    break;
                case "galroza_code":
                    var uuid = form["uuid"];
                    if (isMachineClient && Machines.Any(m => m.Uuid == uuid && m.GalrozaCode == form["code"]))
                    {
                        subject = "machine:" + uuid;
                    }
                    else if (isSyncClient && Users.Any(u => u.Uuid == uuid && u.GalrozaCode == form["code"]))
                    {
                        subject = "user:" + uuid;
                    }

                    break;
                case "refresh_token":
                    if (_refreshTokens.TryGetValue(form["refresh_token"] ?? "", out var refreshed))
                    {
                        subject = refreshed;
                    }

                    break;
                default:
                    return TokenError("unsupported_grant_type");
            }

            if (subject == null)
            {
                return TokenError("invalid_grant");
            }

            var accessToken = Secret();
            var refreshToken = Secret();
            _accessTokens[accessToken] = (subject, DateTime.UtcNow + TokenLifetime);
            _refreshTokens[refreshToken] = subject;
            return Response.Json(new JsonObject
            {
                ["access_token"] = accessToken,
                ["token_type"] = "Bearer",
                ["expires_in"] = (int)TokenLifetime.TotalSeconds,
                ["refresh_token"] = refreshToken,
                ["scope"] = form["scope"]
            }.ToJsonString());
        }

        private Response SignUpPage(Request request)
        {
            var redirectUri = request.Query["redirect_uri"];
            var location = Locations.FirstOrDefault(l => l.Id.ToString(CultureInfo.InvariantCulture) == request.Query["locationId"]);
            if (redirectUri == null || location == null)
            {
                return Response.Text(400, "Unknown location or missing redirect_uri");
            }

            var user = NewUserFromForm(request, location.Id);
            NotifyLocation(location.Id, null, "UserAllowedAtLocation",
                new JsonObject { ["UserId"] = user.Uuid, ["Token"] = user.GalrozaCode, ["Timestamp"] = Stamp(Now()) });
            return Response.Redirect(WithQuery(redirectUri, ("guid", user.Uuid), ("galrozaCode", user.GalrozaCode)));
        }

        private Response HookupPage(Request request)
        {
            var redirectUri = request.Query["redirect_uri"];
            var machine = Machines.FirstOrDefault(m => m.Uuid == request.Query["machineGuid"]);
            var localId = int.Parse(request.Query["localId"] ?? "0", CultureInfo.InvariantCulture);
            if (redirectUri == null || machine == null || machine.LocationId.ToString(CultureInfo.InvariantCulture) != request.Query["locationId"])
            {
                return Response.Text(400, "Unknown machine or location, or missing redirect_uri");
            }

            var user = NewUserFromForm(request, machine.LocationId);
            var pastData = PastDataUploads.LastOrDefault(p => (string)p["MachineGuid"] == machine.Uuid && (int?)p["UserId"] == localId);
            if (pastData != null)
            {
                user.FirstName = (string)pastData["FirstName"] ?? user.FirstName;
                user.LastName = (string)pastData["LastName"] ?? user.LastName;
                user.ClientId = (string)pastData["ClientId"];
            }

            user.MatchedMachineGuid = machine.Uuid;
            user.MatchedLocalId = localId;
            user.MatchDate = Now();
            _queues.Send(machine.Uuid, "PastUserMatched",
                new JsonObject { ["LocalId"] = localId, ["UserId"] = user.Uuid, ["MatchDate"] = Stamp(user.MatchDate) }.ToJsonString());
            return Response.Redirect(WithQuery(redirectUri, ("guid", user.Uuid), ("galrozaCode", user.GalrozaCode)));
        }

        private CloudUser NewUserFromForm(Request request, int locationId)
        {
            var user = AddUserUnlocked(request.Query["firstName"], request.Query["lastName"],
                DateTime.TryParse(request.Query["birthDate"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var birth) ? birth : DateTime.MinValue,
                locationId);
            user.Gender = request.Query["gender"] ?? user.Gender;
            return user;
        }

        private CloudUser AddUserUnlocked(string firstName, string lastName, DateTime birthDate, int locationId)
        {
            var user = new CloudUser
            {
                Uuid = Guid.NewGuid().ToString(),
                FirstName = firstName,
                LastName = lastName,
                BirthDate = birthDate,
                Gender = "F",
                Height = 66,
                Waiver = true,
                GalrozaCode = Secret(),
                CreateDate = Now()
            };
            user.Locations.Add(locationId);
            Users.Add(user);
            return user;
        }

        private Response UpdateVersion(Request request, Machine machine)
        {
            var body = JsonNode.Parse(request.Body);
            machine.SoftwareVersion = (string)body["Version"];
            machine.UpdateChannel = (string)body["UpdateChannel"];
            machine.ComputerName = (string)body["ComputerName"];
            return Response.Json(new JsonObject
            {
                ["status"] = "OK",
                ["updateChannel"] = machine.UpdateChannel,
                ["notify"] = machine.NotifyOps
            }.ToJsonString());
        }

        private Response FindMatchedPastDataUsers(Request request, Machine machine)
        {
            var exclude = IdList(request.Body);
            var matched = Users.Where(u => u.MatchedMachineGuid == machine.Uuid && !exclude.Contains(u.Uuid))
                .Select(u => (JsonNode)new JsonObject
                {
                    ["user_id"] = u.MatchedLocalId,
                    ["first_name"] = u.FirstName,
                    ["last_name"] = u.LastName,
                    ["birth_date"] = Stamp(u.BirthDate),
                    ["gender"] = u.Gender,
                    ["client_id"] = u.ClientId,
                    ["height"] = u.Height,
                    ["create_date"] = Stamp(u.CreateDate),
                    ["online_match_date"] = Stamp(u.MatchDate),
                    ["online_guid"] = u.Uuid
                });
            return Response.Json(new JsonArray(matched.ToArray()).ToJsonString());
        }

        private Response FindAllowedUsers(Request request)
        {
            var locationId = LocationIdOf(request);
            var exclude = IdList(request.Body);
            var allowed = Users.Where(u => u.Locations.Contains(locationId) && !exclude.Contains(u.Uuid))
                .Select(u => (JsonNode)new JsonObject
                {
                    ["uuid"] = u.Uuid,
                    ["token"] = u.GalrozaCode,
                    ["firstName"] = u.FirstName,
                    ["lastName"] = u.LastName
                });
            return Response.Json(new JsonArray(allowed.ToArray()).ToJsonString());
        }

        private Response Desynced(Request request)
        {
            var locationId = LocationIdOf(request);
            var desynced = Users.Where(u => u.Desynced.ContainsKey(locationId))
                .Select(u => (JsonNode)new JsonObject { ["uuid"] = u.Uuid, ["status"] = u.Desynced[locationId] });
            return Response.Json(new JsonArray(desynced.ToArray()).ToJsonString());
        }

        private Response LocationData(Request request)
        {
            if (Subject(request) == null)
            {
                return Unauthorized();
            }

            var location = Locations.FirstOrDefault(l => l.Id == LocationIdOf(request));
            return location == null
                ? NotFound()
                : Response.Json(new JsonObject
                {
                    ["Id"] = location.Id,
                    ["Name"] = location.Name,
                    ["City"] = location.City,
                    ["State"] = location.State,
                    ["Phone"] = location.Phone
                }.ToJsonString());
        }

        private Response UserCredentials(Request request)
        {
            var user = Users.FirstOrDefault(u => u.Uuid == request["user"] && u.Locations.Contains(LocationIdOf(request)));
            return user == null ? NotFound() : Response.Json(Response.Quote(user.GalrozaCode));
        }

        private Response Profile(CloudUser user)
        {
            return Response.Json(new JsonObject
            {
                ["CloudId"] = user.Uuid,
                ["FirstName"] = user.FirstName,
                ["LastName"] = user.LastName,
                ["BirthDate"] = Stamp(user.BirthDate),
                ["Gender"] = user.Gender,
                ["Height"] = user.Height,
                ["ClientId"] = user.ClientId,
                ["Waiver"] = user.Waiver,
                ["CreateDate"] = Stamp(user.CreateDate)
            }.ToJsonString());
        }

        private Response Stats(Request request, CloudUser user)
        {
            var sets = user.Sets.Where(s =>
                (request.Query["exercise"] == null || s["Exercise"]?.ToString() == request.Query["exercise"]) &&
                (request.Query["machineType"] == null || s["MachineType"]?.ToString() == request.Query["machineType"]) &&
                (request.Query["from"] == null || Time(s["ExerciseDate"]) >= Time(request.Query["from"])) &&
                (request.Query["to"] == null || Time(s["ExerciseDate"]) < Time(request.Query["to"]).AddDays(1))).ToList();
            return Response.Json(new JsonObject
            {
                ["TotalSets"] = sets.Count,
                ["TotalLoad"] = sets.Sum(s => (double?)s["MaxLoad"] ?? 0)
            }.ToJsonString());
        }

        private Response DownloadSets(Request request, CloudUser user)
        {
            var after = Time(request.Query["after"]);
            var afterCloudId = request.Query["afterCloudId"] ?? "";
            var page = user.Sets
                .Select(s => (Set: s, Updated: Time(s["LastCloudUpdate"]), CloudId: (string)s["CloudId"]))
                .Where(s => s.Updated > after || (s.Updated == after && string.CompareOrdinal(s.CloudId, afterCloudId) > 0))
                .OrderBy(s => s.Updated).ThenBy(s => s.CloudId, StringComparer.Ordinal)
                .Take(SetsPerPage)
                .Select(s => s.Set.DeepClone())
                .ToArray();
            return Response.Json(new JsonArray(page).ToJsonString());
        }

        private Response UploadSets(Request request, CloudUser user)
        {
            var machine = MachineOf(request);
            var uploaded = JsonNode.Parse(request.Body).AsArray();
            SetUploads.Add(uploaded.Count);
            var stored = uploaded
                .Select(set => (JsonNode)StoreSet(user, set.AsObject()).DeepClone())
                .ToArray();
            NotifyMachinesOfUser(user, machine?.Uuid, "SetsUpdatedForUser", new JsonObject { ["UserId"] = user.Uuid, ["Timestamp"] = Stamp(Now()) });
            return Response.Json(new JsonArray(stored).ToJsonString());
        }

        private JsonObject StoreSet(CloudUser user, JsonObject set)
        {
            var stored = (JsonObject)set.DeepClone();
            stored["CloudUserId"] = user.Uuid;
            stored["LastCloudUpdate"] = Stamp(CloudTime(Time(set["LastLocalUpdate"])));
            user.Sets.RemoveAll(s => (string)s["CloudId"] == (string)stored["CloudId"]);
            user.Sets.Add(stored);
            return stored;
        }

        private Response GetRanges(Request request, CloudUser user)
        {
            var filter = request.Query["lastOnlineUpdate"] ?? "";
            var since = Time(filter.Contains("|") ? filter.Substring(filter.IndexOf('|') + 1) : filter);
            var items = user.Ranges.Where(r => Time(r["lastOnlineUpdate"]) >= since).Select(r => r.DeepClone()).ToArray();
            return Response.Json(new JsonObject
            {
                ["count"] = items.Length,
                ["total"] = items.Length,
                ["_links"] = new JsonObject(),
                ["items"] = new JsonArray(items)
            }.ToJsonString());
        }

        private Response PutRange(Request request, CloudUser user)
        {
            var body = JsonNode.Parse(request.Body).AsObject();
            var range = (JsonObject)body.DeepClone();
            range["user"] = user.Uuid;
            range["uuid"] = request["range"];
            range["lastOnlineUpdate"] = Stamp(CloudTime(Time(body["lastLocalUpdate"])));
            user.Ranges.RemoveAll(r => (string)r["uuid"] == request["range"]);
            user.Ranges.Add(range);
            NotifyMachinesOfUser(user, MachineOf(request)?.Uuid, "UserRangeOfMotion2Updated",
                new JsonObject { ["uuid"] = user.Uuid, ["timestamp"] = range["lastOnlineUpdate"]?.DeepClone() });
            return Response.Json(new JsonObject { ["item"] = range.DeepClone() }.ToJsonString());
        }

        private Response PutEstopEvent(Request request, Machine machine)
        {
            var estopEvent = JsonNode.Parse(request.Body).AsObject();
            estopEvent["CloudId"] = request["event"];
            estopEvent["MachineGuid"] = machine.Uuid;
            estopEvent["DateSynced"] = Stamp(CloudTime(DateTime.MinValue));
            EstopEvents.RemoveAll(e => (string)e["CloudId"] == request["event"]);
            EstopEvents.Add(estopEvent);
            return Response.Json(new JsonObject { ["item"] = estopEvent.DeepClone() }.ToJsonString());
        }

        private Response SyncPastData(Request request, Machine machine)
        {
            foreach (var pastDataUser in JsonNode.Parse(request.Body).AsArray().Where(u => u != null))
            {
                var upload = (JsonObject)pastDataUser.DeepClone();
                upload["MachineGuid"] = machine.Uuid;
                PastDataUploads.Add(upload);
            }

            return Response.Json(Response.Quote("OK"));
        }

        private Response AsMachine(Request request, Func<Machine, Response> handler)
        {
            var subject = Subject(request);
            if (subject == null)
            {
                return Unauthorized();
            }

            var machine = Machines.FirstOrDefault(m => "machine:" + m.Uuid == subject);
            return machine == null || machine.Uuid != request["machine"] ? Forbidden() : handler(machine);
        }

        private Response AtLocation(Request request, Func<Machine, Response> handler)
        {
            var subject = Subject(request);
            if (subject == null)
            {
                return Unauthorized();
            }

            var machine = Machines.FirstOrDefault(m => "machine:" + m.Uuid == subject);
            return machine == null || machine.LocationId != LocationIdOf(request) ? Forbidden() : handler(machine);
        }

        private Response AsUser(Request request, Func<CloudUser, Response> handler)
        {
            var subject = Subject(request);
            if (subject == null)
            {
                return Unauthorized();
            }

            var user = Users.FirstOrDefault(u => u.Uuid == request["user"]);
            return user == null || subject != "user:" + user.Uuid ? Forbidden() : handler(user);
        }

        private Response AsUser(Request request, Func<Request, CloudUser, Response> handler) =>
            AsUser(request, user => handler(request, user));

        private string Subject(Request request)
        {
            var token = request.BearerToken();
            return token != null && _accessTokens.TryGetValue(token, out var granted) && granted.Expires > DateTime.UtcNow
                ? granted.Subject
                : null;
        }

        private Machine MachineOf(Request request) => Machines.FirstOrDefault(m => m.Uuid == request["machine"]);

        private void NotifyMachinesOfUser(CloudUser user, string exceptMachine, string type, JsonObject value)
        {
            foreach (var locationId in user.Locations)
            {
                NotifyLocation(locationId, exceptMachine, type, value);
            }
        }

        private void NotifyLocation(int locationId, string exceptMachine, string type, JsonObject value)
        {
            foreach (var machine in Machines.Where(m => m.LocationId == locationId && m.Uuid != exceptMachine))
            {
                _queues.Send(machine.Uuid, type, value.ToJsonString());
            }
        }

        private CloudUser FindUser(string uuid) =>
            Users.FirstOrDefault(u => u.Uuid == uuid) ?? throw new ArgumentException("No cloud user " + uuid);

        private static int LocationIdOf(Request request) => int.Parse(request["location"], CultureInfo.InvariantCulture);

        private static HashSet<string> IdList(string body) =>
            new HashSet<string>(string.IsNullOrWhiteSpace(body)
                ? new string[0]
                : JsonNode.Parse(body).AsArray().Select(id => (string)id));

        private static Response TokenError(string error) =>
            Response.Json(400, new JsonObject { ["error"] = error }.ToJsonString());

        private static Response Unauthorized() => Response.Json(401, "{\"error\":{\"code\":401,\"message\":\"Invalid or expired access token\"}}");

        private static Response Forbidden() => Response.Json(403, "{\"error\":{\"code\":403,\"message\":\"Not allowed for this token\"}}");

        private static Response NotFound() => Response.Json(404, "{\"error\":{\"code\":404,\"message\":\"Not found\"}}");

        private static string WithQuery(string uri, params (string Name, string Value)[] parameters)
        {
            var query = string.Join("&", parameters.Where(p => p.Value != null)
                .Select(p => p.Name + "=" + HttpUtility.UrlEncode(p.Value)));
            return uri + (uri.Contains("?") ? "&" : "?") + query;
        }

        private static string Secret() => Guid.NewGuid().ToString("N");

        private static DateTime Now() => CloudTime(DateTime.MinValue);

        /// <summary>The cloud's update time: now, but never before the local update it records, in whole seconds.</summary>
        private static DateTime CloudTime(DateTime notBefore)
        {
            var time = DateTime.UtcNow > notBefore ? DateTime.UtcNow : notBefore;
            var whole = new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
            return whole < time ? whole.AddSeconds(1) : whole;
        }

        private static string Stamp(DateTime time) => time.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        private static DateTime Time(JsonNode node) => Time(node?.ToString());

        private static DateTime Time(string text)
        {
            return string.IsNullOrEmpty(text)
                ? DateTime.MinValue
                : DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }
    }
}
