/*
 * Request body naming the patient by treatment certificate and identity document, with JSON keys
 * fixed by JsonProperty attributes.
 */
namespace DordaVik.Entity.BaseLine.Request
{
    class ReqBase1101
    {

        [Newtonsoft.Json.JsonProperty("mdtrt_cert_type")]
        public string MdtrtcertType { get; set; }

        [Newtonsoft.Json.JsonProperty("mdtrt_cert_no")]
        public string MdtrtcertNo { get; set; }

        [Newtonsoft.Json.JsonProperty("card_sn")]
        public string CardSN { get; set; }
        /// <summary>
        /// Begntime has no JsonProperty, so Newtonsoft.Json writes it under the key "Begntime".
        /// </summary>
        public string Begntime { get; set; }
        [Newtonsoft.Json.JsonProperty("psn_cert_type")]
        public string CertType { get; set; }

        [Newtonsoft.Json.JsonProperty("certno")]
        public string CertNo { get; set; }

        [Newtonsoft.Json.JsonProperty("psn_name")]
        public string Name { get; set; }
    }
}
