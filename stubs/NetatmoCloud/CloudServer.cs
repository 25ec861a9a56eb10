/*
 * CloudServer: a small working replacement of the Netatmo cloud (HTTP API) for local runs and tests.
 * It is NOT the real service. It serves oauth2/token and a few api/* endpoints on 127.0.0.1,
 * computing every answer from a home file (JSON) plus the writes it has taken since start.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NetatmoCloud
{
    /// <summary>Local stand-in for the Netatmo cloud, built on HttpListener; state lives in memory.</summary>
    public class CloudServer : IDisposable
    {
        private readonly object _lock = new object();
        private readonly JObject _state;
        private readonly Dictionary<string, DateTime> _accessTokens = new Dictionary<string, DateTime>();
        private string _refreshToken;
        private HttpListener _listener;
        private Thread _thread;
        private int _requests;
        private bool _disposed;

        // api path -> required scope
        private static readonly Dictionary<string, string> Scopes = new Dictionary<string, string>
        {
            ["api/homesdata"] = "read_thermostat",
            ["api/homestatus"] = "read_thermostat",
            ["api/gethomecoachsdata"] = "read_homecoach",
            ["api/getstationsdata"] = "read_station",
            ["api/setroomthermpoint"] = "write_thermostat",
            ["api/setthermmode"] = "write_thermostat",
        };

        /// <summary>Creates a server from a parsed home file; the server works on its own deep copy.</summary>
        public CloudServer(JObject home)
        {
            if (home == null) throw new ArgumentNullException(nameof(home));
            _state = (JObject)home.DeepClone();
            _refreshToken = (string)_state["refresh_token"];
        }

        /// <summary>Reads and parses the home file at <paramref name="path"/> and creates a server from it.</summary>
        public static CloudServer Load(string path) => new CloudServer(JObject.Parse(File.ReadAllText(path)));

        /// <summary>Port the server listens on (0 before Start).</summary>
        public int Port { get; private set; }

        /// <summary>Base URL, e.g. http://127.0.0.1:8099/.</summary>
        public string Url => "http://127.0.0.1:" + Port + "/";

        /// <summary>Number of api/* requests received so far, refused ones included (oauth2/token not counted).</summary>
        public int Requests { get { lock (_lock) return _requests; } }

        /// <summary>Starts listening on http://127.0.0.1:{port}/ (0 = pick a free loopback port); returns the port.</summary>
        public int Start(int port)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(CloudServer));
            if (_listener != null) throw new InvalidOperationException("already started");
            for (int attempt = 0; ; attempt++)
            {
                int p = port != 0 ? port : FreePort();
                var listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + p + "/");
                try { listener.Start(); }
                catch (HttpListenerException) when (port == 0 && attempt < 5) { listener.Close(); continue; }
                _listener = listener;
                Port = p;
                break;
            }
            _thread = new Thread(Loop) { IsBackground = true, Name = "NetatmoCloud" };
            _thread.Start();
            return Port;
        }

        /// <summary>The "body" of api/homestatus for <paramref name="homeId"/> from current state; null if unknown.</summary>
        public JObject HomeStatus(string homeId)
        {
            lock (_lock)
            {
                JObject home = FindHome(homeId);
                if (home == null) return null;
                var rooms = new JArray();
                foreach (JObject r in Rooms(home).Where(r => RoomModules(home, r).Count > 0))
                    rooms.Add(new JObject
                    {
                        ["id"] = r["id"], ["reachable"] = r["reachable"] ?? true,
                        ["therm_measured_temperature"] = r["therm_measured_temperature"], ["humidity"] = r["humidity"],
                        ["therm_setpoint_mode"] = r["therm_setpoint_mode"], ["therm_setpoint_temperature"] = r["therm_setpoint_temperature"],
                    });
                // Every module is reported reachable here, whatever the home file holds; the real
                // homestatus reports each module's own reachability.
                var modules = new JArray(Modules(home).Select(m => new JObject { ["id"] = m["id"], ["type"] = m["type"], ["reachable"] = true }));
                var mode = new JArray(new JObject { ["mode"] = (string)home["therm_mode"] ?? "schedule" });
                return new JObject { ["home"] = new JObject { ["id"] = home["id"], ["rooms"] = rooms, ["modules"] = modules, ["therm_mode"] = mode } };
            }
        }

        /// <summary>Stops listening (idempotent); afterwards connections are refused.</summary>
        public void Dispose()
        {
            HttpListener l;
            lock (_lock) { if (_disposed) return; _disposed = true; l = _listener; }
            if (l == null) return;
            try { l.Stop(); l.Close(); } catch (ObjectDisposedException) { }
            if (_thread != null && _thread != Thread.CurrentThread) _thread.Join(2000);
        }

        private static int FreePort()
        {
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int p = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            return p;
        }

        private void Loop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; } // listener stopped
                try { Handle(ctx); }
                catch (Exception ex) { TryWrite(ctx.Response, 500, Error("Internal error", ex.Message)); }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string path = req.Url.AbsolutePath.Trim('/').ToLowerInvariant();
            NameValueCollection p = HttpUtility.ParseQueryString(req.Url.Query);
            if (req.HasEntityBody)
                using (var sr = new StreamReader(req.InputStream, req.ContentEncoding ?? Encoding.UTF8))
                    p.Add(HttpUtility.ParseQueryString(sr.ReadToEnd()));
            int code; JObject body;
            lock (_lock)
            {
                if (path == "oauth2/token") (code, body) = Token(p);
                else if (path.StartsWith("api/")) (code, body) = Api(path, req.Headers["Authorization"], p);
                else (code, body) = (404, Error("Not found", "Unknown endpoint " + path));
            }
            TryWrite(ctx.Response, code, body);
        }

        private (int, JObject) Token(NameValueCollection p)
        {
            if (p["client_id"] != (string)_state["client_id"] || p["client_secret"] != (string)_state["client_secret"])
                return (401, new JObject { ["error"] = "invalid_client" }); // failed client authentication
            if (string.IsNullOrEmpty(p["refresh_token"]))
                return (400, new JObject { ["error"] = "invalid_request" }); // a required parameter is missing
            if (p["grant_type"] != "refresh_token" || _refreshToken == null || p["refresh_token"] != _refreshToken)
                return (400, new JObject { ["error"] = "invalid_grant" });
            int life = (int?)_state["token_lifetime"] ?? 10800;
            string access = NewToken();
            _accessTokens[access] = DateTime.UtcNow.AddSeconds(life);
            _refreshToken = NewToken(); // the presented one is now dead
            return (200, new JObject
            {
                ["access_token"] = access, ["refresh_token"] = _refreshToken,
                ["expires_in"] = life, ["expire_in"] = life,
                ["scope"] = _state["scopes"]?.DeepClone() ?? new JArray(),
            });
        }

        private (int, JObject) Api(string path, string auth, NameValueCollection p)
        {
            _requests++;
            if (_requests > ((int?)_state["request_budget"] ?? int.MaxValue))
                return (429, Error("Too many requests", "Request budget exhausted"));
            string token = auth != null && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : null;
            if (token == null || !_accessTokens.TryGetValue(token, out DateTime expires))
                return (401, Error("Invalid access token", "Missing or unknown access token"));
            if (DateTime.UtcNow >= expires)
                return (403, Error("Access token expired", "The access token has expired"));
            if (!Scopes.TryGetValue(path, out string scope))
                return (404, Error("Not found", "Unknown endpoint " + path));
            if (!(_state["scopes"] as JArray ?? new JArray()).Any(s => (string)s == scope))
                return (403, Error("Invalid authorization specification", "Missing scope " + scope));
            switch (path)
            {
                case "api/homesdata": return (200, Ok(HomesData()));
                case "api/homestatus":
                    JObject status = HomeStatus(p["home_id"]);
                    return status == null ? (404, Error("Not found", "Unknown home_id")) : (200, Ok(status));
                case "api/gethomecoachsdata": return (200, Ok(new JObject { ["devices"] = _state["homecoaches"]?.DeepClone() ?? new JArray() }));
                case "api/getstationsdata": return (200, Ok(new JObject { ["devices"] = _state["stations"]?.DeepClone() ?? new JArray() }));
                case "api/setroomthermpoint": return SetRoomThermPoint(p);
                default: return SetThermMode(p);
            }
        }

        private JObject HomesData()
        {
            var homes = new JArray();
            foreach (JObject h in (_state["homes"] as JArray ?? new JArray()).OfType<JObject>())
                homes.Add(new JObject
                {
                    ["id"] = h["id"], ["name"] = h["name"],
                    ["rooms"] = new JArray(Rooms(h).Select(r => new JObject { ["id"] = r["id"], ["name"] = r["name"], ["module_ids"] = new JArray(RoomModules(h, r)) })),
                    ["modules"] = new JArray(Modules(h).Select(m =>
                    {
                        var o = new JObject { ["id"] = m["id"], ["type"] = m["type"], ["name"] = m["name"] };
                        if (m["room_id"] != null) o["room_id"] = m["room_id"];
                        return o;
                    })),
                });
            return new JObject { ["homes"] = homes };
        }

        private (int, JObject) SetRoomThermPoint(NameValueCollection p)
        {
            JObject home = FindHome(p["home_id"]);
            JObject room = home == null ? null : Rooms(home).FirstOrDefault(r => (string)r["id"] == p["room_id"]);
            string mode = p["mode"];
            double temp = 0;
            bool hasTemp = p["temp"] != null && double.TryParse(p["temp"], NumberStyles.Float, CultureInfo.InvariantCulture, out temp);
            if (room == null || !new[] { "home", "manual", "max", "off" }.Contains(mode) || (mode == "manual" && !hasTemp))
                return (400, Error("Invalid parameters", "Expected home_id, room_id, mode (home|manual|max|off) and temp for manual"));
            room["therm_setpoint_mode"] = mode;
            room["therm_setpoint_temperature"] = mode == "manual" ? new JValue(temp)
                : mode == "max" ? new JValue(30) : mode == "off" ? new JValue(7) : room["schedule_temp"]?.DeepClone();
            return (200, Ok(null));
        }

        private (int, JObject) SetThermMode(NameValueCollection p)
        {
            JObject home = FindHome(p["home_id"]);
            string mode = p["mode"];
            if (home == null || !new[] { "schedule", "away", "hg" }.Contains(mode))
                return (400, Error("Invalid parameters", "Expected home_id and mode (schedule|away|hg)"));
            home["therm_mode"] = mode;
            foreach (JObject r in Rooms(home))
            {
                r["therm_setpoint_mode"] = mode == "schedule" ? "home" : mode;
                JToken t = mode == "schedule" ? r["schedule_temp"] : mode == "away" ? home["away_temp"] : home["hg_temp"];
                r["therm_setpoint_temperature"] = t?.DeepClone();
            }
            return (200, Ok(null));
        }

        // --- helpers ---

        private JObject FindHome(string id) =>
            id == null ? null : (_state["homes"] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(h => (string)h["id"] == id);

        private static IEnumerable<JObject> Rooms(JObject home) => (home["rooms"] as JArray ?? new JArray()).OfType<JObject>();

        private static IEnumerable<JObject> Modules(JObject home) => (home["modules"] as JArray ?? new JArray()).OfType<JObject>();

        // Module ids of a room: its module_ids plus modules pointing at it by room_id.
        private static List<string> RoomModules(JObject home, JObject room)
        {
            var ids = (room["module_ids"] as JArray ?? new JArray()).Select(t => (string)t).ToList();
            ids.AddRange(Modules(home).Where(m => (string)m["room_id"] == (string)room["id"]).Select(m => (string)m["id"]));
            return ids.Where(i => i != null).Distinct().ToList();
        }

        private static JObject Ok(JObject body)
        {
            var o = new JObject();
            if (body != null) o["body"] = body;
            o["status"] = "ok";
            o["time_server"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return o;
        }

        /// <summary>
        /// The error code here is a short text; the real API gives a numeric code next to the
        /// message.
        /// </summary>
        private static JObject Error(string code, string message) =>
            new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } };

        private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        private static void TryWrite(HttpListenerResponse resp, int code, JObject body)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                resp.StatusCode = code;
                resp.ContentType = "application/json";
                resp.ContentLength64 = bytes.Length;
                resp.OutputStream.Write(bytes, 0, bytes.Length);
                resp.Close();
            }
            catch (Exception) { try { resp.Abort(); } catch (Exception) { } } // client went away
        }
    }
}
