/*
 * Runs the medical-insurance transactions that the hospital system requests. Each public entry
 * point takes a JSON string, branches on its businessType and returns a JSON answer built by
 * JsonHelper. Most entry points first call parseInparam, which loads the request into instance
 * fields and Global, and then init, which wraps Init and signs in to the center when no open
 * sign-in record exists. The branches chain four collaborators: cBus and invoker for center calls,
 * mIS for the insurance platform store, hIS for handing results to HIS, and hBus for forms and HIS
 * data. Patient and session data travel through the static Global object rather than through
 * parameters, so the order of these calls matters.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Collections.Generic;
using DordaVik.Common;
using DordaVik.Business;
using DordaVik.Helper;

using System.Threading;
using DordaVik.Variables;
using DordaVik.Forms;
using DordaVik.Business.Core.SelfServiceMachine.ProcessScheduler;
using DordaVik.Business.Core.SelfServiceMachine;
using System.Data.SqlClient;
namespace DordaVik
{
    /// <summary>
    /// 医保业务处理类
    /// </summary>
    public class InsuBusiness : IInsuBusiness
    {
        /// <summary>
        /// The collaborators are created once per InsuBusiness instance and are shared by every
        /// entry point, so any state they hold carries over from one transaction to the next on the
        /// same instance.
        /// </summary>
        Business.CenterBusiness cBus = new Business.CenterBusiness();                 // 创建医保业务类"CenterBusiness"的实例
        Business.HisMainBusiness hBus = new Business.HisMainBusiness();               // 创建"HisMainBusiness"的实例
        Business.HisIrisServices hIS = new Business.HisIrisServices();                // 创建"HisIrisServices"的实例
        Business.MIIrisServices mIS = new Business.MIIrisServices();                  // 创建"MIIrisServices"的实例
        DordaVik.Helper.InvokeHelper invoker = new Helper.InvokeHelper();   // 创建函数帮助类实例

        /// <summary>
        /// Request state that parseInparam fills. Each entry point that calls parseInparam
        /// overwrites these fields, and values from an earlier call stay on the instance until
        /// then, which matters for entry points that skip parseInparam.
        /// </summary>
        private JObject joInParam, joParam, joInterface, joInsuAdmObj;
        private JArray jaSession, jaParams;
        private string businessType, operationType;

        /// <summary>
        ///  初始化
        /// </summary>
        public InsuBusiness()
        {
            // 初始化当前事件
            Global.curEvt.path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);  // 当前路径
            // Writes the machine's MAC and IP into the shared Global.curEvt when the instance is
            // built, so every transaction on this instance sees them without looking them up
            // again.
            ComputerInfo ci = new ComputerInfo();                                                  // 实例化ComputerInfo
            Global.curEvt.mac = ci.GetMAC();                                                       // 获取mac
            Global.curEvt.ip = ci.GetIP();                                                         // 获取ip
            // The insured-place field starts empty. Only some branches fill it later: the 4101Y
            // direct call, M5C, Z5C and the new pre-analysis path.
            Global.pat.insuplc_admdvs = "";                                                        // 参保地
        }

        /// <summary>
        /// 解析传入的参数（对interfaceinfo,session,joParam,insuAdmObj加载）
        /// </summary>
        /// <param name="inParam"> 入参 </param> 
        /// <returns> 若执行成功则返回0，否则返回负数 </returns>
        int parseInparam(string inParam, out string errMsg)
        {
            // Returns 0 once the request is loaded. Any exception, such as malformed JSON, an
            // empty params array or a businessType shorter than two characters, gives -1 with the
            // message in errMsg. Fields assigned before the exception keep their new values.
            errMsg = "";
            try
            {
                joInParam = JObject.Parse(inParam);                                          // (原始)交易的输入参数
                // Besides the instance field, the session array is stored in Global.curEvt. The
                // Print branch of AgentFun reads it there.
                jaSession = JArray.Parse(JsonHelper.getDestValue(joInParam, "session"));     // jaSession为当前资源toke
                Global.curEvt.jaSession = jaSession;
                jaParams = JArray.Parse(JsonHelper.getDestValue(joInParam, "params"));       // jaParams为HIS传入的电子医保凭证
                // Reading jaParams[0] throws when params is an empty array, and the catch below
                // turns that into -1. Later branches read nested nodes such as insuData, data,
                // funNO and patientInfo from joParam.
                joParam = JObject.FromObject(jaParams[0]);                                   // joParam为jaParams的完整节点信息（完整目的是为节点信息无缺失地内置于中心入参）(重要)
                // When insuAdmObj is missing or empty, joInsuAdmObj is left as it was, which is
                // null on a new instance or the object parsed by an earlier call.
                if (JsonHelper.getDestValue(joInParam, "insuAdmObj") != "") joInsuAdmObj = JObject.Parse(JsonHelper.getDestValue(joInParam, "insuAdmObj"));
                joInterface = JObject.Parse(JsonHelper.getDestValue(joInParam, "interfaceinfo")); // joInterface为接口信息
                businessType = JsonHelper.getDestValue(joInParam, "businessType");                // businessType为业务类型(N4，Y4，A4等)
                operationType = JsonHelper.getDestValue(joInParam, "operationType");              // opertaionType为业务操作
                Variables.Global.pat.businessType = businessType;
                // The two-character prefix test covers M6, M6C, M6Confirm and M6CallBack alike.
                if (businessType.Substring(0, 2) == "M6")
                {
                    string onlineYBFalg = JsonHelper.getDestValue(joInParam, "insuAdmObj.onlineYBFalg");
                    if (string.IsNullOrEmpty(onlineYBFalg)) onlineYBFalg = "N";
                    // Environment.CurrentDirectory is process-wide. Once the flag is Y, the new
                    // directory stays in force for the rest of the process, including later calls
                    // of any type.
                    if (onlineYBFalg == "Y") Environment.CurrentDirectory = @"D:\HttpServerAPI\bin\libs";
                }
                return 0;                                                                     // 成功则返回0
            }
            catch (Exception ex)
            {
                errMsg = "parseInparam 解析入参异常：" + ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 转义SQL字符串值中的单引号
        /// </summary>
        /// <param name="value"> 字符串值 </param>
        /// <returns> 转义后的值 </returns>
        private static string escapeSqlValue(string value)
        {
            // Doubles each single quote so the value can sit inside a quoted SQL literal. For
            // example, S'01 becomes S''01, and null becomes an empty string. Only the string
            // values in the settlement queries go through this. The numeric ids are concatenated
            // directly.
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// 接口初始化
        /// </summary>
        /// <param name="InParam"> 入参 </param>
        /// <returns></returns>
        public String Init(String InParam)
        {
            // The result is always an IRIS-style JSON string, never an exception. init turns it
            // back into a code through parseIrisRtnValue, and the finally block logs whichever
            // string is returned.
            string outParam;
            string errMsg = "";
            JObject joResult = new JObject();
            try
            {
                // If environment setup fails, the method returns code -100 before any sign-in is
                // tried.
                if (hBus.initEnvironment(InParam, out outParam) != 0)
                {
                    errMsg = JsonHelper.setExceptionJson(-100, "initEnvironment 失败", outParam).ToString(); // Json化
                    return errMsg;
                }                
                
                // isSigned takes the sign number by ref. When an open sign-in record exists, its
                // number is already in Global.curEvt.signno, and no center call is made.
                if (!mIS.isSigned(ref Global.curEvt.signno))  // 查询签到表是否有未签退的尾笔记录
                {
                    // 不进行医保对照及公卫定点业务无需签到(CloudImageUpload)
                    if (businessType != "BasicData" && businessType != "CloudImageUpload")
                    {
                        if (cBus.signIn(out joResult) != 0)    // 调用中心签到交易
                        {
                            errMsg = JsonHelper.setExceptionJson(-1, "签到异常", (string)joResult["err_msg"]).ToString();
                            return errMsg;
                        }

                        // The sign number comes from the center's answer at
                        // output.signinoutb.sign_no. Later center calls made through the shared
                        // Global use it.
                        Global.curEvt.signno = JsonHelper.getDestValue(joResult, "output.signinoutb.sign_no");   // global.curEvt.signno 为签到流水号
                        // If saving the sign-in record fails, the center sign-in still counts. The
                        // answer keeps code 0 and only its message reports the local failure.
                        if (mIS.saveSignRecord(Global.curEvt.signno, out outParam) != 0)                       // 若签到成功则记录签到表
                        {
                            errMsg = JsonHelper.setIrisReturnValue(0, "中心签到成功但插入签到表失败:" + outParam, null).ToString();
                        }
                        else
                        {
                            errMsg = JsonHelper.setIrisReturnValue(0, "签到成功", joResult).ToString();
                        }
                    }
                    else
                    {
                        // For BasicData and CloudImageUpload, a fixed sign number is assigned
                        // without any center call, and the answer is a code-0 result.
                        Global.curEvt.signno = "ABC123";
                        errMsg = JsonHelper.setIrisReturnValue(0, "初始化成功（医保对照不初始化）！", null).ToString();
                    }
                }
                else
                {
                    errMsg = JsonHelper.setIrisReturnValue(0, "初始化成功！", null).ToString();
                }
                return errMsg;
            }
            catch (Exception ex)
            {
                errMsg = JsonHelper.setExceptionJson(-100, "Init 异常", ex.Message).ToString();
                return errMsg;
            }
            finally
            {
                Global.writeLog("初始化结果：" + errMsg);
            }
        }



        /// <summary>
        /// Bridges the string result of Init to the int convention used by every entry point: 0
        /// when parseIrisRtnValue accepts Init's JSON, otherwise -1 with an exception JSON in
        /// outParam. Any exception while parsing Init's answer also gives -1.
        /// </summary>
        int init(string inParam, out string outParam)
        {
            outParam = "";
            try
            {
                string rtnMsg;
                JObject rtnInitMsg = JObject.Parse(Init(inParam));                                                         // 签到交易
                // rtnMsg receives the text from Init's answer and is only used in the error JSON.
                if (JsonHelper.parseIrisRtnValue(rtnInitMsg, out rtnMsg) != 0)        //如果初始化不成功，报错误提示信息
                {
                    outParam = JsonHelper.setExceptionJson(-100, "init(HIS医保环境初始化)", rtnMsg).ToString();
                    return -1;
                }
                return 0;
            }
            catch (Exception ex)
            {
                outParam = JsonHelper.setExceptionJson(-100, "init(HIS医保环境初始化)异常", ex.Message).ToString();
                return -1;
            }
        }


        /// <summary>
        ///  读取患者信息
        /// </summary>
        /// <param name="InParam"> 入参 </param>
        /// <returns></returns>
        public String GetPatientInfo(String InParam)
        {
            // GetPatientInfo does not call parseInparam, so the instance fields are not reloaded
            // for this call. It parses the request itself after init.
            Global.writeLog("GetPatientInfo入参:" + JsonHelper.Compress(InParam));
            string errRtn = "";
            string outParam;
            if (init(InParam, out outParam) != 0)
            {
                errRtn = outParam;
                return errRtn;
            }
            // These locals hide the fields of the same names. The switch below uses this request's
            // businessType, even though Init above checked the field.
            JObject joInParam = JObject.Parse(InParam);
            string businessType = JsonHelper.getDestValue(joInParam, "businessType");
            try
            {
                // Only M1 and Z1 are handled. Any other businessType leaves errRtn empty, and the
                // empty string is the answer.
                switch (businessType)
                {
                    case "M1":                                                                                      // 读卡+展示人员信息
                        // M1 and Z1 differ in one check: M1 rejects an empty card result before
                        // showing it, while Z1 passes whatever readCard returned straight to
                        // showPatInfo.
                        if (hBus.readCard(out outParam) != 0)      // 先调用HIS程序完成读卡或其它形式获取到卡结构化信息
                        {
                            errRtn = JsonHelper.setExceptionJson(-100, "读卡失败！", outParam).ToString();
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(outParam))
                            {
                                errRtn = JsonHelper.setExceptionJson(-100, "读卡失败！", "读卡信息为空").ToString();
                            }
                            else
                            {
                                // The card text is passed in by value before the out argument is
                                // written, so outParam can serve as both input and output of the
                                // same call.
                                if (hBus.showPatInfo(outParam, out outParam) != 0)                          // 展示读卡信息
                                {
                                    errRtn = outParam;
                                }
                                else
                                {
                                    // The form's output must parse as a JSON object. Otherwise
                                    // JObject.Parse throws, and the catch returns a -1 answer.
                                    errRtn = JsonHelper.setIrisReturnValue(0, "", JObject.Parse(outParam)).ToString();
                                }
                            }

                        }
                        break;
                    case "Z1":                                                                                     // 读卡+展示人员信息
                        if (hBus.readCard(out outParam) != 0)      // 先调用HIS程序完成读卡或其它形式获取到卡结构化信息
                        {
                            errRtn = JsonHelper.setExceptionJson(-100, "读卡失败！", outParam).ToString();
                        }
                        else
                        {
                            string cardInfo = outParam;
                            if (hBus.showPatInfo(cardInfo, out outParam) != 0)                          // 展示读卡信息
                            {
                                errRtn = outParam;
                            }
                            else
                            {
                                errRtn = JsonHelper.setIrisReturnValue(0, "", JObject.Parse(outParam)).ToString();
                            }
                        }
                        break;
                }
                return errRtn;
            }
            catch (Exception ex)
            {
                errRtn = JsonHelper.setIrisReturnValue(-1, "GetPatientInfo发生异常;" + ex.Message, null).ToString();
                return errRtn;
            }
            finally
            {
                // Runs on every path, including the early return after a failed init. That is why
                // errRtn is assigned before each return.
                Global.writeLog("GetPatientInfo出参:" + JsonHelper.Compress(errRtn));
            }
        }

        /// <summary>
        /// 登记
        /// </summary>
        /// <param name="InParam"> 入参 </param>
        /// <returns> 若执行成功则返回0，否则返回负数 </returns>
        public String Register(String InParam)
        {
            Global.writeLog("Register 入参:" + JsonHelper.Compress(InParam)); // 日志
            string errRtn = "";
            string inParam, outParam;
            try
            {
                // inParam is reused to carry parseInparam's error text, not request data.
                if (parseInparam(InParam, out inParam) != 0)  // 将传入的参数赋给globalPat
                {
                    errRtn = JsonHelper.setExceptionJson(-1, "", inParam).ToString();
                    return errRtn;
                }
                // init runs after parseInparam, so the businessType that Init checks for sign-in
                // belongs to this request.
                if (init(InParam, out outParam) != 0)
                {
                    errRtn = outParam;
                    return errRtn;
                }
                // The out argument writes straight into the static Global.pat and replaces the
                // patient object that any earlier call left there. Every branch below reads
                // patient data from that new object.
                hBus.GetRegPatInfo(businessType, joInParam, out Global.pat);
                switch (businessType)
                {
                    case "M2":                                                                      // 门诊登记
                        string patInfo = "";
                        // showPatientInfo answers "0" on success and an error JSON otherwise. On
                        // success, outParam holds the registration form output and patInfo holds
                        // the confirmed patient text.
                        inParam = showPatientInfo(out patInfo, out outParam);
                        if (!inParam.Equals("0"))
                        {
                            return inParam;
                        }
                        JObject readCardInfo = JObject.Parse(outParam);                                                    //  登记界面输出（data节点为2201入参）
                        // OutpatientReg reports errors as a JSON object (with errorCode), not as a code.
                        JObject joM2 = OutpatientReg(readCardInfo, patInfo); //(new 门诊登记接口)
                        errRtn = joM2["errorCode"] != null ? joM2.ToString() : JsonHelper.setIrisReturnValue(0, "门诊登记成功", joM2).ToString();

                        break;
                    // M2C, Z0 and Z6 do nothing. They break out of the switch, and the empty
                    // errRtn is returned as the answer.
                    case "M2C":

                        break;
                    case "Z0":                                              // 老版门诊挂号自助机接口

                        break;
                    case "Z2":                                              // 住院就诊登记
                        string regOutParam = "";      // 界面输入参数
                        // The work-injury flag is set only for insuType 410. Other values leave
                        // isWorkInjury as the object filled above has it.
                        if (Global.pat.insuType == "410")     // 工伤
                        {
                            Global.pat.isWorkInjury = true;
                        }

                        if (hBus.checkName(Global.pat.name, out inParam) != 0)
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "姓名校验异常！", inParam).ToString();
                            return errRtn;
                        }

                        // Only a return of 0 from the registration form continues. Any other
                        // result returns the form's output text as the error message.
                        if (hBus.showInPatRegisterForm(out regOutParam) == 0)                         // 显示登记面板
                        {
                            //--------------------------------------------2401住院登记 start-------------------------------
                            JObject richuInpar = JObject.Parse(JsonHelper.setCenterInpar_plain("2401", regOutParam));// 删除为null的输入参数(只传递不为空的参数)
                            // Two renderings of the same form output are kept. The plain one goes
                            // to the platform and HIS saves. This one is sent to the center and
                            // stored in the fee-audit rows.
                            JObject richuPlatformInpar = JObject.Parse(JsonHelper.setCenterInpar("2401", regOutParam));// 将参数赋为null
                            JObject jo = invoker.invokeCenterService("2401", richuPlatformInpar);                            //调入院登记

                            if (JsonHelper.parseCenterRtnValue(jo, out inParam) == 0)                                            // 解析中心返回值
                            {
                                // The three flags are added to the center's answer so that
                                // saveInpatRegisterInfo and returnRegisterInfo receive them.
                                // JObject.Add throws if the answer already has a property with one
                                // of these names.
                                jo.Add("validflag", 1);                                                                 // 添加登记字段
                                jo.Add("regstate", 1);
                                jo.Add("type", 1);
                                // The visit id is read from output.result.mdtrt_id here, while
                                // OutpatientReg reads output.data.mdtrt_id.
                                Global.pat.mdtrtID = JsonHelper.getDestValue(jo, "output.result.mdtrt_id");  // 获取登记流水号
                                // A failure to record the insurance info does not stop
                                // registration by itself. The operator decides, and only a No ends
                                // the call.
                                if (hBus.insertPatCurInsuInfo(JsonHelper.getDestValue(joParam, "patientInfo"), out outParam) != 0)
                                {
                                    if (DialogResult.Yes != MessageBox.Show(outParam, " 是否继续？ ", MessageBoxButtons.YesNo))
                                    {
                                        errRtn = JsonHelper.setExceptionJson(-1, "插入患者本次就诊用的参保信息，请联系管理员！", outParam).ToString();
                                        return errRtn;
                                    }
                                }

                                // From here the saves run in a fixed order: platform registration,
                                // full insurance info, admission audit row, default discharge
                                // audit row, then HIS. The first failure returns, and later saves
                                // are skipped.
                                if (mIS.saveInpatRegisterInfo(richuInpar, jo, out outParam) != 0)
                                {
                                    errRtn = JsonHelper.setExceptionJson(-1, "云平台保存登记信息", outParam).ToString();
                                    return errRtn;
                                }

                                JObject joArrangement = new JObject();
                                // The node patientInfo.output must be a JSON object. Otherwise the
                                // parse throws into the catch.
                                joArrangement.Add("output", JObject.Parse(JsonHelper.getDestValue(joParam, "patientInfo.output")));

                                if (mIS.saveMIPatFullInsuInfo(joArrangement, out outParam) != 0)  // 保存登记信息
                                {
                                    errRtn = JsonHelper.setExceptionJson(-1, "云平台保存登记全量信息失败", outParam).ToString();
                                    return errRtn;
                                }

                                if (mIS.saveDischargeAudit(3, 2, 0, richuPlatformInpar, out outParam) != 0)                   // 保存登记信息
                                {
                                    errRtn = JsonHelper.setExceptionJson(-1, "云平台保存费用核查入院登记信息", outParam).ToString();
                                    return errRtn;
                                }
                                // 设置默认出院费用核查信息


                                JObject virtualLetBackClone = (JObject)richuPlatformInpar.DeepClone();
                                virtualLetBackClone["input"]["mdtrtinfo"]["psn_setlway"] = "01";
                                virtualLetBackClone["input"]["mdtrtinfo"]["acct_used_flag"] = "1";
                                virtualLetBackClone["input"]["mdtrtinfo"]["mid_setl_flag"] = "0";
                                if (mIS.saveDischargeAudit(3, 3, 0, virtualLetBackClone, out outParam) != 0)                   // 保存默认出院登记费用核查信息
                                {
                                    errRtn = JsonHelper.setExceptionJson(-1, "云平台保存费用核查出院登记信息(默认)", outParam).ToString();
                                    return errRtn;
                                }

                                if (hIS.returnRegisterInfo(richuInpar, jo, out outParam) != 0)
                                {
                                    errRtn = JsonHelper.setExceptionJson(-1, "HIS平台保存登记信息", outParam).ToString();
                                    return errRtn;
                                }

                                errRtn = JsonHelper.setIrisReturnValue(0, "登记成功", null).ToString();
                                return errRtn;                           // 返回成功信息
                            }
                            else
                            {
                                   errRtn = JsonHelper.setExceptionJson(-1, "展示登记界面", inParam).ToString();
                                   return errRtn;
                            }
                        }
                        else
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "展示登记界面", regOutParam).ToString();
                            return errRtn;
                        }


                    case "Z2C":
                        // The platform registration is looked up first, because the insurance type
                        // it returns decides the work-injury flag before the center cancellation
                        // is called.
                        if (mIS.queryRegisterInfo(1, out outParam) != 0)             // 1：住院
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "查询患者云平台登记信息", outParam).ToString();
                            return errRtn;
                        }
                        JObject queryInOutParam = JObject.Parse(outParam);                 // queryInOutParam为输入输出参数
                        Global.pat.insuType = JsonHelper.getDestValue(queryInOutParam, "data.InsuType");// 获取患者医保类型
                        if (Global.pat.insuType == "410")     // 工伤
                        {
                            Global.pat.isWorkInjury = true;
                        }
                        // A center failure is tolerated in two ways. If its message contains the
                        // "no valid registration" text, cancellation goes on silently. Any other
                        // failure asks the operator, and only Yes goes on.
                        if (cBus.cancleRegister("2404", out outParam) != 0)  // 住院登记撤销
                        {
                            int i = outParam.IndexOf("不存在有效的就诊登记信息");
                            if (i < 0)
                            {
                                DialogResult rst = MessageBox.Show("医保中心提示：" + outParam + "，是否强制撤销HIS医保登记信息？", "提示", MessageBoxButtons.YesNo);
                                if (DialogResult.Yes != rst)
                                {
                                    errRtn = JsonHelper.setExceptionJson(-1, "中心取消登记失败，", outParam).ToString();
                                    return errRtn;
                                }
                            }

                        }

                        // After the center step, the platform and then HIS are cancelled, and
                        // either failure returns. The fee deletion that follows ignores its
                        // result, and patInfo only receives its output.
                        if (mIS.cancleRegister(1, out outParam) != 0)                    // 1表示住院取消登记
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "中心取消登记成功，但云医保平台取消失败，", outParam).ToString();
                            return errRtn;
                        }

                        if (hIS.cancleRegister(out outParam) != 0)
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "中心和云医保平台取消登记成功，但HIS取消失败，", outParam).ToString();
                            return errRtn;
                        }

                        mIS.deleteFee(out patInfo);
                        errRtn = JsonHelper.setIrisReturnValue(0, "取消医保登记成功", null).ToString();
                        return errRtn;

                    case "Z6":          // 出院登记
                        break;
                    case "Z6C":                                                                                       // 住院出院登记撤销


                        // Only the center's 2405 call is made for this undo. No platform or HIS
                        // record is changed here.
                        if (mIS.queryRegisterInfo(1, out outParam) != 0)             // 1：住院
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "查询患者云平台登记信息", outParam).ToString();
                            return errRtn;
                        }
                        JObject joRegister = JObject.Parse(outParam);
                        Global.pat.insuType = JsonHelper.getDestValue(joRegister, "data.InsuType");
                        if (Global.pat.insuType == "410")     // 工伤
                        {
                            Global.pat.isWorkInjury = true;
                        }
                        if (cBus.cancleRegister("2405", out patInfo) != 0)                                            // 住院出院登记撤销
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "取消出院登记", patInfo).ToString();
                            return errRtn;
                        }
                        errRtn = JsonHelper.setIrisReturnValue(0, "取消出院登记成功", null).ToString();
                        return errRtn;                           // 返回成功信息

                    // Unknown business types return -1. The return after the switch is reached
                    // only through the cases that break.
                    default:
                        errRtn = JsonHelper.setExceptionJson(-1, "Register 交易", "传入的业务编码不对！").ToString();
                        return errRtn;
                }
                return errRtn;
            }
            catch (Exception ex)
            {
                errRtn = JsonHelper.setIrisReturnValue(-1, "Register 发生异常;" + ex.Message, null).ToString();
                return errRtn;
            }
            finally
            {
                Global.writeLog("Register 出参:" + JsonHelper.Compress(errRtn));
            }
        }

        /// <summary>
        /// 费用上传
        /// </summary>
        /// <param name="InParam"> 入参 </param>
        /// <returns></returns>
        public String FeeUpload(String InParam)
        {
            Global.writeLog("FeeUpload 入参:" + JsonHelper.Compress(InParam));
            string errRtn = "", inParam, outParam;
            try
            {
                if (parseInparam(InParam, out inParam) != 0)
                {
                    errRtn = JsonHelper.setExceptionJson(-1, "", inParam).ToString();
                    return errRtn;
                }
                if (init(InParam, out outParam) != 0)
                {
                    errRtn = outParam;
                    return errRtn;
                }

                // Reloads Global.pat for this request. The configuration load that follows comes
                // before the switch, so each branch's PreOrInprocessAnalysis call runs after it.
                hBus.GetFeeHisInfo(businessType, joInParam, out Global.pat);
                hBus.getPreAndInProcessConfingure();
                switch (businessType)
                {
                    // M3 and M3C break without doing anything, so the answer is an empty string.
                    case "M3":                            // 门诊医嘱上传
                    case "M3C":
                        break;                          // 门诊医嘱上传
                    case "Z3":                           // 住院费用上传
                        if (mIS.queryRegisterInfo(1, out outParam) != 0)             // 1:住院
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "查询患者云平台登记信息", outParam).ToString();
                            return errRtn;
                        }
                        JObject jhInParam = JObject.Parse(outParam);

                        // medType and insuType come from the platform registration record, not
                        // from the request, and Global.pat carries them to the calls below.
                        Global.pat.medType = JsonHelper.getDestValue(jhInParam, "data.MedicalType");   //获取该患者的医疗类别来判断是中途结算还是最终结算
                        Global.pat.insuType = JsonHelper.getDestValue(jhInParam, "data.InsuType");
                        if (Global.pat.insuType == "410")     // 工伤
                        {
                            Global.pat.isWorkInjury = true;
                        }
                        // Z3 first clears any earlier upload at the center and in the platform,
                        // and both results are discarded. A failure here does not stop the 3101
                        // analysis and the new upload.
                        cBus.cancleFeeUpload("2302", out inParam);  // 取消费用上传
                        mIS.deleteFee(out inParam);                 // 删除该患者上传的明细

                        if (hBus.PreOrInprocessAnalysis("IPChargeRegistrationTrigScen", "3101", out inParam) != 0)
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "【3101】医保明细审核事中分析服务调用失败", inParam).ToString();
                            return errRtn;
                        }



                        // Only the upload's result decides success. The earlier clearing calls
                        // have no effect on the answer.
                        if (hBus.uploadFee("2301", 50, out outParam) != 0)   // 费用上传(总接口)
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "费用上传", outParam).ToString();
                            return errRtn;
                        }
                        errRtn = JsonHelper.setIrisReturnValue(0, "住院费用上传成功", null).ToString();
                        return errRtn;

                    case "Z3C":
                        if (mIS.queryRegisterInfo(1, out outParam) != 0)             // 1:住院
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "查询患者云平台登记信息", outParam).ToString();
                            return errRtn;
                        }
                        JObject jhInParam1 = JObject.Parse(outParam);
                        Global.pat.medType = JsonHelper.getDestValue(jhInParam1, "data.MedicalType");   //获取该患者的医疗类别来判断是中途结算还是最终结算
                        Global.pat.insuType = JsonHelper.getDestValue(jhInParam1, "data.InsuType");
                        if (Global.pat.insuType == "410")     // 工伤
                        {
                            Global.pat.isWorkInjury = true;
                        }
                        // Z3C repeats the same clearing as Z3, but here each failure stops the
                        // call with an error.
                        if (cBus.cancleFeeUpload("2302", out outParam) != 0)
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "取消中心费用", outParam).ToString();
                            return errRtn;
                        }

                        if (mIS.deleteFee(out outParam) != 0)
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "删除医保平台费用", outParam).ToString();
                            return errRtn;
                        }

                        errRtn = JsonHelper.setIrisReturnValue(0, "住院费用上传取消成功", null).ToString();
                        return errRtn;                           // 返回成功信息

                    default:
                        errRtn = JsonHelper.setExceptionJson(-1, "FeeUpload 交易", "传入的业务编码不对！").ToString();
                        return errRtn;

                }  //switch

                return errRtn;
            }
            catch (Exception ex)
            {
                errRtn = JsonHelper.setExceptionJson(-1, "FeeUpload 交易", ex.Message).ToString();
                return errRtn;
            }
            finally
            {
                Global.writeLog("FeeUpload 出参：" + JsonHelper.Compress(errRtn));
            }
        }



        /// <summary>
        ///   门诊登记
        /// </summary>
        /// <param name="joReg"> 读卡及登记信息 </param>
        /// <param name="patInfo"> 患者参保信息 </param>
        /// <returns> 中心返回结果，失败时返回错误信息 </returns>
        public JObject OutpatientReg(JObject joReg, string patInfo)
        {
            // Takes the data node of the form output, wraps it as a 2201 center input and sends
            // it. The mdtrt_id from the answer goes into Global.pat, and the patient's insurance
            // info is then recorded.
            JObject joInpar = JObject.Parse(JsonHelper.getDestProperty(joReg, "data"));          // getDestProperty取的是"data"节点对象
            joInpar = JObject.Parse(JsonHelper.setCenterInpar("2201", joInpar));
            JObject joOutpar = invoker.invokeCenterService("2201", joInpar);                     // joOurpar为中心传出参数
            String errRst = "";
            if (JsonHelper.parseCenterRtnValue(joOutpar, out errRst) != 0)
            {
                // Callers tell failure from success by the presence of errorCode, so a success
                // answer from the center must not carry that key.
                return JsonHelper.setExceptionJson(-1, "医保挂号", errRst);                       // 无法读取就返回错误信息
            }
            Global.pat.mdtrtID = JsonHelper.getDestValue(joOutpar, "output.data.mdtrt_id");      // 获取医保流水号

            // 记录参保信息
            String outParam;
            // A failure to record the insurance info only asks the operator. Yes returns the
            // center answer as success, and No returns an error object.
            if (hBus.insertPatCurInsuInfo(patInfo, out outParam) != 0)
            {
                if (DialogResult.Yes != MessageBox.Show(outParam, " 是否继续？ ", MessageBoxButtons.YesNo))
                {
                    return JsonHelper.setExceptionJson(-1, "插入患者本次就诊用的参保信息，请联系管理员！是否继续？", outParam);
                }
            }

            return joOutpar;                                                                            // 返回成功信息
        }

        /// <summary>
        /// 展示就医身份和登记信息
        /// </summary>
        /// <param name="outParam"> 出参 </param>
        /// <returns> 返回确定按钮的之后的值 </returns>
        private string showPatientInfo(out string patInfo, out string outParam)
        {
            // Runs the interactive steps in order: read card, confirm patient, fill Global.pat,
            // check the name, show the registration form. The first failure returns its error
            // JSON, and success returns the literal "0".
            patInfo = "";
            if (hBus.readCard(out outParam) != 0)                // 读卡
            {
                return JsonHelper.setExceptionJson(-100, "读卡失败！", outParam).ToString();
            }

            patInfo = outParam;
            if (hBus.showPatInfo(patInfo, out outParam) != 0)        // 展示读卡信息界面只有取消或确定
            {
                return JsonHelper.setExceptionJson(-100, "操作员取消！", outParam).ToString();
            }
            // patInfo is replaced by the confirmed text from the patient form, so callers get the
            // confirmed data, not the raw card output.
            patInfo = outParam;

            string retErrInf = "";
            // Global.pat has to be filled here, before checkName, because checkName reads
            // Global.pat.name.
            if (hBus.setGlobalPatAfaterShowPatInfo(patInfo, out retErrInf) != 0)
            {
                return JsonHelper.setExceptionJson(-1, "setGlobalPatAfaterShowPatInfo", retErrInf).ToString();
            }

            if (hBus.checkName(Global.pat.name, out retErrInf) != 0)
            {
                return JsonHelper.setExceptionJson(-1, "校验HIS与医保姓名是否一致", retErrInf).ToString();
            }
            if (hBus.showOutPatRegisterForm(out outParam) != 0)    // 登记面板
            {
                return JsonHelper.setExceptionJson(-1, "显示登记面板", outParam).ToString();
            }
            return "0";
        }

        /// <summary>
        /// 结算
        /// </summary>
        /// <param name="InParam"> 入参 </param>
        /// <returns> 若执行成功则返回0，否则返回负数 </returns>
        public String Settlement(String InParam)
        {
            Global.writeLog("Settlement 入参：" + JsonHelper.Compress(InParam));
            string errRtn = "", inParam, outParam;
            try
            {
                if (parseInparam(InParam, out inParam) != 0)
                {
                    errRtn = JsonHelper.setExceptionJson(-1, "", inParam).ToString();
                    return errRtn;
                }
                if (init(InParam, out outParam) != 0)
                {
                    errRtn = outParam;
                    return errRtn;
                }

                // Reloads Global.pat for this request and loads the pre-analysis configuration
                // before the switch, just as FeeUpload does.
                hBus.GetSettlementHisInfo(businessType, joInParam, out Global.pat);  // 初始化全局变量
                hBus.getPreAndInProcessConfingure();
                switch (businessType)
                {
                    // M4 and M4C break without doing anything, so the answer is an empty string.
                    case "M4":                                      // 门诊特殊病种待遇认定
                    case "M4C":
                        break;                                      // 门诊特殊病种待遇认定

                    case "M5":             // 门诊结算
                        string patInfo = "";
                        string inPa = showPatientInfo(out patInfo, out outParam);
                        if (!inPa.Equals("0"))
                        {
                            return inPa;
                        }
                        JObject settleJo = JObject.Parse(outParam);                                                     // settleJo为结算信息            
                        // regJo is built only for the platform save below. OutpatientReg builds
                        // its own 2201 input from settleJo.
                        JObject regJo = JObject.Parse(JsonHelper.getDestProperty(settleJo, "data"));                    // regJo为登记信息
                        regJo = JObject.Parse(JsonHelper.setCenterInpar("2201", regJo));
                        JObject joRegResult = OutpatientReg(settleJo, patInfo);        // joRegResult为门诊登记返回结果
                        if (joRegResult["errorCode"] != null)                           // 登记失败时返回错误信息
                        {
                            errRtn = joRegResult.ToString();
                            return errRtn;
                        }



                        JObject jo_SettleOutPatPar = new JObject();
                        JObject jo_SettleOutPat = new JObject();
                        jo_SettleOutPatPar.Add("mdtrtinfo", JObject.Parse(JsonHelper.getDestValue(settleJo, "mdtrtinfo"))); // 将就诊信息节点添加到结算节点上
                        jo_SettleOutPatPar.Add("diseinfo", JArray.Parse(JsonHelper.getDestValue(settleJo, "diseinfo")));// 将诊断信息节点添加到结算节点上
                        // The visit id entered on the form is replaced by the one the 2201 call
                        // just returned, so 2203 refers to the new registration.
                        jo_SettleOutPatPar["mdtrtinfo"]["mdtrt_id"] = Global.pat.mdtrtID;
                        // Two renderings of the 2203 input, as in Z2: the plain one is stored with
                        // the registration, and the other is sent to the center.
                        jo_SettleOutPat = JObject.Parse(JsonHelper.setCenterInpar_plain("2203", jo_SettleOutPatPar));        // 删除为null的输入参数(只传递不为空的参数) // 入库用的参数
                        jo_SettleOutPatPar = JObject.Parse(JsonHelper.setCenterInpar("2203", jo_SettleOutPatPar));           // 请求医保服务所用的入参

                        // 保存门诊登记信息
                        joRegResult.Add("validflag", 1);
                        // The type value 3 marks this registration as outpatient, whereas Z2
                        // stores 1.
                        joRegResult.Add("regstate", 1);
                        joRegResult.Add("type", 3);

                        // The registration is saved to the platform before the 2203 upload. If the
                        // save fails, the call returns and no upload is made.
                        if (mIS.saveOutpatRegisterInfo(regJo, joRegResult, jo_SettleOutPat, out patInfo) != 0) // 保存信息不成功弹出错误提示信息
                        {
                            return JsonHelper.setExceptionJson(-1, "中心登记成功但医保平台保存失败，请联系管理员！", patInfo).ToString();
                        }


                        JObject jo_2203 = invoker.invokeCenterService("2203", jo_SettleOutPatPar);     // 门诊就诊信息上传
                        if (JsonHelper.parseCenterRtnValue(jo_2203, out outParam) != 0)                              // 无法正确获取返回值则返回错误信息
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "门诊就诊信息上传", outParam).ToString();
                            return errRtn;
                        }

                        if (hBus.PreOrInprocessAnalysis("OPChargeRegistrationTrigScen", "3101", out outParam) != 0)
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "【3101】医保明细审核事中分析服务调用失败", outParam).ToString();
                            return errRtn;
                        }


                        if (hBus.uploadFee("2204", 50, out outParam) != 0)        // 费用明细上传
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "费用上传", outParam).ToString();
                            return errRtn;
                        }

                        // Runs after the fee upload, so the total comes from the details just
                        // uploaded. For example, if the platform reports data.Sumamt as 125.50,
                        // that string becomes medfee_sumamt.
                        if (mIS.getSumFee(out outParam) != 0)        // 获取医保费用各项汇总金额
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "获取医保费用各项汇总金额", outParam).ToString();
                            return errRtn;
                        }
                        JObject sumFeeInfo = JObject.Parse(outParam);

                        JObject preSettlement = JObject.Parse(JsonHelper.getDestValue(settleJo, "settlement")); // 结算信息preSettlement(输入输出参数)

                        preSettlement["mdtrt_id"] = Global.pat.mdtrtID;
                        preSettlement["medfee_sumamt"] = JsonHelper.getDestValue(sumFeeInfo, "data.Sumamt");

                        // This override reads the operationType field from the current request.
                        // The trigger choice below reads Global.operationType, which this method
                        // does not set.
                        if ("RegisterOP".Equals(operationType))
                        {
                            preSettlement["med_type"] = "12";
                        }

                        if (hBus.PreOrInprocessAnalysis("OPPreSetTrigScen", "3102", out outParam) != 0)
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "【3102】医保明细审核事中分析服务调用失败", outParam).ToString();
                            return errRtn;
                        }


                        // The pre-settlement form gets the prepared settlement object. A non-zero
                        // result stops the call before the 3102 analysis and the 2207 settlement.
                        if (hBus.preSettlement_OutPat(preSettlement, out outParam) != 0) // 展示结算信息
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "结算信息展示", outParam).ToString();
                            return errRtn;
                        }

                        string trigScen;
                        if (Global.operationType.Equals("RegisterOP"))
                        {
                            trigScen = "OPRegTrigScen";
                        }
                        else
                        {
                            trigScen = "OPSetTrigScen";
                        }

                        if (hBus.PreOrInprocessAnalysis(trigScen, "3102", out outParam) != 0)
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "【3102】医保明细审核事中分析服务调用失败", outParam).ToString();
                            return errRtn;
                        }

                        // 门诊结算
                        JObject jOut_Settlement = new JObject();
                        // The certificate number is taken from Global.pat, not from the form, and
                        // the settlement is sent wrapped in a data node.
                        preSettlement["mdtrt_cert_no"] = Global.pat.mdtrtcertNO;
                        jOut_Settlement.Add("data", preSettlement);
                        JObject jo_2207 = invoker.invokeCenterService("2207", JsonHelper.setCenterInpar("2207", jOut_Settlement));    // 门诊结算2207

                        if (JsonHelper.parseCenterRtnValue(jo_2207, out outParam) != 0)//  门诊结算
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "结算失败", outParam).ToString();
                            return errRtn;
                        }

                        // saveSettlement reads admType and ExpContent from Global.pat, so these
                        // two values are set just before it.
                        Global.pat.admType = 1;                // 结算使用的参数
                        Global.pat.ExpContent = "";
                        if (mIS.saveSettlement(jo_2207, out outParam) != 0)
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "结算成功，但云医保平台保存失败", outParam).ToString();
                            return errRtn;
                        }
                        if (mIS.saveSettlementDetail(jo_2207, out outParam) != 0)
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "云医保平台保存结算明细失败", outParam).ToString();
                            return errRtn;
                        }

                        // output.setlinfo from the 2207 answer must be a JSON object. It is handed
                        // to HIS along with the prepared settlement input.
                        JObject jsetm = JObject.Parse(JsonHelper.getDestValue(jo_2207, "output.setlinfo"));                // 取需要的字段
                        if (hIS.returnOutpatSettlementInfo(preSettlement, jsetm, out outParam) != 0)          // 将医保中心返回的结算信息返回给HIS
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "返回结算信息给HIS", outParam).ToString();
                            return errRtn;
                        }
                        JObject joOut = JObject.Parse(outParam);

                        if (hBus.returnToFrontEndAfterSettlement(jo_2207, joOut, out outParam) != 0)
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "结算成功，但组织返回结算信息失败", outParam).ToString();
                            return errRtn;
                        }

                        //一码付处理逻辑
                        if (Global.pat.isOneCodePayEnabled)
                        {
                            // When the code payment fails, the operator is warned and the normal
                            // settlement answer below is still returned. When it succeeds, its own
                            // output replaces that answer.
                            OneCodePay oneCodePay = new OneCodePay();
                            if (oneCodePay.GetCertAndSendToHis(Global.Set.psnCashAmt, out inParam) != 0)
                            {
                                MessageBox.Show("一码付支付失败！如需要用一码付，请退费后重新结算!");

                            }
                            else
                            {
                                Global.writeLog("一码付成功，返回给HIS" + inParam);
                                errRtn = inParam;
                                return errRtn;
                            }
                        }
                        errRtn = JsonHelper.setIrisReturnValue(0, "结算成功", JObject.Parse(outParam)).ToString();
                        return errRtn;                 // 返回成功信息


                    case "M5C":

                        // Builds the lookup by string concatenation. For example, hospitalDr 2,
                        // interfaceDr 5 and settlID S'1 produce "... AND Hospital_Dr=2 AND
                        // Interface_Dr=5 AND SettlementID ='S''1'".
                        string sqlStr = "SELECT * FROM  BS_MedInsuSettlement WHERE billType = 1 and ValidFlag = 1 ";
                        sqlStr = sqlStr + " AND Hospital_Dr=" + Global.inf.hospitalDr.ToString() + " AND Interface_Dr=" + Global.inf.interfaceDr.ToString();
                        sqlStr = sqlStr + " AND SettlementID ='" + escapeSqlValue(Global.pat.settlID) + "'";
                        JObject joQuery = new JObject();
                        joQuery.Add("sqlStr", sqlStr);
                        JObject joBK = mIS.QuerySettlementInfo(joQuery);
                        // The insured place is taken from the SpecialType column of the first row,
                        // and the value GGS in that same column sets the work-injury flag.
                        Global.pat.insuplc_admdvs = JsonHelper.getDestValue(joBK, "result.data[0].SpecialType");// 获取参保地

                        if (JsonHelper.getDestValue(joBK, "result.data[0].SpecialType") == "GGS")
                        {
                            Global.pat.isWorkInjury = true;
                        }

                        string cancelSetlID = "";
                        // When the center cancellation fails, the branch depends on the message.
                        // Without the "invalid visit" text, the operator may force the
                        // cancellation, which sets cancelSetlID to YC. With that text, the method
                        // checks for a refund record and returns.
                        if (cBus.cancleSettlement("2208", out outParam) != 0)// 撤销结算
                        {
                            int i = outParam.IndexOf("获取到的就诊信息为无效状态，不能办理结算撤销业务");
                            if (i < 0)
                            {
                                DialogResult rst = MessageBox.Show("医保中心提示：" + outParam + "，是否强制撤销HIS结算信息？", "提示", MessageBoxButtons.YesNo);
                                if (DialogResult.Yes != rst)
                                {
                                    errRtn = JsonHelper.setExceptionJson(-1, "中心取消结算失败，", outParam).ToString();
                                    return errRtn;
                                }
                                // YC is a marker, not a settlement id. It is handed to the
                                // platform cancellation and makes the step below skip the center
                                // fee and registration undo.
                                cancelSetlID = "YC";
                            }
                            else
                            {
                                errRtn = JsonHelper.setExceptionJson(-1, "取消中心结算", outParam).ToString();

                                // Looks for exactly one refund row (ValidFlag 0, BillType -1) for
                                // this settlement. Only then is the operator offered a forced HIS
                                // refund.
                                sqlStr = " SELECT * FROM  BS_MedInsuSettlement WHERE  ValidFlag = 0 AND BillType = -1 ";
                                sqlStr = sqlStr + " AND Hospital_Dr=" + Global.inf.hospitalDr.ToString() + " AND Interface_Dr=" + Global.inf.interfaceDr.ToString();
                                sqlStr = sqlStr + " AND SettlementID ='" + escapeSqlValue(Global.pat.settlID) + "'";
                                joQuery = new JObject();
                                joQuery.Add("sqlStr", sqlStr);
                                JObject joBKRefund = mIS.QuerySettlementInfo(joQuery);
                                JArray joBK2 = JArray.Parse(JsonHelper.getDestValue(joBKRefund, "result.data"));
                                if (joBK2.Count == 1)
                                {
                                    DialogResult rst = MessageBox.Show("中心提示：" + outParam, " 该费用在医保中心已成功退费但在HIS未成功退费，是否强制退HIS费用？ ", MessageBoxButtons.YesNo);
                                    if (DialogResult.Yes == rst)
                                    {
                                        // With Yes, the answer carries code 0, so the caller goes
                                        // on to refund in HIS. With No, errRtn keeps the -1 answer
                                        // set above.
                                        errRtn = JsonHelper.setExceptionJson(0, "该费用在医保中心已成功退费但在HIS未成功退费，收款员选择强制退HIS费用！", outParam).ToString();
                                    }
                                }
                                else
                                {
                                    errRtn = JsonHelper.setExceptionJson(-1, "取消中心结算(云医保平台未退费或未查询到退费记录)", outParam).ToString();
                                }

                                return errRtn;
                            }


                        }
                        else
                        {
                            // On success, the settlement id to cancel on the platform comes from
                            // the center's answer at output.setlinfo.setl_id.
                            cancelSetlID = JsonHelper.getDestValue(JObject.Parse(outParam), "output.setlinfo.setl_id");
                        }

                        // A platform failure here is recorded in errRtn but does not return, so
                        // the steps below still run.
                        if (mIS.cancleSettlement(cancelSetlID, out outParam) != 0)   // 中心取消结算信息成功后，本地数据库的错误不影响回滚中心医保结算的取消
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "取消平台结算信息", outParam).ToString();

                        }
                        // The fee and registration undo runs only when the center cancellation
                        // succeeded. After a forced YC cancellation it is skipped.
                        if (cancelSetlID != "YC")
                        {
                            if (cBus.cancleFeeUpload("2205", out patInfo) != 0)  // 取消费用上传
                            {
                                errRtn = JsonHelper.setExceptionJson(-1, "取消中心费用", patInfo).ToString();
                                return errRtn;
                            }

                            if (mIS.deleteFee(out patInfo) != 0)
                            {
                                errRtn = JsonHelper.setExceptionJson(-1, "删除医保平台费用", patInfo).ToString();
                                return errRtn;
                            }

                            if (cBus.cancleRegister("2202", out outParam) != 0)  // 门诊登记撤销
                            {
                                errRtn = JsonHelper.setExceptionJson(-1, "中心取消登记失败，", outParam).ToString();
                                return errRtn;
                            }

                            if (mIS.cancleRegister(3, out outParam) != 0) // 3表示门诊取消登记
                            {
                                errRtn = JsonHelper.setExceptionJson(-1, "中心取消登记成功，但云医保平台取消失败，", outParam).ToString();
                                return errRtn;
                            }
                        }


                        // HIS is cancelled last, using joParam from the request. Its failure is
                        // the last point at which the call can still end with an error.
                        if (hIS.cancleSettlementInfo(joParam, out outParam) != 0)
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "取消HIS结算信息", outParam).ToString();
                            return errRtn;
                        }
                        errRtn = JsonHelper.setIrisReturnValue(0, "取消结算成功", null).ToString();
                        return errRtn;


                    case "M6":  // 云端门诊统筹结算（移动支付）

                        // MobilePay reports construction problems through the out string. Any
                        // non-empty text stops the branch with a -1 answer.
                        MobilePay mobilePayInfo = new MobilePay(InParam, out errRtn);
                        if (errRtn != "")
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "Settlement 交易", errRtn).ToString();
                            return errRtn;
                        }

                        if (mobilePayInfo.MobilePaySettlement(out outParam) != 0)
                            errRtn = JsonHelper.setExceptionJson(-1, "Settlement 交易", outParam).ToString();
                        else
                            errRtn = outParam;
                        return errRtn;
                    case "M6C":

                        // Reads the online flag from the insuAdmObj parsed for this request. When
                        // it is missing, MSettl.onlineYBFalg is set to N before the cancellation.
                        string onlineYBFalg = JsonHelper.getDestValue(joInsuAdmObj, "onlineYBFalg");

                        MobilePay m1Settl = new MobilePay(InParam, out errRtn);
                        if (errRtn != "")
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "Settlement 交易", errRtn).ToString();
                            return errRtn;
                        }
                        if (string.IsNullOrEmpty(onlineYBFalg)) m1Settl.MSettl.onlineYBFalg = "N"; else m1Settl.MSettl.onlineYBFalg = onlineYBFalg;
                        // Both outcomes are wrapped by setExceptionJson. Success uses code 0, so
                        // even a successful cancellation answers in the exception format.
                        if (m1Settl.MobilePayCancelSettlement(out outParam) != 0)
                            errRtn = JsonHelper.setExceptionJson(-1, "Settlement 交易", outParam).ToString();
                        else
                            errRtn = JsonHelper.setExceptionJson(0, "Settlement 交易", outParam).ToString();
                        return errRtn;


                    case "M6Confirm":  // 云端门诊统筹结算确认
                        MobilePay mobilePayCfm = new MobilePay(InParam, out errRtn);
                        if (errRtn != "")
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "Settlement 交易", errRtn).ToString();
                            return errRtn;
                        }

                        if (mobilePayCfm.MobilePayConfirmSettlement(out outParam) != 0)
                            errRtn = JsonHelper.setExceptionJson(-1, "Settlement 交易", outParam).ToString();
                        else
                            errRtn = outParam;
                        return errRtn;


                    case "M6CallBack":  // 云端门诊统筹结算回调医保中心

                        // Adds an insuAdmObj with an empty payOrdId to the raw request before
                        // handing it to MobilePay. JObject.Add throws if the request already has
                        // insuAdmObj. The instance field is also replaced by this new object.
                        JObject jo_mobilePay = JObject.Parse(InParam);
                        joInsuAdmObj = new JObject();                // 构建参保信息
                        joInsuAdmObj.Add("payOrdId", "");        // 商户订单支付订单号
                        jo_mobilePay.Add("insuAdmObj", joInsuAdmObj);
                        MobilePay m3Settl = new MobilePay(jo_mobilePay.ToString(), out errRtn);
                        if (errRtn != "")
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "Settlement 交易", errRtn).ToString();
                            return errRtn;
                        }
                        // Both outcomes return outParam unchanged, so the caller sees MobilePay's
                        // own text whatever the result code.
                        if (m3Settl.MobilePayCallbackSettlement(out outParam) != 0)
                            errRtn = outParam;
                        else
                            errRtn = outParam;
                        return errRtn;


                    case "Z4":     //　住院预结算

                        // Z4 only shows pre-settlement through hBus. The object it returns is not
                        // used, and no center settlement is made.
                        Global.pat.RYorCY = "2";   // 入院登记时保存为1，出院登记保存为2

                        JObject joPreSet = new JObject();

                        if (hBus.preSettlement("2303", out joPreSet, out outParam) != 0)                                    // 展示预结算信息
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "结算信息展示", outParam).ToString();
                            return errRtn;
                        }
                        errRtn = JsonHelper.setIrisReturnValue(0, "预结算成功", null).ToString();
                        return errRtn;                           // 返回成功信息

                    case "Z4C":
                        errRtn = JsonHelper.setExceptionJson(-100, "该接口不支持预结算取消！", null).ToString();
                        return errRtn;

                    case "Z5":     // 住院结算

                        // Z5 runs its steps in order: platform registration lookup, pre-settlement
                        // form, 2402 discharge registration, 3102 analysis, 2304 settlement,
                        // platform saves, then HIS. Every step before 2304 returns on failure
                        // without undoing earlier steps.
                        if (mIS.queryRegisterInfo(1, out outParam) != 0)             // 1:住院
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "查询患者云平台登记信息", outParam).ToString();
                            return errRtn;
                        }
                        JObject joInsuInfo = JObject.Parse(outParam);           // joInsuInfo为医保登记信息
                        Global.pat.insuType = JsonHelper.getDestValue(joInsuInfo, "data.InsuType");

                        if (Global.pat.insuType == "410")     // 工伤
                        {
                            Global.pat.isWorkInjury = true;
                        }


                        Global.pat.admType = 2;
                        Global.pat.RYorCY = "2";// 入院登记时保存为1，出院登记保存为2

                        JObject jo_Settle;
                        // The object returned by the form must hold DischargeRegister and
                        // Settlement nodes. Both are parsed as JSON objects below, or the parse
                        // throws into the catch.
                        if (hBus.preSettlement("2303", out jo_Settle, out outParam) != 0)                                    // 预结算
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "结算信息展示", outParam).ToString();
                            return errRtn;
                        }

                        // 出院登记
                        JObject joDischargeReg = JObject.Parse(JsonHelper.getDestValue(jo_Settle, "DischargeRegister"));
                        JObject jo_2402 = invoker.invokeCenterService("2402", JsonHelper.setCenterInpar("2402", joDischargeReg));
                        if (JsonHelper.parseCenterRtnValue(jo_2402, out inParam) != 0)
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "预结算失败：出院登记失败", inParam).ToString();
                            return errRtn;
                        }

                        if (hBus.PreOrInprocessAnalysis("IPPreSetTrigScen", "3102", out inParam) != 0)
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "【3102】医保明细审核事中分析服务调用失败", inParam).ToString();
                            return errRtn;
                        }

                        JObject jo_2303 = JObject.Parse(JsonHelper.getDestValue(jo_Settle, "Settlement"));
                        jo_2303["mdtrt_cert_no"] = Global.pat.mdtrtcertNO;
                        JObject jo_2303D = new JObject();
                        jo_2303D.Add("data", jo_2303);
                        JObject jo_2304 = invoker.invokeCenterService("2304", JsonHelper.setCenterInpar("2304", jo_2303D));

                        if (JsonHelper.parseCenterRtnValue(jo_2304, out inParam) != 0)                                            // 解析医保中心返回值
                        {
                            // When 2304 fails, the 2402 discharge registration is undone with
                            // 2405. That result is ignored, and the settlement error is returned.
                            errRtn = JsonHelper.setExceptionJson(-1, "结算失败", inParam).ToString();
                            // 结算失败时撤销出院登记
                            cBus.cancleRegister("2405", out inParam);

                            return errRtn;
                        }

                        Global.pat.admType = 2;                // 结算使用的参数
                        if (mIS.saveSettlement(jo_2304, out inParam) != 0)
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "结算成功，但云医保平台保存失败", inParam).ToString();
                            return errRtn;
                        }
                        // Unlike saveSettlement, a failed detail save does not return. It is
                        // logged, shown to the operator, and the HIS hand-off still runs.
                        if (mIS.saveSettlementDetail(jo_2304, out inParam) != 0)
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "云医保平台保存结算明细失败", inParam).ToString();
                            Global.writeLog(errRtn);
                            MessageBox.Show(inParam);
                        }
                        JObject joSetlInfo = JObject.Parse(JsonHelper.getDestValue(jo_2304, "output.setlinfo"));                // 取需要的字段
                        // HIS gets joParam from the request and the center's setlinfo. Its JSON
                        // output is then combined with the 2304 answer for the front end.
                        if (hIS.returnInpatSettlementInfo(joParam, joSetlInfo, out outParam) != 0)          // 将医保中心返回的结算信息返回给HIS
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "返回结算信息给HIS", outParam).ToString();
                            return errRtn;
                        }
                        JObject joHisOut = JObject.Parse(outParam);
                        if (hBus.returnToFrontEndAfterSettlement(jo_2304, joHisOut, out outParam) != 0)
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "结算成功，但组织返回结算信息失败", outParam).ToString();
                            return errRtn;
                        }

                        errRtn = JsonHelper.setIrisReturnValue(0, "结算成功", JObject.Parse(outParam)).ToString();


                        return errRtn;


                    case "Z5C":

                        // Ordered by ID descending, so data[0] is the newest settlement row for
                        // this visit, and every field below is read from that row.
                        string sqlStr1 = "SELECT * FROM  BS_MedInsuSettlement WHERE billType = 1 and Hospital_Dr=" + Global.inf.hospitalDr.ToString() + " and Adm_Dr='" + Global.pat.adm_Dr.ToString() + "' and MdtrtID='" + escapeSqlValue(Global.pat.mdtrtID) + "' Order By ID DESC ";
                        JObject joQuery1 = new JObject();
                        joQuery1.Add("sqlStr", sqlStr1);
                        JObject joBK1 = mIS.QuerySettlementInfo(joQuery1);
                        Global.pat.insuplc_admdvs = JsonHelper.getDestValue(joBK1, "result.data[0].insuplc_admdvs");              // 从mi服务中获取参保地
                        Global.pat.insuType = JsonHelper.getDestValue(joBK1, "result.data[0].InsuranceType");
                        if (Global.pat.insuType == "410")     // 工伤
                        {
                            Global.pat.isWorkInjury = true;
                        }
                        // SettID_YBJSB holds the platform's settlement id. settlID holds the one
                        // that came from HIS data. The check below compares the two.
                        Global.pat.SettID_YBJSB = JsonHelper.getDestValue(joBK1, "result.data[0].SettlementID");                  // 从mi服务中获取SettlementID

                        // A mismatch does not stop the reversal: it carries on with the platform's
                        // settlement ID, and this message comes back in the result of the success answer
                        // unless a 2405 failure below replaces it.
                        if (Global.pat.settlID != Global.pat.SettID_YBJSB)       // 两处获取的SettlementID不一致时，提示可能存在HIS单边账
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "Settlement 交易", "通过09010059服务获取到的SettlementID<" + Global.pat.settlID + ">与DLL通过SQL语句" + joQuery1 + ",获取到的SettlementID<" + Global.pat.SettID_YBJSB + ">不同,可能存在HIS单边账,请联系医保开发人员处理该笔结算记录！").ToString();
                        }

                        Global.pat.settlID = Global.pat.SettID_YBJSB;                               // 以医保平台的结算记录为准


                        // On a center failure, as in M5C, the method returns after checking for a
                        // single refund row and possibly offering a forced HIS refund.
                        if (cBus.cancleSettlement("2305", out outParam) != 0)// 取消中心结算
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "取消中心结算信息失败！", outParam).ToString();

                            // This query keys on Global.pat.settlID, which has already been set to
                            // the platform's id above.
                            sqlStr1 = " SELECT * FROM  BS_MedInsuSettlement WHERE  ValidFlag = 0 AND BillType = -1 ";
                            sqlStr1 = sqlStr1 + " AND Hospital_Dr=" + Global.inf.hospitalDr.ToString() + " AND Interface_Dr=" + Global.inf.interfaceDr.ToString();
                            sqlStr1 = sqlStr1 + " AND SettlementID ='" + escapeSqlValue(Global.pat.settlID) + "'";
                            joQuery1 = new JObject();
                            joQuery1.Add("sqlStr", sqlStr1);
                            JObject joBK2 = mIS.QuerySettlementInfo(joQuery1);
                            JArray joBK3 = JArray.Parse(JsonHelper.getDestValue(joBK2, "result.data"));
                            if (joBK3.Count == 1)
                            {
                                DialogResult rst = MessageBox.Show("中心提示：" + outParam, " 该费用在医保中心已成功退费但在HIS未成功退费，是否强制退HIS费用？ ", MessageBoxButtons.YesNo);
                                if (DialogResult.Yes == rst)
                                {
                                    errRtn = JsonHelper.setExceptionJson(0, "该费用在医保中心已成功退费但在HIS未成功退费，收款员选择强制退HIS费用！", outParam).ToString();
                                }
                            }
                            else
                            {
                                errRtn = JsonHelper.setExceptionJson(-1, "取消中心结算(云医保平台未退费或未查询到退费记录)", outParam).ToString();
                            }

                            return errRtn;
                        }

                        // The id cancelled on the platform is the one from the center's answer,
                        // not the id read from the platform row.
                        string settlID = JsonHelper.getDestValue(JObject.Parse(outParam), "output.setlinfo.setl_id");

                        if (mIS.cancleSettlement(settlID, out outParam) != 0)   // 医保平台取消结算信息
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "中心结算取消成功，医保平台结算信息取消失败！", outParam).ToString();
                            return errRtn;
                        }

                        // A 2405 failure does not stop the reversal. By this point the center
                        // and platform settlements are already cancelled, so the fee and HIS
                        // cancellations below still run, and this message (code 0) comes back in
                        // the result of the success answer.
                        if (cBus.cancleRegister("2405", out outParam) != 0)
                        {
                            errRtn = JsonHelper.setExceptionJson(0, "中心，医保平台及HIS结算信息取消成功，取消出院登记失败！请手工取消出院登记！", outParam).ToString();
                        }
                        // Both results are ignored. Fee cancellation and local fee deletion are
                        // best effort once the settlement is gone.
                        cBus.cancleFeeUpload("2302", out patInfo);          //取消费用上传
                        mIS.deleteFee(out patInfo);



                        // This is the only failure after the center cancellation that still ends
                        // the call with -1.
                        if (hIS.cancleSettlementInfo(joParam, out outParam) != 0)
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "中心跟医保平台结算取消成功， 取消HIS结算信息失败！", outParam).ToString();
                            return errRtn;
                        }
                        errRtn = JsonHelper.setIrisReturnValue(0, "取消结算成功", errRtn == "" ? null : JObject.Parse(errRtn)).ToString();
                        return errRtn;


                    // Unknown business types return -1. The return after the switch is reached
                    // only through M4 and M4C.
                    default:
                        errRtn = JsonHelper.setExceptionJson(-1, "Settlement 交易", "传入的业务编码不对！").ToString();
                        return errRtn;

                }  //switch

                return errRtn;
            }
            catch (Exception ex)
            {
                errRtn = JsonHelper.setExceptionJson(-1, "Settlement 交易", ex.Message).ToString();
                return errRtn;
            }
            finally
            {
                Global.writeLog("Settlement 出参：" + JsonHelper.Compress(errRtn));
            }
        }



        /// <summary>
        /// 代办函数
        /// </summary>
        /// <param name="InParam"> 入参 </param>
        /// <returns> 若执行成功则返回0，否则返回负数 </returns>
        public String AgentFun(String InParam)
        {
            Global.writeLog("AgentFun 入参:" + JsonHelper.Compress(InParam));
            string errRtn = "", inParam, outParam;

            try
            {
                // parseInparam must run first so that the BasicData check below and the switch
                // both see this request's businessType.
                if (parseInparam(InParam, out inParam) != 0)           // 解析传入的参数
                {
                    errRtn = JsonHelper.setExceptionJson(-1, "", inParam).ToString();
                    return errRtn;
                }
                // A failed init stops every type except BasicData. For BasicData, errRtn keeps the
                // init failure text, and that text is still returned after the BasicData thread
                // finishes.
                if (init(InParam, out outParam) != 0)
                {
                    Global.writeLog("初始化异常:" + outParam);
                    errRtn = outParam;
                    if (!businessType.Equals("BasicData"))
                    {
                        return errRtn;
                    }
                }

                hBus.GetAgentFunHisInfo(businessType, joInParam, out Global.pat);  // 获取HIS定制信息

                switch (businessType)
                {
                    case "BasicData":                                                                      // 基础数据
                        // Each STA case runs its work on a new single-threaded apartment thread,
                        // which Windows Forms dialogs need. Join blocks until it ends, so the call
                        // stays synchronous. These cases return errRtn unchanged, normally an
                        // empty string.
                        STA basicData = new STA();
                        Thread threadBasicData = new Thread(basicData.BasicData);  // 声明线程
                        threadBasicData.SetApartmentState(ApartmentState.STA);       // 设置线程的状态为STA
                        threadBasicData.IsBackground = true;
                        threadBasicData.Start();
                        threadBasicData.Join();
                        break;

                    case "Exception":                                                                      // 异常处理
                        STA ex = new STA();
                        Thread threadEx = new Thread(ex.Exception);  // 声明线程
                        threadEx.SetApartmentState(ApartmentState.STA);       // 设置线程的状态为STA
                        threadEx.IsBackground = true;
                        threadEx.Start();
                        threadEx.Join();
                        break;
                    case "CheckAndClearing":                                                               // 明细对账与业务清分
                        STA cc = new STA();
                        Thread cct = new Thread(cc.CheckAndClearing);  // 声明线程
                        cct.SetApartmentState(ApartmentState.STA);       // 设置线程的状态为STA
                        cct.IsBackground = true;
                        cct.Start();
                        cct.Join();
                        break;
                    case "PrescribeCirculation":                                                               // 处方流转
                        STA pc = new STA();
                        Thread pct = new Thread(pc.PrescribeCirculation);  // 声明线程
                        pct.SetApartmentState(ApartmentState.STA);       // 设置线程的状态为STA
                        pct.IsBackground = true;
                        pct.Start();
                        pct.Join();
                        break;


                    case "Print":                                                                          // 结算单打印
                        try
                        {
                            SettlementChecklist detailForm;
                            // Without insuAdmObj the form opens empty. With it, the form is built
                            // for that object and its record grid decides whether to print
                            // directly or open the dialog.
                            string settlInfo = JsonHelper.getDestValue(joInParam, "insuAdmObj"); // 医保对象
                            if (settlInfo == "")
                            {
                                detailForm = new SettlementChecklist();
                                detailForm.ShowDialog();
                            }
                            else
                            {
                                JObject joadmobj = JObject.Parse(settlInfo);                  // joadmobj为输入参数
                                detailForm = new SettlementChecklist(joadmobj);               // 结算单打印界面窗口
                                // jaSession[0] must be a JSON object. Otherwise this cast throws
                                // into the catch below.
                                string groupID = JsonHelper.getDestValue((JObject)Global.curEvt.jaSession[0], "groupID");
                                DataTable recordInfo = (DataTable)detailForm.dgvSettlRecord.DataSource;
                                // A single settlement record is printed at once through the print
                                // button handler. Zero or several records open the dialog for the
                                // operator.
                                if (recordInfo.Rows.Count == 1)
                                {
                                    detailForm.btnPrint_Click(null, null);
                                }
                                else
                                {
                                    detailForm.ShowDialog();
                                }
                            }
                            return JsonHelper.setIrisReturnValue(0, "", null).ToString();
                        }
                        catch (Exception exx)
                        {
                            // Print errors are shown to the operator only. After the break, the
                            // answer is the empty errRtn, not an error JSON.
                            MessageBox.Show(exx.Message);
                        }
                        break;                                                                             // 结算单打印

                    case "Log":                                                                            // 日志
                        // Log and RecordUpload only show the business type to the operator, and
                        // the answer is an empty string.
                        MessageBox.Show(businessType);
                        break;

                    case "RecordUpload":                                                                   // 记录补偿
                        MessageBox.Show(businessType);
                        break;



                    case "HospitalRegister":                                                               // 医疗机构备案
                        HospitalRegister htr = new HospitalRegister();
                        // Any dialog result other than OK returns -100. OK breaks, and the answer
                        // is an empty string.
                        if (htr.ShowDialog() != DialogResult.OK)
                        {
                            errRtn = JsonHelper.setExceptionJson(-100, "", "已退出备案信息界面").ToString();
                            return errRtn;
                        }
                        break;                                                                                               // 医疗机构备案

                    case "PreAndInProcessAnalysis":                                      // 医嘱保存（WS保存医嘱调用）
                        // int.Parse throws when params[0].admID is missing or not a number, and
                        // the outer catch returns -1.
                        Global.pat.adm_Dr = int.Parse(JsonHelper.getDestValue(joInParam, "params[0].admID"));
                        JObject joinPar = new JObject();
                        joinPar.Add("result", JObject.Parse(JsonHelper.getDestValue(joParam, "insuData")));
                        if (Global.curEvt.ext.isOpenAnalysis == true)
                        {
                            // With analysis turned off, nothing runs. A failed analysis is only
                            // shown, and the answer stays an empty string.
                            if (hBus.PreAnalysis("5", joinPar.ToString(), out inParam) != 0) // 参数"5"表示从界面入口进入
                            {
                                MessageBox.Show(inParam);
                            }

                        }
                        break;

                    case "PreAndInProcessAnalysisNew":      // 医嘱保存（WS保存医嘱调用）(新版)
                        // The new path refuses outright when analysis is turned off, unlike the
                        // older case above, which then does nothing.
                        if (Global.curEvt.ext.isOpenAnalysis == false)
                        {
                            errRtn = JsonHelper.setIrisReturnValue(-1, "事前事中服务接口未开启", null).ToString();
                            return errRtn;
                        }
                        Global.pat.adm_Dr = int.Parse(JsonHelper.getDestValue(joInParam, "params[0].admID"));
                        Global.pat.mdtrtID = JsonHelper.getDestValue(joInParam, "insuAdmObj.mdtrt_id");
                        Global.pat.psn_no = JsonHelper.getDestValue(joInParam, "insuAdmObj.psn_no");

                        Global.pat.insuplc_admdvs = JsonHelper.getDestValue(joInParam, "params[0].insuData.patient_dtos[0].poolarea");// 参保地
                        Global.pat.insuType = JsonHelper.getDestValue(joInParam, "params[0].insuData.patient_dtos[0].fsi_encounter_dtos[0].insutype");


                        JObject joinPar2 = new JObject();                             // 构建医嘱对象
                        joinPar2.Add("result", JObject.Parse(JsonHelper.getDestValue(joParam, "insuData")));
                        string serviceScen = JsonHelper.getDestValue(joInsuAdmObj, "scen");
                        List<int> queryState = new List<int>();                                      // 1:未进行医保结算(已完成医保登记) 2:已完成医保结算（住院患者已经结算了医保费用） 3:未进行医保门诊费用结算(已完成医保登记) 4:已进行医保门诊费用结算(已结算医保费用)
                        string trigScen = "";
                        hBus.getPreAndInProcessConfingure();
                        // Only the exact text for outpatient order saving picks the outpatient
                        // settings and states 3 and 4. Any other scen value, including a missing
                        // one, uses the inpatient settings and states 1 and 2.
                        if (serviceScen == "门诊医嘱保存")
                        {

                            queryState = new List<int>() { 3, 4 };
                            trigScen = Global.pat.preAndInPro.OPOrderTrigScen;
                            Global.pat.medType = Global.pat.preAndInPro.OPMedType;
                        }
                        else
                        {
                            queryState = new List<int>() { 1, 2 };
                            trigScen = Global.pat.preAndInPro.IPOrderTrigScen;
                            Global.pat.medType = Global.pat.preAndInPro.IPMedType;
                        }


                        // Without a visit id from insuAdmObj.mdtrt_id, the call stops before any
                        // platform or center request.
                        if (string.IsNullOrEmpty(Global.pat.mdtrtID))
                        {
                            errRtn = JsonHelper.setIrisReturnValue(-1, "未获取到患者的医保就诊ID.请检查该患者是否已经进行了医保登记！", null).ToString();
                            return errRtn;
                        }

                        if (mIS.queryRegisterInfo(queryState, out outParam) != 0)            // 查询医保登记信息
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "查询医保登记信息！", outParam).ToString();
                            return errRtn;
                        }
                        JObject jo = JObject.Parse(outParam);
                        // An empty data node, whether missing or an empty object, means no
                        // registration in the chosen states, and the call stops.
                        if (JsonHelper.getDestValue(jo, "data") == "" || JsonHelper.getDestValue(jo, "data") == "{}")
                        {
                            errRtn = JsonHelper.setIrisReturnValue(-1, "查询医保登记信息返回值为空！", null).ToString();
                            return errRtn;
                        }
                        // The insured place from the platform record replaces the poolarea value
                        // set from the request above.
                        Global.pat.insuplc_admdvs = JsonHelper.getDestValue(jo, "data.InsuranceAreaCode");
                        PreAndInProcessAnalysis preAI = new PreAndInProcessAnalysis(joinPar2.ToString());
                        if (preAI.setPatientByHisBaseInfo(out outParam) != 0)
                        {
                            errRtn = JsonHelper.setIrisReturnValue(-1, "医生站事前服务" + outParam, null).ToString();
                            return errRtn;
                        }
                        JObject joRternPar = new JObject();
                        // The 3101 input is built from the trigger scene chosen above and the
                        // Global.pat filled in this branch. The center's whole answer becomes the
                        // result of the success JSON.
                        if (preAI.Get3101Inpar(trigScen, Global.pat, out joRternPar, out outParam) != 0)
                        {
                            errRtn = JsonHelper.setIrisReturnValue(-1, "获取3101入参" + outParam, null).ToString();
                            return errRtn;
                        }
                        JObject jo_3101Rt = invoker.invokeCenterService("3101", JsonHelper.setCenterInpar("3101", joRternPar));
                        if (JsonHelper.parseCenterRtnValue(jo_3101Rt, out outParam) != 0)
                        {
                            errRtn = JsonHelper.setIrisReturnValue(-1, "医生站事前服务" + outParam, null).ToString();
                            return errRtn;
                        }
                        errRtn = JsonHelper.setIrisReturnValue(0, "医生站事前服务" + outParam, jo_3101Rt).ToString();
                        return errRtn;

                    case "CenterQuery":           //中心查询
                        STA centerQuery = new STA();
                        Thread threadCenterQuery = new Thread(centerQuery.CenterQuery);  // 声明线程
                        threadCenterQuery.SetApartmentState(ApartmentState.STA);       // 设置线程的状态为STA
                        threadCenterQuery.IsBackground = true;
                        threadCenterQuery.Start();
                        threadCenterQuery.Join();
                        break;



                    case "ElectronicSettlementCertificate":                          // 电子结算凭证
                        // The form is disposed after the dialog closes, and the answer is an empty
                        // string.
                        Forms.ElectronicSettlementCertificates.EcSettlCertMainForm escmForm = new Forms.ElectronicSettlementCertificates.EcSettlCertMainForm();
                        escmForm.ShowDialog();
                        escmForm.Dispose();
                        break;

                    // Init skips sign-in for this business type, so the upload runs without a
                    // center session.
                    case "CloudImageUpload":
                        // 1. 获取funNO + insuData.rcd_num
                        string funNO = JsonHelper.getDestValue(joInParam, "funNO");
                        if (string.IsNullOrEmpty(funNO))
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "CloudImageUpload", "缺少funNO参数").ToString();
                            return errRtn;
                        }

                        JObject insuData = new JObject();
                        string insuDataStr = JsonHelper.getDestValue(joParam, "insuData");
                        if (string.IsNullOrEmpty(insuDataStr))
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "CloudImageUpload", "insuData为空").ToString();
                            return errRtn;
                        }
                        insuData = JObject.Parse(insuDataStr);

                        string rcdNum = JsonHelper.getDestValue(insuData, "rcd_num");
                        if (string.IsNullOrEmpty(rcdNum))
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "CloudImageUpload", "insuData.rcd_num为空").ToString();
                            return errRtn;
                        }
                        int rcd_num;
                        // rcd_num must parse as an int. For example, "12" passes, while "12a" or
                        // "" stop with -1 before the service is set up.
                        if (!int.TryParse(rcdNum, out rcd_num))
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "CloudImageUpload", "insuData.rcd_num不是有效整数").ToString();
                            return errRtn;
                        }

                        // 2. 配置apiKey和serverUrl
                        CloudImageService imageService = new CloudImageService();
                        imageService.SetAPIKey(Global.inf.cloudImage.apiKey);
                        imageService.SetCollectServerUrl(Global.inf.cloudImage.collectServerUrl);
                        imageService.SetMedPreServerUrl(Global.inf.cloudImage.medPreServerUrl);
                        imageService.SetFixmedinsCode(Global.inf.hospitalNO);

                        // 3. 执行交易并返回结果
                        JObject imageServiceResult = imageService.Execute(funNO, insuData);
                        string imageRtnMsg;
                        // The service answers in IRIS format. A non-zero parse wraps its message
                        // as -1, and success wraps the whole service answer.
                        if (JsonHelper.parseIrisRtnValue(imageServiceResult, out imageRtnMsg) != 0)
                        {
                            errRtn = JsonHelper.setExceptionJson(-1, "云影像接口调用失败", imageRtnMsg).ToString();
                            return errRtn;
                        }
                        errRtn = JsonHelper.setIrisReturnValue(0, "云影像接口调用成功", imageServiceResult).ToString();
                        return errRtn;

                    default:
                        errRtn = JsonHelper.setExceptionJson(-1, "AgentFun 交易", "传入的业务编码不对！").ToString();
                        return errRtn;
                }
                // Reached only by cases that break. errRtn is then empty, except after the
                // BasicData init failure described above.
                return errRtn;
            }
            catch (Exception ex)
            {
                errRtn = JsonHelper.setExceptionJson(-1, "AgentFun 交易", ex.Message).ToString();
                return errRtn;
            }
            finally
            {
                Global.writeLog("AgentFun 出参：" + JsonHelper.Compress(errRtn));
            }
        }


        /// <summary>
        /// 下载
        /// </summary>
        /// <param name="InParam"> 入参 </param>
        /// <returns> 若执行成功则返回0，否则返回负数 </returns>
        public String Download(String InParam)
        {
            Global.writeLog("Download 入参:" + JsonHelper.Compress(InParam));
            string errRtn = "", inParam, outParam;
            string funNO;
            dynamic jo;
            try
            {
                if (parseInparam(InParam, out inParam) != 0)           // 解析传入的参数
                {
                    errRtn = JsonHelper.setExceptionJson(-1, "", inParam).ToString();
                    return errRtn;
                }
                if (init(InParam, out outParam) != 0)
                {
                    errRtn = outParam;
                    return errRtn;
                }

                // jo is dynamic, so jo.data adds a data property to the JObject at run time. Only
                // the data node from params[0] goes into the center input.
                jo = new JObject();
                jo.data = joParam["data"];                                // 传递到中心的参数
                // funNO comes from params[0] here, while PlatformDirectConnect reads it from the
                // top level of the request.
                funNO = (string)joParam["funNO"];                         // 功能号

                // Only the two download types are handled. Any other type returns an empty string.
                switch (businessType)
                {
                    case "DirectoryDownload":                             // 目录下载
                        string inPar = JsonHelper.setCenterInpar(funNO, jo.ToString());
                        // DownloadDirectory's result is turned into text with ToString, whereas
                        // downDictionary already returns a string.
                        errRtn = hBus.DownloadDirectory(funNO, inPar).ToString();
                        break;                                            // 目录下载

                    case "DictionayDownload":                             // 字典下载
                        inPar = JsonHelper.setCenterInpar(funNO, jo.ToString());
                        errRtn = hBus.downDictionary(inPar);
                        break;                                            // 字典下载
                }
                return errRtn;
            }
            catch (Exception ex)
            {
                errRtn = JsonHelper.setExceptionJson(-100, "Download", ex.Message).ToString();
                return errRtn;
            }
            finally
            {
                Global.writeLog("Download 出参：" + errRtn);
            }
        }



        /// <summary>
        /// 平台直连
        /// </summary>
        /// <param name="InParam"> 入参 </param>
        /// <returns> 若执行成功则返回0，否则返回负数 </returns>
        public String PlatformDirectConnect(String InParam)
        {
            string errRtn = "";
            string inParam, funNO;
            try
            {
                Global.writeLog("PlatformDirectConnect 入参:" + JsonHelper.Compress(InParam));  // 日志

                if (parseInparam(InParam, out inParam) != 0)           // 解析传入的参数
                {
                    errRtn = JsonHelper.setExceptionJson(-1, "", inParam).ToString();
                    return errRtn;
                }

                // Global.businessType is set before init, so anything that reads it during
                // initialization sees the direct-connect type.
                Global.businessType = businessType;                       // 将全局业务类型修改为平台直连的业务类型

                funNO = JsonHelper.getDestValue(joInParam, "funNO");      // 功能号
                if (init(InParam, out inParam) != 0)
                {
                    errRtn = inParam;
                    return errRtn;
                }

                // Only the 4101Y function takes the insured place from the top level of the
                // request. Other functions keep the value already in Global.pat.
                if (funNO == "4101Y") Global.pat.insuplc_admdvs = JsonHelper.getDestValue(joInParam, "insuplc_admdvs");    // 参保地
                Global.writeLog("1");
                // For 3602, the local file is uploaded first, and the query number from that
                // upload goes into data.exp_content. The 3602 request is then sent with the rest
                // of joParam.
                if (funNO == "3602")
                {
                    // 对账文件上传
                    Clearing reconForm = new Clearing();
                    string finalAchPath = JsonHelper.getDestValue(joParam, "data.filePath");
                    Global.writeLog("finalAchPath:" + finalAchPath);
                    // 检查文件是否存在
                    FileInfo fileInfo = new FileInfo(finalAchPath);
                    // When the file does not exist, the call stops before any upload. At this
                    // point inParam still holds the text init returned.
                    if (fileInfo.Exists)
                    {
                        // 获取文件大小（长度）
                        long fileSize = fileInfo.Length;
                        Global.writeLog("文件大小为: " + fileSize + " 字节");
                    }
                    else
                    {

                        errRtn = JsonHelper.setExceptionJson(-1, "平台直连错误:【9101】文件上传失败！" + finalAchPath + "文件不存在", inParam).ToString();
                        return errRtn;
                    }


                    string finalUrl = "";
                    JObject jsetm1 = new JObject();
                    string outParam = "";

                    if (invoker.UploadFileAsJsonStream(finalAchPath, Path.GetFileName(finalAchPath), ref outParam, ref inParam) != 0)
                    {
                        errRtn = JsonHelper.setExceptionJson(-1, "9101上传测试", inParam).ToString();
                        return errRtn;
                    }

                    JObject joRtnJsonOutput = JObject.Parse(outParam);
                    Global.writeLog("9101Rtn:" + joRtnJsonOutput.ToString());
                    // The upload answer is checked with parseCenterReturnJson. Success must
                    // provide output.file_qury_no, which becomes finalUrl.
                    if (JsonHelper.parseCenterReturnJson(joRtnJsonOutput, out inParam) != 0)
                    {
                        errRtn = JsonHelper.setExceptionJson(-1, "平台直连错误:【9101】文件上传失败", inParam).ToString();
                        return errRtn;
                    }

                    finalUrl = JsonHelper.getDestValue(joRtnJsonOutput, "output.file_qury_no");

                    // data must be a JSON object that contains exp_content. The cast throws when
                    // data is not an object.
                    if (!((JObject)joParam["data"]).ContainsKey("exp_content"))
                    {
                        errRtn = JsonHelper.setExceptionJson(-1, "平台直连错误", "3602交易入参必须包含exp_content节点").ToString();
                        return errRtn;
                    }
                    JObject exp_content = JObject.Parse(JsonHelper.getDestValue(joParam, "data.exp_content"));
                    if (exp_content.ContainsKey("file_qury_no"))
                    {
                        exp_content["file_qury_no"] = finalUrl;
                    }
                    else
                    {
                        exp_content.Add("file_qury_no", finalUrl);
                    }
                    // exp_content is written back as a JSON string, not an object. For example,
                    // {"a":1} becomes {"a":1,"file_qury_no":"Q1"} serialized as text inside data.
                    joParam["data"]["exp_content"] = JsonConvert.SerializeObject(exp_content);
                }

                // The whole of joParam, not only its data node, is wrapped for the center call
                // under the requested function number.
                JObject jo_9999 = invoker.invokeCenterService(funNO, JsonHelper.setCenterInpar(funNO, joParam));
                if (JsonHelper.parseCenterRtnValue(jo_9999, out inParam) != 0)
                {
                    errRtn = JsonHelper.setExceptionJson(-1, "平台直连错误", inParam).ToString();
                    return errRtn;
                }
                errRtn = JsonHelper.setIrisReturnValue(0, "", jo_9999).ToString();
                return errRtn;                          // 返回成功信息
            }
            catch (Exception ex)
            {
                errRtn = JsonHelper.setExceptionJson(-1, "PlatformDirectConnect 交易", ex.Message).ToString();
                return errRtn;
            }
            finally
            {
                Global.writeLog("PlatformDirectConnect 出参：" + JsonHelper.Compress(errRtn)); // 日志
            }
        }



        /// <summary>
        /// 自助机交易入口
        /// </summary>
        /// <param name="InParam"> 入参 </param>
        /// <returns> 交易结果 </returns>
        public string SelfServiceMachine(string InParam)
        {
            Global.writeLog("SelfServiceMachine 入参：" + JsonHelper.Compress(InParam));                                   // 记录日志


            string errRtn = "", inParam, outParam;
            try
            {
                if (parseInparam(InParam, out inParam) != 0)           // 解析传入的参数
                {
                    errRtn = JsonHelper.setExceptionJson(-1, "parseInparam", inParam).ToString();
                    return errRtn;
                }

                // 获取患者基础信息
                hBus.GetSelfServiceMachineInfo(businessType, joInParam, out Global.pat);

                // init's error JSON is wrapped once more under the InitA label, so the caller gets
                // an exception JSON whose message is the inner one.
                if (init(InParam, out inParam) != 0)
                {
                    errRtn = JsonHelper.setExceptionJson(-1, "InitA", inParam).ToString();
                    return errRtn;
                }
                Global.writeLog("InitA初始化成功！");

                switch (businessType)  // 业务类别判断
                {
                    case "GetPatientInfo":
                        Business.Core.SelfServiceMachine.PatientService patientService = new Business.Core.SelfServiceMachine.PatientService();
                        errRtn = patientService.GetPatientInfo();
                        break;
                    case "OPReg":
                        Business.Core.SelfServiceMachine.ProcessScheduler.OPRegService opRegService = new Business.Core.SelfServiceMachine.ProcessScheduler.OPRegService();
                        errRtn = opRegService.Charge(operationType, joInParam);
                        break;
                    case "OPSettl":
                        Business.Core.SelfServiceMachine.ProcessScheduler.OPSettlementService opSettlService = new Business.Core.SelfServiceMachine.ProcessScheduler.OPSettlementService();
                        errRtn = opSettlService.Charge(operationType, joInParam);
                        break;
                    case "IPInReg":

                        Business.Core.SelfServiceMachine.ProcessScheduler.IPAdmRegService ipRegService = new Business.Core.SelfServiceMachine.ProcessScheduler.IPAdmRegService();
                        errRtn = ipRegService.Register(operationType, joInParam);
                        break;
                    case "IPInRegCancel":
                        ipRegService = new Business.Core.SelfServiceMachine.ProcessScheduler.IPAdmRegService();
                        errRtn = ipRegService.CancelRegister(operationType, joInParam);
                        break;
                    // IPOutReg, IPUpoload and IPPreSettl break without doing anything, so the
                    // answer is an empty string.
                    case "IPOutReg":
                        break;
                    case "IPUpoload":
                        break;
                    case "IPPreSettl":
                        break;
                    case "IPSettl":

                        Business.Core.SelfServiceMachine.ProcessScheduler.IPSettlementService ipSettService = new Business.Core.SelfServiceMachine.ProcessScheduler.IPSettlementService();
                        errRtn = ipSettService.Charge(joInParam);
                        break;
                    case "DischargeAudit":

                        Business.Core.SelfServiceMachine.ProcessScheduler.DischargeAuditService dscgService = new Business.Core.SelfServiceMachine.ProcessScheduler.DischargeAuditService();
                        errRtn = dscgService.Audit(joInParam);
                        break;
                    // Unlike the other entry points, the default breaks instead of returning, and
                    // the -1 answer leaves through the return after the switch.
                    default:
                        errRtn = JsonHelper.setExceptionJson(-1, "SelfServiceMachine 交易", "传入的业务编码不对！").ToString();
                        break;
                }
                return errRtn;
            }
            catch (Exception ex)
            {
                errRtn = JsonHelper.setExceptionJson(-1, "SelfServiceMachine 交易", ex.Message).ToString();
                return errRtn;
            }
            finally
            {
                Global.writeLog("SelfServiceMachine 出参：" + JsonHelper.Compress(errRtn));                                   // 记录日志
            }
        }
    }
}
