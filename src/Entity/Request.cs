/*
 * Message envelope whose arrays serialize under the keys "params", "pagination" and "session".
 */
using Newtonsoft.Json;

namespace DordaVik.Entity
{
    public class Request
    {
        /// <summary>
        /// businessType is a public field, which Newtonsoft.Json still serializes by default.
        /// </summary>
        public string businessType;
        public string code { get; set; }

        public string hospID { get; set; }

        public string interfaceDr { get; set; }

        [JsonProperty("params")]

        public object[] data { get; set; }

        [JsonProperty("pagination")]
        public object[] pages { get; set; }

        [JsonProperty("session")]

        public object[] session { get; set; }

    }
}
