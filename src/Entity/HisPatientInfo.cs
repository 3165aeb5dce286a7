/*
 * Maps HIS patient JSON keys onto the seven PatientInfo fields by redeclaring each with a
 * JsonProperty; the redeclared properties hide the base ones, so values set here are not seen
 * through a PatientInfo reference.
 */
using Newtonsoft.Json;

namespace DordaVik.Entity
{
    class HisPatientInfo:PatientInfo
    {
        [JsonProperty("patName")]
        public string Name { get; set; }

        [JsonProperty("patBirthdate")]
        public string Birthday { get; set; }

        [JsonProperty("patSex")]
        public string Gender { get; set; }

        [JsonProperty("Age")]
        public string Age { get; set; }

        [JsonProperty("naty")]
        public string Nationality { get; set; }

        [JsonProperty("credNo")]
        public string IDNo { get; set; }

        [JsonProperty("credCode")]
        public string IDType { get; set; }
    }
}
