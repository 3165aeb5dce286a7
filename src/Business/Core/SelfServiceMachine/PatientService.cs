/*
 * Reads a patient's card and builds the patient record for the self-service machine by running a
 * three-step process chain; constructing the service first sets the global business type.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Business.Core.SelfServiceMachine.Process.ReadCard;
using DordaVik.Helper;
using DordaVik.Variables;

namespace DordaVik.Business.Core.SelfServiceMachine
{
    class PatientService
    {
        public PatientService()
        {
            Global.businessType = "01301";
        }
        public string GetPatientInfo()
        {
            ProcessManager pm = new ProcessManager().Add(new ReadCardProcess())
                .Add(new FilterPatInfo())
                .Add(new SetGlobalVariablesAfaterShowPatInfo());
            return pm.Run(null);
        }
    }
}
