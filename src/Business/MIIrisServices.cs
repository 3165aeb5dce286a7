/*
 * Wraps calls to the insurance middle platform. Each method builds a JObject request, usually from
 * keys() for the current visit or from hospital() for screens that need no visit, and sends it
 * with a service code through invokeInsu, which checks the reply and hands back its result node.
 * Failures come back as -1 with a message prefixed by the service description, and exceptions are
 * caught; getMainInterface and QuerySettlementInfo instead return the raw reply unchecked.
 * convertHisFeeWithInsuCode maps HIS fee lines to insurance catalogue codes through saved
 * mappings. Keys are read from Global at call time, so Global.inf, Global.pat and Global.user must
 * be set first.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DordaVik.Business
{
    /// <summary>
    /// 医保平台（中间层）服务：签到、登记、参保信息、费用、结算、字典、编码转换、HIS项目与医保目录对照。
    /// 入参 JsonHelper.setIrisInpar(code, params)，返回 {errorCode, errorMessage, result}。
    /// 成功返回0，outParam为调用方要读的JSON（result，如 {data:…}）；失败返回-1，outParam为错误信息。
    /// 平台记录以 Global.inf（医院、接口）、Global.pat（就诊ID、医保就诊ID、人员编号）和 Global.user 为键。
    /// </summary>
    public class MIIrisServices
    {
        #region 医保平台服务代码
        public const string SAVE_SIGN = "09010001";              // 保存签到记录
        public const string QUERY_SIGN = "09010002";             // 查询本机本操作员当天未签退的签到记录
        public const string GET_INTERFACE = "09010010";          // 获取接口信息
        public const string GET_MAIN_INTERFACE = "09010011";     // 获取主接口
        public const string SAVE_CENTER_LOG = "09010021";        // 保存与中心的交易日志（InvokeHelper.saveCenterLog）
        public const string SAVE_REGISTER = "09010030";          // 保存门诊/住院登记信息
        public const string QUERY_REGISTER = "09010031";         // 查询登记信息
        public const string CANCEL_REGISTER = "09010032";        // 取消登记
        public const string SAVE_PAT_FULL_INSU = "09010033";     // 保存患者全量参保信息（1101）
        public const string SAVE_PAT_CUR_INSU = "09010034";      // 保存患者本次就诊使用的参保信息
        public const string SAVE_DISCHARGE_AUDIT = "09010035";   // 保存费用核查信息
        public const string INSERT_FEE = "09010040";             // 保存上传的费用明细
        public const string UPDATE_FEE = "09010041";             // 回写中心返回的明细信息
        public const string DELETE_FEE = "09010042";             // 删除费用明细
        public const string SUM_FEE = "09010043";                // 费用汇总
        public const string SAVE_SETTLEMENT = "09010044";        // 保存结算信息
        public const string SAVE_SETTLEMENT_DETAIL = "09010045"; // 保存结算基金分项
        public const string CANCEL_SETTLEMENT = "09010046";      // 取消结算信息
        public const string QUERY_SETTLEMENT = "09010047";       // 按SQL查询结算信息（只允许SELECT）
        public const string QUERY_DICTIONARY = "09010050";       // 字典（{type} -> data:[{Code,Name}]）
        public const string CONVERT_PAT_INFO = "09010054";       // 患者信息编码转换
        public const string CONVERT_SETTLEMENT = "09010056";     // 结算信息编码转换
        public const string QUERY_MAPPING = "09010060";          // 查询HIS项目与医保目录对照
        public const string SAVE_MAPPING = "09010061";           // 保存HIS项目与医保目录对照
        public const string QUERY_DIRECTORY = "09010062";        // 查询医保目录（{keyword, HisType} -> data:[MedInsuDirectory列]）
        #endregion

        InvokeHelper invoker = new InvokeHelper();

        /// <summary>
        /// 调用医保平台服务，成功时result为平台返回值的result节点
        /// </summary>
        int invokeInsu(string code, string serviceDesc, JObject joParam, out JObject result, out string errMsg)
        {
            // result is set before the try so the out value is assigned even when an exception is
            // caught.
            result = new JObject();
            try
            {
                JObject joRtn = invoker.invokeInsuService(JsonHelper.setIrisInpar(code, joParam).ToString(), serviceDesc);
                // A non-zero result means the platform reported an error; errMsg gets the service
                // description as a prefix.
                if (JsonHelper.parseIrisRtnValue(joRtn, out errMsg) != 0)
                {
                    errMsg = serviceDesc + "：" + errMsg;
                    return -1;
                }
                // A missing result, or one that is an array or null, becomes an empty object, so
                // callers can read it without a null check.
                result = joRtn["result"] as JObject ?? new JObject();
                return 0;
            }
            catch (Exception ex)
            {
                // Exceptions from the call or from parsing come back as -1 with "<service>异常：" and
                // the exception message.
                errMsg = serviceDesc + "异常：" + ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 调用医保平台服务，成功时outParam为result的JSON
        /// </summary>
        int invokeInsu(string code, string serviceDesc, JObject joParam, out string outParam)
        {
            JObject result;
            // On failure, outParam already holds errMsg from the other overload; on success it is
            // replaced with the result JSON.
            if (invokeInsu(code, serviceDesc, joParam, out result, out outParam) != 0) return -1;
            outParam = result.ToString();
            return 0;
        }

        /// <summary>
        /// 平台记录的键：医院、接口、就诊ID、医保就诊ID、人员编号、操作员
        /// </summary>
        JObject keys()
        {
            // Values are read from Global when called, so the current hospital, patient and user
            // must be set before any visit-scoped call.
            JObject jo = new JObject();
            jo.Add("HospitalDr", Global.inf.hospitalDr);
            jo.Add("InterfaceDr", Global.inf.interfaceDr);
            jo.Add("Adm_Dr", Global.pat.adm_Dr);
            jo.Add("MdtrtID", Global.pat.mdtrtID);
            jo.Add("psn_no", Global.pat.psn_no);
            jo.Add("UserID", Global.user.ID);
            return jo;
        }

        #region 签到
        public int saveSignRecord(string signno, out string outParam)
        {
            JObject jo = keys();
            jo.Add("signno", signno);
            // The machine's mac and ip are stored with the sign-in; isSigned queries by the same
            // mac.
            jo.Add("mac", Global.curEvt.mac);
            jo.Add("ip", Global.curEvt.ip);
            return invokeInsu(SAVE_SIGN, "保存签到记录", jo, out outParam);
        }

        /// <summary>
        /// 本机本操作员当天是否有未签退的签到记录，有则signno为其签到流水号
        /// </summary>
        public bool isSigned(ref string signno)
        {
            JObject jo = keys();
            jo.Add("mac", Global.curEvt.mac);
            JObject result;
            string errMsg;
            // A failed query counts as not signed, and its error message is dropped.
            if (invokeInsu(QUERY_SIGN, "查询签到记录", jo, out result, out errMsg) != 0) return false;
            string no = JsonHelper.getDestValue(result, "data[0].SignNO");
            // An empty SignNO in the first row means no open sign-in; signno then keeps the
            // caller's value because it is passed by ref.
            if (no == "") return false;
            signno = no;
            return true;
        }
        #endregion

        #region 接口
        /// <summary>
        /// 接口信息（InsuCurrencyCataLogue …），取不到时为空对象
        /// </summary>
        public JObject getInterface(string interfaceDr)
        {
            JObject jo = new JObject();
            jo.Add("interfaceDr", interfaceDr);
            JObject result;
            string errMsg;
            // On failure, or when data has no first row, an empty object is returned and the error
            // message is discarded.
            if (invokeInsu(GET_INTERFACE, "获取接口信息", jo, out result, out errMsg) != 0) return new JObject();
            return result.SelectToken("data[0]") as JObject ?? new JObject();
        }

        /// <summary>
        /// 主接口，平台返回值（result.data[0].MainInterfaceDr）
        /// </summary>
        public JObject getMainInterface(string interfaceDr)
        {
            JObject jo = new JObject();
            jo.Add("interfaceDr", interfaceDr);
            // The raw platform reply is returned without parseIrisRtnValue, so the caller must
            // check errorCode before reading result.data[0].
            return invoker.invokeInsuService(JsonHelper.setIrisInpar(GET_MAIN_INTERFACE, jo).ToString(), "获取主接口");
        }
        #endregion

        #region 登记
        /// <summary>
        /// 保存住院登记：2401入参（明文）和中心返回值（含validflag/regstate/type）
        /// </summary>
        public int saveInpatRegisterInfo(JObject joRegPlain, JObject joCenterRtn, out string outParam)
        {
            // Inpatient registration reuses the outpatient save with no 2203 input, so mdtrtInfo
            // is passed as null.
            return saveOutpatRegisterInfo(joRegPlain, joCenterRtn, null, out outParam);
        }

        /// <summary>
        /// 保存门诊登记：2201入参、2201返回值（含validflag/regstate/type）、2203入参（明文）
        /// </summary>
        public int saveOutpatRegisterInfo(JObject joRegPlain, JObject joCenterRtn, JObject joMdtrtPlain, out string outParam)
        {
            JObject jo = keys();
            jo.Add("PatName", Global.pat.name);
            jo.Add("insuplc_admdvs", Global.pat.insuplc_admdvs);
            // Patient name, insured area and ExpContent come from Global.pat, not from the center
            // reply.
            jo.Add("ExpContent", Global.pat.ExpContent);
            jo.Add("regInfo", joRegPlain);
            jo.Add("centerRtn", joCenterRtn);
            jo.Add("mdtrtInfo", joMdtrtPlain);
            return invokeInsu(SAVE_REGISTER, "保存登记信息", jo, out outParam);
        }

        /// <summary>
        /// 就诊的有效登记信息 {data:{MedicalType, InsuType, CertificateType, CertificateNO, InsuranceAreaCode, ExpContent, DiseasecCode, DiseasecName …}}，
        /// 无登记时data为{}。type：1住院，3门诊
        /// </summary>
        public int queryRegisterInfo(int type, out string outParam)
        {
            JObject jo = keys();
            jo.Add("Type", type);
            // This overload filters by visit type; the next one sends a States list to the same
            // service code instead.
            return invokeInsu(QUERY_REGISTER, "查询登记信息", jo, out outParam);
        }

        /// <summary>
        /// 按登记状态查询：1住院未结算 2住院已结算 3门诊未结算 4门诊已结算
        /// </summary>
        public int queryRegisterInfo(List<int> states, out string outParam)
        {
            JObject jo = keys();
            // The states become a JSON array of the given numbers, e.g. [1, 3] for inpatient and
            // outpatient visits not yet settled.
            jo.Add("States", new JArray(states));
            return invokeInsu(QUERY_REGISTER, "查询登记信息", jo, out outParam);
        }

        /// <summary>
        /// 取消登记，type：1住院，3门诊
        /// </summary>
        public int cancleRegister(int type, out string outParam)
        {
            JObject jo = keys();
            jo.Add("Type", type);
            return invokeInsu(CANCEL_REGISTER, "取消登记", jo, out outParam);
        }
        #endregion

        #region 参保信息、费用核查
        /// <summary>
        /// 保存全量参保信息，jo为 {output: 1101出参}
        /// </summary>
        public int saveMIPatFullInsuInfo(JObject jo, out string outParam)
        {
            JObject joParam = keys();
            // Only the output node of the 1101 reply is forwarded with the visit keys.
            joParam.Add("output", jo["output"]);
            return invokeInsu(SAVE_PAT_FULL_INSU, "保存全量参保信息", joParam, out outParam);
        }

        public int insertPatCurInsuInfo(JObject joBaseinfo, JObject joSelectedInsuInfo, JObject joSelectedIdInfo, out string outParam)
        {
            JObject jo = keys();
            jo.Add("baseinfo", joBaseinfo);
            jo.Add("insuinfo", joSelectedInsuInfo);
            jo.Add("idetinfo", joSelectedIdInfo);
            // The person's base info is sent together with the insurance entry and the identity
            // entry chosen for this visit.
            return invokeInsu(SAVE_PAT_CUR_INSU, "保存本次就诊参保信息", jo, out outParam);
        }

        /// <summary>
        /// 保存费用核查信息：auditType 核查类别，nodeType 节点（2入院登记，3出院登记），state 状态，jo 对应的中心入参
        /// </summary>
        public int saveDischargeAudit(int auditType, int nodeType, int state, JObject jo, out string outParam)
        {
            JObject joParam = keys();
            joParam.Add("AuditType", auditType);
            joParam.Add("NodeType", nodeType);
            joParam.Add("State", state);
            // The center request is nested under content, next to the three numeric codes.
            joParam.Add("content", jo);
            return invokeInsu(SAVE_DISCHARGE_AUDIT, "保存费用核查信息", joParam, out outParam);
        }
        #endregion

        #region 费用
        /// <summary>
        /// 按已保存的对照把HIS费用（{data:[费用行]}）转换为上传中心的明细 {data:[…]}；有未对照的项目时返回-1并列出
        /// </summary>
        public int convertHisFeeWithInsuCode(JObject joHisFee, out string outParam)
        {
            try
            {
                // A missing or non-array data node is treated as having no fee lines.
                JArray jaHisFee = joHisFee["data"] as JArray ?? new JArray();
                JObject jo = keys();
                // Each distinct HIS code is sent once, so one mapping query covers every fee line.
                jo.Add("hisCodes", new JArray(jaHisFee.Select(f => JsonHelper.getDestValue((JObject)f, "medins_list_codg")).Distinct()));
                JObject result;
                if (invokeInsu(QUERY_MAPPING, "查询医保对照", jo, out result, out outParam) != 0) return -1;
                // ToDictionary throws on a duplicate or null HisCode, and Cast throws if data is
                // missing; the catch below turns either into -1.
                Dictionary<string, JObject> map = ((JArray)result["data"]).Cast<JObject>().ToDictionary(m => (string)m["HisCode"]);

                JArray jaFee = new JArray();
                List<string> unmatched = new List<string>();
                foreach (JObject fee in jaHisFee)
                {
                    string hisCode = JsonHelper.getDestValue(fee, "medins_list_codg");
                    JObject m;
                    // Unmapped lines are collected instead of stopping the loop, so the message
                    // lists every missing code and name.
                    if (!map.TryGetValue(hisCode, out m))
                    {
                        unmatched.Add(hisCode + " " + JsonHelper.getDestValue(fee, "medins_list_name"));
                        continue;
                    }
                    // Each output line is a deep copy, so joHisFee stays unchanged while insurance
                    // fields are added or overwritten on the copy.
                    JObject line = (JObject)fee.DeepClone();
                    line["mdtrt_id"] = Global.pat.mdtrtID;
                    line["psn_no"] = Global.pat.psn_no;
                    // The insurance code and name come from the mapping row; the HIS
                    // medins_list_codg and medins_list_name stay on the line as well.
                    line["med_list_codg"] = m["InsuCode"];
                    line["med_list_name"] = m["InsuName"];
                    line["init_feedetl_sn"] = "";
                    // The HIS order number drord_no is copied into rxno.
                    line["rxno"] = JsonHelper.getDestValue(fee, "drord_no");
                    line["rx_circ_flag"] = "0";
                    line["hosp_appr_flag"] = "1";
                    // 金额为0的明细无需上传
                    decimal amt;
                    // If the amount does not parse, TryParse leaves amt at 0; so "abc" gives
                    // validFlag N just like "0.00", while "12.50" gives Y.
                    decimal.TryParse(JsonHelper.getDestValue(fee, "det_item_fee_sumamt"), out amt);
                    line["validFlag"] = amt == 0 ? "N" : "Y";
                    jaFee.Add(line);
                }
                // All or nothing: one unmapped code returns -1 with no lines, even if every other
                // line mapped.
                if (unmatched.Count > 0)
                {
                    outParam = "以下HIS项目未对照医保目录：" + string.Join("，", unmatched);
                    return -1;
                }
                JObject joOut = new JObject();
                joOut.Add("data", jaFee);
                // The success output has the same {data:[…]} shape as the HIS input.
                outParam = joOut.ToString();
                return 0;
            }
            catch (Exception ex)
            {
                outParam = "转换HIS费用异常：" + ex.Message;
                return -1;
            }
        }

        public int insertFee(JArray jaFee, out string errMsg)
        {
            JObject jo = keys();
            jo.Add("fees", jaFee);
            // On success, errMsg carries the platform's result JSON, not an error.
            return invokeInsu(INSERT_FEE, "保存费用明细", jo, out errMsg);
        }

        /// <summary>
        /// 回写中心返回的明细（output.result）
        /// </summary>
        public int updateFee(JArray jaCenterResult, out string errMsg)
        {
            JObject jo = keys();
            jo.Add("result", jaCenterResult);
            // The center's per-line results are sent as result with the visit keys; on success
            // errMsg holds the platform result JSON.
            return invokeInsu(UPDATE_FEE, "回写费用明细", jo, out errMsg);
        }

        public int deleteFee(out string outParam)
        {
            // Only the visit keys are sent; no line-level filter is given.
            return invokeInsu(DELETE_FEE, "删除费用明细", keys(), out outParam);
        }

        /// <summary>
        /// 费用汇总 {data:{Sumamt, FullOwnPayAmount, OverLimitAmount, PreSelfPayAmount, InScopeAmount, Count}}
        /// </summary>
        public int getSumFee(out string outParam)
        {
            return invokeInsu(SUM_FEE, "费用汇总", keys(), out outParam);
        }
        #endregion

        #region 结算
        /// <summary>
        /// 保存结算信息（2207/2304返回值的output.setlinfo），就诊类型取Global.pat.admType，扩展内容取Global.pat.ExpContent
        /// </summary>
        public int saveSettlement(JObject joCenterRtn, out string outParam)
        {
            JObject jo = keys();
            jo.Add("AdmType", Global.pat.admType);
            jo.Add("ExpContent", Global.pat.ExpContent);
            // SpecialType is "GGS" when the visit is a work injury or ExpContent is already "GGS";
            // otherwise it is empty.
            jo.Add("SpecialType", Global.pat.isWorkInjury || Global.pat.ExpContent == "GGS" ? "GGS" : "");
            jo.Add("insuplc_admdvs", Global.pat.insuplc_admdvs);
            jo.Add("billID", Global.pat.billID);
            jo.Add("recordID", Global.pat.recordID);
            // Only output.setlinfo is sent here; setldetail goes separately through
            // saveSettlementDetail.
            jo.Add("setlinfo", joCenterRtn.SelectToken("output.setlinfo"));
            return invokeInsu(SAVE_SETTLEMENT, "保存结算信息", jo, out outParam);
        }

        /// <summary>
        /// 保存结算基金分项（output.setldetail）
        /// </summary>
        public int saveSettlementDetail(JObject joCenterRtn, out string outParam)
        {
            JObject jo = keys();
            // SettlementID is read from setlinfo.setl_id in the same center reply.
            jo.Add("SettlementID", JsonHelper.getDestValue(joCenterRtn, "output.setlinfo.setl_id"));
            jo.Add("setldetail", joCenterRtn.SelectToken("output.setldetail"));
            return invokeInsu(SAVE_SETTLEMENT_DETAIL, "保存结算明细", jo, out outParam);
        }

        /// <summary>
        /// 取消结算：Global.pat.settlID 的有效结算置无效，并生成 ValidFlag 0 / BillType -1 的退费记录；setlId 为中心撤销结算ID（强制撤销时为"YC"）
        /// </summary>
        public int cancleSettlement(string setlId, out string outParam)
        {
            JObject jo = keys();
            jo.Add("SettlementID", Global.pat.settlID);
            // SettlementID is the original settlement from Global.pat, while CancelSettlementID is
            // the center cancel ID passed in.
            jo.Add("CancelSettlementID", setlId);
            return invokeInsu(CANCEL_SETTLEMENT, "取消结算信息", jo, out outParam);
        }

        /// <summary>
        /// 按SQL查询结算信息，joQuery为 {sqlStr}，返回平台返回值（result.data[]）
        /// </summary>
        public JObject QuerySettlementInfo(JObject joQuery)
        {
            // As with getMainInterface, the raw reply is returned unchecked; callers read
            // errorCode and result.data themselves.
            return invoker.invokeInsuService(JsonHelper.setIrisInpar(QUERY_SETTLEMENT, joQuery).ToString(), "查询结算信息");
        }

        /// <summary>
        /// 结算信息编码转换：中心返回值（2206/2303）转换为 {output:{setlinfo, setldetail}}，代码旁加 “字段_name”
        /// </summary>
        public int convertSettlementWithInsuCode(JObject joCenterRtn, out string outParam)
        {
            JObject jo = keys();
            // The whole output node is forwarded, both setlinfo and setldetail.
            jo.Add("output", joCenterRtn.SelectToken("output"));
            return invokeInsu(CONVERT_SETTLEMENT, "结算信息编码转换", jo, out outParam);
        }
        #endregion

        #region 字典
        /// <summary>
        /// 平台字典（insutype、med_type、psn_setlway、dise …），outParam 为 {data:[{Code,Name}]}
        /// </summary>
        public int getDictionary(string type, out string outParam)
        {
            // Dictionary lookups send only the type, with no hospital, visit or user keys.
            JObject jo = new JObject();
            jo.Add("type", type);
            return invokeInsu(QUERY_DICTIONARY, "获取字典", jo, out outParam);
        }
        #endregion

        #region 界面服务（基础数据对照、异常处理、对账、结算单、电子结算凭证）
        public const string SAVE_DIRECTORY = "09010071";         // 导入下载的医保目录（{rows}）
        public const string QUERY_HIS_ITEM = "09010072";         // HIS收费项目及其对照（{keyword}）
        public const string QUERY_UNFINISHED = "09010073";       // 某日中心与平台未一致完成的登记、结算（{date}）
        public const string SUM_SETTLEMENT = "09010074";         // 按清算机构的结算汇总（{begndate, enddate, insutype, clr_type}）
        public const string QUERY_SETTLEMENT_LIST = "09010075";  // 结算记录（{Adm_Dr, MdtrtID} 或 {begndate, enddate}）
        public const string QUERY_SETTLEMENT_ITEMS = "09010076"; // 结算单：结算信息及费用明细（{SettlementID}）
        public const string QUERY_EC_SETTL_CERT = "09010077";    // 电子结算凭证（{begndate, enddate}）

        /// <summary>
        /// 界面查询的键：医院、接口、操作员
        /// </summary>
        JObject hospital()
        {
            // No patient keys are included, so these screen services need only Global.inf and
            // Global.user, not a current visit.
            JObject jo = new JObject();
            jo.Add("HospitalDr", Global.inf.hospitalDr);
            jo.Add("InterfaceDr", Global.inf.interfaceDr);
            jo.Add("UserID", Global.user.ID);
            return jo;
        }

        /// <summary>
        /// 医保目录 {data:[MedInsuDirectory字段]}，hisType 为目录类别（空为全部）
        /// </summary>
        public int queryDirectory(string hisType, string keyword, out string outParam)
        {
            JObject jo = hospital();
            jo.Add("HisType", hisType);
            jo.Add("keyword", keyword);
            return invokeInsu(QUERY_DIRECTORY, "查询医保目录", jo, out outParam);
        }

        /// <summary>
        /// 导入下载的医保目录，jaRows 为 MedInsuDirectory 字段的行，同编码覆盖
        /// </summary>
        public int saveDirectory(JArray jaRows, out string outParam)
        {
            JObject jo = hospital();
            jo.Add("rows", jaRows);
            return invokeInsu(SAVE_DIRECTORY, "导入医保目录", jo, out outParam);
        }

        /// <summary>
        /// HIS收费项目及其有效对照 {data:[{HisCode, HisName, Spec, Pric, InsuCode, InsuName}]}
        /// </summary>
        public int queryHisItem(string keyword, out string outParam)
        {
            JObject jo = hospital();
            jo.Add("keyword", keyword);
            return invokeInsu(QUERY_HIS_ITEM, "查询HIS收费项目", jo, out outParam);
        }

        /// <summary>
        /// 保存HIS项目与医保目录的对照（convertHisFeeWithInsuCode 按此转换）
        /// </summary>
        public int saveMapping(string hisCode, string hisName, string insuCode, string insuName, out string outParam)
        {
            JObject jo = hospital();
            // Mappings are keyed by HisCode, the same code convertHisFeeWithInsuCode looks each
            // fee line up by.
            jo.Add("HisCode", hisCode);
            jo.Add("HisName", hisName);
            jo.Add("InsuCode", insuCode);
            jo.Add("InsuName", insuName);
            return invokeInsu(SAVE_MAPPING, "保存医保对照", jo, out outParam);
        }

        /// <summary>
        /// 某日（yyyy-MM-dd）中心与平台未一致完成的登记、结算 {data:[…]}
        /// </summary>
        public int queryUnfinished(string date, out string outParam)
        {
            JObject jo = hospital();
            jo.Add("date", date);
            return invokeInsu(QUERY_UNFINISHED, "查询异常业务", jo, out outParam);
        }

        /// <summary>
        /// 时段内有效结算按清算机构的汇总 {data:[{setl_optins, fixmedins_setl_cnt, medfee_sumamt, fund_pay_sumamt, acct_pay, psn_cash_pay}]}
        /// </summary>
        public int sumSettlement(string begndate, string enddate, string insutype, string clrType, out string outParam)
        {
            JObject jo = hospital();
            jo.Add("begndate", begndate);
            jo.Add("enddate", enddate);
            jo.Add("insutype", insutype);
            jo.Add("clr_type", clrType);
            return invokeInsu(SUM_SETTLEMENT, "结算汇总", jo, out outParam);
        }

        /// <summary>
        /// 有效结算记录 {data:[…]}，joQuery 为 {Adm_Dr, MdtrtID} 或 {begndate, enddate}
        /// </summary>
        public int querySettlementList(JObject joQuery, out string outParam)
        {
            JObject jo = hospital();
            // Merge copies joQuery's fields onto the hospital keys; a same-named field in joQuery
            // would replace a hospital key.
            jo.Merge(joQuery);
            return invokeInsu(QUERY_SETTLEMENT_LIST, "查询结算记录", jo, out outParam);
        }

        /// <summary>
        /// 结算单 {settlement:{…}, items:[费用明细]}
        /// </summary>
        public int querySettlementItems(string setlId, out string outParam)
        {
            JObject jo = hospital();
            jo.Add("SettlementID", setlId);
            return invokeInsu(QUERY_SETTLEMENT_ITEMS, "查询结算单", jo, out outParam);
        }

        /// <summary>
        /// 时段内的电子结算凭证 {data:[EcSettlCertResultItem字段]}
        /// </summary>
        public int queryEcSettlCert(string begndate, string enddate, out string outParam)
        {
            JObject jo = hospital();
            jo.Add("begndate", begndate);
            jo.Add("enddate", enddate);
            return invokeInsu(QUERY_EC_SETTL_CERT, "查询电子结算凭证", jo, out outParam);
        }
        #endregion

        #region 自助机出院费用核查界面
        public const string QUERY_FEE = "09010078";              // 本次就诊已上传的费用明细
        public const string QUERY_DISCHARGE_AUDIT = "09010079";  // 本次就诊的费用核查信息

        /// <summary>
        /// 本次就诊已上传的费用明细 {data:[…]}
        /// </summary>
        public int queryFee(out string outParam)
        {
            // Sends only the visit keys from Global.pat, so the fee lines returned are those of
            // the current visit.
            return invokeInsu(QUERY_FEE, "查询费用明细", keys(), out outParam);
        }

        /// <summary>
        /// 本次就诊的费用核查信息（入院、出院登记节点）{data:[…]}
        /// </summary>
        public int queryDischargeAudit(out string outParam)
        {
            // Uses the same visit keys as queryFee.
            return invokeInsu(QUERY_DISCHARGE_AUDIT, "查询费用核查信息", keys(), out outParam);
        }
        #endregion
    }
}
