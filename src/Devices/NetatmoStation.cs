/*
 * A weather station from api/getstationsdata, shown as a read-only sensor. Its payload has the
 * shape of a Home Coach's, so apply is the Home Coach's.
 */
namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Netatmo weather station - observe only (temperature, humidity, pressure, CO2).
    /// </summary>
    public class NetatmoStation : NetatmoHomeCoach
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public NetatmoStation(string id) : base(id)
        {
            Name = "Weather Station";
            Model = "NAMain(Weather Station)";
        }
    }
}
