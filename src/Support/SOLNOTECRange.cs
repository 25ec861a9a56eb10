/*
 * A bounded value with a step, such as a thermostat set point and its limits.
 */
namespace SOLNOTEC.Support
{
    /// <summary>
    /// Range with a current value.
    /// </summary>
    public class SOLNOTECRange
    {
        /// <summary>Lowest value</summary>
        public double min;
        /// <summary>Highest value</summary>
        public double max;
        /// <summary>Step between values</summary>
        public double step;
        /// <summary>Current value</summary>
        public double value;
    }
}
