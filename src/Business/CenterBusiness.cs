/*
 * Builds request bodies for center transactions from the shared Global user, event, patient and
 * institution state, and sends them through one InvokeHelper. Sign-in and the three cancel methods
 * wrap their fields under a node name and pass them through JsonHelper.setCenterInpar. They then
 * map the parsed reply to 0 or -1, and the cancel methods share callCenter for that step.
 * Directory download sends a prebuilt message, and SaveFile uses that reply's file query number
 * and file name to fetch the file with 9102. Global.pat must already hold the visit, person and
 * settlement IDs that the chosen transaction sends.
 */
using DordaVik.Helper;
using DordaVik.Variables;
using Newtonsoft.Json.Linq;

namespace DordaVik.Business
{
    /// <summary>
    /// 医保中心业务：签到、各类撤销交易、目录下载与文件保存（入参取自Global）
    /// </summary>
    public class CenterBusiness
    {
        /// <summary>
        /// One helper serves every method of an instance, for both center calls and file download.
        /// </summary>
        InvokeHelper invoker = new InvokeHelper();

        /// <summary>
        /// 9001 签到；成功时 joResult 为中心返回（output.signinoutb.sign_no），失败时 joResult["err_msg"] 为错误信息
        /// </summary>
        public int signIn(out JObject joResult)
        {
            JObject joSignIn = new JObject();
            joSignIn.Add("opter_no", Global.user.ID);                     // 操作员编号
            joSignIn.Add("mac", Global.curEvt.mac);                       // 签到MAC地址
            joSignIn.Add("ip", Global.curEvt.ip);                         // 签到IP地址
            JObject joInput = new JObject();
            joInput.Add("signIn", joSignIn);
            // joResult is the raw center reply. On failure its err_msg key is overwritten with the
            // parsed message, so callers read the same object in either case.
            joResult = invoker.invokeCenterService("9001", JsonHelper.setCenterInpar("9001", joInput));
            string errMsg;
            if (JsonHelper.parseCenterRtnValue(joResult, out errMsg) != 0)
            {
                joResult["err_msg"] = errMsg;
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// 撤销登记：2202 门诊挂号撤销，2404 入院办理撤销，2405 出院撤销
        /// 成功时 outParam 为中心返回，失败时为中心错误信息
        /// </summary>
        public int cancleRegister(string funNO, out string outParam)
        {
            JObject joData = new JObject();
            joData.Add("mdtrt_id", Global.pat.mdtrtID);                   // 就诊ID
            joData.Add("psn_no", Global.pat.psn_no);                      // 人员编号
            // Only outpatient registration cancel 2202 sends the visit number, taken from adm_Dr.
            // Codes 2404 and 2405 send just the visit and person IDs.
            if (funNO == "2202")
            {
                joData.Add("ipt_otp_no", Global.pat.adm_Dr.ToString());   // 住院/门诊号
            }
            JObject joInput = new JObject();
            joInput.Add("data", joData);
            return callCenter(funNO, joInput, out outParam);
        }

        /// <summary>
        /// 撤销费用明细：2205 门诊费用明细撤销（按收费批次号），2302 住院费用明细撤销（feedetl_sn 传 0000 表示全部）
        /// </summary>
        public int cancleFeeUpload(string funNO, out string outParam)
        {
            JObject joInput = new JObject();
            // Code 2302 sends data as an array holding one item with serial 0000. Any other code,
            // such as 2205, sends a single object keyed by the charge batch number.
            if (funNO == "2302")
            {
                JObject joFee = new JObject();
                joFee.Add("feedetl_sn", "0000");                          // 费用明细流水号（0000 全部撤销）
                joFee.Add("mdtrt_id", Global.pat.mdtrtID);
                joFee.Add("psn_no", Global.pat.psn_no);
                joInput.Add("data", new JArray(joFee));
            }
            else
            {
                JObject joData = new JObject();
                joData.Add("chrg_bchno", Global.pat.adm_Dr.ToString());   // 收费批次号（上传明细时为登记ID）
                joData.Add("mdtrt_id", Global.pat.mdtrtID);
                joData.Add("psn_no", Global.pat.psn_no);
                joInput.Add("data", joData);
            }
            return callCenter(funNO, joInput, out outParam);
        }

        /// <summary>
        /// 撤销结算：2208 门诊结算撤销，2305 住院结算撤销；成功时 outParam 含 output.setlinfo.setl_id（撤销产生的结算ID）
        /// </summary>
        public int cancleSettlement(string funNO, out string outParam)
        {
            JObject joData = new JObject();
            joData.Add("setl_id", Global.pat.settlID);                    // 结算ID
            joData.Add("mdtrt_id", Global.pat.mdtrtID);
            joData.Add("psn_no", Global.pat.psn_no);
            JObject joInput = new JObject();
            joInput.Add("data", joData);
            return callCenter(funNO, joInput, out outParam);
        }

        /// <summary>
        /// 目录下载（13xx）：inParam 为已组好的中心报文，返回中心应答（output.file_qury_no、output.filename）
        /// </summary>
        public JObject DownDirecotry(string funNO, string inParam)
        {
            // The reply is returned without parsing, so the caller must check the center result
            // itself before passing it to SaveFile.
            return invoker.invokeCenterService(funNO, inParam);
        }

        /// <summary>
        /// 9102 下载目录下载应答所指的文件，返回 {errorCode, errorMessage, filePath}
        /// </summary>
        public JObject SaveFile(JObject joCenterRtn, string inParam)
        {
            JObject joDown = new JObject();
            joDown.Add("file_qury_no", JsonHelper.getDestValue(joCenterRtn, "output.file_qury_no"));   // 文件查询号
            joDown.Add("filename", JsonHelper.getDestValue(joCenterRtn, "output.filename"));           // 文件名
            joDown.Add("fixmedins_code", Global.inf.hospitalNO);
            JObject joInput = new JObject();
            joInput.Add("fsDownloadIn", joDown);
            JObject joRtn = invoker.DownloadCenterFile(JsonHelper.setCenterInpar("9102", joInput));
            string filePath = JsonHelper.getDestValue(joRtn, "filePath");
            // An empty filePath from DownloadCenterFile is reported as failure together with its
            // err_msg. Otherwise filePath is added next to code 0 and the message.
            if (filePath == "")
            {
                return JsonHelper.setIrisReturnValue(-1, "9102文件下载失败：" + JsonHelper.getDestValue(joRtn, "err_msg"), null);
            }
            JObject joSave = JsonHelper.setIrisReturnValue(0, "文件下载成功", null);
            joSave.Add("filePath", filePath);
            return joSave;
        }

        /// <summary>
        /// 调用中心交易：成功返回0，outParam 为中心返回；失败返回-1，outParam 为错误信息
        /// </summary>
        int callCenter(string funNO, JObject joInput, out string outParam)
        {
            // parseCenterRtnValue first fills outParam with the error text. On success outParam is
            // replaced with the whole serialized reply, so callers receive center JSON, not a
            // message.
            JObject joRtn = invoker.invokeCenterService(funNO, JsonHelper.setCenterInpar(funNO, joInput));
            if (JsonHelper.parseCenterRtnValue(joRtn, out outParam) != 0)
            {
                return -1;
            }
            outParam = joRtn.ToString();
            return 0;
        }
    }
}
