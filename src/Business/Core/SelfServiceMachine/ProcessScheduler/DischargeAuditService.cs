/*
 * Runs a one-step ProcessManager pipeline that shows the discharge audit form for the given input
 * and returns the string produced by Run.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Business.Core.SelfServiceMachine.Process.InPat;
using DordaVik.Business.Core.SelfServiceMachine.Process.OutPat;
using DordaVik.Business.Core.SelfServiceMachine.Process.ReadCard;

namespace DordaVik.Business.Core.SelfServiceMachine.ProcessScheduler
{
    internal class DischargeAuditService
    {
        /// <summary>
        /// 查询明细账单
        /// </summary>
        /// <param name="joInput"></param>
        /// <returns></returns>
        public string Audit(JObject joInput)
        {
            // A fresh manager for each call keeps steps from earlier audits out of this run.
            ProcessManager pm = new ProcessManager();
            pm.Add(new ShowDischargeAuditForm());
            return pm.Run(joInput);
        }
    }
}
