/*
 * Builds the inpatient settlement pipeline: read card, filter and store patient info, upload fees,
 * organise inpatient input, register discharge, pre-settle and settle. It returns the string from
 * Run.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Business.Core.SelfServiceMachine.Process;
using DordaVik.Business.Core.SelfServiceMachine.Process.InPat;
using DordaVik.Business.Core.SelfServiceMachine.Process.ReadCard;
using DordaVik.Variables;

namespace DordaVik.Business.Core.SelfServiceMachine.ProcessScheduler
{
    internal class IPSettlementService
    {
        /// <summary>
        /// 办理结算
        /// </summary>
        /// <param name="joInput"></param>
        /// <returns></returns>
        public string Charge(JObject joInput)
        {
            ProcessManager pm = new ProcessManager();
            // Steps are added in this order, with fee upload before discharge registration and
            // both settlement steps.
            pm.Add(new ReadCardProcess())
              .Add(new FilterPatInfo())
              .Add(new SetGlobalVariablesAfaterShowPatInfo())
              .Add(new UploadFee())
              .Add(new OrganizeIPPatientInparam())
              .Add(new DischargeRegistration())
              .Add(new PreSettlement())
              .Add(new Settlement());

            return pm.Run(joInput);
        }
    }
}
