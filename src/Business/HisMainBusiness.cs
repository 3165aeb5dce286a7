/*
 * Runs the medical-insurance side of a HIS client, from reading local INI settings and building
 * the global interface record through card reading, registration and discharge dialogs, batched
 * fee upload, pre-settlement, catalogue download and pre- or in-process audit calls. Almost every
 * method reads or writes the shared static Global state (inf, pat, Set, curEvt, user), so call
 * order matters: initEnvironment must run first so that Global.inf and the configs are filled, and
 * the Get…Info parsers fill a fresh Patients object per business type before settlement steps use
 * Global.pat. Remote calls go through invoker.invokeCenterService with a function number, and
 * results are checked with JsonHelper.parseCenterRtnValue or parseIrisRtnValue. Most methods
 * return 0 on success and -1 on failure, with the message or the result JSON in an out string.
 */
using DordaVik.Helper;
using Newtonsoft.Json.Linq;
using DordaVik.Common;
using DordaVik.Variables;
using Org.BouncyCastle.Utilities.Encoders;
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DordaVik.Forms;
using System.Reflection;
using DordaVik.CardReaders;

namespace DordaVik.Business
{
    /// <summary>
    /// Holds only four service helpers as instance fields; all data that outlives a call is kept in
    /// the static Global object, so two instances of this class see and change the same patient and
    /// interface state.
    /// </summary>
    class HisMainBusiness
    {
        /// <summary>
        /// Every center function call here (1101, Q002, 2206, 3101, 3102, 3103, fee upload and
        /// others) goes through this invoker, usually with the request wrapped by
        /// JsonHelper.setCenterInpar.
        /// </summary>
        InvokeHelper invoker = new InvokeHelper();
        /// <summary>
        /// HIS-side queries used here: patient base info for the name check, diagnoses,
        /// pre-settlement write-back and the reconciliation sum; the middle-layer helper on the
        /// next line stores fees, looks up interfaces and registration data.
        /// </summary>
        HisIrisServices hIS = new HisIrisServices();             //HIS服务
        MIIrisServices mIS = new MIIrisServices();               //中间层服务
        CenterBusiness cBus = new CenterBusiness();              //平台公共服务
        #region 获取His，医保接口配置dll
        /// <summary>
        /// 获取his配置ip
        /// </summary>
        /// <returns></returns>
        public void getHisConfingue(out Variables.IrisConfigue con)
        {
            // The out parameter's fields are written one by one without a new instance, which only
            // compiles because IrisConfigue is a value type and every field is assigned; a field
            // added to it must also be set here and in getInsuConfingue.
            IniFile myini = new IniFile(Global.curEvt.path + "\\INSUConfigure.ini");
            con.ip = myini.ReadValue("HIS", "ip");
            con.url = myini.ReadValue("HIS", "url");
            con.authorization = myini.ReadValue("HIS", "authorization");
        }
        /// <summary>
        /// 获取医保配置ip
        /// </summary>
        /// <returns></returns>
        public void getInsuConfingue(out Variables.IrisConfigue con)
        {
            // Same three keys as the HIS reader, read from the INSU section of the same INI file
            // under Global.curEvt.path.
            IniFile myini = new IniFile(Global.curEvt.path + "\\INSUConfigure.ini");
            con.ip = myini.ReadValue("INSU", "ip");
            con.url = myini.ReadValue("INSU", "url");
            con.authorization = myini.ReadValue("INSU", "authorization");
        }
        /// <summary>
        /// 获取本地配置（是否在收费时使用“事前事中审核”功能，医保中心模式（网上中心/独立医保中心），医保中心云平台mode表示接口的透传模式：1表示加密传输模式，0表示不加密）
        /// </summary>
        public void getLocalConfingue()
        {
            IniFile myini = new IniFile(Global.curEvt.path + "\\INSUConfigure.ini");
            // Only the exact text "1" turns the audit switch on; any other value, such as "true"
            // or an empty entry, leaves it off. getPreAndInProcessConfingure writes the same flag
            // again from the same key.
            Global.curEvt.ext.isOpenAnalysis = myini.ReadValue("PreAndInProcessAnalysis", "isOpenAnalysis") == "1" ? true : false;
            // The YB mode text is kept as read and is not checked here.
            Global.curEvt.ext.centerMode = myini.ReadValue("YB", "mode");
        }
        /// <summary>
        /// 根据当前医院将其转换成主医院
        /// </summary>
        public void getMainInterface()
        {
            // Defaults the main interface to the current one, so if both lookups below return
            // nothing or the second call fails, the current interface is treated as its own main
            // interface.
            Global.inf.mainInterfaceDr = Global.inf.interfaceDr;

            string errMsg;
            //通过医保平台
            JObject joRtn = mIS.getInterface(Global.inf.interfaceDr.ToString());

            // First source is the platform interface record: a non-empty InsuCurrencyCataLogue
            // value is taken as the main interface id and the hospital lookup is skipped.
            string mInterfaceDr = JsonHelper.getDestValue(joRtn, "InsuCurrencyCataLogue");
            if (!string.IsNullOrEmpty(mInterfaceDr))
            {
                // int.Parse throws on a non-numeric value; there is no catch here, so the
                // exception reaches initEnvironment, which turns it into a -1 with its message.
                Global.inf.mainInterfaceDr = int.Parse(mInterfaceDr);
            }
            else
            {
                //通过医院
                joRtn = mIS.getMainInterface(Global.inf.interfaceDr.ToString());
                // A failed hospital lookup returns quietly; errMsg is discarded and the default
                // set above stays in place.
                if (JsonHelper.parseIrisRtnValue(joRtn, out errMsg) != 0)
                {
                    return;
                }
                // Only the first row of result.data is read; further rows are ignored.
                mInterfaceDr = JsonHelper.getDestValue(joRtn, "result.data[0].MainInterfaceDr");
                if (!string.IsNullOrEmpty(mInterfaceDr))
                {
                    Global.inf.mainInterfaceDr = int.Parse(mInterfaceDr);
                }
            }

        }

        /// <summary>
        /// 获取用户session信息
        /// </summary>
        public void getSessionInfo(JObject joSession)
        {
            // An ID already present in Global.user is kept; the session's userCode is used only
            // when none is set, while name and type are overwritten on every call.
            if (string.IsNullOrEmpty(Global.user.ID))
            {
                Global.user.ID = JsonHelper.getDestValue(joSession, "userCode");           //用户账号
            }
            Global.user.name = JsonHelper.getDestValue(joSession, "userName");        //用户姓名
            Global.user.type = "1";
        }
        /// <summary>
        /// Maps a HIS interface record (PascalCase keys) into a new InterfaceInfo. HospitalDr,
        /// hisHospitalDr and ID go through int.Parse, so a missing or non-numeric value throws;
        /// initEnvironment adds hisHospitalDr before calling this. Because inf is freshly created,
        /// nothing from the previous Global.inf survives.
        /// </summary>
        public void setGlobalInterface(JObject joInpar, out InterfaceInfo inf)
        {
            inf = new InterfaceInfo();
            inf.hospitalDr = int.Parse(JsonHelper.getDestValue(joInpar, "HospitalDr"));
            inf.hisHospitalDr = int.Parse(JsonHelper.getDestValue(joInpar, "hisHospitalDr"));
            inf.hospitalName = JsonHelper.getDestValue(joInpar, "HospitalName");
            inf.interfaceDr = int.Parse(JsonHelper.getDestValue(joInpar, "ID"));
            inf.interfaceID = JsonHelper.getDestValue(joInpar, "InterfaceID");
            inf.centerURL = JsonHelper.getDestValue(joInpar, "CenterURL");
            inf.areaCode = JsonHelper.getDestValue(joInpar, "AreaCode");
            inf.dllName = JsonHelper.getDestValue(joInpar, "DLLName");
            inf.hospitalNO = JsonHelper.getDestValue(joInpar, "HospitalNO");

            // Protocol constants sent with center requests; they do not come from the input and
            // are the same in both interface setters.
            inf.version = "v1.0";
            inf.signatureType = "SM2";
            inf.recivedSystem = "YBXT";
            inf.dev_safe_info = "";
            // dev_no is copied from Global.curEvt.mac, so that value must already be filled when
            // initEnvironment runs.
            inf.dev_no = Global.curEvt.mac;              //获取本机MAC地址
            // The card service address is taken to be the same as the center address.
            inf.cardURL = inf.centerURL;
            inf.ecURL = "http://203.0.113.14:8082/localcfc/api/hsecfc/localQrCodeQuery";
            inf.centerURL2 = JsonHelper.getDestValue(joInpar, "CenterURL2");
            // CenterURL2 holds Base64 text whose UTF-8 bytes are a JSON object with the mobile
            // pay, prescription circulation, cloud image and one-code-pay settings; a value that
            // is not Base64 of a JSON object makes the decode or parse throw and ends
            // initEnvironment with -1.
            byte[] data = Base64.Decode(inf.centerURL2);
            string jsonStr = Encoding.UTF8.GetString(data);
            JObject jo = JObject.Parse(jsonStr);
            inf.MobilePay.url = JsonHelper.getDestValue(jo, "mobilePayURL");
            inf.MobilePay.appid = JsonHelper.getDestValue(jo, "mobilePayAppId");
            inf.MobilePay.secretKey = JsonHelper.getDestValue(jo, "mobilePaySecretKey");
            inf.MobilePay.privateKey = JsonHelper.getDestValue(jo, "mobilePayPrivateKey");
            inf.MobilePay.publicKey = JsonHelper.getDestValue(jo, "mobilePayPublicKey");
            inf.PresCir.url = JsonHelper.getDestValue(jo, "presCirURL");
            inf.PresCir.appid = JsonHelper.getDestValue(jo, "presCirAppId");
            inf.PresCir.secretKey = JsonHelper.getDestValue(jo, "presCirSecretKey");
            inf.PresCir.privateKey = JsonHelper.getDestValue(jo, "presCirPrivateKey");
            inf.PresCir.publicKey = JsonHelper.getDestValue(jo, "presCirPublicKey");
            // These keys are paths into a nested cloudImage object of the decoded JSON, resolved
            // by getDestValue just as the dotted paths elsewhere are.
            inf.cloudImage.collectServerUrl = JsonHelper.getDestValue(jo, "cloudImage.collectserverurl");
            inf.cloudImage.medPreServerUrl = JsonHelper.getDestValue(jo, "cloudImage.medpreserverurl");
            inf.cloudImage.apiKey = JsonHelper.getDestValue(jo, "cloudImage.apikey");
            // one-code-pay settings are filled only by this HIS-layout setter;
            // setGlobalInterface_Plat leaves them at their InterfaceInfo defaults.
            inf.oneCodePay.url = JsonHelper.getDestValue(jo, "oneCodePay.url");
            inf.oneCodePay.businessSystemNO = JsonHelper.getDestValue(jo, "oneCodePay.businessSystemNO");
            inf.oneCodePay.businessSystemKey = JsonHelper.getDestValue(jo, "oneCodePay.businessSystemKey");
            inf.cainfo = "";
        }
        /// <summary>
        /// 云平台接口
        /// </summary>
        public void setGlobalInterface_Plat(JObject joInpar, out InterfaceInfo inf)
        {
            // Same mapping as setGlobalInterface but for the platform layout with camelCase keys
            // (hospitalID, medInsuInterfaceID, interfaceNO, dLLName). It leaves ecURL and the
            // oneCodePay settings unset; initEnvironment chooses this version when
            // Global.businessType is "P1".
            inf = new InterfaceInfo();
            inf.hospitalDr = int.Parse(JsonHelper.getDestValue(joInpar, "hospitalID"));
            inf.hisHospitalDr = int.Parse(JsonHelper.getDestValue(joInpar, "hisHospitalDr"));
            inf.hospitalName = JsonHelper.getDestValue(joInpar, "hospitalName");
            inf.interfaceDr = int.Parse(JsonHelper.getDestValue(joInpar, "medInsuInterfaceID"));
            inf.interfaceID = JsonHelper.getDestValue(joInpar, "interfaceNO");
            inf.centerURL = JsonHelper.getDestValue(joInpar, "centerURL");
            inf.areaCode = JsonHelper.getDestValue(joInpar, "areaCode");
            inf.dllName = JsonHelper.getDestValue(joInpar, "dLLName");
            inf.hospitalNO = JsonHelper.getDestValue(joInpar, "hospitalNO");

            inf.version = "v1.0";
            inf.signatureType = "SM2";
            inf.recivedSystem = "YBXT";
            inf.dev_safe_info = "";
            inf.dev_no = Global.curEvt.mac;              //获取本机MAC地址
            inf.cardURL = inf.centerURL;
            // Same Base64-encoded JSON block as in the HIS layout, read from centerURL2 instead.
            inf.centerURL2 = JsonHelper.getDestValue(joInpar, "centerURL2");
            byte[] data = Base64.Decode(inf.centerURL2);
            string jsonStr = Encoding.UTF8.GetString(data);
            JObject jo = JObject.Parse(jsonStr);
            inf.MobilePay.url = JsonHelper.getDestValue(jo, "mobilePayURL");
            inf.MobilePay.appid = JsonHelper.getDestValue(jo, "mobilePayAppId");
            inf.MobilePay.secretKey = JsonHelper.getDestValue(jo, "mobilePaySecretKey");
            inf.MobilePay.privateKey = JsonHelper.getDestValue(jo, "mobilePayPrivateKey");
            inf.MobilePay.publicKey = JsonHelper.getDestValue(jo, "mobilePayPublicKey");
            inf.PresCir.url = JsonHelper.getDestValue(jo, "presCirURL");
            inf.PresCir.appid = JsonHelper.getDestValue(jo, "presCirAppId");
            inf.PresCir.secretKey = JsonHelper.getDestValue(jo, "presCirSecretKey");
            inf.PresCir.privateKey = JsonHelper.getDestValue(jo, "presCirPrivateKey");
            inf.PresCir.publicKey = JsonHelper.getDestValue(jo, "presCirPublicKey");
            inf.cloudImage.collectServerUrl = JsonHelper.getDestValue(jo, "cloudImage.collectserverurl");
            inf.cloudImage.medPreServerUrl = JsonHelper.getDestValue(jo, "cloudImage.medpreserverurl");
            inf.cloudImage.apiKey = JsonHelper.getDestValue(jo, "cloudImage.apikey");
            inf.cainfo = "";
        }
        #endregion
        #region 初始化环境
        /// <summary>
        /// 初始化医保运行环境
        /// </summary>
        /// <param name="inParam"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public int initEnvironment(string inParam, out string error)
        {
            // Order matters: the INI files are read first, then the interface record is built,
            // then the session user is set, and getMainInterface runs last because it needs
            // Global.inf.interfaceDr. Any exception along the way, including a parse error in the
            // input, ends as -1 with its message in error.
            error = string.Empty;
            try
            {
                //1. 获取本地配置
                getHisConfingue(out Global.hisConfig);                    //获取本地HIS配置
                // The configs are loaded before inParam is parsed, so Global.hisConfig,
                // Global.insuConfig and the local flags are set even when the JSON input turns out
                // to be invalid.
                getInsuConfingue(out Global.insuConfig);                  //获取本地医保配置 
                getLocalConfingue();                                      //获取本地配置（是否在收费时使用“事前事中审核”功能，医保中心模式（网上中心/独立医保中心）
                //2. 设置全局变量
                JObject joInpar = JObject.Parse(inParam);
                // session is an array and only its first element is used; its hospID becomes the
                // HIS hospital id of the interface record.
                JObject joSession = JObject.Parse(JsonHelper.getDestValue(joInpar, "session[0]"));
                string HisHospID = JsonHelper.getDestValue(joSession, "hospID");
                //2.1 医保接口信息
                string strInf = JsonHelper.getDestValue(joInpar, "interfaceinfo");
                // interfaceinfo arrives as a JSON string nested inside the input, so it is parsed
                // a second time here.
                JObject joInf = JObject.Parse(strInf);
                // Must come before the setter call, because both interface setters read
                // hisHospitalDr with int.Parse. JObject.Add throws if the key already exists, so
                // an interfaceinfo that already carries hisHospitalDr makes initialisation fail.
                joInf.Add("hisHospitalDr", HisHospID);
                if (joInf != null)
                {
                    // "P1" selects the platform key layout; any other business type uses the HIS
                    // layout with PascalCase keys.
                    if (Global.businessType == "P1")
                        setGlobalInterface_Plat(joInf, out Global.inf);                  //设置全局接口信息
                    else
                        setGlobalInterface(joInf, out Global.inf);
                    //2.2. 设置用户session信息
                    JObject joSessionInfo = JObject.Parse(JsonHelper.getDestValue(joInpar, "session[0]"));
                    if (joSessionInfo != null)
                        getSessionInfo(joSessionInfo);
                    else
                    {
                        error = "初始化环境失败：session获取失败！";
                        return -1;
                    }
                    //2.3. 获取主从接口
                    getMainInterface();
                    return 0;
                }
                else
                {
                    error = "初始化环境失败：interfaceinfo获取失败！";
                    return -1;
                }

            }
            catch (Exception ex)
            {
                error = "初始化环境失败：" + ex.Message;
                return -1;
            }
        }

