/*
 * Shared helpers that read loosely typed JSON tokens: a number or null, an object or null.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Json helpers shared by the drivers.
    /// </summary>
    public static class SOLNOTECJson
    {
        /// <summary>
        /// The token as a number; unless strict, a numeric string counts too. Null otherwise.
        /// </summary>
        public static double? number(JToken token, bool strict)
        {
            if (token == null) return null;
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float) return (double)token;
            if (!strict && token.Type == JTokenType.String
                && double.TryParse((string)token, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                return d;
            return null;
        }

        /// <summary>
        /// The token as an object, or null.
        /// </summary>
        public static JObject obj(JToken token)
        {
            return token as JObject;
        }
    }
}
