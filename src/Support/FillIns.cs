/*
 * Parameters that a run fills in without rebuilding: each key is read from the environment
 * variable of the same name, and the caller's default stands when it is not set.
 */
using System;
using System.Reflection;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Run-time parameters of a driver.
    /// </summary>
    public class FillIns
    {
        /// <summary>
        /// Parameters of the named driver in the given assembly; the environment serves them all.
        /// </summary>
        public FillIns(Assembly assembly, string name)
        {
        }

        /// <summary>
        /// The value set for key, or defaultValue.
        /// </summary>
        public string getParameter(string key, string defaultValue)
        {
            string value = Environment.GetEnvironmentVariable(key);
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
        }
    }
}
