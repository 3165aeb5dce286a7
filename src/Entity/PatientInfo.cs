/*
 * Seven string properties describing a patient; HisPatientInfo derives from it and hides each one
 * with a JSON-mapped version.
 */
namespace DordaVik.Entity
{
    class PatientInfo
    {
        public string Name { get; set; }
        public string Gender { get; set; }
        public string Nationality { get; set; }
        public string Age { get; set; }
        public string Birthday { get; set; }
        public string IDNo { get; set; }
        public string IDType { get; set; }
    }
}
