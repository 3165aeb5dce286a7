/*
 * Assembles the inpatient admission and cancellation pipelines and returns the string from
 * ProcessManager.Run. Admission reads the card, filters and stores patient info, checks that the
 * HIS and insurance names match, fetches the admission requirements and then registers.
 * Cancellation has one step.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Business.Core.SelfServiceMachine.Process.InPat;
using DordaVik.Business.Core.SelfServiceMachine.Process.ReadCard;
using DordaVik.Variables;

namespace DordaVik.Business.Core.SelfServiceMachine.ProcessScheduler
{
    internal class IPAdmRegService
    {
        /// <summary>
        /// 办理入院
        /// </summary>
        /// <param name="operationType"></param>
        /// <param name="joInput"></param>
        /// <returns></returns>
        public string Register(string operationType, JObject joInput)
        {
            ProcessManager pm = new ProcessManager();
            // The name check is placed after the steps that read and store patient info, because
            // VerifyNameConsistency reads Global.pat.name.
            pm.Add(new ReadCardProcess())
              .Add(new FilterPatInfo())
              .Add(new SetGlobalVariablesAfaterShowPatInfo())
              .Add(new VerifyNameConsistency())
              .Add(new GetAdmissionRequirements())
              .Add(new AdmissionRegistration());
            
            return pm.Run(joInput);
        }

        /// <summary>
        /// 住院撤销登记
        /// </summary>
        /// <param name="operationType"></param>
        /// <param name="joInput"></param>
        /// <returns></returns>
        public string CancelRegister(string operationType, JObject joInput)
        {
            ProcessManager pm = new ProcessManager();
            pm.Add(new CancelAdmissionRegistration());

            return pm.Run(joInput);
        }
    }
}
