/*
 * Turns loosely typed Netatmo JSON tokens into plain values; text, flag and time map absent or
 * unrecognised input to an empty string, null or DateTime.MinValue, while number and obj defer to
 * the shared SOLNOTECJson helpers.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Json helpers for the Netatmo payloads.
    /// </summary>
    public static class NetatmoJson
    {
        public static string text(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return string.Empty;
            if (token.Type == JTokenType.String) return (string)token;
            // Non-string tokens are written as compact JSON with the surrounding quotes trimmed,
            // so the number 12 yields "12" and true yields "true".
            return token.ToString(Formatting.None).Trim('"');
        }

        public static double? number(JToken token)
        {
            return SOLNOTECJson.number(token, false);
        }

        public static bool? flag(JToken token)
        {
            if (token == null) return null;
            if (token.Type == JTokenType.Boolean) return (bool)token;
            // Strings are compared case-insensitively, so "True" parses as true; anything else,
            // including a JSON null, gives null.
            string s = text(token).ToLowerInvariant();
            if (s == "true") return true;
            if (s == "false") return false;
            return null;
        }

        public static JObject obj(JToken token)
        {
            return SOLNOTECJson.obj(token);
        }

        public static DateTime time(JToken token)
        {
            double? seconds = number(token);
            // The value is read as seconds since the Unix epoch; a missing, zero or negative value
            // yields DateTime.MinValue, and a valid one is returned in local time.
            if (!seconds.HasValue || seconds.Value <= 0) return DateTime.MinValue;
            DateTime utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            utc = utc.AddSeconds(seconds.Value);
            return utc.ToLocalTime();
        }
    }
}
