/*
 * Sets up outpatient charging. The constructor writes admission type 1, medical type "12" and
 * business type "01101" into Global. Charge records the operation type, then runs card reading,
 * patient info, registration, admission upload, fee upload, pre-settlement and settlement.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Business.Core.SelfServiceMachine.Process.OutPat;
using DordaVik.Business.Core.SelfServiceMachine.Process.ReadCard;
using DordaVik.Variables;

namespace DordaVik.Business.Core.SelfServiceMachine.ProcessScheduler
{
    internal class OPRegService
    {

        public OPRegService()
        {
            // These writes go to shared Global state when the object is built, replacing whatever
            // a previous service left there.
            Global.pat.admType = 1;
            Global.pat.medType = "12";
            Global.businessType = "01101";
        }
        public string Charge(string operationType,JObject joInput)
        {
            Global.operationType = operationType;

            ProcessManager pm = new ProcessManager();
            pm.Add(new ReadCardProcess())
                .Add(new FilterPatInfo())
                .Add(new SetGlobalVariablesAfaterShowPatInfo())
                .Add(new OrganizePatientRegistrationInfo())
                .Add(new Register())
                .Add(new UploadAdmInfo())
                .Add(new UploadFee())
                .Add(new PreSettlement())
                .Add(new Settlement());

            return pm.Run(joInput);
        }
    }
}
