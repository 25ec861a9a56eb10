/*
 * The command bodies of a room that take a set point, and the home's mode handed to each room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    public partial class NetatmoRoom
    {
        /// <summary>
        /// Hold the clamped heat set point as a manual set point.
        /// </summary>
        private void heatTempCommand(double temp) { sendRoomMode("manual", clampSetPoint(temp)); }
        /// <summary>
        /// Hold the clamped auto set point as a manual set point.
        /// </summary>
        private void autoTempCommand(double temp) { sendRoomMode("manual", clampSetPoint(temp)); }

        /// <summary>
        /// Take the home's therm_mode entries from homestatus: while the home is away or in frost
        /// guard, a room that follows the schedule shows that mode.
        /// </summary>
        public void adoptScheme(List<JObject> scheme)
        {
            string mode = NetatmoJson.text(scheme?.LastOrDefault()?["mode"]);
            onConsole?.Invoke("NetatmoRoom " + Name + " adoptScheme " + mode);
            lock (stateLock)
            {
                if (DateTime.UtcNow < holdUntil) return;
                if ((mode == "away" || mode == "hg") && (setpointMode == "home" || setpointMode == "schedule"))
                    this.showState(mode, null);
            }
        }
    }
}
