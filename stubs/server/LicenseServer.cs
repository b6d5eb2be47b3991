// Stands in for the licence server (GenerateLicense.ashx).  It holds no signing key, so it never issues a licence:
// every request is refused with the reason the real server gives for it.

using System.Text.Json.Nodes;

namespace Galroza.StandInServer
{
    public class LicenseServer
    {
        private readonly Cloud _cloud;

        public LicenseServer(Cloud cloud)
        {
            _cloud = cloud;
        }

        public int RequestsRefused { get; private set; }

        internal void AddRoutes(StandInServer server)
        {
            server.Route("GET", "/license/GenerateLicense.ashx", GenerateLicense);
        }

        private Response GenerateLicense(Request request)
        {
            string reason;
            lock (this)
            {
                var machine = _cloud.FindMachine(request.Query["MachineGuid"]);
                if (machine == null || string.IsNullOrEmpty(request.Query["MachineCode"]))
                {
                    reason = "invalid_machine_code";
                }
                else if (machine.LocationId.ToString() != request.Query["LocationId"])
                {
                    reason = "invalid_cloud_response";
                }
                else
                {
                    reason = "lease_not_valid";
                }

                RequestsRefused++;
            }

            return Response.Json(403, new JsonObject { ["code"] = reason }.ToJsonString());
        }
    }
}
