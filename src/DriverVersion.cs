/*
 * Maps one driver release record from JSON and answers ordering and support questions about it.
 * Sorting compares the parsed version numbers and falls back to the key. The support checks
 * compare strings exactly against the bit, os and supports fields.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace NVCleanstall
{
    ///<summary>
    ///Driver Versions.
    ///</summary>
    public class DriverVersion : IComparable<DriverVersion>
    {
        [JsonProperty("key")]
        public string key;

        [JsonProperty("version")]
        public string version;

        [JsonProperty("os")]
        public List<string> os;

        [JsonProperty("bit")]
        public string bit;

        [JsonProperty("type")]
        public string type;

        [JsonProperty("dch")]
        public bool dch;

        [JsonProperty("supports")]
        public List<DriverSupport> supports;

        #region Operators
        /// <summary>
        /// Sorts newer versions first; the numbers of the versions are compared, so "100.0" sorts
        /// before "99.0". Equal versions fall back to ascending key.
        /// </summary>
        public int CompareTo(DriverVersion b)
        {
            // By default, this function compares two drivers and finds which one is the latest.

            int newer = new System.Version(b.version).CompareTo(new System.Version(version));
            // System.Version throws for strings that are not numeric or that have fewer than two
            // parts, such as 456.
            if (newer != 0) {
                return newer;
            }
            // The key order is ordinal-insensitive culture comparison, the default for
            // string.CompareTo.
            return key.CompareTo(b.key);
        }
        #endregion

        #region Formatting
        public override string ToString()
        {
            return key;
        }
        #endregion

        #region Functions
        public bool SupportsBit(string _bit)
        {
            // An exact string comparison, with no normalisation.
            if (bit != _bit) {
                return false;
            }
            return true;
        }

        public bool SupportsOs(string _os)
        {
            foreach (var os_value in os)
            {
                if (os_value == _os)
                {
                    return true;
                }
            }
            return false;
        }

        public bool SupportsDevice(string _device)
        {
            // If no id matches, the result is the empty string. A matched entry whose name is
            // empty also counts as unsupported.
            return SupportedDeviceName(_device) != "";
        }

        public string SupportedDeviceName(string _device)
        {
            foreach (var value in supports)
            {
                if (value.id == _device)
                {
                    return value.name;
                }
            }
            return "";
        }
        #endregion
    }
}
