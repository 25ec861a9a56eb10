/*
 * Models one heating room of a home as a single-set-point thermostat. The static heatingRooms
 * picks the rooms of a home that are linked to a heating module. apply then copies each room's
 * name, home, module-derived capabilities, readings, set point and mode. Commands from the base
 * class become a room-level setroomthermpoint or a home-level setthermmode request through the
 * owner. When a request succeeds, the expected state is shown at once, and a 60-second hold stops
 * apply from overwriting the set point and mode with older cloud data. stateLock keeps apply and
 * these optimistic updates from interleaving.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// A Netatmo heating room: set point, setpoint mode, measured temperature and humidity.
    /// </summary>
    public partial class NetatmoRoom : CPLLCHVACDevice, INetatmoDevice
    {
        /// <summary> Follow the home's schedule </summary>
        public const string cSchedule = "Schedule";
        /// <summary> Hold a manual set point </summary>
        public const string cManual = "Manual";
        /// <summary> Boost to the highest set point </summary>
        public const string cBoost = "Boost";
        /// <summary> Away mode </summary>
        public const string cAway = "Away";
        /// <summary> Frost protection </summary>
        public const string cFrost = "Frost Guard";

        /// <summary> Lowest set point </summary>
        public const double cMin = 7.0;
        /// <summary> Highest set point </summary>
        public const double cMax = 30.0;

        /// <summary>
        /// Module types that make a room count as heated in heatingRooms.
        /// </summary>
        private static readonly string[] heatingTypes = new string[] {
            "NAPLUG", "NATherm1", "NRV", "NBS" };

        private SOLNOTECNetatmo netatmo;
        private string homeIdValue;
        private string roomIdValue;
        /// <summary>
        /// Set in apply from the module types; when false, off is sent as a manual hold at cMin.
        /// </summary>
        private bool offCapable;

        /// <summary>
        /// Guards holdUntil, setpointMode and the displayed set point between apply and the command
        /// paths.
        /// </summary>
        private readonly object stateLock = new object();
        /// <summary>
        /// UTC instant until which apply keeps updating readings but leaves the set point and mode
        /// alone; MinValue means there is no hold.
        /// </summary>
        private DateTime holdUntil = DateTime.MinValue;
        private string homeName = string.Empty;
        private string modeValue = string.Empty;

        public NetatmoRoom(string id, string home, string room)
        {
            ID = id;
            SerialNumber = id;
            homeId = home;
            roomId = room;
            Name = room;
            Manufacturer = "Netatmo";
            Model = "NATherm1";
            isCentigrade = true;
            hasThermostat = true;
            hasSync = true;
            useSingleSetPoint = true;
            // Becomes true in apply once a payload carries a measured temperature.
            hasCurrentTemp = false;

            currentMode = "OFF";
            // modes maps the two display modes to cloud mode strings, and smartModes does the same
            // for the five setpoint modes.
            modes.Add("OFF", "off");
            modes.Add("Heat", "home");

            smartModes.Add(cSchedule, "home");
            smartModes.Add(cManual, "manual");
            smartModes.Add(cBoost, "max");
            smartModes.Add(cAway, "away");
            smartModes.Add(cFrost, "hg");

            // Both ranges share the 7 to 30 degree limits in half-degree steps, matching
            // clampSetPoint.
            foreach (SOLNOTECRange r in new SOLNOTECRange[] { heat, auto })
            {
                r.min = cMin;
                r.max = cMax;
                r.step = 0.5;
            }
        }


        /// <summary>Interface accessor for INetatmoDevice</summary>
        public SOLNOTECBaseDevice asBase { get { return this; } }
        /// <summary>The owning cloud object</summary>
        public SOLNOTECNetatmo owner { get { return netatmo; } set { netatmo = value; } }
        /// <summary>Netatmo home ID owning this room</summary>
        public string homeId { get { return homeIdValue; } private set { homeIdValue = value; } }
        /// <summary>Netatmo room ID</summary>
        public string roomId { get { return roomIdValue; } private set { roomIdValue = value; } }
        /// <summary>Home name, as the user sees it - shown as this device's Address</summary>
        public string Home { get { return homeName; } private set { homeName = value; } }
        /// <summary>True when the room's modules can switch the heating off</summary>
        public bool hasOff { get { return offCapable; } private set { offCapable = value; } }
        /// <summary>Current setpoint mode as reported by the cloud</summary>
        public string setpointMode { get { return modeValue; } private set { modeValue = value; } }

        /// <summary>Full display string for logging and snapshots</summary>
        public override string ToString()
        {
            return string.Format("{0} home:{1} room:{2} mode:{3}/{4} heat:{5} current:{6} humidity:{7} online:{8}",
                base.ToString(), homeId, roomId, acMode, currentSmart, auto.value, currentTemp, humidity, isAvailable);
        }

        /// <summary>
        /// The rooms of one home which hold a heating module.
        /// </summary>
        public static List<JObject> heatingRooms(JObject home)
        {
            // A null home or a missing rooms or modules array yields an empty list rather than an
            // exception.
            List<JObject> rooms = (home?["rooms"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            List<JObject> modules = (home?["modules"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            // A room is kept when any module linked to it has a type listed in heatingTypes.
            return rooms.Where(r => moduleTypes(r, modules).Any(t => heatingTypes.Contains(t))).ToList();
        }

        private static List<string> moduleTypes(JObject room, List<JObject> modules)
        {
            // A module counts for the room if the room's module_ids lists its id or if its own
            // room_id names the room, so a link in either direction is enough; each module adds
            // its type once.
            List<string> ids = (room["module_ids"] as JArray)?.Select(NetatmoJson.text).ToList() ?? new List<string>();
            string room_id = NetatmoJson.text(room["id"]);
            return modules.Where(m => ids.Contains(NetatmoJson.text(m["id"]))
                || NetatmoJson.text(m["room_id"]) == room_id)
                .Select(m => NetatmoJson.text(m["type"])).ToList();
        }

        /// <summary>
        /// Hydrate from the homesdata room plus the /homestatus state for the same room.
        /// Honours the post-write hold so a poll landing just after a command does not
        /// yank the display back to the stale achieved setpoint.
        /// </summary>
        public void apply(JObject home, JObject room, JObject state, List<JObject> modules = null)
        {
            onConsole?.Invoke("NetatmoRoom " + Name + " apply");
            lock (stateLock)
            {
                // An empty room name keeps the current Name, while Home is always overwritten and
                // copied into Address.
                string n = NetatmoJson.text(room["name"]);
                if (n != string.Empty) Name = n;
                Home = NetatmoJson.text(home["name"]);
                Address = Home;

                // Module types are recomputed on every call, so hasOff and Model follow changes in
                // the home's module list.
                List<string> types = moduleTypes(room, (home["modules"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>());
                hasOff = types.Any(t => t == "NAPLUG" || t == "NATherm1");
                // The order of checks is NATherm1, then NRV, then NBS; a room matching none of
                // these is labelled Radiator.
                Model = types.Contains("NATherm1") ? "NATherm1" : types.Contains("NRV") ? "NRV" : types.Contains("NBS") ? "NBS" : "Radiator";

                bool? reachable = NetatmoJson.flag(state["reachable"]);
                isAvailable = !reachable.HasValue || reachable.Value;

                // Measured temperature and humidity are applied before the hold check, so readings
                // keep updating while a recent command's state is held.
                double? t = NetatmoJson.number(state["therm_measured_temperature"]);
                if (t.HasValue) { hasCurrentTemp = true; currentTemp = t.Value; }
                double? h = NetatmoJson.number(state["humidity"]);
                if (h.HasValue) { hasHumidity = true; humidity = h.Value; }

                if (DateTime.UtcNow < holdUntil) { onConsole?.Invoke("NetatmoRoom " + Name + " SKIP within post-write hold"); return; }

                double? s = NetatmoJson.number(state["therm_setpoint_temperature"]);
                this.showState(NetatmoJson.text(state["therm_setpoint_mode"]), s);
            }
        }

        private void showState(string mode, double? setpoint)
        {
            onConsole?.Invoke(string.Format("NetatmoRoom seed {0} mode:{1} sp:{2}", Name, mode, setpoint));
            // The heat and auto ranges carry the same single set point; a null setpoint keeps the
            // current value, and an empty mode keeps the last setpointMode.
            if (setpoint.HasValue) { heat.value = setpoint.Value; auto.value = setpoint.Value; }
            if (mode != string.Empty) setpointMode = mode;

            // A room without an off-capable module shows OFF when held in manual at or below cMin,
            // which is how turnOff sends off; manual at 7.0 shows OFF and manual at 7.5 shows
            // Heat.
            bool off = setpointMode == "off" || (!hasOff && setpointMode == "manual" && auto.value <= cMin);
            acMode = off ? "OFF" : "Heat";
            currentMode = acMode;
            isOn = !off;

            // Schedule covers both "schedule" and "home", "off" clears the smart mode, and an
            // unknown mode leaves currentSmart unchanged.
            switch (setpointMode)
            {
                case "schedule":
                case "home": currentSmart = cSchedule; break;
                case "manual": currentSmart = cManual; break;
                case "max": currentSmart = cBoost; break;
                case "away": currentSmart = cAway; break;
                case "hg": currentSmart = cFrost; break;
                case "off": currentSmart = string.Empty; break;
            }
        }

        private void runCommand(Action body)
        {
            onConsole?.Invoke("NetatmoRoom " + Name + " POST homesdata + thermstate");
            // The body is queued with this room through the owner's queueRequest; with no owner,
            // nothing is sent.
            owner?.queueRequest(this, body);
        }

        private void sendRoomMode(string mode, double? setpoint)
        {
            onConsole?.Invoke(string.Format("NetatmoRoom command {0} mode:{1} sp:{2}", Name, mode, setpoint));
            // Parameters form a flat list of alternating keys and values.
            List<string> p = new List<string> { "home_id", homeId, "room_id", roomId, "mode", mode };
            if (setpoint.HasValue)
                p.AddRange(new string[] { "temp", setpoint.Value.ToString("0.0", CultureInfo.InvariantCulture) });
            // When there is no owner or the request reports failure, the displayed state stays as
            // it was.
            if (owner == null || !owner.sendCommand("setroomthermpoint", p.ToArray())) return;
            lock (stateLock)
            {
                // On success, the expected state is shown and then held; boost sends no set point,
                // so cMax is displayed for it.
                holdUntil = DateTime.UtcNow.AddSeconds(SOLNOTECNetatmo.cHoldSeconds);
                this.showState(mode, mode == "max" ? cMax : setpoint);
            }
        }

        private void sendHomeMode(string mode)
        {
            onConsole?.Invoke("NetatmoRoom " + Name + " command " + mode);
            if (owner == null || !owner.sendCommand("setthermmode", new string[] { "home_id", homeId, "mode", mode })) return;
            lock (stateLock)
            {
                holdUntil = DateTime.UtcNow.AddSeconds(SOLNOTECNetatmo.cHoldSeconds);
                // "schedule" is stored as "home", so turnOn and followSchedule see the same value
                // as after a room-level schedule; a null set point keeps the displayed
                // temperature.
                this.showState(mode == "schedule" ? "home" : mode, null);
            }
        }

        private static double clampSetPoint(double p)
        {
            // Clamps to cMin..cMax and rounds to the nearest half degree, with halves going away
            // from zero: 21.3 gives 21.5, 21.25 gives 21.5 and 35 gives 30.
            return Math.Round(Math.Max(cMin, Math.Min(cMax, p)) * 2, MidpointRounding.AwayFromZero) / 2;
        }

        public override void sendModeCommand(string mode)
        {
            onConsole?.Invoke("NetatmoRoom " + Name + " sendModeCommand " + mode);
            // Only "OFF" and "Heat" are acted on; any other mode string is ignored.
            if (mode == "OFF") this.runCommand(delegate() { turnOff(); });
            else if (mode == "Heat") this.runCommand(delegate() { turnOn(); });
        }

        public override void sendSmartCommand(string command)
        {
            onConsole?.Invoke("NetatmoRoom " + Name + " sendSmartCommand " + command);
            // Each recognised smart mode name runs its command body through runCommand; unknown
            // names are ignored.
            if (command == cSchedule) this.runCommand(delegate() { followSchedule(); });
            else if (command == cManual) this.runCommand(delegate() { holdManual(); });
            else if (command == cBoost) this.runCommand(delegate() { startBoost(); });
            else if (command == cAway) this.runCommand(delegate() { goAway(); });
            else if (command == cFrost) this.runCommand(delegate() { frostGuard(); });
        }

        public override void setHeatTemp(double temp)
        {
            onConsole?.Invoke(string.Format("NetatmoRoom {0} setHeatTemp {1}", Name, temp));
            this.runCommand(delegate() { heatTempCommand(temp); });
        }

        public override void setAutoTemp(double temp)
        {
            onConsole?.Invoke(string.Format("NetatmoRoom {0} setAutoTemp {1}", Name, temp));
            this.runCommand(delegate() { autoTempCommand(temp); });
        }

        public override void sync()
        {
            onConsole?.Invoke("NetatmoRoom " + Name + " sync");
            owner?.Refresh();
        }

        #region command bodies

        /// <summary>
        /// Without an off-capable module, off becomes a manual hold at cMin, which showState reads
        /// back as OFF.
        /// </summary>
        private void turnOff() { if (hasOff) sendRoomMode("off", null); else sendRoomMode("manual", cMin); }
        /// <summary>
        /// While the home is in away or frost-guard mode, the whole home is set back to its
        /// schedule; otherwise only this room returns to home mode.
        /// </summary>
        private void turnOn() { if (setpointMode == "away" || setpointMode == "hg") sendHomeMode("schedule"); else sendRoomMode("home", null); }
        private void followSchedule() { if (setpointMode == "away" || setpointMode == "hg") sendHomeMode("schedule"); else sendRoomMode("home", null); }
        /// <summary>
        /// The current set point, clamped and rounded, becomes the manual hold.
        /// </summary>
        private void holdManual() { sendRoomMode("manual", clampSetPoint(auto.value)); }
        private void startBoost() { sendRoomMode("max", null); }
        /// <summary>
        /// Away and frost guard are sent as home-wide modes for this room's home.
        /// </summary>
        private void goAway() { sendHomeMode("away"); }
        private void frostGuard() { sendHomeMode("hg"); }

        #endregion
    }
}
