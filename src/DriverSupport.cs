using Newtonsoft.Json;

namespace NVCleanstall
{
    //
    // A device supported by a driver version.
    //
    public class DriverSupport
    {
        /// <summary>
        /// Field names match the JSON keys exactly.
        /// </summary>
        [JsonProperty("id")]
        public string id;

        [JsonProperty("name")]
        public string name;
    }
}
