/*
 * Matches OPRegService: the constructor writes the same outpatient admission, medical and business
 * types into Global. Charge stores the operation type and runs the same nine steps, from card
 * reading through registration and fee upload to settlement.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Business.Core.SelfServiceMachine.Process.OutPat;
using DordaVik.Business.Core.SelfServiceMachine.Process.ReadCard;
using DordaVik.Variables;

namespace DordaVik.Business.Core.SelfServiceMachine.ProcessScheduler
{
    internal class OPSettlementService
    {
        public OPSettlementService()
        {
            Global.pat.admType = 1;
            Global.pat.medType = "12";
            Global.businessType = "01101";
        }
        public string Charge(string operationType, JObject joInput)
        {
            // Global.operationType is set before the pipeline is built, so every step sees the
            // caller's value.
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
