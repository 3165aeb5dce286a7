/*
 * Runs as one step of the self-service flow. It fetches the fee lines already uploaded for this
 * visit and the fee audit records, and turns each reply's data array into a DataTable. Both tables
 * go to the DischargeAudit dialog, and the flow continues only if the patient confirms. A failed
 * query or a non-OK dialog result ends the step through Exception, with an error JSON left in
 * outParam.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Common;
using DordaVik.Forms;
using DordaVik.Helper;
using System.Data;
using System.Windows.Forms;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.InPat
{
    /// <summary>
    /// 自助机出院费用核查：展示云平台上已上传的费用明细和出院费用核查记录，确定后继续
    /// </summary>
    internal class ShowDischargeAuditForm : AbstractProcess
    {
        public override CallResult Process(JObject input)
        {
            // A non-zero return means the query failed and outParam holds its message, which is
            // wrapped as error JSON before the step stops.
            if (mIS.queryFee(out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "查询已上传费用明细", outParam).ToString();
                return Exception(outParam);
            }
            DataTable dtFee = JObject.Parse(outParam)["data"].ToObject<DataTable>();
            if (mIS.queryDischargeAudit(out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "查询出院费用核查记录", outParam).ToString();
                return Exception(outParam);
            }
            DataTable dtAudit = JObject.Parse(outParam)["data"].ToObject<DataTable>();

            // Any result other than OK, such as closing or cancelling the dialog, counts as the
            // patient cancelling.
            if (tools.ShowAppDiaglog(new DischargeAudit(dtFee, dtAudit)) != DialogResult.OK)
            {
                outParam = JsonHelper.setExceptionJson(-1, "出院费用核查", "患者取消").ToString();
                return Exception(outParam);
            }
            // On confirm, outParam becomes a code-0 return value, and ProcessManager parses it as
            // the next step's input.
            outParam = JsonHelper.setIrisReturnValue(0, "出院费用核查确认", null).ToString();
            return Success();
        }
    }
}