        #endregion
        #region 读卡
        /// <summary>
        /// 读卡并获取人员信息
        /// </summary>
        /// <param name="outParam"></param>
        /// <returns></returns>
        public int readCard(out string outParam)
        {
            /*
             IC卡服务：
             1. 输入密码
             2. 调用1101人员信息获取服务
            */
            outParam = "";
            // Reads the card through the STA component, which fills a two-slot array with a status
            // code in slot 0 and a message in slot 1; a non-zero status returns that message.
            // Work-injury patients get a second query whose result is merged into the person-info
            // reply.
            JObject joInfo = new JObject();
            try
            {
                STA sta = new STA();
                Object[] readCardobj = new Object[2];
                sta.ReadCardNew(readCardobj);
                // Slot 0 is turned into text and parsed, so STA must put a numeric value there; a
                // null slot or non-numeric text throws and is reported through the catch as an 异常
                // message.
                if (int.Parse(readCardobj[0].ToString()) != 0)
                {
                    outParam = readCardobj[1].ToString();
                    return -1;
                }
                // Work-injury path: 1101 must run first because Q002 is keyed by the psn_no it
                // returns; Global.pat.psn_no is set from the 1101 reply before the second call.
                if (Variables.Global.pat.isWorkInjury)
                {
                    if (trade1101(out outParam) != 0)
                    {
                        return -1;
                    }
                    JObject joOutput = JObject.Parse(outParam);
                    Variables.Global.pat.psn_no = JsonHelper.getDestValue(joOutput, "output.baseinfo.psn_no");
                    if (tradeQ002(out outParam) != 0)
                    {
                        return -1;
                    }
                    //解析返回值
                    joOutput["output"]["workinjury"] = new JArray();
                    // Replaces the workinjury slot with the parsed output.gsxx of the Q002 reply,
                    // which must be JSON array text. The caller then gets the 1101 reply with
                    // output.workinjury added, not the Q002 reply.
                    joOutput["output"]["workinjury"] = JArray.Parse(JsonHelper.getDestValue(JObject.Parse(outParam), "output.gsxx"));
                    outParam = joOutput.ToString();
                    return 0;
                }
                else
                {
                    // Normal path returns the 1101 result directly; outParam then holds the whole
                    // center reply as JSON text.
                    return trade1101(out outParam);
                }
            }
            catch (Exception ex)
            {
                outParam = "异常：" + ex.Message;
                return -1;
            }
        }
        /// <summary>
        /// Same card read as readCard without any center query; on success outParam stays empty and
        /// 0 is returned.
        /// </summary>
        public int readCardBeforSettlement(out string outParam)
        {
            /*
             IC卡服务：
             1. 输入密码
             2. 调用1101人员信息获取服务
            */
            outParam = "";
            JObject joInfo = new JObject();
            try
            {
                STA sta = new STA();
                Object[] readCardobj = new Object[2];
                sta.ReadCardNew(readCardobj);
                if (int.Parse(readCardobj[0].ToString()) != 0)
                {
                    outParam = readCardobj[1].ToString();
                    return -1;
                }

                return 0;
            }
            catch (Exception ex)
            {
                outParam = "异常：" + ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 身份核实
        /// 成功：返回值=0
        /// 失败：返回值<0
        /// </summary>
        /// <param name="outParam"></param>
        /// <returns></returns>
        public int IdentityVerify(out string outParam)
        {
            // rtn starts at -1 so that an exception thrown before VerifyPin returns still reports
            // failure, and the finally block logs that value together with outParam.
            outParam = "";
            int rtn = -1;
            try
            {
                // Out-of-province patients and no-card settlement skip the PIN check and count as
                // verified.
                if (Common.Utils.isOtherProvince() || Variables.Global.pat.isNoCardSettle)
                {
                    rtn = 0;
                    return rtn;
                }
                CardReader cr = new CardReader();
                // The PIN comes from Global.pat.card.password, so it must be set before this call;
                // the reader's own return code and message are passed through unchanged.
                rtn = cr.VerifyPin(Global.pat.card.password, out outParam);
                return rtn;

            }
            catch (Exception ex)
            {
                outParam = ex.Message;
                return rtn;
            }
            finally
            {
                Global.writeLog(string.Format("IdentityVerify:{0}", rtn), "", outParam);
            }

        }
        #endregion
        #region 人员信息获取

        /// <summary>
        /// 1101 人员信息获取服务
        /// </summary>
        /// <param name="outParam"></param>
        /// <returns></returns>
        private int trade1101(out string outParam)
        {
            // Builds the 1101 request from Global.pat, so the card and certificate fields there
            // must be filled before the call; on success the reply text is returned and the
            // insured area code is stored in Global.pat.
            outParam = "";
            /*--------------------------------1101 人员信息获取----------------------------------
            *Global.pat.card.SN               //卡识别码
            *Global.pat.begntime              //开始时间
            *Global.pat.certType              //人员证件类型
            *Global.pat.certNO                //证件号码
            *Global.pat.mdtrtcertType         //就诊凭证类型
            *Global.pat.name                  //姓名
            *Global.pat.mdtrtcertNO           //就诊凭证编号
            -----------------------------------------------------------------------------------*/
            string errMsg = "";
            JObject joInpar = new JObject();
            JObject joRtn = new JObject();
            //读卡成功则获得基本信息
            JObject joInput = new JObject();
            joInput.Add("mdtrt_cert_type", Global.pat.mdtrtcertType);
            joInput.Add("mdtrt_cert_no", Global.pat.mdtrtcertNO);
            joInput.Add("card_sn", Global.pat.card.SN);
            // When no begin time is set, the current local time is used in yyyy-MM-dd HH:mm:ss
            // (24-hour) form and written back to Global.pat, so later calls reuse the same begin
            // time.
            if (string.IsNullOrEmpty(Global.pat.begntime))
            {
                Global.pat.begntime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            joInput.Add("begntime", Global.pat.begntime);
            joInput.Add("psn_cert_type", Global.pat.certType);
            joInput.Add("certno", Global.pat.certNO);
            joInput.Add("psn_name", Global.pat.name);
            joInpar.Add("data", joInput);
            // The function number is passed both as the service id and into setCenterInpar, which
            // wraps the data object in the center request envelope.
            joRtn = invoker.invokeCenterService("1101", JsonHelper.setCenterInpar("1101", joInpar));
            if (JsonHelper.parseCenterRtnValue(joRtn, out errMsg) != 0)
            {
                outParam = "获取病人信息失败：" + errMsg;
                return -1;
            }
            else
            {
                outParam = joRtn.ToString();
                // Only the first insuinfo entry supplies insuplc_admdvs; a person with several
                // insurance records gets the first one's area here until
                // setGlobalPatAfaterShowPatInfo stores the selected one.
                Global.pat.insuplc_admdvs = JsonHelper.getDestValue(JObject.Parse(outParam), "output.insuinfo[0].insuplc_admdvs");
            }
            return 0;
        }
        private int tradeQ002(out string outParam)
        {
            // Q002 query keyed only by Global.pat.psn_no; readCard sets that value from the 1101
            // reply before calling this.
            outParam = "";
            string errMsg = "";
            JObject joInpar = new JObject();
            JObject joRtn = new JObject();
            JObject joInput = new JObject();
            joInput.Add("psn_no", Global.pat.psn_no);
            joInpar.Add("data", joInput);
            joRtn = invoker.invokeCenterService("Q002", JsonHelper.setCenterInpar("Q002", joInpar));
            if (JsonHelper.parseCenterRtnValue(joRtn, out errMsg) != 0)
            {
                outParam = "获取病人信息失败：" + errMsg;
                return -1;
            }
            else
            {
                outParam = joRtn.ToString();
            }
            return 0;
        }

        #endregion
        #region 住院登记
        public int showPatInfo(string patInfo, out string outParam)
        {
            try
            {
                // Hands patient JSON to the STA form: slot 0 carries the status (seeded with 0),
                // slot 1 the input, slot 2 the output text. The (int) cast unboxes slot 0, so STA
                // must leave a boxed int there; any other type throws and returns -1 through the
                // catch.
                STA sta = new STA();
                Object[] aryPara = new Object[3];
                aryPara[0] = 0;
                aryPara[1] = patInfo;
                sta.showPatInfo(aryPara);
                outParam = aryPara[2].ToString();
                return (int)aryPara[0];
            }
            catch (Exception ex)
            {
                outParam = "异常：" + ex.Message;
                return -1;
            }
        }
        public int setGlobalPatAfaterShowPatInfo(string patInfo, out string errMsg)
        {
            errMsg = "";
            try
            {
                // Copies the person's base info and the chosen insurance record from the dialog
                // result into Global.pat; later registration and settlement steps read these
                // fields from Global.pat.
                JObject joPat = JObject.Parse(patInfo);
                Global.pat.certNO = JsonHelper.getDestValue(joPat, "output.baseinfo.certno");
                Global.pat.psn_no = JsonHelper.getDestValue(joPat, "output.baseinfo.psn_no");
                Global.pat.gend = JsonHelper.getDestValue(joPat, "output.baseinfo.gend");
                Global.pat.brdy = JsonHelper.getDestValue(joPat, "output.baseinfo.brdy");
                Global.pat.naty = JsonHelper.getDestValue(joPat, "output.baseinfo.naty");              //全局民族信息
                Global.pat.age = JsonHelper.getDestValue(joPat, "output.baseinfo.age");
                Global.pat.certType = JsonHelper.getDestValue(joPat, "output.baseinfo.psn_cert_type");
                Global.pat.name = JsonHelper.getDestValue(joPat, "output.baseinfo.psn_name");
                // Insurance-specific values are taken from selectedInsuInfo, not from
                // output.insuinfo, so they overwrite the area code that trade1101 stored from the
                // first insurance entry.
                Global.pat.insuplc_admdvs = JsonHelper.getDestValue(joPat, "selectedInsuInfo.insuplc_admdvs");
                Global.pat.psn_insu_date = JsonHelper.getDestValue(joPat, "selectedInsuInfo.psn_insu_date");
                Global.pat.cvlserv_flag = JsonHelper.getDestValue(joPat, "selectedInsuInfo.cvlserv_flag");
                Global.pat.balc = JsonHelper.getDestValue(joPat, "selectedInsuInfo.balc");
                Global.pat.emp_name = JsonHelper.getDestValue(joPat, "selectedInsuInfo.emp_name");
                Global.pat.psn_type = JsonHelper.getDestValue(joPat, "selectedInsuInfo.psn_type");
                Global.pat.psn_insu_stas = JsonHelper.getDestValue(joPat, "selectedInsuInfo.psn_insu_stas");
                Global.pat.insuType = JsonHelper.getDestValue(joPat, "selectedInsuInfo.insutype");//全局险种赋值
                Global.pat.paus_insu_date = JsonHelper.getDestValue(joPat, "selectedInsuInfo.paus_insu_date");
                return 0;
            }
            catch (Exception ex)
            {
                errMsg = "获取患者信息发生异常：" + ex.Message;
                return -1;
            }
        }
        //核实姓名一致性
        public int checkName(string insuName, out string errMsg)
        {
            try
            {
                errMsg = "";
                string rtnMsg = "";
                // The HIS name comes from GetHisPatBaseInfo's JSON reply at result.patName; a
                // failed HIS call returns its message unchanged.
                if (hIS.GetHisPatBaseInfo(out rtnMsg) != 0)
                {
                    errMsg = rtnMsg;
                    return -1;
                }
                string hisName = JsonHelper.getDestValue(JObject.Parse(rtnMsg), "result.patName");
                // Plain ordinal string comparison, so any difference, such as an extra trailing
                // space, counts as a mismatch and blocks the flow with -1.
                if (hisName != insuName)
                {
                    errMsg = "患者姓名(" + hisName + ")与参保人姓名(" + insuName + ")不一致，请检查！";
                    return -1;
                }

                return 0;
            }
            catch (Exception ex)
            {
                errMsg = "核对HIS与医保平台姓名一致性发生异常：" + ex.Message;
                return -1;
            }
        }
        public int showInPatRegisterForm(out string regInfo)
        {
            regInfo = "";
            try
            {
                // Same STA slot protocol as the other dialogs: slot 0 is the return code and slot
                // 1 the registration info JSON, with no input slot.
                STA sta = new STA();
                Object[] aryPara = new Object[2];
                sta.showInPatRegisterForm(aryPara);
                regInfo = aryPara[1].ToString();
                return (int)aryPara[0];
            }
            catch (Exception ex)
            {
                regInfo = "异常：" + ex.Message;
                return -1;
            }
        }
        #endregion
        #region 出院登记
        public int showDischargeRegisterForm(string funNO, JObject joSumFee, JObject joHisRtnInfo, out string outParam)
        {
            outParam = "";
            try
            {

                // Builds the discharge and settlement input from the operator's dialog. diseinfo
                // in the HIS reply must be JSON array text; its absence throws and is caught as a
                // showDischargeRegisterForm 异常 message.
                JArray jaDiagnosis = JArray.Parse(JsonHelper.getDestValue(joHisRtnInfo, "diseinfo"));
                // The dialog's lookup combos are expected to hold DataTables with Code and Name
                // columns once the constructor returns; each preset below scans those rows for the
                // code held in Global.pat.
                OutpatientRegistration outpatientRegistration = new OutpatientRegistration();

                ///为防止特殊情况不能获取险种，故将其放开
                ///---
                outpatientRegistration.dblkcbxInsuranceType.Enabled = true;
                ///---


                DataTable dtConfigs;
                //险种
                dtConfigs = (DataTable)outpatientRegistration.dblkcbxInsuranceType.DataSource;
                int index = 0;
                for (int i = 0; i < dtConfigs.Rows.Count; i++)
                {
                    if (dtConfigs.Rows[i]["Code"].ToString() == Global.pat.insuType)
                    {
                        index = i;
                        outpatientRegistration.dblkcbxInsuranceType.Text = dtConfigs.Rows[i]["Name"].ToString();
                        outpatientRegistration.insuType = dtConfigs.Rows[i]["Code"].ToString();
                    }
                }

                //就诊类型
                dtConfigs = (DataTable)outpatientRegistration.dblkcbxMedicalType.DataSource;
                for (int i = 0; i < dtConfigs.Rows.Count; i++)
                {
                    if (dtConfigs.Rows[i]["Code"].ToString() == Global.pat.medType)
                    {
                        outpatientRegistration.dblkcbxMedicalType.Text = dtConfigs.Rows[i]["Name"].ToString();
                        outpatientRegistration.med_type = dtConfigs.Rows[i]["Code"].ToString();
                    }
                }


                //生育注入

                if (Global.pat.RYorCY == "1")
                {
                    DataTable dtConfigs1 = (DataTable)outpatientRegistration.dblkcbxMedicalType.DataSource;
                    for (int i = 0; i < dtConfigs1.Rows.Count; i++)
                    {
                        if (dtConfigs1.Rows[i]["Code"].ToString() == "21")
                        {
                            outpatientRegistration.dblkcbxMedicalType.Text = dtConfigs1.Rows[i]["Name"].ToString();
                            outpatientRegistration.med_type = dtConfigs1.Rows[i]["Code"].ToString();
                        }
                    }
                }


                //结算方式
                DataTable dtStl;
                // The settlement method is preselected as the row whose code is "01", with no
                // input from Global.pat.
                dtStl = (DataTable)outpatientRegistration.dblkcbxSettelmentWay.DataSource;
                for (int i = 0; i < dtStl.Rows.Count; i++)
                {
                    if (dtStl.Rows[i]["Code"].ToString() == "01")
                    {
                        outpatientRegistration.dblkcbxSettelmentWay.Text = dtStl.Rows[i]["Name"].ToString();
                        outpatientRegistration.psn_setlway = dtStl.Rows[i]["Code"].ToString();
                    }
                }
                //病种

                DataTable dtConfigs2;
                // The disease combo is preset from Global.pat.DiseasecCode, which preSettlement
                // loads from the registration record only when RYorCY is "2".
                dtConfigs2 = (DataTable)outpatientRegistration.dblkcbxDisease.DataSource;
                for (int i = 0; i < dtConfigs2.Rows.Count; i++)
                {
                    if (dtConfigs2.Rows[i]["Code"].ToString() == Global.pat.DiseasecCode)
                    {
                        outpatientRegistration.dblkcbxDisease.Text = dtConfigs2.Rows[i]["Name"].ToString();
                        outpatientRegistration.diseCodg = dtConfigs2.Rows[i]["Code"].ToString();
                    }
                }
                // A combo is locked only when a preset filled its text; when no row matched it
                // stays editable so the operator can still choose a value.
                if (outpatientRegistration.dblkcbxInsuranceType.Text != "") outpatientRegistration.dblkcbxInsuranceType.Enabled = false;
                if (outpatientRegistration.dblkcbxMedicalType.Text != "") outpatientRegistration.dblkcbxMedicalType.Enabled = false;

                ///1.   获取诊断类别标识为主要诊断的诊断名称和编码（医保标识诊断标示为1）；
                ///2.	诊断类别标识为主要诊断的只有一个；
                ///3.	如果诊断列表中没有主要诊断（医保标识1），则随机选择一个取其诊断名称和编码；
                ///4.	如果诊断列表中没有选中任何诊断，则医保结算时随机选择一条诊断信息用于医保结算。
                JArray filterDia = new JArray();
                // The diagnosis list sent with the discharge keeps the rows whose diaTypeCode is
                // "DIS"; when none exist the "ADD" rows are used instead. Kept rows are numbered
                // from 1 in list order and stamped with the current mdtrt_id.
                string maindia_code = "";
                string maindia_name = "";
                for (int i = 0; i < jaDiagnosis.Count; i++)
                {
                    // Only diag_type values "1" to "4" get a readable diag_type_name; any other
                    // type keeps no such field.
                    switch (JsonHelper.getDestValue((JObject)jaDiagnosis[i], "diag_type"))
                    {
                        case "1":
                            jaDiagnosis[i]["diag_type_name"] = new JObject();
                            jaDiagnosis[i]["diag_type_name"] = "西医主要诊断";
                            break;
                        case "2":
                            jaDiagnosis[i]["diag_type_name"] = new JObject();
                            jaDiagnosis[i]["diag_type_name"] = "西医其他诊断";
                            break;
                        case "3":
                            jaDiagnosis[i]["diag_type_name"] = new JObject();
                            jaDiagnosis[i]["diag_type_name"] = "中医主病诊断";
                            break;
                        case "4":
                            jaDiagnosis[i]["diag_type_name"] = new JObject();
                            jaDiagnosis[i]["diag_type_name"] = "中医主证诊断";
                            break;
                    }
                    // Indexing a missing diaTypeCode gives null and ToString then throws, so each
                    // HIS diagnosis row must carry this key; the catch turns that into -1.
                    if (jaDiagnosis[i]["diaTypeCode"].ToString() == "DIS")
                    {
                        filterDia.Add(jaDiagnosis[i]);
                    }
                }
                //如果没有选中任何诊断则将所有可选诊断复制给待选诊断
                if (filterDia.Count == 0)
                {
                    for (int i = 0; i < jaDiagnosis.Count; i++)
                    {
                        if (jaDiagnosis[i]["diaTypeCode"].ToString() == "ADD")
                        {
                            filterDia.Add(jaDiagnosis[i]);
                        }
                    }
                }
                // Example: with two DIS rows and one ADD row, only the two DIS rows are kept and
                // they receive diag_srt_no 1 and 2; the ADD row is left out. Each kept row must
                // also have maindiag_flag, or the ToString call throws.
                for (int i = 0; i < filterDia.Count; i++)
                {
                    filterDia[i]["diag_srt_no"] = i + 1;
                    if (filterDia[i]["maindiag_flag"].ToString() == "1")
                    {
                        maindia_code = filterDia[i]["diag_code"].ToString();
                        maindia_name = filterDia[i]["diag_name"].ToString();
                    }
                    filterDia[i]["mdtrt_id"] = new JObject();
                    filterDia[i]["mdtrt_id"] = Global.pat.mdtrtID;


                }

                // The three inpatient tick boxes are set from the form's own flag values only when
                // the registration record has extended content and RYorCY is "2".
                if (Global.pat.ExpContent != "" && Global.pat.RYorCY == "2")
                {

                    //住院勾选注入
                    if (outpatientRegistration.claTrtFlag == "1") outpatientRegistration.chk_claTrtFlag.Checked = true;
                    if (outpatientRegistration.traumaFlag == "1") outpatientRegistration.Chk_TraumaFlag.Checked = true;
                    if (outpatientRegistration.relTtpFlag == "1") outpatientRegistration.Chk_RelTtpFlag.Checked = true;
                }

                // The filtered rows become the grid's DataTable, so the grid columns follow the
                // properties present on those JSON rows.
                outpatientRegistration.DtDiagnose = (DataTable)filterDia.ToObject(typeof(DataTable));
                // Cancelling the dialog returns -1 with a cashier-cancelled message, and
                // preSettlement stops there.
                if (outpatientRegistration.ShowDialog() == DialogResult.OK)
                {
                    string diacode1 = outpatientRegistration.diseCodg;
                    string diaName1 = outpatientRegistration.diseName;
                    // The HIS discharge main diagnosis is used only when the form left the disease
                    // code or name empty. Otherwise the form's values are sent unless the birth
                    // branch below replaces them.
                    if (string.IsNullOrEmpty(outpatientRegistration.diseCodg))
                    {
                        diacode1 = JsonHelper.getDestValue(joHisRtnInfo, "mdtrtinfo.dscg_maindiag_code");
                    }
                    if (string.IsNullOrEmpty(outpatientRegistration.diseName))
                    {
                        diaName1 = JsonHelper.getDestValue(joHisRtnInfo, "mdtrtinfo.dscg_maindiag_name");
                    }

                    // For RYorCY "2": with medType "26" the disease code and name from the
                    // registration record replace both the form values and the HIS fallback;
                    // otherwise the insurance type is forced back to Global.pat.insuType,
                    // overriding the operator's choice in the form.
                    if (Global.pat.RYorCY == "2")
                    {
                        if (Global.pat.medType == "26")//生育
                        {
                            diacode1 = Global.pat.DiseasecCode;
                            diaName1 = Global.pat.DiseasecName;
                        }
                        else outpatientRegistration.insuType = Global.pat.insuType;
                    }



                    // Discharge record: department and bed are copied from the HIS admission
                    // fields (adm_dept_*, adm_bed), cop_flag is taken from dise_type_code, and the
                    // discharge way is the fixed value "1".
                    JObject dischargeRegister = new JObject();
                    dischargeRegister.Add("mdtrt_id", Global.pat.mdtrtID);                                                    //就诊ID
                    dischargeRegister.Add("psn_no", Global.pat.psn_no);                                                       //医保应用方人员ID
                    dischargeRegister.Add("insutype", outpatientRegistration.insuType);                                       //险种类型
                    dischargeRegister.Add("endtime", Global.pat.hisDischargeTime);                                             //出院时间
                    dischargeRegister.Add("dise_codg", diacode1);                                      //病种编码（b.不明确医保病种：数据来源于医保平台 c.明确医保病种：数据来源于HIS）
                    dischargeRegister.Add("dise_name", diaName1);                                      //病种名称（   同上    ）
                    dischargeRegister.Add("oprn_oprt_code", outpatientRegistration.oprn_oprt_code);                          //手术编码
                    dischargeRegister.Add("oprn_oprt_name", outpatientRegistration.oprn_oprt_name);                          //手术名称
                    dischargeRegister.Add("fpsc_no", JsonHelper.getDestValue(joHisRtnInfo, "mdtrtinfo.fpsc_no"));           //计划生育手术证号
                    dischargeRegister.Add("matn_type", JsonHelper.getDestValue(joHisRtnInfo, "mdtrtinfo.matn_type"));        //生育类别
                    dischargeRegister.Add("birctrl_type", JsonHelper.getDestValue(joHisRtnInfo, "mdtrtinfo.birctrl_type"));  //计划生育手术类别
                    dischargeRegister.Add("latechb_flag", JsonHelper.getDestValue(joHisRtnInfo, "mdtrtinfo.latechb_flag"));  //晚育标志
                    dischargeRegister.Add("pret_flag", JsonHelper.getDestValue(joHisRtnInfo, "mdtrtinfo.pret_flag"));        //早产标志
                    dischargeRegister.Add("cop_flag", JsonHelper.getDestValue(joHisRtnInfo, "mdtrtinfo.dise_type_code"));    //伴有并发症标志
                    dischargeRegister.Add("dscg_dept_codg", JsonHelper.getDestValue(joHisRtnInfo, "mdtrtinfo.adm_dept_codg"));//出院科室编码
                    dischargeRegister.Add("dscg_dept_name", JsonHelper.getDestValue(joHisRtnInfo, "mdtrtinfo.adm_dept_name"));//出院科室名称
                    dischargeRegister.Add("dscg_bed", JsonHelper.getDestValue(joHisRtnInfo, "mdtrtinfo.adm_bed"));            //床位号
                    dischargeRegister.Add("dscg_way", "1");                                                                  //出院方式 写死传1
                    dischargeRegister.Add("insuplc_admdvs", Global.pat.insuplc_admdvs);                                      //参保地                               
                    dischargeRegister.Add("mdtrtarea_admvs", Global.inf.areaCode);                                           //就医地统筹区编码



                    JObject jo_dischargeInfo = new JObject();
                    jo_dischargeInfo.Add("dscginfo", dischargeRegister);
                    jo_dischargeInfo.Add("diseinfo", filterDia);

                    // Settlement input read later by preSettlement: chrg_bchno is the admission
                    // id, the amounts come from the fee summary's data fields, and dscgTime is the
                    // current time, not the HIS discharge time.
                    JObject jo_Settlement = new JObject();
                    jo_Settlement.Add("psn_no", Global.pat.psn_no);                                                         //医保应用方人员ID
                    jo_Settlement.Add("chrg_bchno", Global.pat.adm_Dr.ToString());                                         //收费批次号
                    jo_Settlement.Add("mdtrt_cert_type", Global.pat.mdtrtcertType);                                       //卡识别码
                    jo_Settlement.Add("mdtrt_cert_no", Global.pat.mdtrtcertNO);                                           //卡号
                    jo_Settlement.Add("med_type", Global.pat.medType);                                                    //就诊类型
                    jo_Settlement.Add("medfee_sumamt", JsonHelper.getDestValue(joSumFee, "data.Sumamt"));                      //医疗费总额
                    jo_Settlement.Add("psn_setlway", outpatientRegistration.psn_setlway);                                  //结算方式
                    jo_Settlement.Add("mdtrt_id", Global.pat.mdtrtID);                 //就医id
                    jo_Settlement.Add("acct_used_flag", outpatientRegistration.personAccountUsedFlag);                     //个人使用账户标志
                    jo_Settlement.Add("insutype", outpatientRegistration.insuType);                      //险种类型
                    jo_Settlement.Add("invono", "");
                    jo_Settlement.Add("mid_setl_flag", "0");
                    jo_Settlement.Add("fulamt_ownpay_amt", JsonHelper.getDestValue(joSumFee, "data.FullOwnPayAmount"));              //全自费
                    jo_Settlement.Add("overlmt_selfpay", JsonHelper.getDestValue(joSumFee, "data.OverLimitAmount"));                   //超限自费
                    jo_Settlement.Add("preselfpay_amt", JsonHelper.getDestValue(joSumFee, "data.PreSelfPayAmount"));                   //先行自费
                    jo_Settlement.Add("dscgTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    // SpecialType is present only for work-injury patients; otherwise the key is
                    // left out.
                    if (Global.pat.isWorkInjury)                                                                                          //工伤参数
                        jo_Settlement.Add("SpecialType", "GGS");

                    // The trace counts come from Global.Set, which GetSettlementHisInfo fills for
                    // M5 and Z5; for other business types they keep whatever an earlier call left
                    // there.
                    jo_Settlement.Add("minpacunt_drug_trac_cnt", Global.Set.minpacunt_drug_trac_cnt);                   //最小包装数量药品追溯码
                    jo_Settlement.Add("mcs_trac_cnt", Global.Set.mcs_trac_cnt);                                          //医用耗材追溯码

                    // Result shape: {DischargeRegister:{dscginfo,diseinfo}, Settlement:{…},
                    // errorCode:0}. preSettlement sends the Settlement part and hands the whole
                    // object back to its caller.
                    JObject retObj = new JObject();
                    retObj.Add("DischargeRegister", jo_dischargeInfo);
                    retObj.Add("Settlement", jo_Settlement);
                    retObj.Add("errorCode", 0);
                    outParam = retObj.ToString();
                    return 0;
                }
                else
                {
                    outParam = "收款员取消结算";
                    return -1;
                }




            }
            catch (Exception ex)
            {
                outParam = "showDischargeRegisterForm 异常：" + ex.Message;
                return -1;
            }
        }
        #endregion
        #region 门诊登记
        public int showOutPatRegisterForm(out string regInfo)
        {
            regInfo = "";
            try
            {
                // Outpatient counterpart of showInPatRegisterForm, with the same two-slot STA
                // protocol.
                STA sta = new STA();
                Object[] aryPara = new Object[2];
                sta.showOutPatRegisterForm(aryPara);
                regInfo = aryPara[1].ToString();
                return (int)aryPara[0];
            }
            catch (Exception ex)
            {
                regInfo = "异常：" + ex.Message;
                return -1;
            }
        }
        #endregion
        #region 费用上传 
        /// <summary>
        /// 将费用上传中间件（同时利用触发器将费用上传医保平台）
        /// </summary>
        /// <param name="funNO"></param>
        /// <param name="singleCount"></param>
        /// <param name="outParam"></param>
        /// <returns></returns>
        public int uploadFee(string funNO, int singleCount, out string outParam)
        {
            // Fee upload done entirely inside STA: slot 0 status (seeded 0), slot 1 function
            // number, slot 2 batch size, slot 3 message back.
            outParam = "";
            try
            {
                STA sta = new STA();
                Object[] aryPara = new Object[4];
                aryPara[0] = 0;
                aryPara[1] = funNO;
                aryPara[2] = singleCount;
                aryPara[3] = "";
                sta.uploadFee(aryPara);
                outParam = aryPara[3].ToString();
                return (int)aryPara[0];
            }
            catch (Exception ex)
            {
                outParam = "uploadFee 异常：" + ex.Message;
                return -1;
            }
        }
        /// <summary>
        /// 将费用上传中间件（同时调用医保接口3201/3206将费用上传医保平台）
        /// </summary>
        /// <param name="funNO"></param>
        /// <param name="singleCount"></param>
        /// <param name="jaFeeDetail">费用数组</param>
        /// <returns></returns>
        public int uploadFeeToCenter(string funNO, int singleCount, JArray jaFeeDetail, out string outParam)
        {
            // Sends valid fee rows to the center in batches that close at every singleCount-th
            // position of jaFeeDetail or at its end; each accepted batch is then stored in the
            // middle layer and its validity flags are written back. It stops at the first failing
            // batch, and batches sent earlier stay sent and stored.
            outParam = "";
            try
            {
                string errMsg = "";
                JArray jaFee = new JArray();
                int j = 0;
                while (j < jaFeeDetail.Count)
                {
                    // Every row, including rows later skipped as invalid, is changed in place in
                    // the caller's array, so the caller sees chrg_bchno and med_type added.
                    jaFeeDetail[j]["chrg_bchno"] = Global.pat.adm_Dr.ToString();                                      //费用单据类型为Z2，Z4，M2，M4的要填 
                    jaFeeDetail[j]["med_type"] = Global.pat.medType;                                                    //就诊类型

                    ///工伤
                    if (Global.pat.isWorkInjury)
                    {
                        // For work injury each row also gets the disease code from
                        // Global.pat.disCode.
                        jaFeeDetail[j]["dise_codg"] = new JObject();
                        jaFeeDetail[j]["dise_codg"] = Global.pat.disCode;//工伤特病必须要 病种编码
                    }
                    // Rows with validFlag "N" are left out; a row without validFlag makes ToString
                    // throw, which aborts the upload through the catch.
                    if (jaFeeDetail[j]["validFlag"].ToString() != "N")
                    {
                        jaFee.Add(jaFeeDetail[j]);
                    }
                    // Batch boundaries count positions in jaFeeDetail, not valid rows. Example
                    // with 5 rows and singleCount 2 where row 1 is "N": the checks at j=1, j=3 and
                    // j=4 send [row0], [row2,row3] and [row4]. A boundary with no valid rows sends
                    // nothing. A singleCount of 0 makes the modulo throw once a row is pending.
                    if (jaFee.Count > 0 && ((j + 1) % singleCount == 0 || j + 1 == jaFeeDetail.Count))               //上传费用
                    {
                        JObject joFeedetail = new JObject();
                        joFeedetail.Add("feedetail", jaFee);
                        JObject joRtn = invoker.invokeCenterService(funNO, JsonHelper.setCenterInpar(funNO, joFeedetail.ToString()));
                        if (JsonHelper.parseCenterRtnValue(joRtn, out errMsg) != 0)
                        {
                            outParam = errMsg;
                            return -1;
                        }

                        // outParam is still empty at this point, so the message returned is just
                        // the storage error.
                        if (mIS.insertFee(jaFee, out errMsg) != 0)                                           //保存费用明细
                        {
                            outParam = outParam + errMsg;
                            return -1;
                        }
                        // The center reply's output.result must be JSON array text; it is passed
                        // to updateFee to write back each fee row's validity.
                        if (mIS.updateFee(JArray.Parse(JsonHelper.getDestValue(joRtn, "output.result")), out errMsg) != 0)    //回写有效性标志
                        {
                            outParam = outParam + errMsg;
                            return -1;
                        }
                        // A new array starts the next batch; the rows already sent stay in the
                        // request built above.
                        jaFee = new JArray();
                    }
                    j++;
                }
                return 0;
            }
            catch (Exception ex)
            {
                outParam = "uploadFee 异常：" + ex.Message;
                return -1;
            }
        }
        #endregion
        #region 结算
        #region 入参
        public void GetRegPatInfo(string businessType, JObject joInparam, out Patients pat)
        {
            // Builds a fresh Patients for a registration business type. Types without a case, and
            // Z0, return it with default values only. Exceptions are logged with the input and
            // swallowed, so a failed parse returns a partly filled pat.
            pat = new Patients();
            try
            {
                switch (businessType)
                {
                    case "M2":
                    case "M2C":
                        // M2 and M2C carry only the admission id; a non-numeric admID throws and
                        // is logged by the catch.
                        pat.adm_Dr = int.Parse(JsonHelper.getDestValue(joInparam, "params[0].admID"));                 //登记id
                        break;
                    case "Z0":
                        break;
                    case "Z2":
                        pat.adm_Dr = int.Parse(JsonHelper.getDestValue(joInparam, "params[0].admID"));                 //登记id   
                        // Z2 takes the person and card data from the patientInfo object nested in
                        // params[0], in the same shape that readCard returns plus selectedInsuInfo
                        // and cardinfo.
                        pat.psn_no = JsonHelper.getDestValue(joInparam, "params[0].patientInfo.output.baseinfo.psn_no");     //人员编号
                        pat.insuType = JsonHelper.getDestValue(joInparam, "params[0].patientInfo.selectedInsuInfo.insutype");  //险种类别

                        pat.insuplc_admdvs = JsonHelper.getDestValue(joInparam, "params[0].patientInfo.selectedInsuInfo.insuplc_admdvs");   //参保地区划分代码

                        pat.mdtrtcertType = JsonHelper.getDestValue(joInparam, "params[0].patientInfo.selectedInsuInfo.mdtrt_cert_type");   //卡识别码
                        pat.mdtrtcertNO = JsonHelper.getDestValue(joInparam, "params[0].patientInfo.selectedInsuInfo.mdtrt_cert_no");       //卡号
                        pat.name = JsonHelper.getDestValue(joInparam, "params[0].patientInfo.output.baseinfo.psn_name");    //姓名
                        pat.psn_type = JsonHelper.getDestValue(joInparam, "params[0].patientInfo.selectedInsuInfo.psn_type");  //参保人类型
                        pat.certType = JsonHelper.getDestValue(joInparam, "params[0].patientInfo.output.baseinfo.psn_cert_type");  //证件类型
                        pat.certNO = JsonHelper.getDestValue(joInparam, "params[0].patientInfo.output.baseinfo.certno");   //证件号码
                        pat.billID = JsonHelper.getDestValue(joInparam, "params[0].billID");                                     //单据ID
                        pat.card.SN = JsonHelper.getDestValue(joInparam, "params[0].patientInfo.cardinfo.card_sn");          //卡的识别码
                        break;
                    case "Z2C":
                        pat.adm_Dr = int.Parse(JsonHelper.getDestValue(joInparam, "params[0].admID"));                 //登记id  
                        pat.psn_no = JsonHelper.getDestValue(joInparam, "params[0].psn_no");                           //人员编号   
                        pat.mdtrtID = JsonHelper.getDestValue(joInparam, "params[0].mdtrt_id");                        //就诊id
                        // Z2C reads the area code from insuAdmObj although its other ids come from
                        // params[0].
                        pat.insuplc_admdvs = JsonHelper.getDestValue(joInparam, "insuAdmObj.insuplc_admdvs");           //参保地区划分代码
                        break;
                    case "Z6":
                        // Z6 sets only the discharge time, normalised to yyyy-MM-dd HH:mm:ss; a
                        // value that is not a date throws and is only logged.
                        pat.hisDischargeTime = Convert.ToDateTime(JsonHelper.getDestValue(joInparam, "insuAdmObj.disDateTime")).ToString("yyyy-MM-dd HH:mm:ss");//出院时间  出院登记QE101进行自动登记时调用
                        break;
                    case "Z6C":
                        pat.adm_Dr = int.Parse(JsonHelper.getDestValue(joInparam, "insuAdmObj.admID"));                //登记id  
                        pat.psn_no = JsonHelper.getDestValue(joInparam, "insuAdmObj.psn_no");                          //人员编号   
                        pat.mdtrtID = JsonHelper.getDestValue(joInparam, "insuAdmObj.mdtrt_id");                       //就诊id
                        pat.insuplc_admdvs = JsonHelper.getDestValue(joInparam, "insuAdmObj.insuplc_admdvs");          //参保地区划分代码
                        break;

                }
            }
            catch (Exception ex)
            {
                Global.writeLog("GetRegPatInfo(" + businessType + ")", JsonHelper.Compress(joInparam), "PAT结构体设置异常：" + ex.Message);
            }
        }
        public void GetFeeHisInfo(string businessType, JObject joInparam, out Patients pat)
        {
            // Fee-upload counterpart of GetRegPatInfo: M3 and M3C set nothing, Z3 and Z3C read the
            // admission identity from insuAdmObj, and failures are logged rather than thrown.
            pat = new Patients();
            try
            {
                switch (businessType)
                {
                    case "M3":
                    case "M3C":
                        break;
                    case "Z3":
                        pat.adm_Dr = int.Parse(JsonHelper.getDestValue(joInparam, "insuAdmObj.admID"));  //登记id
                        pat.psn_no = JsonHelper.getDestValue(joInparam, "insuAdmObj.psn_no");            //人员编号
                        pat.mdtrtID = JsonHelper.getDestValue(joInparam, "insuAdmObj.mdtrt_id");         //就诊ID
                        pat.insuplc_admdvs = JsonHelper.getDestValue(joInparam, "insuAdmObj.insuplc_admdvs");           //参保地区划分代码
                        pat.name = JsonHelper.getDestValue(joInparam, "insuAdmObj.psn_name");            //姓名
                        pat.billID = JsonHelper.getDestValue(joInparam, "params[0].billID");                        //单据ID
                        // Z3 clears recordID explicitly and also takes the bill id from params[0].
                        pat.recordID = "";
                        break;
                    case "Z3C":
                        pat.adm_Dr = int.Parse(JsonHelper.getDestValue(joInparam, "insuAdmObj.admID"));  //登记id
                        pat.psn_no = JsonHelper.getDestValue(joInparam, "insuAdmObj.psn_no");            //人员编号
                        pat.mdtrtID = JsonHelper.getDestValue(joInparam, "insuAdmObj.mdtrt_id");         //就诊ID
                        pat.insuplc_admdvs = JsonHelper.getDestValue(joInparam, "insuAdmObj.insuplc_admdvs");           //参保地区划分代码
                        break;
                }
            }
            catch (Exception ex)
            {

                Global.writeLog("GetFeeHisInfo(" + businessType + ")", JsonHelper.Compress(joInparam), "PAT结构体设置异常：" + ex.Message);
            }
        }
        public void GetSettlementHisInfo(string businessType, JObject joInparam, out Patients pat)
        {
            // Unlike the other parsers, this one has no try/catch, so a bad admID or date throws
            // to the caller. Several cases also write Global.Set, Global.pat or
            // Global.operationType directly instead of only the returned pat.
            pat = new Patients();
            switch (businessType)
            {
                case "M4":
                case "M4C":
                    break;
                case "M5":
                    ///住院结算（共用）
                    pat.adm_Dr = int.Parse(JsonHelper.getDestValue(joInparam, "params[0].admID"));       //登记ID
                    pat.recordID = JsonHelper.getDestValue(joInparam, "params[0].recordID");    //就诊id
                    pat.billID = JsonHelper.getDestValue(joInparam, "params[0].billID");     //单据id
                    Global.Set.minpacunt_drug_trac_cnt = JsonHelper.getDestValue(joInparam, "insuAdmObj.minpacunt_drug_trac_cnt"); //药品追溯码
                    Global.Set.mcs_trac_cnt = JsonHelper.getDestValue(joInparam, "insuAdmObj.mcs_trac_cnt");                       //医用耗材溯码
                    Global.pat.insuplc_admdvs = "";//参保地区划分代码
                    Global.operationType = JsonHelper.getDestValue(joInparam, "operationType");
                    break;
                case "M5C":
                    pat.psn_no = JsonHelper.getDestValue(joInparam, "insuAdmObj.psn_no");          //人员id
                    pat.mdtrtID = JsonHelper.getDestValue(joInparam, "insuAdmObj.mdtrt_id");       //就诊id
                    pat.settlID = JsonHelper.getDestValue(joInparam, "insuAdmObj.setl_id");         //结算id
                    pat.insuplc_admdvs = JsonHelper.getDestValue(joInparam, "insuAdmObj.insuplc_admdvs");          //参保地区划分代码
                    pat.adm_Dr = int.Parse(JsonHelper.getDestValue(joInparam, "params[0].admID"));       //登记ID
                    pat.recordID = JsonHelper.getDestValue(joInparam, "params[0].recordID");    //就诊id
                    pat.billID = JsonHelper.getDestValue(joInparam, "params[0].billID");     //单据id
                    break;
                case "Z4":
                    pat.adm_Dr = int.Parse(JsonHelper.getDestValue(joInparam, "insuAdmObj.admID"));       //登记ID
                    pat.psn_no = JsonHelper.getDestValue(joInparam, "insuAdmObj.psn_no");          //人员id
                    pat.mdtrtID = JsonHelper.getDestValue(joInparam, "insuAdmObj.mdtrt_id");       //就诊id
                    pat.insuplc_admdvs = JsonHelper.getDestValue(joInparam, "insuAdmObj.insuplc_admdvs");          //参保地区划分代码
                    pat.name = JsonHelper.getDestValue(joInparam, "insuAdmObj.psn_name");          //姓名
                    pat.billID = JsonHelper.getDestValue(joInparam, "params[0].billID");      //单据id
                    // The HIS discharge time is normalised to yyyy-MM-dd HH:mm:ss;
                    // showDischargeRegisterForm later reads Global.pat.hisDischargeTime as the
                    // discharge endtime.
                    pat.hisDischargeTime = Convert.ToDateTime(JsonHelper.getDestValue(joInparam, "insuAdmObj.disDateTime")).ToString("yyyy-MM-dd HH:mm:ss");//获取前端HIS传过来的出院时间
                    break;
                case "Z4C":
                    pat.psn_no = JsonHelper.getDestValue(joInparam, "insuAdmObj.psn_no");          //人员id
                    pat.mdtrtID = JsonHelper.getDestValue(joInparam, "insuAdmObj.mdtrt_id");       //就诊id
                    pat.settlID = JsonHelper.getDestValue(joInparam, "insuAdmObj.setl_id");         //结算id
                    pat.insuplc_admdvs = JsonHelper.getDestValue(joInparam, "insuAdmObj.insuplc_admdvs");          //参保地区划分代码
                    pat.adm_Dr = int.Parse(JsonHelper.getDestValue(joInparam, "params[0].admID"));       //登记ID
                    pat.recordID = JsonHelper.getDestValue(joInparam, "params[0].recordID");    //就诊id
                    pat.billID = JsonHelper.getDestValue(joInparam, "params[0].billID");     //单据id
                    break;
                case "Z5":
                    ///出院结算
                    pat.adm_Dr = int.Parse(JsonHelper.getDestValue(joInparam, "insuAdmObj.admID"));       //登记ID
                    pat.psn_no = JsonHelper.getDestValue(joInparam, "insuAdmObj.psn_no");          //人员编号
                    pat.mdtrtID = JsonHelper.getDestValue(joInparam, "insuAdmObj.mdtrt_id");       //就诊id
                    pat.insuplc_admdvs = JsonHelper.getDestValue(joInparam, "insuAdmObj.insuplc_admdvs");          //参保地区划分代码
                    pat.name = JsonHelper.getDestValue(joInparam, "insuAdmObj.psn_name");          //姓名
                    pat.billID = JsonHelper.getDestValue(joInparam, "params[0].billID");      //单据id
                    pat.hisDischargeTime = Convert.ToDateTime(JsonHelper.getDestValue(joInparam, "insuAdmObj.disDateTime")).ToString("yyyy-MM-dd HH:mm:ss");//获取前端HIS传过来的出院时间
                    Global.Set.minpacunt_drug_trac_cnt = JsonHelper.getDestValue(joInparam, "insuAdmObj.minpacunt_drug_trac_cnt"); //药品追溯码
                    Global.Set.mcs_trac_cnt = JsonHelper.getDestValue(joInparam, "insuAdmObj.mcs_trac_cnt");                       //医用耗材溯码
                    // inDays, inTimes and admDateTime are optional: an empty value gives 0 or "",
                    // anything else is parsed. Example: inDays "12" gives 12, while "12.5" makes
                    // int.Parse throw out of this method.
                    if (string.IsNullOrEmpty(JsonHelper.getDestValue(joInparam, "insuAdmObj.inDays")))
                    {
                        Global.Set.hospitalizationsDays = 0;
                    }
                    else
                    {
                        Global.Set.hospitalizationsDays = int.Parse(JsonHelper.getDestValue(joInparam, "insuAdmObj.inDays"));        //住院天数--可能为空字符串
                    }
                    if (string.IsNullOrEmpty(JsonHelper.getDestValue(joInparam, "insuAdmObj.inTimes")))
                    {
                        Global.Set.hospitalizationsTimes = 0;
                    }
                    else
                    {
                        Global.Set.hospitalizationsTimes = int.Parse(JsonHelper.getDestValue(joInparam, "insuAdmObj.inTimes"));       //住院次数
                    }
                    if (string.IsNullOrEmpty(JsonHelper.getDestValue(joInparam, "insuAdmObj.admDateTime")))
                    {
                        Global.Set.hisAdmTime = "";
                    }
                    else
                    {
                        Global.Set.hisAdmTime = Convert.ToDateTime(JsonHelper.getDestValue(joInparam, "insuAdmObj.admDateTime")).ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    // Copies the normalised discharge time into Global.Set so settlement code that
                    // reads Global.Set has it as well.
                    if (string.IsNullOrEmpty(pat.hisDischargeTime))
                    {
                        Global.Set.hisDischargeTime = "";
                    }
                    else
                    {
                        Global.Set.hisDischargeTime = pat.hisDischargeTime;
                    }
                    break;
                case "Z5C":
                    pat.adm_Dr = int.Parse(JsonHelper.getDestValue(joInparam, "insuAdmObj.admID"));       //登记ID
                    pat.psn_no = JsonHelper.getDestValue(joInparam, "insuAdmObj.psn_no");          //人员id--------------------------针对特殊结算时校验用
                    pat.mdtrtID = JsonHelper.getDestValue(joInparam, "insuAdmObj.mdtrt_id");       //就诊id-------------------------针对特殊结算时校验用
                    pat.insuplc_admdvs = JsonHelper.getDestValue(joInparam, "insuAdmObj.insuplc_admdvs");          //参保地区划分代码--------------针对特殊结算时校验用
                    pat.name = JsonHelper.getDestValue(joInparam, "insuAdmObj.psn_name");          //姓名
                    pat.billID = JsonHelper.getDestValue(joInparam, "params[0].billID");      //单据id
                    pat.settlID = JsonHelper.getDestValue(joInparam, "insuAdmObj.setl_id");       //结算id
                    // The HIS settlement id is kept equal to the center setl_id given in
                    // insuAdmObj.
                    pat.SettID_HISJSB = pat.settlID;                                               //结算id
                    break;
            }
        }
        public void GetSelfServiceMachineInfo(string businessType, JObject joInparam, out Patients pat)
        {
            // Parser for the named kiosk-style business types; unknown types leave pat at its
            // defaults. Like GetSettlementHisInfo it has no catch and writes some values straight
            // into Global.
            pat = new Patients();
            switch (businessType)
            {
                case "GetPatientInfo":
                    Global.ssmp.cardType = JsonHelper.getDestValue(joInparam, "params[0].cardType");      //就诊卡类型
                    // The operation type gets the business type appended after a hyphen; for
                    // example operationType "X" becomes "X-GetPatientInfo". Here pat stays empty
                    // and the business type is stored on Global.pat instead.
                    Global.operationType = JsonHelper.getDestValue(joInparam, "operationType") + '-' + businessType;//操作类型
                    Global.pat.businessType = businessType;
                    break;
                case "OPReg":
                    pat.adm_Dr = int.Parse(JsonHelper.getDestValue(joInparam, "params[0].admID"));       //登记ID
                    pat.recordID = JsonHelper.getDestValue(joInparam, "params[0].recordID");    //就诊id
                    pat.billID = JsonHelper.getDestValue(joInparam, "params[0].billID");     //单据id
                    Global.ssmp.cardType = JsonHelper.getDestValue(joInparam, "params[0].cardType");     //就诊卡类型
                    // OPReg clears the area code on Global.pat, while OPSettl below clears it on
                    // the returned pat.
                    Global.pat.insuplc_admdvs = "";//参保地区划分代码
                    Global.operationType = JsonHelper.getDestValue(joInparam, "operationType");//操作类型
                    break;
                case "OPSettl":
                    pat.adm_Dr = int.Parse(JsonHelper.getDestValue(joInparam, "params[0].admID"));       //登记ID
                    pat.recordID = JsonHelper.getDestValue(joInparam, "params[0].recordID");    //就诊id
                    pat.billID = JsonHelper.getDestValue(joInparam, "params[0].billID");     //单据id
                    pat.insuplc_admdvs = "";//参保地区划分代码

                    Global.ssmp.cardType = JsonHelper.getDestValue(joInparam, "params[0].cardType");     //就诊卡类型
                    Global.operationType = JsonHelper.getDestValue(joInparam, "operationType");//操作类型
                    break;
                case "IPInReg":
                    Global.ssmp.cardType = JsonHelper.getDestValue(joInparam, "params[0].cardType");     //就诊卡类型
                    Global.operationType = JsonHelper.getDestValue(joInparam, "operationType") + '-' + businessType;//操作类型
                    pat.adm_Dr = int.Parse(JsonHelper.getDestValue(joInparam, "params[0].admID"));       //登记ID
                    break;
                case "IPSettl":
                    pat.adm_Dr = int.Parse(JsonHelper.getDestValue(joInparam, "params[0].admID"));       //登记ID   
                    pat.psn_no = JsonHelper.getDestValue(joInparam, "insuAdmObj.psn_no");          //人员编号
                    pat.mdtrtID = JsonHelper.getDestValue(joInparam, "insuAdmObj.mdtrt_id");       //就诊id
                    pat.name = JsonHelper.getDestValue(joInparam, "insuAdmObj.psn_name");          //姓名
                    pat.recordID = JsonHelper.getDestValue(joInparam, "params[0].recordID");    //就诊id
                    pat.billID = JsonHelper.getDestValue(joInparam, "params[0].billID");     //单据id
                    pat.recordID = JsonHelper.getDestValue(joInparam, "params[0].recordID");    //就诊id
                    pat.insuplc_admdvs = JsonHelper.getDestValue(joInparam, "insuAdmObj.insuplc_admdvs");          //参保地区划分代码
                    Global.ssmp.cardType = JsonHelper.getDestValue(joInparam, "params[0].cardType");     //就诊卡类型
                    // Same optional-field rules as Z5, except that the discharge time is also read
                    // here and may be empty, in which case Global.Set.hisDischargeTime becomes "".
                    if (string.IsNullOrEmpty(JsonHelper.getDestValue(joInparam, "insuAdmObj.inDays")))
                    {
                        Global.Set.hospitalizationsDays = 0;
                    }
                    else
                    {
                        Global.Set.hospitalizationsDays = int.Parse(JsonHelper.getDestValue(joInparam, "insuAdmObj.inDays"));        //住院天数
                    }
                    if (string.IsNullOrEmpty(JsonHelper.getDestValue(joInparam, "insuAdmObj.inTimes")))
                    {
                        Global.Set.hospitalizationsTimes = 0;
                    }
                    else
                    {
                        Global.Set.hospitalizationsTimes = int.Parse(JsonHelper.getDestValue(joInparam, "insuAdmObj.inTimes"));       //住院次数
                    }
                    if (string.IsNullOrEmpty(JsonHelper.getDestValue(joInparam, "insuAdmObj.admDateTime")))
                    {
                        Global.Set.hisAdmTime = "";
                    }
                    else
                    {
                        Global.Set.hisAdmTime = Convert.ToDateTime(JsonHelper.getDestValue(joInparam, "insuAdmObj.admDateTime")).ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    if (string.IsNullOrEmpty(JsonHelper.getDestValue(joInparam, "insuAdmObj.disDateTime")))
                    {
                        Global.Set.hisDischargeTime = "";
                    }
                    else
                    {
                        Global.Set.hisDischargeTime = Convert.ToDateTime(JsonHelper.getDestValue(joInparam, "insuAdmObj.disDateTime")).ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    break;
                case "DischargeAudit":
                    // DischargeAudit carries only admission and bill ids.
                    pat.adm_Dr = int.Parse(JsonHelper.getDestValue(joInparam, "params[0].admID"));       //登记ID
                    pat.billID = JsonHelper.getDestValue(joInparam, "params[0].billID");     //单据号
                    break;
            }
        }
        #endregion
        #region 目录下载
        /// <summary>
        /// Downloads a catalogue file through cBus, saves it, unzips it under the process working
        /// directory and returns the save reply with filePath pointing at the extracted folder.
        /// Each failure returns an error JSON with code -100; the finally block logs the input and
        /// whatever joRtn holds at exit.
        /// </summary>
        public JObject DownloadDirectory(string funNO, string inParam)
        {
            string errMsg = "";
            JObject joRtn = new JObject();
            try
            {
                JObject joCenterRtn = cBus.DownDirecotry(funNO, inParam);

                if (JsonHelper.parseCenterRtnValue(joCenterRtn, out errMsg) != 0)
                {
                    joRtn = JsonHelper.setExceptionJson(-100, "下载异常", errMsg);
                    return joRtn;
                }
                // The file name is read before saving because the folder name is later derived
                // from it.
                string fileName = JsonHelper.getDestValue(joCenterRtn, "output.filename");
                JObject joSave = cBus.SaveFile(joCenterRtn, inParam);
                if (JsonHelper.parseIrisRtnValue(joSave, out errMsg) != 0)
                {
                    joRtn = JsonHelper.setExceptionJson(-100, "保存文件异常", errMsg);
                    return joRtn;
                }
                string strZipFile = joSave["filePath"].ToString();
                // Environment.CurrentDirectory depends on the process working directory, which
                // need not be Global.curEvt.path.
                string parentDir = System.Environment.CurrentDirectory + @"\YBDLOAD";
                // The folder name drops the last four characters of the file name; for example
                // "abc.zip" becomes YBDLOAD\abc. A name shorter than four characters makes
                // Substring throw into the catch.
                string strDic = parentDir + @"\" + fileName.Substring(0, fileName.Length - 4);
                if (tools.ExtractFile(strZipFile, parentDir, out errMsg) != 0)        //调用zip解压程序，进行压缩包解析
                {
                    joRtn = JsonHelper.setExceptionJson(-100, "提取文件", errMsg);
                    return joRtn;
                }
                // The save reply is cloned so that joSave keeps its own filePath while the
                // returned copy points at the folder.
                joRtn = (JObject)joSave.DeepClone();
                joRtn["filePath"] = strDic;
                return joRtn;
            }
            catch (Exception)
            {
                // The catch reports errMsg as left by the last step that set it, not the
                // exception's message.
                joRtn = JsonHelper.setExceptionJson(-100, "下载中心目录", errMsg);
                return joRtn;
            }
            finally
            {
                Global.writeLog(@"HisMainBusiness.DownloadDirectory", inParam, joRtn.ToString());
            }
        }

        /// <summary>
        /// 字典下载（1901）
        /// </summary>
        /// <param name="inParam"></param>
        /// <returns></returns>
        public string downDictionary(string inParam)
        {
            // inParam is sent as given, without the setCenterInpar wrapping used elsewhere, and
            // the reply is returned as text without checking its status.
            JObject joRtn = invoker.invokeCenterService("1901", inParam);
            return joRtn.ToString();
        }
        #endregion
        #region 预结算
        public int showSettlementForm(JObject joSettlement, out string outParam)
        {
            outParam = "";
            try
            {
                // Slot 1 carries the settlement JSON into the STA form and the form's result back
                // out; slot 0 is not seeded, so if STA leaves it null the unboxing throws and -1
                // is returned.
                STA sta = new STA();
                Object[] aryPara = new Object[2];
                aryPara[1] = joSettlement.ToString();
                sta.showSettlementForm(aryPara);
                outParam = aryPara[1].ToString();
                return (int)aryPara[0];
            }
            catch (Exception ex)
            {
                outParam = "异常：" + ex.Message;
                return -1;
            }
        }
        /// <summary>
        /// 进行预结算处理
        /// </summary>
        /// <param name="joSettlement"></param>
        /// <param name="outParam"></param>
        /// <returns></returns>
        public int preSettlement_OutPat(JObject joSettlement, out string outParam)
        {
            // Order: 2206 center pre-settlement, HIS write-back of setlinfo, insurance-code
            // conversion, reconciliation check, optional one-code-pay, then the settlement form.
            // Each failing step returns -1 with an error JSON, except the one-code-pay step.
            outParam = "";
            JObject joIpt = new JObject();
            joIpt.Add("data", joSettlement);
            JObject joRtn = invoker.invokeCenterService("2206", JsonHelper.setCenterInpar("2206", joIpt));//平台结算
            if (JsonHelper.parseCenterRtnValue(joRtn, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "出院预结算", outParam).ToString();
                return -1;
            }
            JObject joSetlinfo = JObject.Parse(JsonHelper.getDestValue(joRtn, "output.setlinfo"));
            if (hIS.preSettlement(joSettlement, joSetlinfo, out outParam) != 0)         //设置his预结算信息
            {
                outParam = JsonHelper.setExceptionJson(-1, "返回结算信息给HIS", outParam).ToString();
                return -1;
            }
            // On success outParam holds the converted settlement JSON that is shown at the end;
            // the steps between here and the form use errMsg, and any new step added there must
            // not overwrite outParam.
            if (mIS.convertSettlementWithInsuCode(joRtn, out outParam) != 0)            //转换医保信息
            {
                outParam = JsonHelper.setExceptionJson(-1, "结算信息转换", outParam).ToString();
                return -1;
            }

            ///勾稽关系校验 
            JObject sumInsuRtnSettlInfo = new JObject();
            string errMsg = "";
            // The reconciliation check works on the raw setlinfo from the center reply, not on the
            // converted data, and stops the flow when the HIS side reports a mismatch.
            if (hIS.sumInsuRtnSettlInfo(JObject.Parse(JsonHelper.getDestValue(joRtn, "output.setlinfo")), out sumInsuRtnSettlInfo, out errMsg) != 0)
            {
                outParam = "勾稽关系不符合标准，请联系管理员！" + errMsg;
                return -1;
            }


            //调用一码付进行缴费
            if (Global.pat.isOneCodePayEnabled)
            {
                OneCodePay oneCodePay = new OneCodePay();
                // The amount comes from Global.Set.psnCashAmt, which is set outside this method; a
                // payment failure only shows a message box, and the flow continues to the
                // settlement form.
                if (oneCodePay.GetCertAndSendToHis(Global.Set.psnCashAmt, out errMsg) != 0)
                {
                    MessageBox.Show("一码付支付失败！如需要用一码付，请退费后重新结算!" + errMsg);
                }
            }

            JObject joConverted = new JObject();
            joConverted = JObject.Parse(outParam);
            if (showSettlementForm(joConverted, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "结算信息展示", outParam).ToString();
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// 预结算
        /// </summary>
        /// <param name="funNO"></param>
        /// <param name="joSettlement"></param>
        public int preSettlement(string funNO, out JObject joSettlement, out string outParam)
        {
            // Full pre-settlement for a registered patient: it checks uploaded fees, loads the
            // registration into Global.pat, runs the in-process audit, gets HIS diagnoses, shows
            // the discharge dialog, calls center function funNO, converts and shows the result.
            // joSettlement is set only when every step succeeds.
            joSettlement = new JObject();
            outParam = "";
            string errMsg = "";
            if (mIS.getSumFee(out errMsg) != 0)                                                  //获取各项费用汇总金额
            {
                outParam = JsonHelper.setExceptionJson(-1, "获取医保费用各项汇总金额", errMsg).ToString();
                return -1;
            }
            // getSumFee returns its JSON through the errMsg out parameter on success, so errMsg
            // holds data here, not an error.
            JObject joSumFee = JObject.Parse(errMsg);
            // The check is by text, so an empty total or exactly "0" is refused, while a total of
            // "0.00" passes.
            if (JsonHelper.getDestValue(joSumFee, "data.Sumamt") == "" || JsonHelper.getDestValue(joSumFee, "data.Sumamt") == "0")
            {
                outParam = "请先右击选择【医保费用上传】！";
                return -1;
            }
            int bizType;
            // funNO "2206" queries the registration with business type 3; every other function
            // number uses 1.
            if (funNO == "2206") //出院预结算
            {
                bizType = 3;
            }

            else
            {
                bizType = 1;
            }
            if (mIS.queryRegisterInfo(bizType, out outParam) != 0)                                                //获取就诊登记信息
            {
                outParam = JsonHelper.setExceptionJson(-1, "查询患者云平台登记信息", outParam).ToString();
                return -1;
            }

            JObject joRegister = JObject.Parse(outParam);
            Global.pat.medType = JsonHelper.getDestValue(joRegister, "data.MedicalType");
            Global.pat.insuType = JsonHelper.getDestValue(joRegister, "data.InsuType");
            Global.pat.mdtrtcertType = JsonHelper.getDestValue(joRegister, "data.CertificateType");
            Global.pat.mdtrtcertNO = JsonHelper.getDestValue(joRegister, "data.CertificateNO");
            // The person certificate type and number are filled from the same CertificateType and
            // CertificateNO as the visit credential, and psn_type is set equal to the insurance
            // type.
            Global.pat.certType = JsonHelper.getDestValue(joRegister, "data.CertificateType");
            Global.pat.certNO = JsonHelper.getDestValue(joRegister, "data.CertificateNO");
            Global.pat.insuplc_admdvs = JsonHelper.getDestValue(joRegister, "data.InsuranceAreaCode");
            Global.pat.psn_type = Global.pat.insuType;
            Global.pat.ExpContent = JsonHelper.getDestValue(joRegister, "data.ExpContent");
            // The disease code and name are loaded only for RYorCY "2"; showDischargeRegisterForm
            // uses them for the disease combo and for medType "26".
            if (Global.pat.RYorCY == "2")
            {
                Global.pat.DiseasecCode = JsonHelper.getDestValue(joRegister, "data.DiseasecCode");
                Global.pat.DiseasecName = JsonHelper.getDestValue(joRegister, "data.DiseasecName");
            }

            ///事中分析
            if (PreOrInprocessAnalysis("IPPreSetTrigScen", "3102", out errMsg) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "【3102】医保明细审核事中分析服务调用失败", errMsg).ToString();
                return -1;
            }

            // getPatDiagnoses reads Global.pat and returns its JSON through errMsg, which becomes
            // the HIS info for the discharge dialog.
            if (hIS.getPatDiagnoses(Global.pat, out errMsg) != 0)          //获取病人就诊信息
            {
                outParam = JsonHelper.setExceptionJson(-1, "getPatDiagnoses", errMsg).ToString();
                return -1;
            }
            JObject joHisRtnInfo = new JObject();
            joHisRtnInfo = JObject.Parse(errMsg);

            ///展示出院结算
            if (showDischargeRegisterForm(funNO, joSumFee, joHisRtnInfo, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "展示出院预结算界面", outParam).ToString();
                return -1;
            }
            JObject joDischargeInfo = JObject.Parse(outParam);
            // Only the Settlement part of the dialog result is sent, wrapped as {data:…} and then
            // in the center envelope.
            JObject joSettlInpar = JObject.Parse(JsonHelper.getDestValue(joDischargeInfo, "Settlement"));

            JObject joRtn = new JObject();
            joRtn.Add("data", joSettlInpar);

            ///请求医保预结算接口
            joRtn = invoker.invokeCenterService(funNO, JsonHelper.setCenterInpar(funNO, joRtn));//平台结算
            if (JsonHelper.parseCenterRtnValue(joRtn, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "出院预结算", outParam).ToString();
                return -1;
            }

            //医保预结算回来后去更新多次结算次数和金额
            if (funNO == "2303")
            {
                JObject joSetlinfo = JObject.Parse(JsonHelper.getDestValue(joRtn, "output.setlinfo"));
                JObject joInpar = new JObject();
                joInpar.Add("admID", Global.pat.adm_Dr);
                joInpar.Add("recordID", Global.pat.recordID);
                joInpar.Add("billID", Global.pat.billID);
                if (hIS.preSettlementInfo(joInpar, joSetlinfo, out outParam) != 0)
                {
                    outParam = JsonHelper.setExceptionJson(-1, "出院预结算", outParam).ToString();
                    return -1;
                }
            }
            if (mIS.convertSettlementWithInsuCode(joRtn, out outParam) != 0)            //小结金额和病种转换
            {
                outParam = JsonHelper.setExceptionJson(-1, "结算信息转换", outParam).ToString();
                return -1;
            }

            JObject joConverted = JObject.Parse(outParam);
            if (showSettlementForm(joConverted, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "结算信息展示", outParam).ToString();
                return -1;
            }
            // The caller receives the whole dialog result (DischargeRegister and Settlement), not
            // the center reply; on any failure joSettlement stays the empty object created at the
            // start.
            joSettlement = (JObject)joDischargeInfo.DeepClone();
            return 0;
        }


        public int returnToFrontEndAfterSettlement(JObject joCenterRtn, JObject joHisServieRtn, out string outParam)
        {
            outParam = "";
            try
            {
                // The HIS reply's result must be a JSON object; setl_id from the center reply is
                // added to it and the object is attached as hisInsuInfo to a copy of the center
                // reply. JObject.Add throws if either key already exists, which returns -1.
                JObject joRtn_OutPatRegInfo = JObject.Parse(JsonHelper.getDestValue(joHisServieRtn, "result"));
                joRtn_OutPatRegInfo.Add("setl_id", JsonHelper.getDestValue(joCenterRtn, "output.setlinfo.setl_id"));   //添加setl_id
                JObject setlinfo = (JObject)joCenterRtn.DeepClone();
                setlinfo.Add("hisInsuInfo", joRtn_OutPatRegInfo);
                outParam = setlinfo.ToString();
                return 0;
            }
            catch (Exception ex)
            {
                outParam = "returnToFrontEndAfterSettlement：" + ex.Message;
                return -1;
            }

        }
        #endregion
        #region 插入患者该次就诊的参保信息
        public int insertPatCurInsuInfo(string patInfo, out string outparam)
        {
            // The raw input is logged before parsing, so a malformed patInfo still leaves a log
            // trace.
            Global.writeLog(" " + patInfo);
            outparam = "";
            try
            {

                JObject joPatInfo = JObject.Parse(patInfo);
                // output.baseinfo, selectedInsuInfo and selectedIdInfo must all be present as
                // objects; a missing one makes the parse throw and return -1.
                JObject joCardInfo = JObject.Parse(JsonHelper.getDestValue(joPatInfo, "output.baseinfo"));
                JObject joselectedInsuInfo = JObject.Parse(JsonHelper.getDestValue(joPatInfo, "selectedInsuInfo"));
                JObject joselectedIdInfo = JObject.Parse(JsonHelper.getDestValue(joPatInfo, "selectedIdInfo"));
                if (mIS.insertPatCurInsuInfo(joCardInfo, joselectedInsuInfo, joselectedIdInfo, out outparam) != 0)
                {
                    return -1;
                }
                return 0;
            }
            catch (Exception ex)
            {
                outparam = "插入患者该次就诊参保信息失败：" + ex.Message;
                return -1;
            }

        }

        #endregion
        #endregion
        #region 事前事中审核分析服务
        /// <summary>
        /// 获取事前事中审核配置
        /// </summary>
        public void getPreAndInProcessConfingure()
        {
            // Loads the audit switch and every scene value into Global.pat.preAndInPro. These must
            // be loaded before ShouldExecutePreAndInProcess is useful, and
            // GetPreAndInProcessFieldValue finds them by public field name, so the field names
            // must keep matching the scene keys.
            IniFile myini = new IniFile(Global.curEvt.path + "\\INSUConfigure.ini");
            Global.curEvt.ext.isOpenAnalysis = myini.ReadValue("PreAndInProcessAnalysis", "isOpenAnalysis") == "1" ? true : false;
            Global.pat.preAndInPro.OPRegTrigScen = myini.ReadValue("PreAndInProcessAnalysis", "OPRegTrigScen");
            Global.pat.preAndInPro.OPChargeRegistrationTrigScen = myini.ReadValue("PreAndInProcessAnalysis", "OPChargeRegistrationTrigScen");
            Global.pat.preAndInPro.OPPreSetTrigScen = myini.ReadValue("PreAndInProcessAnalysis", "OPPreSetTrigScen");
            Global.pat.preAndInPro.OPSetTrigScen = myini.ReadValue("PreAndInProcessAnalysis", "OPSetTrigScen");
            Global.pat.preAndInPro.IPRegTrigScen = myini.ReadValue("PreAndInProcessAnalysis", "IPRegTrigScen");
            Global.pat.preAndInPro.IPChargeRegistrationTrigScen = myini.ReadValue("PreAndInProcessAnalysis", "IPChargeRegistrationTrigScen");
            Global.pat.preAndInPro.IPPreSetTrigScen = myini.ReadValue("PreAndInProcessAnalysis", "IPPreSetTrigScen");
            Global.pat.preAndInPro.IPSetTrigScen = myini.ReadValue("PreAndInProcessAnalysis", "IPSetTrigScen");
            Global.pat.preAndInPro.OPOrderTrigScen = myini.ReadValue("PreAndInProcessAnalysis", "OPOrderTrigScen");
            Global.pat.preAndInPro.IPOrderTrigScen = myini.ReadValue("PreAndInProcessAnalysis", "IPOrderTrigScen");
            Global.pat.preAndInPro.MedInsLevel = myini.ReadValue("PreAndInProcessAnalysis", "MedInsLevel");
            Global.pat.preAndInPro.MedInsType = myini.ReadValue("PreAndInProcessAnalysis", "MedInsType");
            Global.pat.preAndInPro.OPMedType = myini.ReadValue("PreAndInProcessAnalysis", "OPMedType");
            Global.pat.preAndInPro.IPMedType = myini.ReadValue("PreAndInProcessAnalysis", "IPMedType");
        }
        /// <summary>
        /// 审核已开启且该场景配置值非空且不为0时，返回True
        /// </summary>
        /// <param name="scen"></param>
        /// <returns></returns>
        public bool ShouldExecutePreAndInProcess(string scen)
        {
            // Each case returns true only when auditing is on and that scene's value is neither
            // empty nor "0". Scenes not listed, such as OPOrderTrigScen, return false even when
            // configured. The finally block logs the scene and the result on every path.
            bool shouldExecutePreAndInProcess = false;

            try
            {
                Global.writeLog(string.Format("Global.curEvt.ext.isOpenAnalysis:{0}", Global.curEvt.ext.isOpenAnalysis));
                if (!Global.curEvt.ext.isOpenAnalysis)
                {
                    shouldExecutePreAndInProcess = false;
                    return shouldExecutePreAndInProcess;
                }
                // Every case tests a field of Global.pat.preAndInPro, so replacing Global.pat with
                // a new Patients leaves these scenes empty unless the configuration is loaded
                // again.
                switch (scen)
                {
                    case "OPRegTrigScen":
                        if (!string.IsNullOrEmpty(Global.pat.preAndInPro.OPRegTrigScen) && Global.pat.preAndInPro.OPRegTrigScen != "0")
                            shouldExecutePreAndInProcess = true;
                        else
                            shouldExecutePreAndInProcess = false;
                        return shouldExecutePreAndInProcess;
                    case "OPChargeRegistrationTrigScen":
                        if (!string.IsNullOrEmpty(Global.pat.preAndInPro.OPChargeRegistrationTrigScen) && Global.pat.preAndInPro.OPChargeRegistrationTrigScen != "0")
                            shouldExecutePreAndInProcess = true;
                        else
                            shouldExecutePreAndInProcess = false;
                        return shouldExecutePreAndInProcess;
                    case "IPRegTrigScen":
                        if (!string.IsNullOrEmpty(Global.pat.preAndInPro.IPRegTrigScen) && Global.pat.preAndInPro.IPRegTrigScen != "0")
                            shouldExecutePreAndInProcess = true;
                        else
                            shouldExecutePreAndInProcess = false;
                        return shouldExecutePreAndInProcess;
                    case "IPChargeRegistrationTrigScen":
                        if (!string.IsNullOrEmpty(Global.pat.preAndInPro.IPChargeRegistrationTrigScen) && Global.pat.preAndInPro.IPChargeRegistrationTrigScen != "0")
                            shouldExecutePreAndInProcess = true;
                        else
                            shouldExecutePreAndInProcess = false;
                        return shouldExecutePreAndInProcess;
                    case "IPOrderTrigScen":
                        if (!string.IsNullOrEmpty(Global.pat.preAndInPro.IPOrderTrigScen) && Global.pat.preAndInPro.IPOrderTrigScen != "0")
                            shouldExecutePreAndInProcess = true;
                        else
                            shouldExecutePreAndInProcess = false;
                        return shouldExecutePreAndInProcess;
                    case "OPSetTrigScen":
                        if (!string.IsNullOrEmpty(Global.pat.preAndInPro.OPSetTrigScen) && Global.pat.preAndInPro.OPSetTrigScen != "0")
                            shouldExecutePreAndInProcess = true;
                        else
                            shouldExecutePreAndInProcess = false;
                        return shouldExecutePreAndInProcess;
                    case "OPPreSetTrigScen":
                        if (!string.IsNullOrEmpty(Global.pat.preAndInPro.OPPreSetTrigScen) && Global.pat.preAndInPro.OPPreSetTrigScen != "0")
                            shouldExecutePreAndInProcess = true;
                        else
                            shouldExecutePreAndInProcess = false;
                        return shouldExecutePreAndInProcess;
                    case "IPSetTrigScen":
                        if (!string.IsNullOrEmpty(Global.pat.preAndInPro.IPSetTrigScen) && Global.pat.preAndInPro.IPSetTrigScen != "0")
                            shouldExecutePreAndInProcess = true;
                        else
                            shouldExecutePreAndInProcess = false;
                        return shouldExecutePreAndInProcess;
                    case "IPPreSetTrigScen":
                        if (!string.IsNullOrEmpty(Global.pat.preAndInPro.IPPreSetTrigScen) && Global.pat.preAndInPro.IPPreSetTrigScen != "0")
                            shouldExecutePreAndInProcess = true;
                        else
                            shouldExecutePreAndInProcess = false;
                        return shouldExecutePreAndInProcess;
                    default:
                        shouldExecutePreAndInProcess = false;
                        return shouldExecutePreAndInProcess;

                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                Global.writeLog(string.Format("scen:{0}, shouldExecutePreAndInProcess:{1}", scen, shouldExecutePreAndInProcess));
            }

        }
        /// <summary>
        /// 医保事前事中明细服务 3101
        /// </summary>
        /// <param name="trig_scen">触发场景</param>
        /// <param name="inparam">入参</param>
        /// <param name="outparam">出参</param>
        /// <returns></returns>
        public int PreAnalysis(string trig_scen, string inparam, out string outparam)
        {

            outparam = "";
            try
            {
                // hIS.PreAnalysis returns HIS patient data in outparam, which seeds the analysis
                // helper; Get3101Inpar then builds the request for the given scene from that
                // helper and Global.pat.
                if (hIS.PreAnalysis(out outparam) != 0)
                {
                    return -1;
                }
                PreAndInProcessAnalysis preAndInProcessAnalysis = new PreAndInProcessAnalysis(outparam);//初始化HIS患者信息
                if (preAndInProcessAnalysis.setPatientByHisBaseInfo(out outparam) != 0)
                {
                    return -1;
                }
                JObject joPat = new JObject();
                if (preAndInProcessAnalysis.Get3101Inpar(trig_scen, Global.pat, out joPat, out outparam) != 0)
                {
                    return -1;
                }
                JObject joRtn = invoker.invokeCenterService("3101", JsonHelper.setCenterInpar("3101", joPat));//医保事前事中明细服务 3101
                if (JsonHelper.parseCenterRtnValue(joRtn, out outparam) != 0)
                {
                    return -1;
                }
                // output.result must be JSON array text; an empty array means no warnings and
                // returns 0 without showing anything.
                JArray warns = JArray.Parse(JsonHelper.getDestValue(joRtn, "output.result"));

                if (warns.HasValues)
                {

                    PreAndInProcessAnalysisForm preAndInProcessAnalysisForm = new PreAndInProcessAnalysisForm(joRtn);
                    // Accepting the warning dialog sends its jaWarns to 3103 with warn_type 1;
                    // cancelling returns -1 with an operator-cancelled message, which
                    // PreOrInprocessAnalysis treats like any other failure.
                    if (Common.tools.ShowAppDiaglog(preAndInProcessAnalysisForm) == DialogResult.OK)
                    {
                        ///上传反馈结果
                        JObject joIpt = new JObject();
                        JObject Inpar = new JObject();
                        Inpar.Add("warn_type", 1);
                        Inpar.Add("warns", preAndInProcessAnalysisForm.jaWarns);
                        joIpt.Add("data", Inpar);

                        joRtn = invoker.invokeCenterService("3103", JsonHelper.setCenterInpar("3103", joIpt));//医保事前事中反馈服务--3103
                        if (JsonHelper.parseCenterRtnValue(joRtn, out outparam) != 0)
                        {
                            return -1;
                        }

                        return 0;
                    }
                    else
                    {
                        outparam = "事前事中审核不通过，操作员取消!";
                        return -1;
                    }

                }
                else
                {
                    return 0;
                }

            }
            catch (Exception ex)
            {
                outparam = ex.Message;
                return -1;
            }
        }
        /// <summary>
        /// 医保事中分析服务 3102
        /// </summary>
        /// <param name="trig_scen"></param>
        /// <param name="outparam"></param>
        /// <returns></returns>
        public int InProcessAnalysis(string trig_scen, out string outparam)
        {
            outparam = "";
            try
            {
                // Same flow as PreAnalysis, but the request built by Get3101Inpar goes to 3102,
                // accepted warnings are fed back with warn_type 2, and the finally block logs
                // outparam on every exit.
                if (hIS.PreAnalysis(out outparam) != 0)
                {
                    return -1;
                }
                PreAndInProcessAnalysis preAndInProcessAnalysis = new PreAndInProcessAnalysis(outparam);//初始化HIS患者信息
                if (preAndInProcessAnalysis.setPatientByHisBaseInfo(out outparam) != 0)
                {
                    return -1;
                }
                JObject joPat = new JObject();
                if (preAndInProcessAnalysis.Get3101Inpar(trig_scen, Global.pat, out joPat, out outparam) != 0)
                {
                    return -1;
                }
                JObject joRtn = invoker.invokeCenterService("3102", JsonHelper.setCenterInpar("3102", joPat));//医保事中分析服务 3102
                if (JsonHelper.parseCenterRtnValue(joRtn, out outparam) != 0)
                {
                    return -1;
                }
                JArray warns = JArray.Parse(JsonHelper.getDestValue(joRtn, "output.result"));
                if (warns.HasValues)
                {

                    PreAndInProcessAnalysisForm preAndInProcessAnalysisForm = new PreAndInProcessAnalysisForm(joRtn);
                    if (Common.tools.ShowAppDiaglog(preAndInProcessAnalysisForm) == DialogResult.OK)
                    {
                        ///上传反馈结果
                        JObject joIpt = new JObject();
                        JObject Inpar = new JObject();
                        Inpar.Add("warn_type", 2);
                        Inpar.Add("warns", preAndInProcessAnalysisForm.jaWarns);
                        joIpt.Add("data", Inpar);

                        joRtn = invoker.invokeCenterService("3103", JsonHelper.setCenterInpar("3103", joIpt));//医保事前事中反馈服务--3103
                        if (JsonHelper.parseCenterRtnValue(joRtn, out outparam) != 0)
                        {
                            return -1;
                        }
                        return 0;
                    }
                    else
                    {
                        outparam = "事前事中审核不通过，操作员取消!";
                        return -1;
                    }
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                outparam = ex.Message;
                return -1;
            }
            finally
            {
                Global.writeLog("InProcessAnalysis", "", outparam);
            }
        }




        public string GetPreAndInProcessFieldValue(string fieldName)
        {
            // 获取对象的类型
            PreAndInProcessAnalysises preAndInProObj = Global.pat.preAndInPro;

            // 获取字段信息
            FieldInfo field = typeof(PreAndInProcessAnalysises).GetField(fieldName);

            // Reflection finds only public instance fields with this exact name; a property or a
            // misspelled scene gives null and returns the Chinese notice text, which the caller
            // would then pass on as the scene value.
            if (field == null)
                return "未获取到对应的场景类型!"; // 如果字段不存在，返回提示信息

            // 获取字段的当前值
            return (field.GetValue(preAndInProObj) ?? "为获取到对应的场景值!").ToString();
        }

        /// <summary>
        /// 事前事中统一分析
        /// </summary>
        /// <param name="trig_scen"></param>
        /// <param name="funNO"></param>
        /// <param name="outparam"></param>
        /// <returns></returns>
        public int PreOrInprocessAnalysis(string trig_scen, string funNO, out string outparam)
        {
            outparam = "";
            // Runs an audit only for scenes ShouldExecutePreAndInProcess approves; the configured
            // value of that scene, not its name, is passed on as trig_scen. "3102" selects
            // in-process analysis and any other function number selects PreAnalysis.
            if (ShouldExecutePreAndInProcess(trig_scen))
            {
                int rtn;
                if (funNO == "3102")
                {
                    rtn = InProcessAnalysis(GetPreAndInProcessFieldValue(trig_scen), out outparam);
                }
                else
                {
                    rtn = PreAnalysis(GetPreAndInProcessFieldValue(trig_scen), "", out outparam);
                }
                if (rtn != 0)
                {
                    // On any analysis failure, including the operator rejecting the warnings, the
                    // operator is asked whether to continue; Yes returns 0 even though outparam
                    // still holds the failure text.
                    if (MessageBox.Show("【" + funNO + "】医保明细审核事中分析服务调用失败!是否继续结算？", "警告",
                      MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        return 0;
                    }
                    else
                    {
                        return -1;
                    }
                }
                else return 0;
            }
            else return 0;
        }

        /// <summary>
        /// 医保事前事中分析反馈
        /// </summary>
        /// <param name="funNo"></param>
        /// <param name="jrId"></param>
        /// <param name="outparam"></param>
        /// <returns></returns>
        public int PreAnalysisFeedBack(string funNo, string jrId, out string outparam)
        {
            outparam = "";
            try
            {
                outparam = "";

                //(事前事中审核)：3101 审核触发场景 dspo_way(处置方式) ; 3102 审核触发场景  out_upld_dspo_way(患者信息更改);    审核触发场景4 
                string warn_type = "";
                // warn_type is sent as the text "1" for 3101 and "2" for 3102, unlike the numeric
                // values sent by the analysis methods; any other function number leaves it empty.
                if (funNo == "3101")
                    warn_type = "1";
                else if (funNo == "3102")
                    warn_type = "2";
                JObject joParam = new JObject();
                joParam.Add("warn_rslt_id", jrId);
                // A single warning is fed back, carrying the result id jrId and the handling way
                // and reason held in Global.Set, which must be set before this call.
                joParam.Add("dspo_way", Global.Set.dspoWay);
                joParam.Add("dspo_way_rea", Global.Set.dspoWayRea);
                JArray warns = new JArray();
                warns.Add(joParam);
                JObject Inpar = new JObject();
                Inpar.Add("warn_type", warn_type);
                Inpar.Add("warns", warns);
                JObject joInpar = new JObject();
                joInpar.Add("data", Inpar);


                JObject joRtn = invoker.invokeCenterService("3103", JsonHelper.setCenterInpar("3103", joInpar.ToString()));

                string errMsg;
                if (JsonHelper.parseCenterRtnValue(joRtn, out errMsg) != 0)
                {
                    outparam = JsonHelper.setExceptionJson(-1, "【3103】事前事中服务反馈服务调用失败：", errMsg).ToString();
                    return -1;
                }
                return 0;
            }
            catch (Exception ex)
            {
                outparam = ex.Message;
                return -1;
            }
            finally
            {
                Global.writeLog("PreAnalysisFeedBack", "", outparam);
            }


        }
        #endregion
        #region 代办事前事中


        public void GetAgentFunHisInfo(string businessType, JObject joInparam, out Patients pat)
        {
            // Only PreAndInProcessAnalysis is handled; the insurance type goes straight into
            // Global.pat while the other values go into the returned pat, and a non-numeric admID
            // throws to the caller.
            pat = new Patients();
            switch (businessType)
            {

                case "PreAndInProcessAnalysis":

                    pat.adm_Dr = int.Parse(JsonHelper.getDestValue(joInparam, "insuAdmObj.admID"));       //登记ID   
                    pat.psn_no = JsonHelper.getDestValue(joInparam, "insuAdmObj.psn_no");          //人员编号
                    pat.mdtrtID = JsonHelper.getDestValue(joInparam, "insuAdmObj.mdtrt_id");       //就诊id
                    pat.insuplc_admdvs = JsonHelper.getDestValue(joInparam, "insuAdmObj.insuplc_admdvs");          //参保地区划分代码
                    pat.name = JsonHelper.getDestValue(joInparam, "insuAdmObj.psn_name");          //姓名
                    pat.billID = JsonHelper.getDestValue(joInparam, "params[0].billID");      //单据号
                    Global.pat.insuType = JsonHelper.getDestValue(joInparam, "insuAdmObj.insutype");  //险种类别

                    break;


            }
        }
        #endregion

    }
}
